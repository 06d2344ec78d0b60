/*
 * Builds the outgoing request messages, each a fixed-width text body behind the shared header.
 * Each subclass sets the message code, app id and message id in its constructor and overrides
 * BuildText. TransRequestMsg.BuildData turns that text into ASCII bytes. TransEMVMsg.ToString
 * calls BuildData at send time, so public fields set after construction (StartBlockNo, the hashes,
 * the file fields) still reach the wire. AuthMsg and TransBatchMsg fill BufData directly instead,
 * and TransactionBodyMsg writes bytes itself because raw record bytes follow their lengths.
 */
using System;
using System.IO;
using System.Text;
using Model;

namespace TransStructures
{
    /// <summary>A request: code and app id set, data built as ASCII text at send time.</summary>
    public abstract class TransRequestMsg : TransEMVMsg
    {
        /// <summary>
        /// The base constructor creates Header and HeaderBody first, so HeaderBody is ready here to
        /// receive the app id.
        /// </summary>
        protected TransRequestMsg(int code, int appId, int msgId)
            : base(code, msgId)
        {
            HeaderBody.AppMsgId = appId;
        }
        /// <summary>The ASCII text of the data; null for none.</summary>
        protected virtual string BuildText()
        {
            return null;
        }
        protected override byte[] BuildData()
        {
            string s = BuildText();
            // A null from BuildText falls back to BufData, so subclasses that store their bytes
            // directly keep them. AckMsg never sets BufData, so its body is only the 16-char
            // header body.
            return s == null ? BufData : Encoding.ASCII.GetBytes(s);
        }
        protected static string Num(long v, int len)
        {
            // Drops the sign and keeps the rightmost len digits. For example, Num(1234567, 6)
            // gives "234567" and Num(42, 4) gives "0042".
            return MsgUtils.Num(v, len);
        }
        protected static string Str(string s, int len)
        {
            // Pads with spaces on the right and cuts to len; null becomes all spaces. For example,
            // Str("AB", 4) gives "AB  ".
            return MsgUtils.Str(s, len);
        }
    }

    /// <summary>Acknowledges a reply (same code, app id and sequence); no data.</summary>
    public class AckMsg : TransRequestMsg
    {
        public AckMsg(int code, int appId, int msgId, int seq)
            : base(code, appId, msgId)
        {
            // The ack carries the sequence of the reply it answers, and the caller supplies the
            // message id.
            HeaderBody.MsgSeq = seq;
        }
    }

    /// <summary>Authorization request (2000): the caller's bytes as they are.</summary>
    public class AuthMsg : TransRequestMsg
    {
        /// <summary>
        /// Takes NegResponseData.NegSmallLen (12) when this type initializes.
        /// </summary>
        public static int NegSmallLen = NegResponseData.NegSmallLen;
        public AuthMsg(int code, int appId, byte[] inData)
            : base(code, appId, 0)
        {
            // Keeps the caller's array itself, so later changes to it show up in what is sent.
            BufData = inData;
        }
    }

    /// <summary>Session start (1000/1001): the XML of JENRInfo (UTF8).</summary>
    public class TransBatchMsg : TransRequestMsg
    {
        public TransBatchMsg(int code, int appId, JENRInfo jenr, StartInfo start, bool ws, ref string err)
            : base(code, appId, 0)
        {
            // An empty result counts as failure. err is set, but the message is still built, with
            // empty data.
            string xml = new BLL.JENR().GetDataFromObject(jenr);
            if (xml == "")
                err = "JENR data could not be written as XML";
            BufData = Encoding.UTF8.GetBytes(xml);
        }
    }

    /// <summary>Transactions header (1401): Retailer 10 | FileNumber 6 | DateOpenFile yyyyMMdd.</summary>
    public class TransactionHeaderMsg : TransRequestMsg
    {
        public int FileNumber;
        public DateTime DateOpenFile;
        long m_Retailer;
        public TransactionHeaderMsg(int code, int appId, int msgId, DataInfo data, StartInfo start)
            : base(code, appId, msgId)
        {
            m_Retailer = start.RetailerNumber;
            FileNumber = data.FileNumber;
            // DateTime.MinValue stands for no date, so today is sent instead.
            DateOpenFile = data.FileOpenDate == DateTime.MinValue ? DateTime.Today : data.FileOpenDate;
        }
        protected override string BuildText()
        {
            // For example, retailer 1234 and file 7 give "0000001234000007" followed by the eight
            // date digits, 24 chars in all.
            return Num(m_Retailer, 10) + Num(FileNumber, 6) + DateOpenFile.ToString("yyyyMMdd");
        }
    }

