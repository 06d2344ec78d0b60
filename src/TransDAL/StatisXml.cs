using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using ModelInsideData;

namespace TransDAL
{
    /// <summary>
    /// Statistics of the sessions sent: Statis.xml holds the last sessions (one per backup copy
    /// kept), Total.xml the last session.
    /// </summary>
    public class StatisXml
    {
        public const string STATIS_FILE = "Statis.xml";
        public const string TOTAL_FILE = "Total.xml";
        private string m_WD;

        /// <param name="name">"" (the standard file names)</param>
        public StatisXml(string wd, string name)
        {
            m_WD = wd;
        }

        /// <summary>
        /// Adds the session to Statis.xml, keeping the last backUp sessions; the BackupFileName of
        /// those dropped goes to oldBackupFiles. totalXml is the session's XML (also Total.xml).
        /// A duplicate run writes nothing.
        /// </summary>
        public bool WriteToStatisInfo(StatisInfo s, int backUp, bool dup, ref List<string> oldBackupFiles, ref string totalXml)
        {
            if (oldBackupFiles == null)
                oldBackupFiles = new List<string>();
            try
            {
                totalXml = GetStatisObjXML(s);
                if (dup)
                    return true;

                string path = m_WD + STATIS_FILE;
                XmlSerializer ser = new XmlSerializer(typeof(List<StatisInfo>));
                List<StatisInfo> list = null;
                string text = "";
                if (File.Exists(path) && Utils.Utils.FileRead(path, ref text) && !string.IsNullOrEmpty(text))
                {
                    try
                    {
                        using (StringReader sr = new StringReader(text))
                            list = (List<StatisInfo>)ser.Deserialize(sr);
                    }
                    catch
                    {
                        list = null;
                    }
                }
                if (list == null)
                    list = new List<StatisInfo>();
                list.Add(s);
                while (list.Count > Math.Max(backUp, 1))
                {
                    if (!string.IsNullOrEmpty(list[0].BackupFileName))
                        oldBackupFiles.Add(list[0].BackupFileName);
                    list.RemoveAt(0);
                }

                string err = "";
                if (!Utils.Utils.FileWrite(path, false, ToXml(ser, list), ref err))
                    return false;
                return Utils.Utils.FileWrite(m_WD + TOTAL_FILE, false, totalXml, ref err);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>The XML of one session's statistics.</summary>
        public string GetStatisObjXML(StatisInfo s)
        {
            return ToXml(new XmlSerializer(typeof(StatisInfo)), s);
        }

        private static string ToXml(XmlSerializer ser, object o)
        {
            XmlWriterSettings set = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(ms, set))
                    ser.Serialize(w, o);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
