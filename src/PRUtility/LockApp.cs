using System;
using System.Diagnostics;
using System.IO;
using System.Text;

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
                using (FileStream fs = new FileStream(m_Path, FileMode.CreateNew, FileAccess.Write))
                {
                    byte[] b = Encoding.ASCII.GetBytes(Process.GetCurrentProcess().Id.ToString() + " " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "\r\n");
                    fs.Write(b, 0, b.Length);
                }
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
