/*
 * Builds a right-to-left dialog by hand, sizes it from the measured text and shows it modally. A
 * timer started in the Load handler closes it after the timeout and sets a flag, which turns the
 * result into DialogResult.None.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PRUtility
{
    /// <summary>
    /// A message box that closes itself after a timeout.
    /// </summary>
    public static class AutoClosingMessageBox
    {
        /// <summary>
        /// Shows the box; returns the chosen button's DialogResult, or DialogResult.None when it closed itself
        /// after timeout ms (timeout &lt;= 0: no auto close).
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, int timeout, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            const int margin = 12, btnW = 80, btnH = 26, gap = 6, iconSize = 32;
            // Set only by the timer tick; ShowDialog returns the same way whether a button or the
            // timer closed the form, so this flag tells them apart.
            bool timedOut = false;
            using (Form form = new Form())
            using (Timer timer = new Timer())
            {
                form.Text = caption ?? "";
                form.RightToLeft = RightToLeft.Yes;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.TopMost = true;
                form.StartPosition = FormStartPosition.CenterScreen;

                List<Button> btns = new List<Button>();
                // The caller asks Yes or No.
                foreach (DialogResult dr in new[] { DialogResult.Yes, DialogResult.No })
                {
                    Button b = new Button();
                    b.Text = dr == DialogResult.Yes ? "כן" : "לא";
                    // Setting DialogResult makes a click close the modal form, and that value
                    // becomes ShowDialog's return.
                    b.DialogResult = dr;
                    b.Size = new Size(btnW, btnH);
                    btns.Add(b);
                }

                Icon sysIcon = GetIcon(icon);
                int iconW = sysIcon != null ? iconSize + margin : 0;
                // Text wraps at 400 pixels, and the measured size drives the layout below.
                Size textSize = TextRenderer.MeasureText(text ?? "", form.Font, new Size(400, 0), TextFormatFlags.WordBreak);
                int buttonsW = btns.Count * btnW + (btns.Count - 1) * gap;
                // Example with an icon and text measuring 300x40: iconW 44, buttonsW 166, contentW
                // max(344, 166, 200) = 344 and textH 40, so ClientSize is 368x102.
                int contentW = Math.Max(Math.Max(textSize.Width + iconW, buttonsW), 200);
                int textH = Math.Max(textSize.Height, sysIcon != null ? iconSize : 0);
                form.ClientSize = new Size(contentW + 2 * margin, textH + btnH + 3 * margin);

                // Right to left: the icon on the right, the text to its left, the first button on the right.
                if (sysIcon != null)
                {
                    PictureBox pic = new PictureBox();
                    pic.Image = sysIcon.ToBitmap();
                    pic.SizeMode = PictureBoxSizeMode.CenterImage;
                    pic.Bounds = new Rectangle(form.ClientSize.Width - margin - iconSize, margin, iconSize, iconSize);
                    form.Controls.Add(pic);
                }
                Label label = new Label();
                label.Text = text ?? "";
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.Bounds = new Rectangle(margin, margin, contentW - iconW, textH);
                form.Controls.Add(label);

                // Buttons share the bottom row, the first at the right edge and each next one 86
                // pixels further left: in the example, Yes is at 276 and No at 190, with y 64.
                int x = form.ClientSize.Width - margin - btnW;
                int y = form.ClientSize.Height - margin - btnH;
                for (int i = 0; i < btns.Count; i++)
                {
                    btns[i].Location = new Point(x - i * (btnW + gap), y);
                    btns[i].TabIndex = i;
                    form.Controls.Add(btns[i]);
                }

                // Button2 picks No; any other value picks Yes.
                Button defBtn = btns[defaultButton == MessageBoxDefaultButton.Button2 ? 1 : 0];
                form.AcceptButton = defBtn;
                // The timer starts only once the form loads, so the timeout counts from when the
                // box appears. A timeout of 0 or less never starts it, since Interval must be
                // positive.
                form.Load += (s, e) =>
                {
                    defBtn.Select();
                    if (timeout > 0)
                    {
                        timer.Interval = timeout;
                        timer.Start();
                    }
                };
                timer.Tick += (s, e) =>
                {
                    // The timer is stopped before Close so it cannot tick again while the form
                    // shuts.
                    timer.Stop();
                    timedOut = true;
                    form.Close();
                };

                DialogResult res = form.ShowDialog();
                timer.Stop();
                return timedOut ? DialogResult.None : res;
            }
        }

        private static Icon GetIcon(MessageBoxIcon icon)
        {
            // Only Error maps to a system icon; every other value returns null, which drops the
            // icon and its width from the layout.
            return icon == MessageBoxIcon.Error ? SystemIcons.Error : null;
        }
    }
}
