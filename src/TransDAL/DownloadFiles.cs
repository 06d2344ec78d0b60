/*
 * Keeps an XML catalogue of downloaded files, keyed by file name, manufacturer id and model, and
 * builds the paths received files are written to. GetDownloadDoc loads the catalogue or starts an
 * empty one. FindEntry locates a key inside it. GetDownloadInfoByFile reads an entry out, and
 * WriteToDownloadFileInfo adds or updates one and rewrites the whole file on every call.
 * CompareFVV hashes a received file and compares the result with a stored hex digest.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

using TransModel;

namespace TransDAL
{
    /// <summary>
    /// download.xml in the working directory: one &lt;File&gt; entry per downloaded file (name,
    /// manufacturer, model) with its version, length and FVV.
    /// </summary>
    public class DownloadFiles
    {
        public string filePath;
        private string m_DownloadDir;

        public DownloadFiles(string wd, string downloadDir)
        {
            // wd is joined without a separator, so it must end with one for the file to land
            // inside it.
            filePath = wd + "download.xml";
            m_DownloadDir = downloadDir ?? "";
            // "C:\dl" becomes "C:\dl\". An empty folder leaves received file names bare, relative
            // to the current directory.
            if (m_DownloadDir != "" && !m_DownloadDir.EndsWith(@"\") && !m_DownloadDir.EndsWith("/"))
                m_DownloadDir += @"\";
            if (m_DownloadDir != "")
                PRUtility.Helper.CreateDir(m_DownloadDir);
        }

        /// <summary>The loaded document, a new one when the file is missing, null when unreadable.</summary>
        public XmlDocument GetDownloadDoc()
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                // A missing file yields an in-memory document with an empty Downloads root, which
                // is not written to disk until WriteToDownloadFileInfo saves it. Any load error
                // returns null, which callers report as a read failure.
                if (File.Exists(filePath))
                    doc.Load(filePath);
                else
                    doc.AppendChild(doc.CreateElement("Downloads"));
                return doc.DocumentElement == null ? null : doc;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Deletes download.xml: 0 ok, -1 failed.</summary>
        public int DeleteFile()
        {
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
                // An absent file counts as success.
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Null manufacturer or model compare as "", matching how WriteToDownloadFileInfo stores
        /// them, so null and "" are the same key. Names compare case-sensitively. Non-element nodes
        /// are skipped, and the first match wins.
        /// </summary>
        private static XmlElement FindEntry(XmlDocument doc, string name, string manuf, string model)
        {
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e != null && e.Name == "File" && e.GetAttribute("FileName") == name
                    && e.GetAttribute("ManufId") == (manuf ?? "") && e.GetAttribute("Model") == (model ?? ""))
                    return e;
            }
            return null;
        }

        /// <summary>The stored entry of the file, null when not listed (err set when unreadable).</summary>
        public DownloadInfo GetDownloadInfoByFile(string name, string manuf, string model, ref string err)
        {
            XmlDocument doc = GetDownloadDoc();
            if (doc == null)
            {
                err = "Read '" + filePath + "' failed";
                return null;
            }
            XmlElement e = FindEntry(doc, name, manuf, model);
            if (e == null)
                return null;
            long len;
            // An unparsable or missing FileLen leaves len at 0.
            long.TryParse(e.GetAttribute("FileLen"), out len);
            return new DownloadInfo
            {
                FileName = name,
                ManufId = e.GetAttribute("ManufId"),
                Model = e.GetAttribute("Model"),
                FileVersion = e.GetAttribute("FileVersion"),
                FileLen = len,
                FVV = e.GetAttribute("FVV"),
                FvvType = e.GetAttribute("FvvType")
            };
        }

        public string GetTempReceiveFileName(string name)
        {
            // Folder "C:\dl\" and name "a.bin" give "C:\dl\a.bin.tmp".
            return m_DownloadDir + name + ".tmp";
        }

        public string GetReceiveFileName(string name)
        {
            return m_DownloadDir + name;
        }

        /// <summary>True when the hash (fvvType: "SHA256", "MD5", ...) of the file equals fvv (hex).</summary>
        public static bool CompareFVV(string fvv, string fvvType, string file, ref string err)
        {
            try
            {
                using (HashAlgorithm alg = HashAlgorithm.Create(fvvType))
                {
                    // HashAlgorithm.Create returns null for an algorithm name it does not know.
                    if (alg == null)
                    {
                        err = "Unknown FVV type '" + fvvType + "'";
                        return false;
                    }
                    byte[] hash;
                    using (FileStream fs = File.OpenRead(file))
                        hash = alg.ComputeHash(fs);
                    // The digest becomes uppercase hex without dashes, so bytes 0x0A 0xFF give
                    // "0AFF". The comparison ignores case and any whitespace around fvv, so "0aff
                    // " matches.
                    string s = BitConverter.ToString(hash).Replace("-", "");
                    if (!string.Equals(s, (fvv ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        err = "FVV of '" + file + "' is " + s + ", expected " + fvv;
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }

        /// <summary>Adds or replaces the entry of the file and saves download.xml.</summary>
        public bool WriteToDownloadFileInfo(string name, string version, long len, string manuf, string model, string fvv, string fvvType, ref string err)
        {
            try
            {
                XmlDocument doc = GetDownloadDoc();
                if (doc == null)
                {
                    err = "Read '" + filePath + "' failed";
                    return false;
                }
                // An existing entry is updated in place, so entries written here stay unique per
                // key.
                XmlElement e = FindEntry(doc, name, manuf, model);
                if (e == null)
                {
                    e = doc.CreateElement("File");
                    doc.DocumentElement.AppendChild(e);
                }
                e.SetAttribute("FileName", name);
                e.SetAttribute("ManufId", manuf ?? "");
                e.SetAttribute("Model", model ?? "");
                e.SetAttribute("FileVersion", version ?? "");
                e.SetAttribute("FileLen", len.ToString());
                e.SetAttribute("FVV", fvv ?? "");
                e.SetAttribute("FvvType", fvvType ?? "");
                // The whole document is saved again, overwriting the file.
                doc.Save(filePath);
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }
    }
}
