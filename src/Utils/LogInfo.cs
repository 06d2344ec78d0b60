using System;
using System.Globalization;
using System.IO;

namespace Utils
{
    /// <summary>
    /// A log file and the informative text gathered while writing to it.
    /// </summary>
    public class LogInfo
    {
        public string LogFile;
        /// <summary>Lines written with bInfo true ("\r\n" separated).</summary>
        public string m_InfoText = "";

        /// <param name="logFile">full path of the log file</param>
        /// <param name="bAppend">false starts a new (empty) log file</param>
        public LogInfo(string logFile, bool bAppend)
        {
            LogFile = logFile;
            if (!bAppend)
            {
                try
                {
                    if (File.Exists(logFile))
                        File.Delete(logFile);
                }
                catch { }
            }
        }

        /// <summary>
        /// Deletes the rotated logs of <paramref name="name"/> (name_yyyyMMddHHmmss.ext, made by
        /// Utils.CheckMaxFileSize) in logFile's folder that are older than <paramref name="days"/> days.
        /// </summary>
        public static void DeleteOldFilesByDate(string logFile, string name, int days)
        {
            if (days <= 0 || string.IsNullOrEmpty(logFile) || string.IsNullOrEmpty(name))
                return;
            try
            {
                string dir = Path.GetDirectoryName(logFile);
                if (string.IsNullOrEmpty(dir))
                    dir = ".";
                string baseName = Path.GetFileNameWithoutExtension(name);
                string ext = Path.GetExtension(name);
                DateTime limit = DateTime.Now.AddDays(-days);
                foreach (string file in Directory.GetFiles(dir, baseName + "_*" + ext))
                {
                    string stamp = Path.GetFileNameWithoutExtension(file).Substring(baseName.Length + 1);
                    DateTime dt;
                    if (!DateTime.TryParseExact(stamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        continue;
                    if (dt < limit)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
