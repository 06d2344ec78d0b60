using System;
using System.IO;
using System.Text;

using ModelInsideData;
using PRUtility;

namespace TransDAL
{
    /// <summary>
    /// Text blacklist file (NEG.txt, 1602.txt, ...): records of 22 hex characters with no
    /// separator. Encrypted files are decrypted on read.
    /// </summary>
    public class NegFile
    {
        private const int REC_LEN = 22;
        private string m_Path;
        private string m_Text;
        private int m_Pos;
        private StreamWriter m_Writer;

        public NegFile(string path)
        {
            m_Path = path;
        }

        /// <summary>Read: the whole file into memory. Write: create = a new file, else appends.</summary>
        public void OpenFile(bool create, FileAccess access)
        {
            CloseFile();
            if (access == FileAccess.Read)
            {
                m_Text = Encoding.ASCII.GetString(SecurityUtility.DecryptBytes(File.ReadAllBytes(m_Path)));
                m_Text = m_Text.Replace("\r", "").Replace("\n", "");
                m_Pos = 0;
            }
            else
                m_Writer = new StreamWriter(new FileStream(m_Path, create ? FileMode.Create : FileMode.Append, FileAccess.Write), Encoding.ASCII);
        }

        /// <summary>Next record, null at the end of the file.</summary>
        public NegInfo ReadNextRecord()
        {
            if (m_Text == null || m_Pos + REC_LEN > m_Text.Length)
                return null;
            NegInfo rec = new NegInfo { CardNumber = m_Text.Substring(m_Pos, REC_LEN) };
            m_Pos += REC_LEN;
            return rec;
        }

        public void WriteRecord(NegInfo rec)
        {
            m_Writer.Write(rec.CardNumber);
        }

        public void CloseFile()
        {
            if (m_Writer != null)
            {
                m_Writer.Close();
                m_Writer = null;
            }
            m_Text = null;
        }
    }
}
