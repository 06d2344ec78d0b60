using System;
using System.Text;

namespace TransStructures
{
    /// <summary>Totals of the terminal (t) and of the host (h) in an amounts check reply.</summary>
    public class SessionInfo
    {
        public long tNumRecs;
        public long hNumRecs;
        public long tCreditSums;
        public long hCreditSums;
        public long tDebitSums;
        public long hDebitSums;
    }

    /// <summary>
    /// Amounts check reply (1404): Status 1 ('0' = totals match) | SessionNumber 8 | tNumRecs 8 |
    /// hNumRecs 8 | tCreditSums 14 | hCreditSums 14 | tDebitSums 14 | hDebitSums 14.
    /// </summary>
    public class TransactionOKResponse
    {
        public long SessionNumber;
        public SessionInfo SessionInfo = new SessionInfo();
        bool m_OK;

        /// <summary>null when d is short or not digits.</summary>
        public static TransactionOKResponse CreateIfMatch(byte[] d)
        {
            TransactionOKResponse r = new TransactionOKResponse();
            SessionInfo si = r.SessionInfo;
            int pos = 0;
            long status;
            if (!MsgUtils.ReadNum(d, ref pos, 1, out status) || !MsgUtils.ReadNum(d, ref pos, 8, out r.SessionNumber)
                || !MsgUtils.ReadNum(d, ref pos, 8, out si.tNumRecs) || !MsgUtils.ReadNum(d, ref pos, 8, out si.hNumRecs)
                || !MsgUtils.ReadNum(d, ref pos, 14, out si.tCreditSums) || !MsgUtils.ReadNum(d, ref pos, 14, out si.hCreditSums)
                || !MsgUtils.ReadNum(d, ref pos, 14, out si.tDebitSums) || !MsgUtils.ReadNum(d, ref pos, 14, out si.hDebitSums))
                return null;
            r.m_OK = status == 0;
            return r;
        }
        /// <summary>True when the host's totals match the terminal's.</summary>
        public bool bOK()
        {
            return m_OK;
        }
    }

    /// <summary>Session report reply (1502): the report text.</summary>
    public class TransactionReportRsp
    {
        public string ReportText = "";
        public static TransactionReportRsp CreateIfMatch(byte[] d, Encoding enc)
        {
            if (d == null)
                return null;
            return new TransactionReportRsp { ReportText = (enc ?? Encoding.UTF8).GetString(d) };
        }
    }

    /// <summary>
    /// A blacklist block (1600). Not complete: Gen 6 | LastBlock 1 ('1' last) | Count 5, then Count
    /// records; complete: records only. A record is GetDataLength() bytes (card number as packed
    /// BCD in 10 bytes, right-padded with 0xF, then the list type byte).
    /// </summary>
    public class NegResponseData
    {
        public static int NegSmallLen = 12;
        /// <summary>The records as uppercase hex, 2 chars a byte.</summary>
        public string Data = "";
        public int HostBlackListGen;
        public bool LastBlock;

        public static int GetDataLength()
        {
            return 11;
        }
        public NegResponseData(byte[] d, bool complete)
        {
            if (d == null)
                d = new byte[0];
            int pos = 0;
            int count = d.Length / GetDataLength();
            if (!complete)
            {
                long gen, last, n;
                if (!MsgUtils.ReadNum(d, ref pos, 6, out gen) || !MsgUtils.ReadNum(d, ref pos, 1, out last) || !MsgUtils.ReadNum(d, ref pos, 5, out n))
                    throw new FormatException("Bad blacklist block header");
                HostBlackListGen = (int)gen;
                LastBlock = last == 1;
                count = Math.Min((int)n, (d.Length - NegSmallLen) / GetDataLength());
            }
            else
                LastBlock = true;
            Data = count == 0 ? "" : BitConverter.ToString(d, pos, count * GetDataLength()).Replace("-", "");
        }
    }

    /// <summary>PIN-pad file reply (1702-1704): DataHash 64 (SHA-256 of ParamData, hex) | ParamData.</summary>
    public class PinPadRspMsg
    {
        public string DataHash = "";
        public string ParamData = "";
        /// <summary>null when data is shorter than the hash.</summary>
        public static PinPadRspMsg CreateIfMatch(string data)
        {
            if (data == null || data.Length < 64)
                return null;
            return new PinPadRspMsg { DataHash = data.Substring(0, 64), ParamData = data.Substring(64) };
        }
    }

    /// <summary>
    /// A download block (1804): UpdateType 2 | BlockNumber 6 | LastBlock 1 | FileName 40, then the
    /// file bytes.
    /// </summary>
    public class DownloadReceiveFile_1804
    {
        const int HeaderLen = 49;
        public int UpdateType;
        public int BlockNumber;
        public int LastBlock;
        public string FileName = "";
        public byte[] Data;

        /// <summary>null when short or the numbers are not digits.</summary>
        public static DownloadReceiveFile_1804 CreateIfMatch(string data, byte[] buf)
        {
            if (data == null || data.Length < HeaderLen || buf == null || buf.Length < HeaderLen || !MsgUtils.IsDigits(data.Substring(0, 9)))
                return null;
            DownloadReceiveFile_1804 r = new DownloadReceiveFile_1804();
            r.UpdateType = MsgUtils.ToInt(data, 0, 2);
            r.BlockNumber = MsgUtils.ToInt(data, 2, 6);
            r.LastBlock = MsgUtils.ToInt(data, 8, 1);
            r.FileName = data.Substring(9, 40).Trim();
            r.Data = new byte[buf.Length - HeaderLen];
            Array.Copy(buf, HeaderLen, r.Data, 0, r.Data.Length);
            return r;
        }
    }
}
