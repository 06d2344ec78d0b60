/*
 * Reads and writes the two fixed-width text blocks that open every message, and holds the table
 * that links each message code and app id pair to how a received message is handled. TransHdr is
 * 28 digits and TransHdrBody is 16 chars. Both write numbers through MsgUtils.Num, so an oversized
 * value keeps only its rightmost digits. Parsing uses MsgUtils.ToInt, which yields 0 for a short
 * or non-numeric field rather than throwing. MsgDetails entries are found with List.Find, so the
 * earlier entry wins when two match.
 */
using System;
using System.Collections.Generic;

namespace TransStructures
{
    /// <summary>
    /// Message header, 28 digits: MessageCode 4 | MessageID 6 | ReplyID 6 | Error 6 | BodyLength 6.
    /// </summary>
    public class TransHdr
    {
        public int MessageCode { get; set; }
        public int MessageID { get; set; }
        public int ReplyID { get; set; }
        /// <summary>"000000" is no error.</summary>
        public string Error { get; set; } = "000000";
        /// <summary>
        /// Counts the 16-char header body plus the data. TransEMVMsg.ToString sets it just before
        /// the header is written.
        /// </summary>
        public int BodyLength { get; set; }

        public TransHdr()
        {
        }
        /// <summary>
        /// s needs at least 22 chars, or Substring for Error throws; IsMatch guarantees 28. The
        /// numeric fields only fall back to 0.
        /// </summary>
        public TransHdr(string s)
        {
            MessageCode = MsgUtils.ToInt(s, 0, 4);
            MessageID = MsgUtils.ToInt(s, 4, 6);
            ReplyID = MsgUtils.ToInt(s, 10, 6);
            // Kept as text and not checked for digits.
            Error = s.Substring(16, 6);
            BodyLength = MsgUtils.ToInt(s, 22, 6);
        }
        public static int GetLength()
        {
            return 28;
        }
        /// <summary>True when s is exactly 28 digits.</summary>
        public static bool IsMatch(string s)
        {
            // For example, 27 digits, or 28 chars containing a space, return false.
            return s != null && s.Length == GetLength() && MsgUtils.IsDigits(s);
        }
        internal TransHdr Copy()
        {
            // A member-wise copy is a full copy here, because every property is an int or a
            // string.
            return (TransHdr)MemberwiseClone();
        }
        public override string ToString()
        {
            // Error is handled differently from the numbers. Null becomes "000000", a short value
            // is zero-padded on the left ("12" gives "000012"), and a long value keeps its first 6
            // chars.
            return MsgUtils.Num(MessageCode, 4) + MsgUtils.Num(MessageID, 6) + MsgUtils.Num(ReplyID, 6)
                + (Error ?? "").PadLeft(6, '0').Substring(0, 6) + MsgUtils.Num(BodyLength, 6);
        }
    }

    /// <summary>
    /// Start of every body, 16 chars: AppMsgId 4 | MsgSeq 4 | Compressed 1 | Reason 4 | FieldInErr 3.
    /// </summary>
    public class TransHdrBody
    {
        public int AppMsgId { get; set; }
        public int MsgSeq { get; set; }
        public bool Compressed { get; set; }
        public int Reason { get; set; }
        public int FieldInErr { get; set; }

        public TransHdrBody()
        {
        }
        /// <summary>
        /// A short or null s gives 0 for the missing fields and false for Compressed, with no
        /// exception.
        /// </summary>
        public TransHdrBody(string s)
        {
            AppMsgId = MsgUtils.ToInt(s, 0, 4);
            MsgSeq = MsgUtils.ToInt(s, 4, 4);
            // Only '1' at index 8 means compressed; any other char means not compressed.
            Compressed = s != null && s.Length > 8 && s[8] == '1';
            Reason = MsgUtils.ToInt(s, 9, 4);
            FieldInErr = MsgUtils.ToInt(s, 13, 3);
        }
        public static int GetLength()
        {
            return 16;
        }
        internal TransHdrBody Copy()
        {
            return (TransHdrBody)MemberwiseClone();
        }
        public override string ToString()
        {
            // For example, AppMsgId 1401 and MsgSeq 3, with the other fields at their defaults,
            // give "1401000300000000".
            return MsgUtils.Num(AppMsgId, 4) + MsgUtils.Num(MsgSeq, 4) + (Compressed ? "1" : "0")
                + MsgUtils.Num(Reason, 4) + MsgUtils.Num(FieldInErr, 3);
        }

