/*
 * Reads transaction records one line at a time, decodes each from base64, checks its fixed fields
 * and fills a clsISO; it can also build a record back from a clsISO. openR must run first: it sets
 * status and opens the reader that readAndConvert uses until closeR releases it. Each public
 * method clears sException and leaves the reason there on failure, beside a negative code.
 */
using System;
using System.IO;
using System.Text;
using TransStructures;

namespace EmvTran
{
    /// <summary>
    /// Reads the transaction file (folderName + fileName): one record a line, each a base64 string
    /// whose decoded ASCII text is a fixed-width record:
    /// UID 23 | MTI 4 | PAN 19 | TranType 2 | Amount 12 | Track2 37 | Currency 3 | Solek 2.
    /// </summary>
    public class clsTran
    {
        private const int LEN_UID = 23, LEN_MTI = 4, LEN_PAN = 19, LEN_TYPE = 2, LEN_AMOUNT = 12,
            LEN_TRACK2 = 37, LEN_CURRENCY = 3, LEN_SOLEK = 2;
        /// <summary>
        /// 23+4+19+2+12+37+3+2 = 102 bytes, so a valid line is the 136-character base64 of a
        /// 102-byte record.
        /// </summary>
        private const int REC_LEN = LEN_UID + LEN_MTI + LEN_PAN + LEN_TYPE + LEN_AMOUNT + LEN_TRACK2 + LEN_CURRENCY + LEN_SOLEK;

        public string retailerNum = "";
        public string fileName = "tran.txt";
        public string folderName = "";
        /// <summary>0 ok, -6 file missing, -1 other error.</summary>
        public int status;
        public string sException = "";
        private StreamReader m_Reader;

        public void openR()
        {
            // Releases any reader left from an earlier open, so calling openR twice does not leave
            // the first stream open.
            closeR();
            sException = "";
            string path = folderName + fileName;
            try
            {
                if (!File.Exists(path))
                {
                    status = -6;
                    return;
                }
                m_Reader = new StreamReader(path, Encoding.ASCII);
                status = 0;
            }
            catch (Exception e)
            {
                sException = e.Message;
                status = -1;
            }
        }

        public void closeR()
        {
            if (m_Reader != null)
            {
                m_Reader.Close();
                m_Reader = null;
            }
        }

        /// <summary>
        /// Reads the next non-empty line and converts it. At the end: data null, rec "", 0.
        /// </summary>
        public int readAndConvert(ref string rec, ref byte[] data, ref clsISO iso)
        {
            sException = "";
            if (m_Reader == null)
            {
                sException = "Transaction file is not open";
                return -9;
            }
            try
            {
                string line;
                // Blank or whitespace-only lines are skipped, so trailing empty lines end the file
                // rather than yield a bad record.
                while ((line = m_Reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line != "")
                    {
                        // rec gets the line even when the conversion below fails, so the caller
                        // can report the bad record.
                        rec = line;
                        return convertTranRecord(line, ref data, ref iso);
                    }
                }
            }
            catch (Exception e)
            {
                sException = e.Message;
                return -10;
            }
            // End of file also returns 0, like a good record; callers tell them apart by data
            // being null. iso is left unchanged here.
            rec = "";
            data = null;
            return 0;
        }

