/*
 * Reads a text file, splits it into lines and prints them top to bottom in 10-point Courier New on
 * a named or default printer. Print loads the lines, checks the printer and starts a
 * PrintDocument. That document raises PrintPage once per page. PrintPage advances the shared
 * m_Index through m_Lines until none remain. The lines, index and font are fields because both
 * methods use them, and m_Font exists only while Print's using block runs.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;

namespace PRUtility
{
    /// <summary>
    /// Prints a text file's lines on a printer (empty name: the default printer).
    /// </summary>
    public class PrintToPrinter
    {
        private string m_File;
        private string m_PrinterName;
        private string[] m_Lines;
        private int m_Index;
        private Font m_Font;

        public PrintToPrinter(string file, string printerName)
        {
            m_File = file;
            m_PrinterName = printerName;
        }

        /// <summary>
        /// Prints the file; false with err when the file or the printer is missing or printing fails.
        /// </summary>
        public bool Print(ref string err)
        {
            try
            {
                string text = "";
                if (!Utils.Utils.FileRead(m_File, ref text))
                {
                    err = "Read file failed: " + m_File;
                    return false;
                }
                // CRLF is folded to LF and trailing newlines are cut so the file's final line
                // break adds no blank line: "a\r\nb\r\n" becomes "a\nb" and then ["a","b"]. An
                // empty file still yields one empty line.
                m_Lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                // PrintPage continues from m_Index, so it must start at zero on each call to
                // Print.
                m_Index = 0;
                using (PrintDocument pd = new PrintDocument())
                using (m_Font = new Font("Courier New", 10))
                {
                    if (!string.IsNullOrEmpty(m_PrinterName))
                        pd.PrinterSettings.PrinterName = m_PrinterName;
                    // With no name set, PrinterSettings holds the default printer's name, so an
                    // empty name here means there is no default printer. IsValid rejects a name
                    // that matches no installed printer.
                    if (string.IsNullOrEmpty(pd.PrinterSettings.PrinterName) || !pd.PrinterSettings.IsValid)
                    {
                        err = "Printer not valid: '" + pd.PrinterSettings.PrinterName + "'";
                        return false;
                    }
                    pd.DocumentName = Path.GetFileName(m_File);
                    // StandardPrintController prints without the progress dialog that
                    // PrintDocument shows by default.
                    pd.PrintController = new StandardPrintController();
                    pd.PrintPage += PrintPage;
                    pd.Print();
                }
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }

        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            // Each line sits one font height below the last, starting at the top margin. With top
            // 100, bottom 1000 and height 20, a page holds 45 lines: after the 45th, y is 1000 and
            // 1000 + 20 passes the bottom.
            float lineH = m_Font.GetHeight(e.Graphics);
            float y = e.MarginBounds.Top;
            // At least one line a page, so that paging always ends.
            do
            {
                e.Graphics.DrawString(m_Lines[m_Index], m_Font, Brushes.Black, e.MarginBounds.Left, y);
                y += lineH;
                m_Index++;
            }
            while (m_Index < m_Lines.Length && y + lineH <= e.MarginBounds.Bottom);
            // While lines remain, the document raises PrintPage again for another page.
            e.HasMorePages = m_Index < m_Lines.Length;
        }
    }
}
