using System;
using System.IO;

namespace PRUtility
{
    /// <summary>
    /// A lock file that stops two runs in one folder.
    /// </summary>
    public class LockApp
    {
        private string m_Path;

        public LockApp(string path)
        {
            m_Path = path;
        }

        /// <summary>
        /// Creates the lock file; false with err when it exists already.
        /// </summary>
        public bool Open(ref string err)
        {
            try
            {
                using (new FileStream(m_Path, FileMode.CreateNew, FileAccess.Write))
                { }
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }

        public void Delete()
        {
            try
            {
                if (File.Exists(m_Path))
                    File.Delete(m_Path);
            }
            catch { }
        }
    }
}
