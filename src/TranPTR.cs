using System;
using System.Collections.Generic;
using System.Linq;

namespace TransEMV
{
    /// <summary>
    /// Terminal Search Class, Open and read file name TranPtr
    /// </summary>
    public class TranPTR
    {
        /// <summary>
        /// True only when the pointer file was found; the list members below need this, since the
        /// list is created only in that case.
        /// </summary>
        public bool IsExist;
        private IList<string> DirectoriesList;
        public int ind = 0;
        private string TransPTRFullPath;
        private long m_RavSapakRetailer = 0;

        public const string TransPTRFileName = "TranPtr";
        public long RavSapakRetailer { get => m_RavSapakRetailer; set => m_RavSapakRetailer = value; }

        public long Length
        {
            get { return DirectoriesList.Count; }
        }

        /// <summary>
        /// Load file name TranPtr
        /// Class for reading folder list from Tran file for each terminal
        /// Read the terminal location for each terminal to work if more than one in computer
        /// </summary>
        /// <param name="WD"></param>
        public TranPTR(string WD = "")
        {
            // WD is joined to the file name as is, so it must be empty or end with a backslash;
            // when empty the file is looked up relative to the current directory.
            TransPTRFullPath = WD + TransPTRFileName;
            IsExist = System.IO.File.Exists(TransPTRFullPath);
            string s = "";
            System.IO.StreamReader objReader = null;
            if (IsExist)
            {
                DirectoriesList = new List<string>();
                ind = 0;
                try
                {
                    objReader = new System.IO.StreamReader(TransPTRFullPath);

                    while (!objReader.EndOfStream)
                    {
                        s = objReader.ReadLine();
                        s = s.Trim();
                        // Blank lines are skipped, so ind counts only non-empty entries.
                        if (s != "")
                        {
                            // Each entry is made to end with a backslash so file names can be
                            // appended directly, e.g. "C:\T1" becomes "C:\T1\".
                            if (s.Substring(s.Length - 1, 1) != @"\")
                                s = s + @"\";
                            DirectoriesList.Add(s);
                        }
                    }
                }
                catch { }
                try
                {
                    if (objReader != null)
                        objReader.Close();
                }
                catch
                { }
            }

        }

        /// <summary>
        /// Increase counter to indicate next terminal in list
        /// </summary>
        /// <returns>return number of index</returns>
        public int NextPath()
        {
            // At the last entry this returns -1 and leaves ind unchanged: with 3 entries ind goes
            // 0, 1, 2 and then stays at 2.
            if (ind + 1 >= DirectoriesList.Count)
                return -1;
            ind++;
            return ind;
        }

        /// <summary>
        /// Return the current terminal path by terminal Index in list
        /// </summary>
        /// <returns>Return path work</returns>
        public string GetCurrentTerminalPath()
        {
            if (ind < 0 | ind >= DirectoriesList.Count())
                return "";
            return DirectoriesList[ind];
        }

        /// <summary>
        /// Error indication for next terminal
        /// </summary>
        public void UpdateError()
        {
            if (ind < 0 | ind >= DirectoriesList.Count())
                return;
            // Created on the first error, so ErrorOccur becomes true once any terminal has been
            // marked.
            if (errDirectoriesList == null)
                errDirectoriesList = new List<string>();
            errDirectoriesList.Add(DirectoriesList[ind]);
        }

        /// <summary>
        /// check for Error
        /// </summary>
        /// <returns></returns>
        public bool ErrorOccur()
        {
            return !(errDirectoriesList == null);
        }

        IList<string> errDirectoriesList;

    }
}
