/*
 * Named integer codes for session results, connection errors, header message codes and application
 * message ids, blacklist and download states, and saved session stages. The explicit values are
 * what other code casts and compares; TransError.GetReasonCodeText, for example, switches on
 * ReasonFailed values cast to int. Changing a number therefore changes meaning wherever that value
 * is stored or matched.
 */
namespace TransStructures
{
    /// <summary>Result of a session: done (0) or an error code (1-9).</summary>
    public enum TransReturnCode
    {
        TransOK = 0,
        TransExit = 1,
        TransCommFail = 2,
        TerminateByUser = 3,
        TransFailContent = 4,
        /// <summary>
        /// The values 5 to 8 have no name.
        /// </summary>
        trUnknownError = 9
    }

    /// <summary>
    /// With no explicit values, the members number 0 to 5 in declaration order, so reordering them
    /// changes their values.
    /// </summary>
    public enum ConnectError
    {
        SessionClosed,
        ReceiveTimeout,
        SendFailed,
        CertificateError,
        ConnectFailed,
        ReceiveFailed
    }

    /// <summary>Message codes of the end / failed session messages.</summary>
    public enum MsgType
    {
        EndSession = 104,
        FaildSession = 105
    }

    /// <summary>Message codes of the header (TransHdr.MessageCode).</summary>
    public enum MsgCode
    {
        ConnectionRejection_101 = 101,
        ApproveDisconnection_102 = 102,
        TransactionSendMsg_1000 = 1000,
        TransactionCheckingMsg_1400 = 1400,
        TransactionInquiryReq_1500 = 1500,
        Manpik_1600 = 1600,
        ParamsGen_1700 = 1700,
        DownloadReq_1800 = 1800,
        ConnectionReq_2000 = 2000,
        TransactionReportRsp_3000 = 3000,
        CheckingCode_9999 = 9999
    }

    /// <summary>Application message ids of the header body (TransHdrBody.AppMsgId).</summary>
    public enum AppMsgID
    {
        Transactions_1001 = 1001,
        DynamicMishudarMasof_1002 = 1002,
        ParammClalim_1003 = 1003,
        RavSapak_1004 = 1004,
        Tkefim1_1059 = 1059,
        Tkefim2_1060 = 1060,
        Tkefim3_1061 = 1061,
        Tkefim4_1062 = 1062,
        Tkefim5_1063 = 1063,
        Tkefim6_1064 = 1064,
        Tkefim7_1065 = 1065,
        Tkefim8_1066 = 1066,
        /// <summary>
        /// These names repeat the values of Tkefim1_1059 to Tkefim8_1066 one for one. They compare
        /// equal, and ToString on such a value may return either name.
        /// </summary>
        Halvaa = 1059,
        Haavara = 1060,
        ChuvZichuy = 1061,
        PniyaZichuy = 1062,
        TransKredit = 1063,
        TransIska = 1064,
        TransIskaPisa = 1065,
        ZiheuLakoach = 1066,
        TransactionsHeader_1401 = 1401,
        Transactions_1402 = 1402,
        AmountsCheck_1403 = 1403,
        FileChanged_1404 = 1404,
        TransactionInquiryReq_1501 = 1501,
        TransactionInquiryRsp_1502 = 1502,
        /// <summary>
        /// This has the same number as MsgCode.Manpik_1600, but the two are different types and
        /// need a cast to be compared.
        /// </summary>
        NegTxtComplete_1600 = 1600,
        NegTxt_1601 = 1601,
        RemoveBin_1602 = 1602,
        AddCardBin_1603 = 1603,
        ModelBin_1604 = 1604,
        NegBinComplete_1605 = 1605,
        PinPadParamsReq_1701 = 1701,
        PinPadParams_1702 = 1702,
        CAKeys_1703 = 1703,
        BinTable_1704 = 1704,
        DownloadReq_1801 = 1801,
        DownloadComplete_1802 = 1802,
        DownloadFileReq_1803 = 1803,
        DownloadReceiveFile_1804 = 1804,
        /// <summary>
        /// This shares 1804 with DownloadReceiveFile_1804, and the two 9000 members below likewise
        /// share one value, so a switch cannot have a separate case for each.
        /// </summary>
        DownloadReqAuth_1804 = 1804,
        ConnectionReq_2000 = 2000,
        AuthComplete_9000 = 9000,
        TransactionsReport_9000 = 9000,
        CheckingCode_9999 = 9999
    }

    /// <summary>
    /// GetReasonCodeText has text only for these three values and returns "" for any other.
    /// </summary>
    public enum ReasonFailed
    {
        NoFuther_1 = 1,
        NewRetailer_1023 = 1023,
        NewBlackList_9999 = 9999
    }

    /// <summary>Which blacklist is being received (kept in JENR to resume).</summary>
    public enum NegRestartCode
    {
        Reset = 0,
        BlackList = 1,
        White = 2,
        Black = 3
    }

    /// <summary>Stage saved in DATA.FinishTransac; index of AshEMVCodes.FinishTransacDesc.</summary>
    public enum DataFinishTransac
    {
        /// <summary>
        /// The seven values 0 to 6 index the seven entries of FinishTransacDesc, so a new stage
        /// needs a matching entry there.
        /// </summary>
        Command = 0,
        Connect = 1,
        UpdateParamam = 2,
        SendNeg = 3,
        PinPadParam = 4,
        UpdateFromDonwLoad = 5,
        Done = 6
    }

    /// <summary>Update type of a 1804 download block.</summary>
    public enum FileTypeDN
    {
        NewFile = 1,
        DataFile = 2,
        NoChange = 3,
        SameFile = 4,
        DownloadComplete = 5
    }

    public enum LastBlock
    {
        More = 0,
        Flush = 1
    }

    /// <summary>Line of the progress window a text goes to (see TransEMVForm).</summary>
    public enum FontStyle
    {
        Regular = 0,
        Italic = 1,
        Bold = 2,
        BoldItalic = 11,
        ItalicSmall = 12
    }

    public enum ProcState
    {
        None = 0
    }
}
