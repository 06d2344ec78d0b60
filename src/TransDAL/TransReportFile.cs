using System;
using System.IO;

using Model;

namespace TransDAL
{
    /// <summary>
    /// The session report file Report&lt;retailer&gt;.txt in the working directory: the host's
    /// transactions report and the lines the session adds.
    /// </summary>
    public class TransReportFile
    {
        private string m_WD;
        private string m_Retailer;

        public TransReportFile(string wd, string retailer)
        {
            m_WD = wd;
            m_Retailer = retailer;
        }

        /// <summary>File name, relative to the working directory.</summary>
        public string FileName
        {
            get { return "Report" + m_Retailer + ".txt"; }
        }

        private string FullPath
        {
            get { return m_WD + FileName; }
        }

        /// <summary>Appends the report text, ending its last line; a duplicate run writes nothing.</summary>
        public bool WriteNewReport(TransReport r, ref string err, bool dup)
        {
            if (dup)
                return true;
            return Utils.Utils.FileWrite(FullPath, true, r.data.EndsWith("\n") ? r.data : r.data + "\r\n", ref err);
        }

        /// <summary>Appends a line; a duplicate run writes nothing.</summary>
        public bool WriteReport(string line, out string err, bool dup)
        {
            err = "";
            if (dup)
                return true;
            return Utils.Utils.FileWriteLine(FullPath, true, line, ref err);
        }

        public bool DeleteDump(out string err)
        {
            err = "";
            try
            {
                if (File.Exists(FullPath))
                    File.Delete(FullPath);
                return true;
            }
            catch (Exception e)
            {
                err = "Delete '" + FullPath + "' failed: " + e.Message;
                return false;
            }
        }

        /// <summary>The file's text, "" when there is none.</summary>
        public string DumpData
        {
            get
            {
                string s = "";
                if (!File.Exists(FullPath) || !Utils.Utils.FileRead(FullPath, ref s))
                    return "";
                return s ?? "";
            }
        }

        /// <summary>DumpData with its Hebrew lines reversed.</summary>
        public string DumpDataRev
        {
            get { return TransReport.ReverseHebrewLines(DumpData); }
        }
    }
}
