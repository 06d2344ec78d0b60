using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace BLL
{
    /// <summary>
    /// Reads and writes one Model class as XmlSerializer XML. GetObject and GetDataFromObject are
    /// also called by reflection (TransEMVProcess.GetEMVObjectByDataType): keep them single.
    /// </summary>
    public abstract class XmlData<T> where T : class, new()
    {
        class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }

        /// <summary>The object of the XML text, null on failure.</summary>
        public T GetObject(string xml, bool bTrim)
        {
            try
            {
                if (xml == null)
                    return null;
                if (bTrim)
                    xml = xml.Trim(' ', '\t', '\r', '\n', '\0', '\uFEFF');
                XmlSerializer ser = new XmlSerializer(typeof(T));
                using (StringReader sr = new StringReader(xml))
                {
                    return (T)ser.Deserialize(sr);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The XML text of the object, "" on failure.</summary>
        public string GetDataFromObject(object o)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                using (StringWriter sw = new Utf8StringWriter())
                {
                    ser.Serialize(sw, o);
                    return sw.ToString();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Reads the file (decrypted when encrypted). Missing or empty: a new object, or null with err.</summary>
        protected T ReadFile(ref string err, string path, bool bNewWhenMissing)
        {
            string text = "";
            if (File.Exists(path))
            {
                if (!Utils.Utils.FileRead(path, ref text))
                {
                    err = "Error reading file '" + path + "'";
                    return null;
                }
            }
            if (text.Trim(' ', '\t', '\r', '\n', '\0', '\uFEFF') == "")
            {
                if (bNewWhenMissing)
                    return new T();
                err = "File '" + path + "' is not exists or empty";
                return null;
            }
            T obj = GetObject(text, true);
            if (obj == null)
                err = "Error converting data of file '" + path + "'";
            return obj;
        }

        protected bool WriteFile(T obj, out string err, string path)
        {
            err = "";
            string text = GetDataFromObject(obj);
            if (text == "")
            {
                err = "Error converting data to file '" + path + "'";
                return false;
            }
            return Utils.Utils.FileWrite(path, false, text, ref err);
        }
    }
}
