/*
 * Loads and saves DataInfo as XML in wd + "DATA.txt". wd is joined with no separator, so it needs
 * its own trailing one. A missing file gives a new object.
 */
using Model;

namespace BLL
{
    public class Data : XmlData<DataInfo>
    {
        const string FileName = "DATA.txt";

        /// <summary>wd + "DATA.txt"; missing: a new object.</summary>
        public DataInfo GetDataInfo(ref string err, string wd)
        {
            return ReadFile(ref err, wd + FileName, true);
        }

        public bool WriteChangesToDataInfo(DataInfo data, out string err, string wd)
        {
            return WriteFile(data, out err, wd + FileName);
        }
    }
}
