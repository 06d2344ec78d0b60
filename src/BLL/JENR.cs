/*
 * Loads and saves JENRInfo as XML in wd + "JENR.txt". A missing or blank file yields a new
 * JENRInfo with its eight empty entries.
 */
using Model;

namespace BLL
{
    public class JENR : XmlData<JENRInfo>
    {
        const string FileName = "JENR.txt";

        /// <summary>wd + "JENR.txt"; missing: a new object.</summary>
        public JENRInfo GetJENRInfo(ref string err, string wd)
        {
            return ReadFile(ref err, wd + FileName, true);
        }

        public bool WriteChangesToJENRInfo(JENRInfo jenr, out string err, string wd)
        {
            return WriteFile(jenr, out err, wd + FileName);
        }
    }
}