    /// <summary>One transaction record (decoded bytes).</summary>
    public class TransactionsRecordsData
    {
        public byte[] Data;
        public TransactionsRecordsData(byte[] rec)
        {
            Data = rec;
        }
    }

    /// <summary>
    /// A block of transactions (1402): BodyCount 4 | Count 4 | BlockTotal 14, then per record
    /// RecLen 4 + the record bytes.
    /// </summary>
    public class TransactionBodyMsg : TransRequestMsg
    {
        public long BlockTotal;
        public TransactionsRecordsData[] RecordsData;
        int m_BodyCount;
        int m_Count;
        public TransactionBodyMsg(int code, int appId, int msgId, int maxInBlock, int bodyCount)
            : base(code, appId, msgId)
        {
            // Callers fill these slots themselves, and count in CreateBuffData must not exceed
            // maxInBlock, or the loop in BuildData runs past the array.
            RecordsData = new TransactionsRecordsData[maxInBlock];
            m_BodyCount = bodyCount;
        }
        /// <summary>Takes the first count records (len: their total bytes) into the data.</summary>
        public void CreateBuffData(int count, int len)
        {
            // m_Count must be set before BuildData, because the loop reads exactly that many
            // slots. ToString rebuilds later with the same count.
            m_Count = count;
            BufData = BuildData();
        }
        protected override byte[] BuildData()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // A 22-char ASCII prefix; BlockTotal is whatever the caller set before building.
                byte[] b = Encoding.ASCII.GetBytes(Num(m_BodyCount, 4) + Num(m_Count, 4) + Num(BlockTotal, 14));
                ms.Write(b, 0, b.Length);
                for (int i = 0; i < m_Count; i++)
                {
                    // An empty or null slot is still written, as length "0000" with no bytes after
                    // it.
                    byte[] rec = RecordsData[i] == null || RecordsData[i].Data == null ? new byte[0] : RecordsData[i].Data;
                    b = Encoding.ASCII.GetBytes(Num(rec.Length, 4));
                    ms.Write(b, 0, b.Length);
                    ms.Write(rec, 0, rec.Length);
                }
                // For example, two records of 5 and 3 bytes give 22 + (4 + 5) + (4 + 3) = 38
                // bytes.
                return ms.ToArray();
            }
        }
    }

    /// <summary>Amounts check (1403): NumberOfRec 8 | TotalCreditTransSum 14 | TotalDebitTransSum 14.</summary>
    public class TransactionCheckingMsg : TransRequestMsg
    {
        public int NumberOfRec;
        public long TotalCreditTransSum;
        public long TotalDebitTransSum;
        public TransactionCheckingMsg(int code, int appId)
            : base(code, appId, 0)
        {
        }
        /// <summary>Counts a record; a refund ("20") adds to the debit sum, others to the credit sum.</summary>
        public void SetTotalTransSum(string tranType, string amount)
        {
            long v;
            // Every call counts a record, even when the amount does not parse.
            NumberOfRec++;
            // A null or non-numeric amount adds 0; surrounding spaces are trimmed first.
            long.TryParse((amount ?? "").Trim(), out v);
            // For example, ("20", "150") then ("01", "100") gives NumberOfRec 2,
            // TotalDebitTransSum 150 and TotalCreditTransSum 100.
            if (tranType == "20")
                TotalDebitTransSum += v;
            else
                TotalCreditTransSum += v;
        }
        protected override string BuildText()
        {
            // 36 chars: 8 + 14 + 14.
            return Num(NumberOfRec, 8) + Num(TotalCreditTransSum, 14) + Num(TotalDebitTransSum, 14);
        }
    }

    /// <summary>Session report request (1500/1501): SessionNumber 8 | Date yyyyMMdd | Retailer 10.</summary>
    public class TransactionReportReq : TransRequestMsg
    {
        long m_Session;
        DateTime m_Date;
        long m_Retailer;
        public TransactionReportReq(int msgId, long sessionNumber, DateTime date, long retailer)
            : base((int)MsgCode.TransactionInquiryReq_1500, (int)AppMsgID.TransactionInquiryReq_1501, msgId)
        {
            m_Session = sessionNumber;
            m_Date = date;
            m_Retailer = retailer;
        }
        protected override string BuildText()
        {
            // 26 chars; the date is written as eight digits.
            return Num(m_Session, 8) + m_Date.ToString("yyyyMMdd") + Num(m_Retailer, 10);
        }
    }

    /// <summary>Blacklist request (1600/1601): Retailer 10 | Gen 8 | RestartCode 1 | StartBlockNo 8 | BlockSize 6.</summary>
    public class NegRequestMsg : TransRequestMsg
    {
        public int RestartCode;
        /// <summary>
        /// Starts at 0. Because BuildText reads it at send time, the caller can advance it between
        /// sends of the same message.
        /// </summary>
        public int StartBlockNo;
        long m_Retailer;
        int m_Gen;
        int m_BlockSize;
        public NegRequestMsg(int code, int appId, StartInfo start, int gen, int restartCode)
            : base(code, appId, 0)
        {
            m_Retailer = start.RetailerNumber;
            m_Gen = gen;
            // The block size comes from StartInfo and is written in 6 digits.
            m_BlockSize = start.GetNegBlockValue();
            RestartCode = restartCode;
        }
        protected override string BuildText()
        {
            // RestartCode gets a single digit, so a value such as 12 is sent as "2".
            return Num(m_Retailer, 10) + Num(m_Gen, 8) + Num(RestartCode, 1) + Num(StartBlockNo, 8) + Num(m_BlockSize, 6);
        }
    }

    /// <summary>PIN-pad parameters request (1700/1701): Retailer 10 | the three hashes, 64 each.</summary>
    public class PinPadParamsReqMsg : TransRequestMsg
    {
        /// <summary>
        /// Unset hashes go out as 64 spaces each.
        /// </summary>
        public string PinPadParamsHash = "";
        public string CAKeysHash = "";
        public string BinHash = "";
        long m_Retailer;
        public PinPadParamsReqMsg(int msgId, StartInfo start)
            : base((int)MsgCode.ParamsGen_1700, (int)AppMsgID.PinPadParamsReq_1701, msgId)
        {
            m_Retailer = start.RetailerNumber;
        }
        protected override string BuildText()
        {
            // 202 chars: 10 + 3 × 64.
            return Num(m_Retailer, 10) + Str(PinPadParamsHash, 64) + Str(CAKeysHash, 64) + Str(BinHash, 64);
        }
    }

    /// <summary>Download list request (1800/1801): Retailer 10.</summary>
    public class DownloadReqMsg_1801 : TransRequestMsg
    {
        long m_Retailer;
        public DownloadReqMsg_1801(int msgId, StartInfo start)
            : base((int)MsgCode.DownloadReq_1800, (int)AppMsgID.DownloadReq_1801, msgId)
        {
            m_Retailer = start.RetailerNumber;
        }
        protected override string BuildText()
        {
            return Num(m_Retailer, 10);
        }
    }

    /// <summary>
    /// Download file request (1800/1803): Retailer 10 | FileName 40 | ManufId 10 | Model 10 |
    /// FileVersion 20 | FileLen 10 | FVV 64 | FvvType 10.
    /// </summary>
    public class DownloadFileReq_1803 : TransRequestMsg
    {
        public string FileName = "";
        public string ManufId = "";
        public string Model = "";
        public string FileVersion = "";
        /// <summary>
        /// FileLen is text, so it is space-padded on the right like the other fields, not
        /// zero-padded.
        /// </summary>
        public string FileLen = "";
        public string FVV = "";
        public string FvvType = "";
        long m_Retailer;
        public DownloadFileReq_1803(int msgId, StartInfo start)
            : base((int)MsgCode.DownloadReq_1800, (int)AppMsgID.DownloadFileReq_1803, msgId)
        {
            m_Retailer = start.RetailerNumber;
        }
        protected override string BuildText()
        {
            // 174 chars in all: 10 + 40 + 10 + 10 + 20 + 10 + 64 + 10.
            return Num(m_Retailer, 10) + Str(FileName, 40) + Str(ManufId, 10) + Str(Model, 10)
                + Str(FileVersion, 20) + Str(FileLen, 10) + Str(FVV, 64) + Str(FvvType, 10);
        }
    }

    /// <summary>'רב ספק' request between terminals (1000/1004): Retailer 10.</summary>
    public class RavSapakRequestMsg : TransRequestMsg
    {
        long m_Retailer;
        public RavSapakRequestMsg(int msgId, long retailer)
            : base((int)MsgCode.TransactionSendMsg_1000, (int)AppMsgID.RavSapak_1004, msgId)
        {
            // The retailer is passed in directly here rather than read from StartInfo.
            m_Retailer = retailer;
        }
        protected override string BuildText()
        {
            return Num(m_Retailer, 10);
        }
    }
}
