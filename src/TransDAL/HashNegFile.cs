using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using ModelInsideData;
using PRUtility;

namespace TransDAL
{
    /// <summary>
    /// Hashed blacklist file (NEG.bin, 1602.bin, ...): records of NegHashInfo.GetLength() bytes,
    /// HASH_LEN bytes of SHA1 of the card number followed by one list-type byte.
    /// </summary>
    public class HashNegFile
    {
        // A text record: 10 bytes of card number + 1 list-type byte, as hex.
        private const int TEXT_REC_LEN = 22;
        private string m_Path;
        private Stream m_Stream;
        public List<NegHashInfo> negRecs = new List<NegHashInfo>();

        public HashNegFile(string path)
        {
            m_Path = path;
        }

        /// <summary>
        /// Turns text records (22 hex chars: card number as packed BCD right-padded with F, then
        /// the list-type byte) into hashed records. Throws FormatException on a bad record.
        /// </summary>
        public static byte[] ConvertToHashData(string hexRecords)
        {
            if (string.IsNullOrEmpty(hexRecords))
                return new byte[0];
            if (hexRecords.Length % TEXT_REC_LEN != 0)
                throw new FormatException("Blacklist data length " + hexRecords.Length + " is not a multiple of " + TEXT_REC_LEN);
            int count = hexRecords.Length / TEXT_REC_LEN;
            byte[] result = new byte[count * NegHashInfo.GetLength()];
            using (SHA1 sha = SHA1.Create())
            {
                for (int i = 0; i < count; i++)
                {
                    string rec = hexRecords.Substring(i * TEXT_REC_LEN, TEXT_REC_LEN).ToUpperInvariant();
                    string card = rec.Substring(0, TEXT_REC_LEN - 2).TrimEnd('F');
                    if (card.Length == 0 || !TransStructures.MsgUtils.IsDigits(card))
                        throw new FormatException("Bad blacklist record " + (i + 1));
                    byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(card));
                    Array.Copy(hash, 0, result, i * NegHashInfo.GetLength(), NegHashInfo.HASH_LEN);
                    result[i * NegHashInfo.GetLength() + NegHashInfo.HASH_LEN] = Convert.ToByte(rec.Substring(TEXT_REC_LEN - 2, 2), 16);
                }
            }
            return result;
        }

        /// <summary>
        /// Read: the whole file (decrypted when encrypted) is read into memory. Write: create = a new
        /// file, else appends.
        /// </summary>
        public void OpenFile(bool create, FileAccess access)
        {
            CloseFile();
            if (access == FileAccess.Read)
                m_Stream = new MemoryStream(SecurityUtility.DecryptBytes(File.ReadAllBytes(m_Path)));
            else
                m_Stream = new FileStream(m_Path, create ? FileMode.Create : FileMode.Append, FileAccess.Write);
        }

        /// <summary>Reads all remaining records into negRecs.</summary>
        public void ReadRecords()
        {
            NegHashInfo rec;
            while ((rec = ReadNextRecord()) != null)
                negRecs.Add(rec);
        }

        /// <summary>Removes the first record of negRecs with this card hash; true when found.</summary>
        public bool FindNegCardAndRemove(string card)
        {
            int i = negRecs.FindIndex(r => string.Equals(r.CardNumber, card, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                return false;
            negRecs.RemoveAt(i);
            return true;
        }

        /// <summary>Next record, null at the end of the file.</summary>
        public NegHashInfo ReadNextRecord()
        {
            byte[] buf = new byte[NegHashInfo.GetLength()];
            int n = 0, r;
            while (n < buf.Length && (r = m_Stream.Read(buf, n, buf.Length - n)) > 0)
                n += r;
            if (n < buf.Length)
                return null;
            return new NegHashInfo
            {
                CardNumber = BitConverter.ToString(buf, 0, NegHashInfo.HASH_LEN).Replace("-", ""),
                ListType = buf[NegHashInfo.HASH_LEN]
            };
        }

        public void WriteRecord(NegHashInfo rec)
        {
            byte[] buf = new byte[NegHashInfo.GetLength()];
            for (int i = 0; i < NegHashInfo.HASH_LEN; i++)
                buf[i] = Convert.ToByte(rec.CardNumber.Substring(i * 2, 2), 16);
            buf[NegHashInfo.HASH_LEN] = rec.ListType;
            m_Stream.Write(buf, 0, buf.Length);
        }

        public void CloseFile()
        {
            if (m_Stream != null)
            {
                m_Stream.Close();
                m_Stream = null;
            }
        }
    }
}
