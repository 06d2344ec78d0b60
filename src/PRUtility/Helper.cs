using System;
using System.IO;

namespace PRUtility
{
    public static class Helper
    {
        /// <summary>
        /// Creates the folder (and its parents) when missing. Never throws.
        /// </summary>
        public static void CreateDir(string dir)
        {
            if (string.IsNullOrEmpty(dir))
                return;
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch { }
        }
    }
}
