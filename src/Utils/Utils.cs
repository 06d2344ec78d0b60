/*
 * Static helpers for logging, file writing, zero-overwrite deletion, base64/gzip decoding and
 * setting the Windows clock. All log paths end in FileWriteToLog(string, string); the LogInfo
 * overload also collects the message in m_InfoText under the same lock. CheckMaxFileSize renames
 * an oversized log to name_yyyyMMddHHmmss.ext, the pattern that LogInfo.DeleteOldFilesByDate
 * parses to delete old copies. Every method except CompressedStringToBytes catches its exceptions
 * and reports failure through false, "", 0 or an err string.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace Utils
{
    /// <summary>
    /// File, log and conversion helpers.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// One lock serializes appends, rotation and m_InfoText updates within this process, so a
        /// rename cannot fall between two appends made by this process.
        /// </summary>
        private static readonly object m_LogLock = new object();
        /// <summary>
        /// The false argument means no byte-order mark is written when a log or text file is
        /// created.
        /// </summary>
        private static readonly Encoding m_UTF8 = new UTF8Encoding(false);

        /// <summary>
        /// Sequential layout keeps the fields in the Win32 SYSTEMTIME order, which SetLocalTime
        /// reads by position, so the field order below must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetLocalTime(ref SYSTEMTIME st);

        #region Log
        /// <summary>
        /// Appends a time-stamped line to logInfo.LogFile; bInfo also adds msg to logInfo.m_InfoText.
        /// </summary>
        public static void FileWriteToLog(LogInfo logInfo, string msg, bool bInfo)
        {
            // A null LogInfo drops the message entirely; neither the file nor any info text gets
            // it.
            if (logInfo == null)
                return;
            if (bInfo)
            {
                lock (m_LogLock)
                {
                    // The += is a read-modify-write, so it needs the lock when threads share one
                    // LogInfo; "\r\n" keeps the collected messages line-separated.
                    logInfo.m_InfoText += msg + "\r\n";
                }
            }
            // The file gets the line whether or not bInfo is set; an empty LogFile writes no file
            // but still keeps the info text.
            FileWriteToLog(logInfo.LogFile, msg);
        }

        public static void FileWriteToLog(LogInfo logInfo, string msg)
        {
            FileWriteToLog(logInfo, msg, false);
        }

        /// <summary>
        /// Appends "dd/MM/yyyy HH:mm:ss.fff msg" to logFile. Never throws.
        /// </summary>
        public static void FileWriteToLog(string logFile, string msg)
        {
            if (string.IsNullOrEmpty(logFile))
                return;
            try
            {
                // The timestamp is taken before the lock, so under contention lines can reach the
                // file slightly out of timestamp order; the invariant culture keeps "/" and ":"
                // literal.
                string line = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " " + msg + "\r\n";
                lock (m_LogLock)
                {
                    // The file is created if missing and is opened and closed on every line, so no
                    // handle stays open that would block CheckMaxFileSize's rename.
                    File.AppendAllText(logFile, line, m_UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Renames logFile to name_yyyyMMddHHmmss.ext when it is larger than max bytes.
        /// </summary>
        public static void CheckMaxFileSize(string logFile, long max)
        {
            try
            {
                lock (m_LogLock)
                {
                    // GetFileSize gives 0 for a missing file, so a missing log is not rotated for
                    // any max of 0 or more.
                    if (GetFileSize(logFile) <= max)
                        return;
                    // For example, app.log becomes app_yyyyMMddHHmmss.log in the same folder.
                    string newName = Path.Combine(Path.GetDirectoryName(logFile), Path.GetFileNameWithoutExtension(logFile) + "_" +
                        DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(logFile));
                    // If a rotated file with the same second already exists, the rename is skipped
                    // and the log keeps growing until a call in a later second.
                    if (!File.Exists(newName))
                        File.Move(logFile, newName);
                }
            }
            catch { }
        }
        #endregion

        #region Files
        /// <summary>
        /// Reads a UTF8 text file, decrypting it when SecurityUtility encrypted it. False on error.
        /// </summary>
        public static bool FileRead(string file, ref string content)
        {
            try
            {
                byte[] data = PRUtility.SecurityUtility.DecryptBytes(File.ReadAllBytes(file));
                // Because BOM detection is on, a UTF-16 or UTF-32 byte-order mark overrides the
                // UTF8 default, and the mark is not included in content.
                using (StreamReader sr = new StreamReader(new MemoryStream(data), Encoding.UTF8, true))
                {
                    // content is assigned only on success; on failure the caller's value is left
                    // unchanged.
                    content = sr.ReadToEnd();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool FileWrite(string file, bool append, string text, ref string err)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(file, append, m_UTF8))
                {
                    sw.Write(text);
                }
                return true;
            }
            catch (Exception e)
            {
                // err is written only on failure, so callers should test the return value, not
                // err.
                err = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes data through bw, opening file into bw when bw is null; flush closes bw and sets it to null.
        /// </summary>
        public static bool FileWrite(string file, bool append, byte[] data, ref string err, ref BinaryWriter bw, bool flush)
        {
            try
            {
                // The first call opens the stream and later calls reuse bw until flush, so the
                // caller must keep the same reference between calls; file and append have no
                // effect while bw is open.
                if (bw == null)
                    bw = new BinaryWriter(new FileStream(file, append ? FileMode.Append : FileMode.Create, FileAccess.Write));
                // Null data is allowed, so a last call with null data and flush true only closes
                // the file.
                if (data != null)
                    bw.Write(data);
                if (flush)
                {
                    bw.Flush();
                    bw.Close();
                    // Setting bw to null makes the next call open the file again.
                    bw = null;
                }
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                try
                {
                    if (bw != null)
                        bw.Close();
                }
                catch { }
                // After a failure the writer is dropped, so the next call reopens the file; with
                // append false that truncates what was already written.
                bw = null;
                return false;
            }
        }

        public static bool FileWriteLine(string file, bool append, string line, ref string err)
        {
            return FileWrite(file, append, line + "\r\n", ref err);
        }

        /// <summary>
        /// Creates an empty new file dir + prefix + "_" + yyyyMMddHHmmssfff[_n] + ".bak" and returns its path ("" on failure).
        /// </summary>
        public static string CreateUniqFile(string dir, string prefix)
        {
            // dir is concatenated as is, so it needs a trailing separator; for example, dir
            // "C:\tmp\" and prefix "x" give "C:\tmp\x_" plus 17 digits.
            string name = dir + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string path = name + ".bak";
            // The loop tries the base name and then _1 to _998, 999 names in all, before giving up
            // with "".
            for (int n = 1; n < 1000; n++)
            {
                try
                {
                    // CreateNew fails when the name already exists, so the existence check and the
                    // creation are a single step.
                    using (new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    { }
                    return path;
                }
                catch (IOException)
                {
                    // An IOException for a name that exists moves on to the next suffix; any other
                    // IOException, such as a missing directory, ends with "".
                    if (!File.Exists(path))
                        return "";
                }
                catch
                {
                    return "";
                }
                path = name + "_" + n.ToString() + ".bak";
            }
            return "";
        }

        /// <summary>
        /// Overwrites the file with zeros and deletes it. A missing file is true.
        /// </summary>
        public static bool WipeFile(string file, ref string err)
        {
            try
            {
                if (!File.Exists(file))
                    return true;
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Write))
                {
                    byte[] zeros = new byte[4096];
                    long left = fs.Length;
                    // Zeros are written in 4096-byte chunks; for example, 10000 bytes are written
                    // as 4096, 4096 and 1808.
                    while (left > 0)
                    {
                        int n = (int)Math.Min(left, zeros.Length);
                        fs.Write(zeros, 0, n);
                        left -= n;
                    }
                    fs.Flush();
                }
                // The delete runs after the using block has closed the write handle.
                File.Delete(file);
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }

        public static long GetFileSize(string file)
        {
            try
            {
                FileInfo fi = new FileInfo(file);
                // A missing file returns 0, the same as an empty one; 302 also maps access or path
                // errors to 0.
                return fi.Exists ? fi.Length : 0;
            }
            catch
            {
                return 0;
            }
        }
        #endregion

        #region Conversions
        /// <summary>
        /// Base64 of gzip data -> the unzipped bytes.
        /// </summary>
        public static byte[] CompressedStringToBytes(string base64)
        {
            // Invalid base64 or data that is not gzip throws to the caller, since nothing here
            // catches it.
            byte[] zipped = Convert.FromBase64String(base64);
            using (GZipStream gz = new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Part of the UTF8 text encoded in b64; "" on error.
        /// </summary>
        public static string GetStringFromBase64(string b64, int start, int len)
        {
            try
            {
                // start and len count UTF-16 characters of the decoded text, not bytes of the
                // base64 data.
                string s = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                if (start < 0 || start >= s.Length)
                    return "";
                // A len past the end is clipped; for example, length 10, start 7 and len 5 give
                // Substring(7, 3). A negative len throws and returns "" through the catch.
                return s.Substring(start, Math.Min(len, s.Length - start));
            }
            catch
            {
                return "";
            }
        }
        #endregion

        /// <summary>
        /// Sets the local clock (Windows only; false elsewhere). Never throws.
        /// </summary>
        public static bool AutoSetDateTime(DateTime dt)
        {
            // The platform check comes before the P/Invoke, so kernel32 is never called on other
            // systems.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            try
            {
                SYSTEMTIME st = new SYSTEMTIME();
                // dt.Kind is ignored; the fields are set as local time whatever dt represents.
                st.wYear = (ushort)dt.Year;
                st.wMonth = (ushort)dt.Month;
                st.wDay = (ushort)dt.Day;
                // The DayOfWeek values, with Sunday as 0, match SYSTEMTIME's numbering.
                st.wDayOfWeek = (ushort)dt.DayOfWeek;
                st.wHour = (ushort)dt.Hour;
                st.wMinute = (ushort)dt.Minute;
                st.wSecond = (ushort)dt.Second;
                st.wMilliseconds = (ushort)dt.Millisecond;
                // SetLocalTime returns false when, for example, the process lacks the right to
                // change the system time.
                return SetLocalTime(ref st);
            }
            catch
            {
                return false;
            }
        }
    }
}
