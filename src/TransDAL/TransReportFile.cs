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
        // A duplicate run leaves the main run's file alone: what it writes is kept here instead.
        private string m_DupData = null;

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

        /// <summary>Appends the report text, ending its last line.</summary>
        public bool WriteNewReport(TransReport r, ref string err, bool dup)
        {
            return Append(r.data.EndsWith("\n") ? r.data : r.data + "\r\n", ref err, dup);
        }

        /// <summary>Appends a line.</summary>
        public bool WriteReport(string line, out string err, bool dup)
        {
            err = "";
            return Append(line + "\r\n", ref err, dup);
        }

        /// <summary>Appends text to the file; a duplicate run keeps it in memory instead.</summary>
        private bool Append(string text, ref string err, bool dup)
        {
            if (dup)
            {
                m_DupData += text;
                return true;
            }
            return Utils.Utils.FileWrite(FullPath, true, text, ref err);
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

        /// <summary>The file's text, "" when there is none; after a duplicate run's writes, their text.</summary>
        public string DumpData
        {
            get
            {
                if (m_DupData != null)
                    return m_DupData;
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