        /// <summary>
        /// Decodes and checks one record, fills iso (PAN and track 2 masked), data = the decoded
        /// bytes. 0 ok, below 0 a bad record.
        /// </summary>
        public int convertTranRecord(string rec, ref byte[] data, ref clsISO iso)
        {
            sException = "";
            byte[] buf;
            try
            {
                // Null becomes an empty string, which decodes to zero bytes and then fails the
                // length check with -2.
                buf = Convert.FromBase64String((rec ?? "").Trim());
            }
            catch (Exception e)
            {
                sException = e.Message;
                return -1;
            }
            // Checking the byte length first keeps every Cut below in range, since ASCII decoding
            // gives one char per byte.
            if (buf.Length != REC_LEN)
            {
                sException = "Record length " + buf.Length + " instead of " + REC_LEN;
                return -2;
            }
            string s = Encoding.ASCII.GetString(buf);
            int pos = 0;
            string uid = Cut(s, ref pos, LEN_UID);
            string mti = Cut(s, ref pos, LEN_MTI);
            // PAN and track 2 may carry space padding, as convertFromIso writes them, so they are
            // trimmed before the checks and the masking.
            string pan = Cut(s, ref pos, LEN_PAN).Trim();
            string tranType = Cut(s, ref pos, LEN_TYPE);
            string amount = Cut(s, ref pos, LEN_AMOUNT);
            string track2 = Cut(s, ref pos, LEN_TRACK2).Trim();
            string currency = Cut(s, ref pos, LEN_CURRENCY);
            string solek = Cut(s, ref pos, LEN_SOLEK);

            // Checks run in field order and stop at the first failure, each with its own code from
            // -3 to -8.
            if (!MsgUtils.IsDigits(mti))
                return Fail(-3, "MTI", mti);
            // The PAN value itself is left out of the message; fewer than 12 digits is rejected.
            if (pan.Length < 12 || !MsgUtils.IsDigits(pan))
                return Fail(-4, "PAN", "");
            // Only the type codes "00" and "20" pass; StatisInfo.SetSolek counts "20" as debit and
            // any other as credit.
            if (tranType != "00" && tranType != "20")
                return Fail(-5, "TranType", tranType);
            if (!MsgUtils.IsDigits(amount))
                return Fail(-6, "Amount", amount);
            if (!MsgUtils.IsDigits(currency))
                return Fail(-7, "Currency", currency);
            if (!MsgUtils.IsDigits(solek))
                return Fail(-8, "Solek", solek);

            if (iso == null)
                iso = new clsISO();
            iso.uid = uid;
            iso.mti_00.value = mti;
            iso.pan_02.value = MaskPan(pan);
            iso.tranType_03.value = tranType;
            iso.transAmount_04.value = amount;
            iso.track2Data_35.value = MaskTrack2(track2);
            iso.currency_49.value = currency;
            iso.messageSpecs_59.solek.value = solek;
            data = buf;
            return 0;
        }

        /// <summary>
        /// Builds a record from iso's fields as they are and returns its base64 in rec. 0 ok,
        /// below 0 when a field does not fit.
        /// </summary>
        public int convertFromIso(clsISO iso, ref string rec)
        {
            sException = "";
            if (iso == null)
            {
                sException = "No record";
                return -1;
            }
            StringBuilder sb = new StringBuilder();
            // Fields are written in record order; || stops at the first field that is too long,
            // leaving sb holding only the fields before it.
            if (!Put(sb, iso.uid, LEN_UID, false) || !Put(sb, iso.mti_00.value, LEN_MTI, true)
                || !Put(sb, iso.pan_02.value, LEN_PAN, false) || !Put(sb, iso.tranType_03.value, LEN_TYPE, true)
                || !Put(sb, iso.transAmount_04.value, LEN_AMOUNT, true) || !Put(sb, iso.track2Data_35.value, LEN_TRACK2, false)
                || !Put(sb, iso.currency_49.value, LEN_CURRENCY, true) || !Put(sb, iso.messageSpecs_59.solek.value, LEN_SOLEK, true))
            {
                // sb.Length is then the offset of the failing field: a too-long MTI gives "Field
                // at 23 does not fit".
                sException = "Field " + (sb.Length == 0 ? "UID" : "at " + sb.Length) + " does not fit";
                return -2;
            }
            rec = Convert.ToBase64String(Encoding.ASCII.GetBytes(sb.ToString()));
            return 0;
        }

        private int Fail(int code, string field, string value)
        {
            sException = "Bad " + field + (value != "" ? " '" + value + "'" : "");
            return code;
        }

        private static string Cut(string s, ref int pos, int len)
        {
            string r = s.Substring(pos, len);
            pos += len;
            return r;
        }

        /// <summary>
        /// Numeric fields are padded left with '0' and text fields right with ' ', so "15" in the
        /// 12-wide amount becomes "000000000015".
        /// </summary>
        private static bool Put(StringBuilder sb, string v, int len, bool number)
        {
            v = v ?? "";
            if (v.Length > len)
                return false;
            sb.Append(number ? v.PadLeft(len, '0') : v.PadRight(len, ' '));
            return true;
        }

        /// <summary>Every digit but the first 6 and the last 4 becomes '*'.</summary>
        private static string MaskPan(string pan)
        {
            char[] c = pan.ToCharArray();
            // For a 16-digit PAN, positions 6..11 become '*', keeping six leading and four
            // trailing digits; a 12-digit PAN loses only two, and 10 or fewer none.
            for (int i = 6; i < c.Length - 4; i++)
                c[i] = '*';
            return new string(c);
        }

        /// <summary>The PAN part masked like MaskPan, everything after '=' becomes '*'.</summary>
        private static string MaskTrack2(string track2)
        {
            // With no '=' the whole value is masked as a PAN; otherwise the part before it is
            // masked by MaskPan and every char after it becomes '*', keeping the length.
            int sep = track2.IndexOf('=');
            if (sep < 0)
                return MaskPan(track2);
            return MaskPan(track2.Substring(0, sep)) + "=" + new string('*', track2.Length - sep - 1);
        }
    }
}