        /// <summary>Known messages, ordered by message code (CheckNecessaryFiles relies on it).</summary>
        public static readonly List<MsgDetails> AppCode = new List<MsgDetails>
        {
            new MsgDetails(MsgCode.TransactionSendMsg_1000, AppMsgID.Transactions_1001),
            new MsgDetails(MsgCode.TransactionSendMsg_1000, AppMsgID.DynamicMishudarMasof_1002, "DynamicMishudarMasof", "DynamicMishudarMasofVer", "Version", typeof(BLL.DynamicMishudarMasof)),
            new MsgDetails(MsgCode.TransactionSendMsg_1000, AppMsgID.ParammClalim_1003, "ParammClalim", "ParammClalimVer", "Version", typeof(BLL.ParammClalim)),
            new MsgDetails(MsgCode.TransactionSendMsg_1000, AppMsgID.RavSapak_1004),
            Tkefim(AppMsgID.Tkefim1_1059, 1),
            Tkefim(AppMsgID.Tkefim2_1060, 2),
            Tkefim(AppMsgID.Tkefim3_1061, 3),
            Tkefim(AppMsgID.Tkefim4_1062, 4),
            Tkefim(AppMsgID.Tkefim5_1063, 5),
            Tkefim(AppMsgID.Tkefim6_1064, 6),
            Tkefim(AppMsgID.Tkefim7_1065, 7),
            Tkefim(AppMsgID.Tkefim8_1066, 8),
            new MsgDetails(MsgCode.TransactionCheckingMsg_1400, AppMsgID.TransactionsHeader_1401),
            new MsgDetails(MsgCode.TransactionCheckingMsg_1400, AppMsgID.Transactions_1402),
            new MsgDetails(MsgCode.TransactionCheckingMsg_1400, AppMsgID.AmountsCheck_1403),
            new MsgDetails(MsgCode.TransactionCheckingMsg_1400, AppMsgID.FileChanged_1404),
            new MsgDetails(MsgCode.TransactionCheckingMsg_1400, AppMsgID.AuthComplete_9000),
            new MsgDetails(MsgCode.TransactionInquiryReq_1500, AppMsgID.TransactionInquiryReq_1501),
            new MsgDetails(MsgCode.TransactionInquiryReq_1500, AppMsgID.TransactionInquiryRsp_1502),
            new MsgDetails(MsgCode.Manpik_1600, AppMsgID.NegTxtComplete_1600, "1604"),
            new MsgDetails(MsgCode.Manpik_1600, AppMsgID.NegTxt_1601),
            new MsgDetails(MsgCode.Manpik_1600, AppMsgID.RemoveBin_1602, "1602"),
            new MsgDetails(MsgCode.Manpik_1600, AppMsgID.AddCardBin_1603, "1603"),
            new MsgDetails(MsgCode.Manpik_1600, AppMsgID.ModelBin_1604, "1604"),
            new MsgDetails(MsgCode.Manpik_1600, AppMsgID.NegBinComplete_1605, "1604"),
            new MsgDetails(MsgCode.ParamsGen_1700, AppMsgID.PinPadParamsReq_1701),
            new MsgDetails(MsgCode.ParamsGen_1700, AppMsgID.PinPadParams_1702, "Config"),
            new MsgDetails(MsgCode.ParamsGen_1700, AppMsgID.CAKeys_1703, "CAKey"),
            new MsgDetails(MsgCode.ParamsGen_1700, AppMsgID.BinTable_1704, "BinTable"),
            new MsgDetails(MsgCode.DownloadReq_1800, AppMsgID.DownloadReq_1801),
            new MsgDetails(MsgCode.DownloadReq_1800, AppMsgID.DownloadComplete_1802),
            new MsgDetails(MsgCode.DownloadReq_1800, AppMsgID.DownloadFileReq_1803),
            new MsgDetails(MsgCode.DownloadReq_1800, AppMsgID.DownloadReceiveFile_1804),
            new MsgDetails(MsgCode.ConnectionReq_2000, AppMsgID.ConnectionReq_2000),
            new MsgDetails(MsgCode.TransactionReportRsp_3000, AppMsgID.TransactionsReport_9000),
            new MsgDetails(MsgCode.CheckingCode_9999, AppMsgID.CheckingCode_9999)
        };

        /// <summary>
        /// All eight Tkefim entries share code 1000, UpdateData "repeatTkefimManpik", field
        /// "FutureDate" and type BLL.Tkefim; only the file name "Tkefim1" to "Tkefim8" differs.
        /// </summary>
        static MsgDetails Tkefim(AppMsgID id, int n)
        {
            return new MsgDetails(MsgCode.TransactionSendMsg_1000, id, "Tkefim" + n, "repeatTkefimManpik", "FutureDate", typeof(BLL.Tkefim));
        }

        /// <summary>First entry of AppCode for this app id, null when none.</summary>
        public static MsgDetails MsgDetailsFindByMsgID(AppMsgID id)
        {
            // Matches on app id alone and ignores MsgCode, so if two entries share an app id, the
            // one earlier in AppCode is returned.
            return AppCode.Find(m => m.AppCode == id);
        }
    }

    /// <summary>
    /// What the code does with a received message: the file it is saved to (FileName + ".txt"),
    /// the JENRInfo field it updates (UpdateData) from the field FieldInDataType of the object
    /// DataType parses (a type with GetObject(string, bool) and GetDataFromObject(object)).
    /// </summary>
    public class MsgDetails
    {
        public MsgCode MsgCode;
        public AppMsgID AppCode;
        /// <summary>
        /// An empty name means the message is not saved to a file. Several 1600-code entries share
        /// "1604", so they go to the same file.
        /// </summary>
        public string FileName = "";
        public string UpdateData = "";
        public string FieldInDataType = "";
        /// <summary>
        /// null when the message is not parsed into an object.
        /// </summary>
        public Type DataType;

        /// <summary>
        /// The defaults ("" and null) let most entries give only the code pair.
        /// </summary>
        public MsgDetails(MsgCode code, AppMsgID appCode, string fileName = "", string updateData = "", string fieldInDataType = "", Type dataType = null)
        {
            MsgCode = code;
            AppCode = appCode;
            FileName = fileName;
            UpdateData = updateData;
            FieldInDataType = fieldInDataType;
            DataType = dataType;
        }
    }
}
