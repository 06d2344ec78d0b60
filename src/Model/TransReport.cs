using System;
using System.Text;

namespace Model
{
    /// <summary>A transactions report received from the host.</summary>
    public class TransReport
    {
        public string originalData = "";
        public string data = "";

        public TransReport()
        {
        }

        public TransReport(string original)
        {
            originalData = original ?? "";
            data = ReverseHebrewLines(originalData);
        }

        /// <summary>
        /// Reverses every line that holds a Hebrew letter (visual and logical order); other lines
        /// and the line breaks are kept, so the method is its own inverse.
        /// </summary>
        public static string ReverseHebrewLines(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s ?? "";
            string[] lines = s.Split('\n');
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string cr = line.EndsWith("\r") ? "\r" : "";
                line = line.Substring(0, line.Length - cr.Length);
                foreach (char c in line)
                {
                    if (c >= '\u05D0' && c <= '\u05EA')
                    {
                        char[] arr = line.ToCharArray();
                        Array.Reverse(arr);
                        line = new string(arr);
                        break;
                    }
                }
                if (i > 0)
                    sb.Append('\n');
                sb.Append(line).Append(cr);
            }
            return sb.ToString();
        }
    }
}
