using System;
using System.Drawing;
using System.Windows.Forms;

namespace TransEMV
{
    /// <summary>
    /// Shows the session report (read-only).
    /// </summary>
    public class TransReportForm : Form
    {
        private TextBox m_ReportBox;

        public TransReportForm()
        {
            m_ReportBox = new TextBox();
            m_ReportBox.Multiline = true;
            m_ReportBox.ReadOnly = true;
            m_ReportBox.BackColor = SystemColors.Window;
            // Vertical only: under Mono a horizontal scroll bar makes the box wait for an X event that the
            // progress window's thread takes, and both windows hang.
            m_ReportBox.ScrollBars = ScrollBars.Vertical;
            m_ReportBox.Dock = DockStyle.Fill;
            m_ReportBox.Font = new Font("Courier New", 10);

            this.Text = "דו\"ח סיכום תנועות";
            this.RightToLeft = RightToLeft.Yes;
            this.ClientSize = new Size(640, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.Add(m_ReportBox);
        }

        /// <summary>
        /// The report text shown.
        /// </summary>
        public string txtReport
        {
            set
            {
                m_ReportBox.Text = (value ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
                m_ReportBox.SelectionStart = 0;
                m_ReportBox.SelectionLength = 0;
            }
        }
    }
}
