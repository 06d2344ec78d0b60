using Model;

namespace BLL
{
    public class JENR : XmlData<JENRInfo>
    {
        const string FileName = "JENR.txt";

        /// <summary>wd + "JENR.txt"; missing: a new object.</summary>
        public JENRInfo GetJENRInfo(ref string err, string wd)
        {
            JENRInfo jenr = ReadFile(ref err, wd + FileName, true);
            if (jenr != null && (jenr.repeatTkefimManpik == null || jenr.repeatTkefimManpik.Length < 8))
            {
                // keep the 8 entries that the code indexes
                JENRInfo empty = new JENRInfo();
                if (jenr.repeatTkefimManpik != null)
                    jenr.repeatTkefimManpik.CopyTo(empty.repeatTkefimManpik, 0);
                jenr.repeatTkefimManpik = empty.repeatTkefimManpik;
            }
            return jenr;
        }

        public bool WriteChangesToJENRInfo(JENRInfo jenr, out string err, string wd)
        {
            return WriteFile(jenr, out err, wd + FileName);
        }
    }
}
