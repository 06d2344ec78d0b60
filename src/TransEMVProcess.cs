/*
 * Drives a terminal's batch exchange with a host over TCP and keeps the terminal's local files in
 * step with the replies. StartBatch takes a lock file and runs BatchByTerminal for each directory
 * that m_tranPtr yields, or for the one terminal. BatchByTerminal sends, in order, the 1000
 * parameters, the transactions (1400), the blacklist (1600), PIN pad (1700) and download (1800)
 * requests. Each request goes through StartMsgRequest, which repeats send, ProcessResponseMsg
 * (writing .txt, .bin and .xml files and JENR fields) and ACK until an ending reply arrives.
 * NegProcess and NegHashProcess then merge the blacklist pieces into the NEG files. Failures
 * gather in m_ResumeFailed and, through DATA's FinishTransac checkpoints, in a dump report, while
 * AuthReq separately connects, sends one 2000 message and disconnects.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.Linq;

using Utils;
using TransStructures;
using ModelInsideData;
using BLL;
using PRUtility;
using TransDAL;
using Model;
using TransModel;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using EmvTran;



namespace TransEMV
{
    /// <summary>
    /// The methods share state through fields rather than parameters: the open connection, the
    /// current m_tranPtr index, the host blacklist generation, the failure summary and the
    /// duplicate-run flag. Calls on one instance therefore see each other's effects, and a
    /// StartBatch or AuthReq call resets only some of that state.
    /// </summary>
    public class TransEMVProcess
    {
        /// <summary>
        /// File name that is appended to Cnf.LogDirectoryPath when no LogInfo was supplied, and the
        /// name that LogInfo.DeleteOldFilesByDate matches when it prunes old logs in StartBatch.
        /// </summary>
        public const string TransLogFile = "Trans.log";
        /// <summary>
        /// Every file path in the class is built from this property, so the resolution order
        /// matters: the current TranPTR terminal path when a TranPTR exists, then the directory
        /// given to the second constructor, then the configured working directory. Changing
        /// m_tranPtr.ind silently moves all reads and writes to another terminal's folder.
        /// </summary>
        private string CurWorkDirectory { get { 
            if (m_tranPtr.IsExist)
                return m_tranPtr.GetCurrentTerminalPath();
            if (this.m_WorkingDirectoryDLL != "")
                return this.m_WorkingDirectoryDLL;
            return Cnf.WorkingDirectory; }
        }
        /// <summary>
        /// Used only by SendTransactions, where IsSessionNumberReq can supply a session number and
        /// date and turn the run into a report-only request.
        /// </summary>
        private ApplicationArgs Args = new ApplicationArgs();
        /// <summary>
        /// Lock file created in the working directory by StartBatch; if it cannot be opened,
        /// another run is assumed and the duplicate-run or confirmation logic takes over.
        /// </summary>
        private const string BATCH_FILE_LOCK = "TransLock.txt";
        /// <summary>
        /// Full paths of the .txt files written by ProcessResponseMsg that still await encryption.
        /// They are encrypted and the list cleared when the next 9999 or UpdateData message is
        /// processed.
        /// </summary>
        private IList<string> listDataFilesToSecure = new List<string>();
        /// <summary>
        /// Comma-separated file names, without extension, for the single Received Files log line
        /// written at the end of StartBatch; it is filled only when no TranPTR exists.
        /// </summary>
        private string m_listDataFiles = "";
        private string m_WorkingDirectoryDLL = "";
        /// <summary>
        /// Receive directory for downloads; when non-empty, DownloadReq prefers it over
        /// Cnf.DownloadDirectory.
        /// </summary>
        private string m_DownloadDirectory = "";
        /// <summary>
        /// Path or name of the transaction file for this run, set by StartBatch; SendTransactions
        /// splits it into folder and name, and when it is null clsTran's own default name is used.
        /// </summary>
        private string m_TranFileToSend = "";
        /// <summary>
        /// Semicolon-joined raw records that failed conversion in web-service mode. When it is
        /// non-empty at the end of SendTransactions, the result becomes TransFailContent instead of
        /// TransOK.
        /// </summary>
        private string m_ContentData = "";

        /// <summary>
        /// When true, the text blacklist (NEG.txt and its 1602/1603/1604 .txt pieces) is kept
        /// alongside the binary one and NegProcess runs; when false, received text is not stored
        /// and ClearTempNegFile deletes NEG.txt and NEGMIN.txt.
        /// </summary>
        private bool NEG_TXT = false;
        /// <summary>
        /// Created lazily by ConnectHost and reused by later terminals in the same run; StartBatch
        /// and AuthReq disconnect it and set it to null so the next run reconnects.
        /// </summary>
        private TCPConnection tcpObject;
        /// <summary>
        /// True when the caller passed the records as a string (even an empty one) instead of
        /// naming a transaction file; it selects the record source in SendTransactions and which
        /// files get wiped.
        /// </summary>
        private bool m_bSendTranFlag;
        private bool m_bRunByWebService;
        /// <summary>
        /// Progress window; most methods call DisplayMsg on it without a null check, so it must be
        /// set before any request is made.
        /// </summary>
        private DisplayProc m_DisplayForm;
        /// <summary>
        /// Cleared when the host answers with reason NewRetailer_1023; RetCodeMngWithUpdateDump
        /// then leaves the stage description out of the dump text.
        /// </summary>
        private bool m_MessageFinishTransac = true;
        /// <summary>
        /// Accumulated failure summary shown to the user; EditResumeFailed is the only writer that
        /// appends to it and caps its length.
        /// </summary>
        private string m_ResumeFailed = "";
        /// <summary>
        /// Final status text shown when StartBatch ends; it is reset at the start of each
        /// StartBatch, prefixed with the outcome, and may also gather the dump line and the
        /// received generation.
        /// </summary>
        private string m_finallyMsg;
        /// <summary>
        /// Makes the encryption-failure line appear in the summary once per instance, however many
        /// files fail to encrypt.
        /// </summary>
        private bool m_bErrInEnc = false;
        private TranPTR m_tranPtr = null;
        private LogInfo m_LogInfo = null;
        /// <summary>
        /// Host blacklist generation seen in this run: read from stored DynamicMishudarMasof data,
        /// or -1 when that is absent, and updated from the first 1600 reply. NegHashProcess stores
        /// it in JENR, and a change in it cancels a pending partial download.
        /// </summary>
        private int m_CurHostBlackListGen = 0;
        private ConfigApp Cnf = null;
        /// <summary>
        /// Set when the lock is held, Cnf.DuplicateTransmit is on and the records came as a string.
        /// In that mode JENR, DATA and received files are not written, and BatchByTerminal stops
        /// after the transactions.
        /// </summary>
        private bool m_bDuplicateRun = false;

        /// <summary>
        /// Builds its own display, configuration and TranPTR from the configured working directory.
        /// m_LogInfo stays null until StartBatch or AuthReq creates it, so those must run before
        /// any method that logs.
        /// </summary>
        public TransEMVProcess()
        {
            m_DisplayForm = new DisplayProc((int)ProcState.None);
            Cnf = new ConfigApp();
            m_tranPtr = new TranPTR(Cnf.WorkingDirectory);
        }
        /// <summary>
        /// Uses the caller's display, TranPTR, log and configuration. WD, when non-empty, becomes
        /// the working directory used while no TranPTR exists, and DD becomes the download receive
        /// directory.
        /// </summary>
        public TransEMVProcess(DisplayProc displayForm, TranPTR tranPtr, string WD, string DD, LogInfo logInfo, ConfigApp cnf)
        {
            m_LogInfo = logInfo;
            Cnf = cnf;
            m_tranPtr = tranPtr;
            m_DisplayForm = displayForm;
            m_WorkingDirectoryDLL = WD;
            m_DownloadDirectory = DD;
        }
        /// <summary>
        /// Saves the terminal's JENR data. In a duplicate run it reports success without writing. A
        /// failure text from Terminal is added to the summary, and an exception is only logged;
        /// either way the caller gets false and usually aborts.
        /// </summary>
        public bool UpdateJenr(Terminal terminalData)
        {
            string error;
            try
            {
                if (m_bDuplicateRun) return true;
                if (!terminalData.UpdateJenr(m_LogInfo, out error))
                {
                    EditResumeFailed(error);
                    return false;
                }
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, e.Message, false);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Records which stage the run has reached. The value is set in memory even in a duplicate
        /// run, so RetCodeMngWithUpdateDump can still describe the stage, but DATA is saved only in
        /// a normal run. A save failure returns TransExit and stops the caller's sequence.
        /// </summary>
        public TransReturnCode UpdateDATAFinishTransac(Terminal terminalData, DataFinishTransac finishTransac)
        {
            string error;
            terminalData.Data.FinishTransac = ((int)finishTransac).ToString();
            if (!m_bDuplicateRun)
            {
                if (!terminalData.UpdateDATA(m_LogInfo, out error))
                {
                    EditResumeFailed(error);
                    return TransReturnCode.TransExit;
                }
            }
            return TransReturnCode.TransOK;
        }
        public void UpdateLastTransmitBlock(Terminal terminalData, DateTime dt)
        {
            string error;
            // Index 0 is skipped because it is the caller's own terminal, which already carries
            // the new date; each later directory is handled by reading its DATA, changing only
            // LastTransmitBlock, and saving it back.
            m_tranPtr.ind = 1;

            do
            {
                try
                {
                    // A fresh Terminal bound to the current TranPTR directory, with the first
                    // terminal as parent, so only that directory's DATA is touched.
                    Terminal term = new Terminal(CurWorkDirectory, terminalData);
                    // Errors returned through error are not checked here; only exceptions are
                    // logged, and the loop moves on to the next directory in both cases.
                    term.ReadData(m_LogInfo, out error);
                    term.Data.LastTransmitBlock = dt;
                    term.UpdateDATA(m_LogInfo, out error);
                }
                catch (Exception e)
                {
                    Utils.Utils.FileWriteToLog(this.m_LogInfo.LogFile, "Update DATA Failed with Error :" + e.Message);
                }
            } while (m_tranPtr.IsExist && m_tranPtr.NextPath() != -1);
            // Back to the first terminal, whose directory the rest of StartBatch (printing) uses.
            m_tranPtr.ind = 0;
        }
        /// <summary>
        /// Used in single-terminal web-service runs, which do not merge blacklists themselves: it
        /// copies LastTransmitBlock from the DATA stored under Cnf.NegPath into this terminal and
        /// saves it. An empty NegPath does nothing, and any exception is only logged.
        /// </summary>
        public void UpdateDataFromNegPath(Terminal term)
        {
            try
            {
                if (!string.IsNullOrEmpty(this.Cnf.NegPath))
                {
                    string error;
                    Terminal negTerm = new Terminal(this.Cnf.NegPath, null);
                    negTerm.ReadData(m_LogInfo, out error);
                    term.Data.LastTransmitBlock = negTerm.Data.LastTransmitBlock;
                    term.UpdateDATA(m_LogInfo, out error);
                    Utils.Utils.FileWriteToLog(this.m_LogInfo.LogFile, "Update LastTransmitBlock");
                }
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(this.m_LogInfo.LogFile, "UpdateDataFromNegPath Failed with Error : " + e.Message);
            }
        }
        /// <summary>
        /// Converts received text into the message's model object by reflection. It needs a public
        /// parameterless constructor and a GetObject(string, bool) method; each missing piece or
        /// null result is logged and returns null, which the caller reports as a receive failure.
        /// </summary>
        private object GetEMVObjectByDataType(Type dataType, ref string DataMsg)
        {
            ConstructorInfo constructor = dataType.GetConstructor(new Type[] { });
            if (constructor == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Class Has no default constractor", false);
                return null;
            }
            object tmpObj = constructor.Invoke(new object[] { });
            if (tmpObj == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Class Has problem with default constractor", false);
                return null;
            }

            MethodInfo method = tmpObj.GetType().GetMethod("GetObject");
            if (method == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Problem with Method GetObject", false);
                return null;
            }
            // The second argument is always true here. A GetObject with a different signature
            // makes Invoke throw, which ProcessResponseMsg catches as a conversion failure.
            object rslt = method.Invoke(tmpObj, new object[] { DataMsg, true });
            if (rslt == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Problem with Convert received Data to object -  " + method.ReturnType.ToString(), true);
                return null;
            }
            try
            {
                // Optional re-serialization: when the type has GetDataFromObject and it returns
                // non-empty text, DataMsg (the caller's RspMsg.Data, passed by ref) is replaced,
                // so the file written later holds the regenerated text rather than the raw reply.
                // A failure here is logged but the object is still returned.
                MethodInfo method2 = tmpObj.GetType().GetMethod("GetDataFromObject");
                if (method2 == null)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Problem with Method GetDataFromObject", false);
                }
                else
                {
                    string newData = (string)method2.Invoke(tmpObj, new object[] { rslt });
                    if (newData != null && newData != "")
                        DataMsg = newData;
                }
            }
            catch
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Problem to get new string data from object", true);
            }

            return rslt;
        }
        /// <summary>
        /// Appends one failure line, prefixed with the terminal number for TranPTR entries after
        /// the first, and refreshes the display. Once the summary holds more than 10 lines, a "_ _
        /// _" marker is appended instead and every later call returns without changing or
        /// redisplaying anything.
        /// </summary>
        private void EditResumeFailed(string s)
        {
            if (m_ResumeFailed.IndexOf("_ _ _") == -1)
            {
                if (m_ResumeFailed != "") m_ResumeFailed += "\r\n";
                // "\r\n".ToArray() yields the characters '\r' and '\n', so the split is on either
                // one and the count is the number of non-empty lines, including lines inside
                // multi-line messages. Example: 11 lines already present means the marker is added
                // on a new line and the text passed in is dropped.
                if (m_ResumeFailed.Split("\r\n".ToArray(), StringSplitOptions.RemoveEmptyEntries).Length > 10)
                    m_ResumeFailed += "_ _ _";
                else
                {
                    // Add terminal number
                    if (m_tranPtr.IsExist && m_tranPtr.ind > 0)
                    {
                        // Numbers are shown from 1, so index 1 appears as terminal 2; index 0 gets
                        // no prefix at all.
                        string termNum = (m_tranPtr.ind + 1).ToString();
                        termNum = "מסוף " + termNum + " : ";
                        m_ResumeFailed += termNum;
                    }
                    // Add text
                    m_ResumeFailed += s;
                }
            }
            else
                return;
            if (m_DisplayForm != null)
                m_DisplayForm.DisplayMsg(m_ResumeFailed, FontStyle.Bold, true);
        }
        /// <summary>
        /// Stores one received message and updates terminal state. The path depends on the message
        /// details: unknown messages are saved raw under their id, configured ones may write PIN
        /// pad XML, blacklist blocks, JENR fields and DynamicMishudarMasof data, and 1804 download
        /// blocks go to a temporary receive file. It returns false to make StartMsgRequest stop
        /// with an error, and objRsp carries the parsed 1804 object back for its end-of-exchange
        /// test.
        /// </summary>
        private bool ProcessResponseMsg(Terminal terminalData, string DisplayText, TransEMVMsg RspMsg, bool bFirst, out object objRsp)
        {
            string newData = null;
            objRsp = null;
            string FileName = "";
            string errStr = "";
            byte[] b_data = null;
            // A sequence number above 1 marks a continuation part, which is appended to the file;
            // part 1 overwrites it. The blacklist and download branches below override this.
            bool append = RspMsg.HeaderBody.MsgSeq > 1;
            string NextMsgType = "";
            // True means FileName is relative and gets the working directory prepended; the
            // download branch clears it because DNDfile returns the temporary file name to use as
            // is.
            bool bForceReload = true;
            // Passed to FileWrite together with objBW; false leaves the BinaryWriter open so the
            // next download block continues the same file, and it is parked in
            // terminalData.curDownloadBW.
            bool bFlush = true;
            BinaryWriter objBW = null;
            // In a duplicate run, replies are acknowledged but nothing is stored, so the files of
            // the run holding the lock are not touched.
            if (m_bDuplicateRun)
                return true;
            #region display message
            if (RspMsg.HeaderBody.AppMsgId != (int)AppMsgID.TransactionsReport_9000)
            {
                NextMsgType = "מתקבל מסר - " + RspMsg.HeaderBody.AppMsgId.ToString();
                m_DisplayForm.DisplayMsg(NextMsgType, FontStyle.BoldItalic, true);
                if (RspMsg.HeaderBody.AppMsgId == (int)AppMsgID.DownloadReqAuth_1804)
                    NextMsgType += "cc";
            }
            #endregion
            // 1600 replies are not decompressed because their blacklist data is read from BufData
            // below, not from Data.
            if (RspMsg.HeaderBody.Compressed && RspMsg.Header.MessageCode != (int)MsgCode.Manpik_1600)
            {
                RspMsg.Data = Encoding.UTF8.GetString(Utils.Utils.CompressedStringToBytes(RspMsg.Data));
            }
            #region Get MsgDetails
            // Unknown message: the failure is recorded, but the raw data is still written to a
            // .txt file named after the application message id, because FileName is set and
            // newData stays null.
            if (RspMsg.MsgDtl == null)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Unknown messsage!!!", true);
                EditResumeFailed("מסר לא מזוהה, <MC>".Replace("<MC>", RspMsg.HeaderBody.AppMsgId.ToString()));
                FileName = RspMsg.HeaderBody.AppMsgId.ToString();
            }
            #endregion
            else
            {
                #region Secure data file
                // A 9999 checking reply or any message that updates a JENR field triggers
                // persistence: JENR is saved first (a failed save aborts), then every .txt file
                // received since the last pass is encrypted.
                if (RspMsg.MsgDtl.AppCode == AppMsgID.CheckingCode_9999 || !string.IsNullOrEmpty(RspMsg.MsgDtl.UpdateData))
                {
                    if (terminalData.Jenr != null && !UpdateJenr(terminalData))
                        return false;
                    // A 9999 application code under an unexpected message code is only logged;
                    // processing continues normally.
                    if (RspMsg.MsgDtl.AppCode == AppMsgID.CheckingCode_9999
                        && RspMsg.Header.MessageCode != (int)MsgCode.CheckingCode_9999
                        && RspMsg.Header.MessageCode != (int)MsgCode.TransactionCheckingMsg_1400
                        && RspMsg.Header.MessageCode != RspMsg.HeaderBody.Reason)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Unknown Checking message", true);
                    }
                    // The list is cleared only after the loop finishes; an exception inside it
                    // leaves every name queued, so the next trigger tries them all again. A file
                    // that simply fails to encrypt is logged and then dropped with the rest.
                    if (listDataFilesToSecure.Count > 0)
                    {
                        try
                        {
                            foreach (string filename in listDataFilesToSecure)
                            {
                                bool bRes = SecurityUtility.EncryptAshEMVFile(filename, ref errStr, Cnf.ProtectionScope);
                                if (!bRes || errStr != "")
                                {
                                    if (errStr != "")
                                        Utils.Utils.FileWriteToLog(m_LogInfo, errStr, false);
                                    else
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Encryption DATA failed : " + filename, false);
                                    if (!m_bErrInEnc)
                                    {
                                        EditResumeFailed("תקלה בהצפנת קובץ נתונים");
                                        m_bErrInEnc = true;
                                    }
                                }
                            }
                            listDataFilesToSecure.Clear();
                        }
                        catch
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "ERROR ON ENCRYPTION", false);
                        }
                    }
                }
                #endregion
                if (RspMsg.MsgDtl.FileName != "")
                {//Save messag Xml data To file
                    #region PINPAD messages
                    // For 1702, 1703 and 1704, the parsed parameter XML goes to <FileName>.xml,
                    // and newData becomes the data hash, so the .txt file written at the end holds
                    // only that hash. A parse or write failure stops the exchange.
                    if (RspMsg.Header.MessageCode == (int)MsgCode.ParamsGen_1700)
                    {
                        if (RspMsg.MsgDtl.AppCode == AppMsgID.PinPadParams_1702 || RspMsg.MsgDtl.AppCode == AppMsgID.CAKeys_1703 || RspMsg.MsgDtl.AppCode == AppMsgID.BinTable_1704)
                        {
                            PinPadRspMsg pinPadMsg = PinPadRspMsg.CreateIfMatch(RspMsg.Data);
                            if (pinPadMsg != null)
                            {
                                if (!Utils.Utils.FileWrite(CurWorkDirectory + RspMsg.MsgDtl.FileName + ".xml", append, pinPadMsg.ParamData, ref errStr))
                                {
                                    Utils.Utils.FileWriteToLog(m_LogInfo, "Write data to file failed " + ((int)RspMsg.MsgDtl.AppCode).ToString() + "," + CurWorkDirectory + RspMsg.MsgDtl.FileName + ".xml", true);
                                    EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", CurWorkDirectory + RspMsg.MsgDtl.FileName + ".xml"));
                                    return false;
                                }
                                else
                                    newData = pinPadMsg.DataHash;
                            }
                            else
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + RspMsg.HeaderBody.AppMsgId.ToString(), false);
                                EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>", RspMsg.HeaderBody.AppMsgId.ToString()));
                                return false;
                            }
                        }
                    }
                    #endregion
                    #region NegBlackList (1600)
                    // Blacklist block. Complete replies (1600 text, 1605 binary) overwrite their
                    // file; block replies append, so a resumed download continues the file left by
                    // an earlier run.
                    if (RspMsg.Header.MessageCode == (int)MsgCode.Manpik_1600 || RspMsg.MsgDtl.AppCode == AppMsgID.NegTxtComplete_1600)
                    {
                        if (RspMsg.MsgDtl.AppCode == AppMsgID.NegTxtComplete_1600 || RspMsg.MsgDtl.AppCode == AppMsgID.NegBinComplete_1605)
                            append = false;
                        else
                            append = true;

                        byte[] data1600;
                        // For 1605 the first NegResponseData.NegSmallLen bytes of the buffer are
                        // dropped, and for a 2000 message the first AuthMsg.NegSmallLen bytes.
                        // Example: a 1000-byte buffer with a 40-byte prefix gives data1600 of 960
                        // bytes copied from offset 40.
                        if (RspMsg.MsgDtl.AppCode == AppMsgID.NegBinComplete_1605)
                        {
                            data1600 = new byte[RspMsg.BufData.Length - NegResponseData.NegSmallLen];
                            Array.Copy(RspMsg.BufData, NegResponseData.NegSmallLen, data1600, 0, RspMsg.BufData.Length - NegResponseData.NegSmallLen);
                        }
                        else if (RspMsg.Header.MessageCode == (int)MsgCode.ConnectionReq_2000)
                        {
                            data1600 = new byte[RspMsg.BufData.Length - AuthMsg.NegSmallLen];
                            Array.Copy(RspMsg.BufData, AuthMsg.NegSmallLen, data1600, 0, RspMsg.BufData.Length - AuthMsg.NegSmallLen);
                        }
                        else
                            data1600 = RspMsg.BufData;

                        NegResponseData resp = new NegResponseData(data1600, (RspMsg.MsgDtl.AppCode == AppMsgID.NegTxtComplete_1600 || RspMsg.MsgDtl.AppCode == AppMsgID.NegBinComplete_1605));

                        // The text form is written only when NEG_TXT is set; an empty newData
                        // means no .txt file is created for this block.
                        if (NEG_TXT)
                            newData = resp.Data;
                        else
                            newData = "";

                        // The hash form always goes to the .bin file; NegHashProcess and NegReq
                        // later work on those .bin pieces.
                        b_data = TransDAL.HashNegFile.ConvertToHashData(resp.Data);

                        // Block bookkeeping applies only to 1600-code blocks other than 1605;
                        // ReceiveBlock counts blocks across the request and, after resuming,
                        // starts from the count NegReq derived from the file size.
                        if (RspMsg.Header.MessageCode == (int)MsgCode.Manpik_1600 && RspMsg.MsgDtl.AppCode != AppMsgID.NegBinComplete_1605)
                        {
                            // On the first reply of a request, a pending restart whose generation
                            // differs from the host's is abandoned: the restart code and counter
                            // go to 0 and the partial files are cleared. The code is passed to
                            // ClearTempNegFile after it was zeroed, so that method decides what to
                            // delete for code 0.
                            if (bFirst)
                            {
                                // Reset NegRestartCode if gen of "Host'sblacklist" != CurGen
                                if (terminalData.Jenr.NegRestartCode != 0 && resp.HostBlackListGen != m_CurHostBlackListGen)
                                {
                                    terminalData.Jenr.NegRestartCode = 0;
                                    this.ClearTempNegFile(terminalData.Jenr.NegRestartCode);
                                    if (!UpdateJenr(terminalData))
                                        return false;
                                    terminalData.ReceiveBlock = 0;
                                }
                                m_CurHostBlackListGen = resp.HostBlackListGen;
                            }
                            try
                            {
                                // Wrapped separately because a failure while counting or
                                // displaying the block must not stop the download; it is only
                                // logged.
                                terminalData.ReceiveBlock++;
                                m_DisplayForm.DisplayMsg("בלוק - " + terminalData.ReceiveBlock.ToString(), FontStyle.ItalicSmall, true);
                            }
                            catch (Exception e)
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "HERE!!!!! : " + e.Message, true);
                            }
                            // The type of the first block is stored as NegRestartCode and saved at
                            // once (1604 as BlackList, 1602 as White, 1603 as Black), so an
                            // interrupted run can resume that type. Example: a first block of 1603
                            // stores Black, and NegReq will later resume from 1603.bin.
                            if (terminalData.ReceiveBlock == 1)
                            {
                                if (RspMsg.MsgDtl.AppCode == AppMsgID.ModelBin_1604)
                                    terminalData.Jenr.NegRestartCode = (int)NegRestartCode.BlackList;
                                else if (RspMsg.MsgDtl.AppCode == AppMsgID.RemoveBin_1602)
                                    terminalData.Jenr.NegRestartCode = (int)NegRestartCode.White;
                                else if (RspMsg.MsgDtl.AppCode == AppMsgID.AddCardBin_1603)
                                    terminalData.Jenr.NegRestartCode = (int)NegRestartCode.Black;
                                if (!UpdateJenr(terminalData))
                                    return false;
                            }
                            // The last block resets the counter so a following blacklist type
                            // starts its own count from block 1.
                            if (resp.LastBlock)
                                terminalData.ReceiveBlock = 0;
                        }
                    }
                    #endregion
                    try
                    {
                        // Only messages whose details name a DataType are converted; the
                        // conversion may also rewrite RspMsg.Data, which is what gets written to
                        // the .txt file below.
                        if (RspMsg.MsgDtl.DataType != null)
                        {
                            object respObj = GetEMVObjectByDataType(RspMsg.MsgDtl.DataType, ref RspMsg.Data);
                            if (respObj == null)
                            {
                                EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>", RspMsg.HeaderBody.AppMsgId.ToString()));
                                return false;
                            }
                            try
                            {
                                // Copies the field named FieldInDataType from the parsed object
                                // into JENR. Ids 1059 to 1066 go through SetJenrTkefimFutureManpik
                                // with the id, and every other id through the JENR field named by
                                // UpdateData.
                                if (respObj != null && RspMsg.MsgDtl.UpdateData != "" && RspMsg.MsgDtl.FieldInDataType != "")
                                {
                                    object value = respObj.GetType().GetField(RspMsg.MsgDtl.FieldInDataType).GetValue(respObj);
                                    if (RspMsg.HeaderBody.AppMsgId >= (int)AppMsgID.Tkefim1_1059 && RspMsg.HeaderBody.AppMsgId <= (int)AppMsgID.Tkefim8_1066)
                                        terminalData.SetJenrTkefimFutureManpik(RspMsg.HeaderBody.AppMsgId, value);
                                    else
                                        terminalData.SetJenrByField(RspMsg.MsgDtl.UpdateData, value);
                                }
                                // 1002 replies are kept on the terminal for BatchByTerminal's
                                // download decision. When AutoSetDateTime is set, the system clock
                                // is set from the reply with the display timer stopped around the
                                // change.
                                if (respObj != null && RspMsg.HeaderBody.AppMsgId == (int)AppMsgID.DynamicMishudarMasof_1002 && typeof(DynamicMishudarMasofInfo) == respObj.GetType())
                                {
                                    terminalData.DynamicMishudarMasof = (DynamicMishudarMasofInfo)respObj;
                                    if (terminalData.Start.AutoSetDateTime)
                                    {
                                        DateTime dt = ((DynamicMishudarMasofInfo)respObj).GetDT();
                                        m_DisplayForm.AutoSetDT_StopTimer(dt);
                                        Utils.Utils.AutoSetDateTime(dt);
                                        m_DisplayForm.AutoSetDT_StartTimer();
                                    }
                                    // When a partial blacklist download is pending and the host's
                                    // generation differs from the one seen in this run, the
                                    // restart code is forced to Reset and saved, so NegReq asks
                                    // for a fresh list instead of resuming.
                                    if (terminalData.Jenr.NegRestartCode != (int)NegRestartCode.Reset
                                        && ((DynamicMishudarMasofInfo)respObj).BlackListGen != m_CurHostBlackListGen)
                                    {
                                        terminalData.Jenr.NegRestartCode = (int)NegRestartCode.Reset;
                                        if (!UpdateJenr(terminalData))
                                            return false;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "Problem with Update data  of Message " + RspMsg.HeaderBody.AppMsgId.ToString() + " , " + RspMsg.MsgDtl.UpdateData + " : " + e.Message, true);
                                EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>", RspMsg.HeaderBody.AppMsgId.ToString()));
                                return false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + RspMsg.HeaderBody.AppMsgId.ToString() + " : " + e.Message, true);
                        return false;
                    }
                    FileName = RspMsg.MsgDtl.FileName;

                }
                else if (RspMsg.Header != null && RspMsg.Header.MessageCode == (int)MsgCode.DownloadReq_1800
                    && RspMsg.MsgDtl.AppCode == AppMsgID.DownloadReceiveFile_1804)
                {//DownloadReceiveFile_1804
                    DownloadReceiveFile_1804 dl_1804 = DownloadReceiveFile_1804.CreateIfMatch(RspMsg.Data, RspMsg.BufData);
                    if (dl_1804 != null)
                    {
                        if (dl_1804.UpdateType == (int)FileTypeDN.NewFile || dl_1804.UpdateType == (int)FileTypeDN.DataFile)
                        {
                            m_DisplayForm.DisplayMsg("בלוק - " + dl_1804.BlockNumber.ToString(), FontStyle.ItalicSmall, true);
                            if (!bFirst)
                                append = true;
                            newData = "";
                            b_data = dl_1804.Data;
                            FileName = terminalData.DNDfile.GetTempReceiveFileName(dl_1804.FileName);
                            bForceReload = false;
                            // The writer stays open across blocks and is flushed and released only
                            // on the block flagged LastBlock.Flush; a writer from an earlier block
                            // is reused through objBW.
                            bFlush = dl_1804.LastBlock == (int)LastBlock.Flush;
                            if (terminalData.curDownloadBW != null)
                                objBW = terminalData.curDownloadBW;
                        }
                        else
                            FileName = "";

                        objRsp = dl_1804;
                    }
                    else
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + RspMsg.HeaderBody.AppMsgId.ToString(), false);
                        EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>", RspMsg.HeaderBody.AppMsgId.ToString()));
                        return false;
                    }
                }

            }
            // No target file (for example an unknown 1804 update type or a message without a
            // configured file) means there is nothing more to store.
            if (FileName == "")
                return true;
            string recFileName = "";
            // null means no branch supplied replacement text, so the reply data (possibly
            // regenerated by GetEMVObjectByDataType) is written; an empty string means write no
            // text file at all.
            if (newData == null)
                newData = RspMsg.Data;
            if (newData != "")
            {//Xml data
                recFileName = CurWorkDirectory + FileName + ".txt";
                if (!Utils.Utils.FileWrite(recFileName, append, newData, ref errStr))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Write data to file failed " + ((int)RspMsg.MsgDtl.AppCode).ToString(), true);
                    EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", recFileName));
                    return false;
                }
            }
            // Binary payloads are written through FileWrite with the shared writer. A name without
            // an extension gets ".bin", so FileName "1604" becomes "<working dir>1604.bin".
            if (b_data != null)
            {
                string filePath;
                if (bForceReload)
                    filePath = CurWorkDirectory + FileName;
                else
                    filePath = FileName;
                if (string.IsNullOrEmpty(System.IO.Path.GetExtension(filePath)))
                    filePath += ".bin";
                if (!Utils.Utils.FileWrite(filePath, append, b_data, ref errStr, ref objBW, bFlush))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Write data to file failed " + ((int)RspMsg.MsgDtl.AppCode).ToString(), true);
                    EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", filePath));
                    return false;
                }
                // Keeps the open writer on the terminal for the next block; DownloadReq closes it
                // in its finally block.
                if (!bFlush)
                    terminalData.curDownloadBW = objBW;

                try
                {// save file list for compression
                    // Only the first reply of a request adds a binary file to the received-files
                    // log line, so a many-block file is listed once.
                    if (bFirst && !m_tranPtr.IsExist)
                        m_listDataFiles += (string.IsNullOrEmpty(m_listDataFiles) ? "" : ", ") + System.IO.Path.GetFileNameWithoutExtension(filePath);
                }
                catch { }
            }
            // Each text file is queued for encryption once, even when later parts append to it;
            // the next 9999 or UpdateData message encrypts the whole queue.
            if (recFileName != "" && !listDataFilesToSecure.Contains(recFileName))
            {
                if (recFileName != "")
                    listDataFilesToSecure.Add(recFileName);
                try
                {// save file list for compression
                    if (!m_tranPtr.IsExist)
                        m_listDataFiles += (string.IsNullOrEmpty(m_listDataFiles) ? "" : ", ") + System.IO.Path.GetFileNameWithoutExtension(recFileName);
                }
                catch { }
            }
            return true;
        }
        /// <summary>
        /// Opens the host connection, creating the TCPConnection only if none exists, so a live
        /// object is reused. A CHostException becomes TransCommFail with its detail kept in
        /// DetailsErrDump, or TerminateByUser if the user closed the window; any other exception
        /// becomes TransExit.
        /// </summary>
        private TransReturnCode ConnectHost(Terminal terminalData, string connectHeaderTxt = "")
        {
            try
            {
                m_DisplayForm.DisplayMsg("התחברות...", FontStyle.Italic, true);
                if (terminalData.Start == null)
                    throw new Exception("Problem with START data");
                string thumbPrint = "";
                string AranSerial = "";
                // For SSL, spaces are stripped from the configured thumbprint and the first 7
                // characters of the retailer number are passed on; a retailer string shorter than
                // 7 makes Substring throw, which ends as TransExit.
                if (terminalData.Start.ConnectByType == ConnectType.SSL)
                {
                    thumbPrint = terminalData.Start.ThumbPrint.Replace(" ", "");
                    AranSerial = terminalData.Start.RetailerNumber_s.Substring(0, 7);
                }
                if (tcpObject == null)
                    tcpObject = new TCPConnection(m_LogInfo, terminalData.Start.Address, terminalData.Start.TcpipPort,
                        terminalData.Start.ConnectByType == ConnectType.SSL, thumbPrint, m_DisplayForm, AranSerial);
                // connectHeaderTxt is passed through unchanged to Connect; AuthReq passes a text
                // with the retailer and working directory, and BatchByTerminal passes an empty
                // one.
                tcpObject.Connect(connectHeaderTxt);
            }
            catch (CHostException e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, e.Message, true);
                if (m_DisplayForm.isClosedByUser())
                    return TransReturnCode.TerminateByUser;
                
                string Temp = e.GetErrorMsg();
                if (Temp != "")
                {
                    terminalData.DetailsErrDump = Temp;
                    Temp = "תקלת תקשורת " + Temp;
                }
                else
                    Temp = "תקלת תקשורת";

                EditResumeFailed(Temp);
                return TransReturnCode.TransCommFail;
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Exit With Error: " + e.Message, false);
                EditResumeFailed("ארעה שגיאה !");
                return TransReturnCode.TransExit;
            }
            return TransReturnCode.TransOK;
        }
        /// <summary>
        /// Runs one request exchange. It sends ReqMsg, hands each reply to ProcessResponseMsg, and
        /// answers with an ACK that becomes the next request, until an ending reply, an error
        /// reply, a failed reply or a null reply stops it. MsgID is advanced through the ACKs and
        /// handed back so the caller's numbering continues. Selected replies are returned through
        /// outResult.
        /// </summary>
        private TransReturnCode StartMsgRequest(string DisplayText, TransEMVMsg ReqMsg, Terminal terminalData, ref int MsgID, OptionalOut<TransEMVMsg> outResult=null, bool bClearMsgDisplay = true)
        {
            bool err = false;
            bool bFirst = true;
            try
            {
                m_DisplayForm.DisplayMsg(DisplayText + ", נא להמתין ...", FontStyle.Italic, bClearMsgDisplay);
                TransEMVMsg RspMsg = null;
                if (terminalData.Start == null)
                    throw new Exception("Problem with 'START' data");
                if (tcpObject == null)
                    throw new Exception("TCPIP Error");
                do
                {
                    RspMsg = tcpObject.SendRequest(ReqMsg);
                    if (RspMsg != null)
                    {
                        // Disconnect and rejection replies only add a line to the summary here;
                        // the exchange then carries on through the usual error and end checks.
                        if (RspMsg.Header.MessageCode == (int)MsgCode.ApproveDisconnection_102
                            || RspMsg.Header.MessageCode == (int)MsgCode.ConnectionRejection_101
                        )
                        {
                            EditResumeFailed("ניתוק מהמרכז");
                        }

                        // Header.Error is text converted to a number; a non-numeric value throws
                        // and ends as TransExit through the general catch.
                        if (Convert.ToInt32(RspMsg.Header.Error) > 0)
                        {// Data contain error code
                            // Uses the reason table text when one exists, otherwise the raw error
                            // code, reason code and failing field number.
                            string resCode = TransError.GetReasonCodeText(RspMsg.HeaderBody.Reason);
                            if (resCode == "")
                                EditResumeFailed("קוד שגיאה : '<ER>', קוד סיבה : '<RC>', שדה מספר : <FE>".Replace("<ER>", RspMsg.Header.Error).Replace("<RC>", RspMsg.HeaderBody.Reason.ToString()).Replace("<FE>", RspMsg.HeaderBody.FieldInErr.ToString()));
                            else
                            {
                                EditResumeFailed(resCode + "(" + RspMsg.HeaderBody.Reason.ToString()+")");
                                terminalData.DetailsErrDump = resCode;
                            }

                            // Reason NoFuther_1 wipes JENR and DATA in memory and re-runs
                            // CheckNecessaryFiles, so counters whose files are now inconsistent
                            // are reset for the next run.
                            if (RspMsg.HeaderBody.Reason == (int)ReasonFailed.NoFuther_1)
                            {
                                terminalData.ResetJenr();
                                terminalData.ResetData();
                                CheckNecessaryFiles(ref terminalData);
                            }
                            if (RspMsg.HeaderBody.Reason == (int)ReasonFailed.NewRetailer_1023)
                            {
                                m_MessageFinishTransac = false;
                            }

                            err = true;
                            // Error replies end the exchange without ACK, except a 2000/2000
                            // reply. That one still goes through ProcessResponseMsg and the 2000
                            // check below, so AuthReq receives the reply (with its reason code)
                            // while the return value is TransExit because err is set.
                            if (RspMsg.Header.MessageCode != (int)MsgCode.ConnectionReq_2000 || RspMsg.MsgDtl.AppCode != AppMsgID.ConnectionReq_2000)
                                break;
                        }

                        object objRsp = null;
                        if (!ProcessResponseMsg(terminalData, DisplayText, RspMsg, bFirst, out objRsp))
                        {
                            err = true;
                            break;
                        }
                        bFirst = false;
                        // Ending replies: checking 9999 codes, 1400 completion or file-changed
                        // replies, 1800 completion, and the 3000 report. No ACK is sent for them.
                        if (RspMsg.Header.MessageCode == (int)MsgCode.CheckingCode_9999
                            || (RspMsg.Header.MessageCode == (int)MsgCode.TransactionCheckingMsg_1400 && RspMsg.MsgDtl.AppCode == AppMsgID.CheckingCode_9999 && RspMsg.HeaderBody.Reason == (int)ReasonFailed.NewBlackList_9999)
                            || (RspMsg.Header.MessageCode == (int)MsgCode.TransactionCheckingMsg_1400 && RspMsg.MsgDtl.AppCode == AppMsgID.AuthComplete_9000) // Done with 1400 message exchange
                            || (RspMsg.Header.MessageCode == (int)MsgCode.TransactionCheckingMsg_1400 && RspMsg.MsgDtl.AppCode == AppMsgID.FileChanged_1404) // Done with 1400 message exchange
                            || (RspMsg.Header.MessageCode == (int)MsgCode.DownloadReq_1800 && RspMsg.MsgDtl.AppCode == AppMsgID.DownloadComplete_1802) // Done with 1800 message exchange
                            || (RspMsg.Header.MessageCode == (int)MsgCode.TransactionInquiryReq_1500 && RspMsg.MsgDtl.AppCode == AppMsgID.CheckingCode_9999)
                            || (RspMsg.Header.MessageCode == (int)MsgCode.Manpik_1600 && RspMsg.MsgDtl.AppCode == AppMsgID.CheckingCode_9999)
                            || (RspMsg.Header.MessageCode == (int)MsgCode.ParamsGen_1700 && RspMsg.MsgDtl.AppCode == AppMsgID.CheckingCode_9999)
                            || (RspMsg.Header.MessageCode == (int)MsgCode.TransactionReportRsp_3000 && RspMsg.MsgDtl.AppCode == AppMsgID.TransactionsReport_9000)
                            || (RspMsg.Header.MessageCode == (int)MsgCode.DownloadReq_1800 && RspMsg.MsgDtl.AppCode == AppMsgID.CheckingCode_9999)
                            )
                        {
                            // Of the ending replies, only 1400 file-changed (the amounts-check
                            // answer read by SendTransactions) and 1800 download-complete (the
                            // file list read by DownloadReq) are handed back.
                            if (RspMsg.Header.MessageCode == (int)MsgCode.TransactionCheckingMsg_1400
                                && RspMsg.MsgDtl.AppCode == AppMsgID.FileChanged_1404
                                && outResult!=null)
                                outResult.Result = RspMsg;
                            if (RspMsg.Header.MessageCode == (int)MsgCode.DownloadReq_1800
                                && RspMsg.MsgDtl.AppCode == AppMsgID.DownloadComplete_1802
                                && outResult != null)
                                    outResult.Result = RspMsg;
                            break;
                        }
                        // Each reply to a 1601 request overwrites the result, so the caller ends
                        // up with the last blacklist reply of the exchange.
                        if (ReqMsg.Header.MessageCode == (int)MsgCode.Manpik_1600 && ReqMsg.HeaderBody.AppMsgId == (int)AppMsgID.NegTxt_1601)
                        {// Take last Neg message body
                            outResult.Result = RspMsg;
                        }
                        if (RspMsg.Header.MessageCode == (int)MsgCode.TransactionInquiryReq_1500 && RspMsg.MsgDtl.AppCode == AppMsgID.TransactionInquiryRsp_1502)
                        {
                            outResult.Result =(TransEMVMsg)RspMsg.Clone();
                        }
                        // Any reply with application code 9999 and reason 0 ends the exchange,
                        // including codes not listed in the end condition above.
                        if (RspMsg.MsgDtl != null && RspMsg.HeaderBody.Reason == 0 && RspMsg.MsgDtl.AppCode == AppMsgID.CheckingCode_9999)
                        { // msg sent
                            break;
                        }
                        // A 2000/2000 reply is the whole authorization answer; it is returned and
                        // the loop stops.
                        if (RspMsg.MsgDtl != null && RspMsg.Header.MessageCode == (int)MsgCode.ConnectionReq_2000 && RspMsg.MsgDtl.AppCode == AppMsgID.ConnectionReq_2000)
                        {
                            if (outResult != null)
                                outResult.Result = RspMsg;
                            break;
                        }
                        // A download reply ends its 1803 exchange on the final flushed block or on
                        // a no-change, same-file or complete update type. bNewData is true only
                        // for new-file or data-file types. Example: the flushed last block of a
                        // new file gives bNewData true and DownloadReq verifies the file; a
                        // no-change reply gives false and nothing is checked.
                        if (RspMsg.MsgDtl != null && RspMsg.Header.MessageCode == (int)MsgCode.DownloadReq_1800
                                && RspMsg.MsgDtl.AppCode == AppMsgID.DownloadReceiveFile_1804 && objRsp!=null)
                        {
                            if( ((DownloadReceiveFile_1804)objRsp).LastBlock == (int)LastBlock.Flush
                                || ((DownloadReceiveFile_1804)objRsp).UpdateType == (int)FileTypeDN.NoChange
                                || ((DownloadReceiveFile_1804)objRsp).UpdateType == (int)FileTypeDN.SameFile
                                || ((DownloadReceiveFile_1804)objRsp).UpdateType == (int)FileTypeDN.DownloadComplete
                                )
                            {
                                outResult.Result = RspMsg;
                                outResult.bNewData = ((DownloadReceiveFile_1804)objRsp).UpdateType == (int)FileTypeDN.NewFile
                                    || ((DownloadReceiveFile_1804)objRsp).UpdateType == (int)FileTypeDN.DataFile;
                                break;
                            }
                        }
                        #region Send Ack
                        // ACK to reject or unknown message
                        MsgID = RspMsg.Header.ReplyID + 1;
                        // The ACK takes the reply's ReplyID plus 1 as its id and echoes the
                        // reply's code, id and sequence. Example: ReplyID 7 gives ACK id 8, and
                        // after the exchange the caller's MsgID++ yields 9.
                        ReqMsg = new AckMsg(RspMsg.Header.MessageCode, RspMsg.HeaderBody.AppMsgId, MsgID, RspMsg.HeaderBody.MsgSeq);
                        #endregion
                    }
                } while (RspMsg != null);

                // A user close is checked before the error state, so closing the window turns any
                // outcome into TerminateByUser.
                if (m_DisplayForm.isClosedByUser())
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Terminated By the User", true);
                    return TransReturnCode.TerminateByUser;
                }
                if (ReqMsg == null) // End communication
                    return TransReturnCode.TransOK;
                // The loop also ends when SendRequest returns null; without an ending reply that
                // counts as a failure, the same as an error reply.
                if (RspMsg == null || err)
                    return TransReturnCode.TransExit;
            }
            catch (CHostException e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, e.Message, true);
                if (m_DisplayForm.isClosedByUser())
                    return TransReturnCode.TerminateByUser;

                string Temp = e.GetErrorMsg();
                if (Temp != "")
                {
                    terminalData.DetailsErrDump = Temp;
                    Temp = "תקלת תקשורת " + Temp;
                }
                else
                    Temp = "תקלת תקשורת";

                EditResumeFailed(Temp);
                return TransReturnCode.TransCommFail;
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Exit With Error: " + e.Message, false);
                EditResumeFailed("ארעה שגיאה !");
                // For ExceptionUIMessage, its user-facing text is added after the generic line.
                if (e.GetType() == typeof(ExceptionUIMessage))
                {
                    EditResumeFailed(((ExceptionUIMessage)e).UIMessage);
                }
                return TransReturnCode.TransExit;
            }

            return TransReturnCode.TransOK;
        }
        /// <summary>
        /// Raw records skipped in web-service mode because they failed conversion, joined by ';',
        /// for callers of a TransFailContent result.
        /// </summary>
        public string GetContentData()
        {
            return m_ContentData;
        }
        /// <summary>
        /// Sends the stored transactions, then asks for the transaction report. First it decides
        /// whether there is anything to send: a session-number request, a web-service run without
        /// records, a missing or empty file, or an empty string all count as nothing. Otherwise a
        /// 1401 header, 1402 bodies and a 1403 amounts check are sent, and on success the file is
        /// retired, the statistics are written and the file number advanced. The 3000 report is
        /// requested after success or when nothing was sent; any other failure returns TransExit.
        /// </summary>
        public TransReturnCode SendTransactions(Terminal terminalData, string sTransactions, ref int MsgID, OptionalOut<StartBatchOut> outParm=null)
        {
            // err starts true and turns false only after the host accepts the amounts check, so
            // every earlier exit counts as failure in the finally block and the later stages.
            bool err = true;
            bool bFileNotFound = false;

            if (terminalData.Data == null)
                throw new Exception("Problem with 'DATA' data");
            if (terminalData.Start == null)
                throw new Exception("Problem with 'START' data");
            TransactionCheckingMsg CheckReq = null;
            TransactionOKResponse CheckResp = null;
            TransactionReportReq ReportReq = null;
            TransactionReportRsp ReportResp = null;
            OptionalOut<TransEMVMsg> CheckRspMsg = new OptionalOut<TransEMVMsg>();
            OptionalOut<TransEMVMsg> ReportRspMsg = new OptionalOut<TransEMVMsg>();
            TransReturnCode RetCode;
            StatisInfo statisInfo = null;
            DateTime curDate = DateTime.Now;
            // The time is dropped so the report request carries the calendar date;
            // IsSessionNumberReq may replace it.
            curDate = curDate.Date;

            clsISO iso = null;
            clsTran tran = null;
            long sessionNumber = 0;
            var ArrDataToSend = new string[] { };
            string MaskedTranBackFile = "";
            string error = "";
            try
            {
            m_DisplayForm.DisplayMsg("שידור עסקאות", FontStyle.Italic, true);
            // When the arguments ask for a specific session, nothing is transmitted and only the
            // report for that session and date is requested.
            if (Args.IsSessionNumberReq(ref sessionNumber, ref curDate))
                bFileNotFound = true;

            if (!this.m_bSendTranFlag && m_bRunByWebService)
                bFileNotFound = true;

            if (!bFileNotFound)
            {
                iso = new clsISO();
                tran = new clsTran();
                tran.retailerNum = terminalData.Start.RetailerNumber_s;
                // File mode: the given path is split into folder and name. A bare name uses the
                // working directory, and a folder gets a trailing backslash because later code
                // joins folderName and fileName by concatenation. Example: "C:\\data\\tran.txt"
                // gives folder "C:\\data\\" and name "tran.txt".
                if (!this.m_bSendTranFlag)
                {
                    if (m_TranFileToSend != null)
                    {
                        try
                        {
                            string fName = "";
                            tran.fileName = System.IO.Path.GetFileName(m_TranFileToSend);
                            fName = System.IO.Path.GetDirectoryName(m_TranFileToSend);
                            if (string.IsNullOrEmpty(fName))
                                fName = CurWorkDirectory;
                            else if (fName.Substring(fName.Length - 1, 1) != @"\")
                                fName += @"\";
                            tran.folderName = fName;
                        }
                        catch
                        {
                            tran.fileName = m_TranFileToSend;
                        }
                    }
                    else
                        tran.folderName = CurWorkDirectory;
                    tran.openR();
                    // openR status -6 is handled here as a missing file: nothing to send, but the
                    // report is still requested. Any other non-zero status stops with TransExit.
                    if (tran.status != 0)
                    {
                        if (tran.status == -6)
                        {
                            bFileNotFound = true;
                            if (!string.IsNullOrEmpty(m_TranFileToSend))
                                Utils.Utils.FileWriteToLog(m_LogInfo, "'" + tran.folderName + m_TranFileToSend + "' File NOT FOUND");
                        }
                        else
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "Open TRAN file Failed with error : " + tran.sException);
                            EditResumeFailed("שגיאה בקריאה מקובץ <FN>".Replace("<FN>", tran.folderName + tran.fileName));
                            return TransReturnCode.TransExit;
                        }
                    }
                    else
                    {
                        try
                        {
                            System.IO.FileInfo tranFile = new System.IO.FileInfo(System.IO.Path.Combine(tran.folderName, tran.fileName));
                            // An existing but empty file is treated like a missing one; a failure
                            // to check its size is ignored.
                            if (tranFile.Length == 0)
                                bFileNotFound = true;
                        }
                        catch { }
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(sTransactions))
                        bFileNotFound = true;
                    else
                    {
                        // Records are separated by ';' and empty entries are dropped. Example:
                        // "A;;B;" gives 2 records.
                        ArrDataToSend = sTransactions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        if (ArrDataToSend == null)
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "'sTransactions' Parameter is invalid", false);
                            return TransReturnCode.TransExit;
                        }
                        else
                        {
                            try
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "Transactions Number Of Characters: " +
                                    sTransactions.Length.ToString() + ", Number Of Transactions: " + ArrDataToSend.Length.ToString());
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                // The masked backup file is created only when there is something to send,
                // BackUpTran is positive and this is not a web-service run. It goes to the working
                // directory in string mode, or next to the transaction file in file mode.
                if (!bFileNotFound && terminalData.Start.BackUpTran > 0 && !m_bRunByWebService)
                    MaskedTranBackFile = m_bSendTranFlag ?Utils.Utils.CreateUniqFile(CurWorkDirectory, "tran") : Utils.Utils.CreateUniqFile(tran.folderName, "tran");
            }


            if (!bFileNotFound)
            {
                #region  Create request and respond GalvinorEMVBatch Req
                TransactionHeaderMsg ReqMsg = null;
                MsgID++;

                // The header opens the 1400 session; its file number and file-open date seed the
                // statistics record written after success.
                ReqMsg = new TransactionHeaderMsg((int)MsgCode.TransactionCheckingMsg_1400, (int)AppMsgID.TransactionsHeader_1401, MsgID, terminalData.Data, terminalData.Start);
                RetCode = StartMsgRequest("שידור עסקאות", ReqMsg, terminalData, ref MsgID);
                if (RetCode != TransReturnCode.TransOK)
                    return RetCode;
                statisInfo = new StatisInfo(ReqMsg.FileNumber, ReqMsg.DateOpenFile);

                #endregion
                #region Send Tran Data
                byte[] tranData = null;
                string strTran = "";
                int iConvertReturn = 0;
                int count = 0;  // Index of the current record
                int sentCount = 0; // Records sent
                int count2 = 0; // Count Records in block
                int bodyCount = 0;// Number of "Tranasction" messages
                int bodyBuffLen = 0;// Size of data
                TransactionBodyMsg tranBody = null;
                bool notFinessTransSending = false;
                bool bTranDataOK = false;
                // One amounts-check message gathers the running totals of all records and is sent
                // only after the last record.
                CheckReq = new TransactionCheckingMsg((int)MsgCode.TransactionCheckingMsg_1400, (int)AppMsgID.AmountsCheck_1403);
                do
                {
                    #region Get next record
                    // When the previous record overflowed its body, it is still in tranData, so
                    // nothing new is read and that record goes into the next body.
                    if (!notFinessTransSending)
                    {
                        string dataToSend = "";
                        if (m_bSendTranFlag)
                        {
                            // String mode: reaching the end of the array sets tranData to null,
                            // which the rest of the loop treats as end of input.
                            if (count == ArrDataToSend.Length)
                            {
                                tranData = null;
                                iConvertReturn = 0;
                            }
                            else
                            {
                                dataToSend = ArrDataToSend[count];
                                iConvertReturn = tran.convertTranRecord(ArrDataToSend[count], ref tranData, ref iso);
                            }
                        }
                        else
                        {
                            iConvertReturn = tran.readAndConvert(ref strTran, ref tranData, ref iso);
                            dataToSend = strTran;
                        }
                        // A null tranData ends the do loop after this pass, once the last partial
                        // body and the amounts check have been sent.
                        bTranDataOK = tranData == null;

                        // A record that fails conversion is logged with an identifier taken from
                        // its start through GetStringFromBase64. Desktop runs stop with TransExit.
                        // Web-service runs keep the raw record in m_ContentData, skip it, and go
                        // on to the loop condition with the next index.
                        if (iConvertReturn < 0)
                        {
                            string exceptionStr = "";
                            string uidStr = "";
                            if (!string.IsNullOrEmpty(tran.sException))
                                exceptionStr = " Exception: " + tran.sException;
                            if (dataToSend != "")
                                uidStr = " UID:" + Utils.Utils.GetStringFromBase64(dataToSend, 0, 23);
                            Utils.Utils.FileWriteToLog(m_LogInfo, "Get transaction record(" + (count + 1) + ")" + uidStr + " failed, return code:" + iConvertReturn + exceptionStr);
                            EditResumeFailed("רשומת תנועה לא תקינה");
                            if (!m_bRunByWebService)
                                return TransReturnCode.TransExit;
                            else
                            {
                                bTranDataOK = false;
                                if (m_ContentData != "")
                                    m_ContentData += ";";
                                m_ContentData += ArrDataToSend[count];
                                count++;
                                continue;
                            }
                        }

                    }
                    #endregion
                    // A new body starts when the record count is a multiple of Cnf.MaxTranInBlock
                    // or after an overflow. Example with 50: records 1 to 50 fill body 1, it is
                    // sent when count2 reaches 50, and the next pass sees 50 % 50 == 0, starts
                    // body 2 and resets count2.
                    if (count2 % Cnf.MaxTranInBlock == 0 || notFinessTransSending)
                    {//Create "Transaction body" msg
                        bodyCount += 1;
                        tranBody = new TransactionBodyMsg((int)MsgCode.TransactionCheckingMsg_1400, (int)AppMsgID.Transactions_1402, ++MsgID, Cnf.MaxTranInBlock, bodyCount);
                        bodyBuffLen = 0;
                        count2 = 0;
                    }
                    if (notFinessTransSending)
                        notFinessTransSending = false;

                    if (iConvertReturn == 0 && tranData != null)
                    {
                        // Bodies are capped at 29000 bytes of record data. Example: 28900 bytes
                        // already packed and a 200-byte record gives 29100, so the record is held
                        // back, the current body is sent without it, and it opens the next body.
                        if (bodyBuffLen + tranData.Length > 29000) // (2 byte - Len) + (Len 2 byte Tran Count) + (5 byte Header)
                        {
                            notFinessTransSending = true;
                        }
                        else
                        {
                            sentCount++;
                            count++;
                            count2++;
                            // Adds the record to the body total, the amounts check and the
                            // per-solek statistics before it is sent.
                            tranBody.BlockTotal += Convert.ToInt64(iso.transAmount_04.value);
                            tranBody.RecordsData[count2 - 1] = new TransactionsRecordsData(tranData);// Add Record
                            bodyBuffLen += tranData.Length;

                            CheckReq.SetTotalTransSum(iso.tranType_03.value, iso.transAmount_04.value);
                            statisInfo.SetSolek(Convert.ToInt32(iso.messageSpecs_59.solek.value),
                                iso.currency_49.value, iso.tranType_03.value, iso.transAmount_04.value, iso.mti_00.value);
                            // For the backup copy, '*' in track 2 and PAN is replaced by '9' on
                            // the ISO object itself, after the totals were taken, and the record
                            // is converted back to a text line. Failures are logged but do not
                            // stop transmission.
                            if (terminalData.Start.BackUpTran > 0 && !string.IsNullOrEmpty(MaskedTranBackFile) && !m_bRunByWebService)
                            {
                                string dataTran = "";
                                iso.track2Data_35.value = iso.track2Data_35.value.Replace('*', '9');
                                iso.pan_02.value = iso.pan_02.value.Replace('*', '9');
                                int iRet = tran.convertFromIso(iso, ref dataTran);
                                if (iRet == 0)
                                {
                                    if (!Utils.Utils.FileWriteLine(MaskedTranBackFile, true, dataTran, ref error))
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Write to backup tran file failed : " + error);
                                }
                                else
                                    Utils.Utils.FileWriteToLog(m_LogInfo, "Convert For Masking Failed: " + iRet.ToString() + " " + tran.sException);
                            }
                        }
                    }
                    #region SendTranMessage("Tran body")
                    // A body is sent when it is full, when input has ended, or when a record
                    // overflowed; a body holding no records is never sent. A failed send is not
                    // checked here; the loop condition stops on it.
                    if (count2 % Cnf.MaxTranInBlock == 0 || tranData == null || notFinessTransSending)
                    {
                        if (count2 != 0)
                        {
                            // Count number of TransactionsRecordsData
                            tranBody.CreateBuffData(count2, bodyBuffLen);
                            RetCode = StartMsgRequest("שידור עסקאות", tranBody, terminalData, ref MsgID, null, false);
                            m_DisplayForm.DisplayMsg("מס' עסקאות ששודרו - " + sentCount.ToString() + ", בלוק - " + bodyCount, FontStyle.BoldItalic, true);
                        }
                    }
                    #endregion
                    // End of input: the amounts check is sent with its own new id. Success needs
                    // an OK return, a parsable reply and bOK(); on a mismatch, the terminal and
                    // host record counts and sums are added to the summary.
                    if (tranData == null)
                    {
                        CheckReq.Header.MessageID = ++MsgID;
                        RetCode = StartMsgRequest("שידור עסקאות", CheckReq, terminalData, ref MsgID, CheckRspMsg);
                        if (RetCode == TransReturnCode.TransOK && CheckRspMsg != null && CheckRspMsg.Result != null)
                        {
                            CheckResp = TransactionOKResponse.CreateIfMatch(CheckRspMsg.Result.BufData);
                            if (CheckResp == null)
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + CheckRspMsg.Result.HeaderBody.AppMsgId.ToString(), false);
                                EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>", CheckRspMsg.Result.HeaderBody.AppMsgId.ToString()));
                            }
                            err = (RetCode != TransReturnCode.TransOK || CheckResp == null || CheckResp.bOK() == false);
                            if (CheckResp != null && CheckResp.bOK()==false)
                            {
                                string info = "תקלה בקליטת העסקאות\r\nמספר רשומות במסוף: " + CheckResp.SessionInfo.tNumRecs.ToString() +
                                    "\r\nמספר רשומות במרכז: " + CheckResp.SessionInfo.hNumRecs.ToString() +
                                    "\r\nסכום עסקאות חיוב במסוף: " + CheckResp.SessionInfo.tCreditSums.ToString() +
                                    "\r\nסכום עסקאות חיוב במרכז: " + CheckResp.SessionInfo.hCreditSums.ToString() +
                                    "\r\nסכום עסקאות זיכוי במסוף: " + CheckResp.SessionInfo.tDebitSums.ToString() +
                                    "\r\nסכום עסקאות זיכוי במרכז: " + CheckResp.SessionInfo.hDebitSums.ToString();

                                EditResumeFailed(info);
                            }
                            // On success, the caller receives the session number as receipt number
                            // together with the record count and credit and debit totals from the
                            // check message.
                            if (!err && outParm != null)
                            {
                                outParm.Result.ReceiptNo = CheckResp.SessionNumber;
                                outParm.Result.NumberOfRec = CheckReq.NumberOfRec;
                                outParm.Result.TotalCreditTransSum = CheckReq.TotalCreditTransSum;
                                outParm.Result.TotalDebitTransSum = CheckReq.TotalDebitTransSum;
                            }
                        }
                    }
                } while (!bTranDataOK && RetCode == TransReturnCode.TransOK);
                #endregion
            }
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Send transactions failed with exception : " + e.Message, false);
                EditResumeFailed("ארעה שגיאה !");
                return TransReturnCode.TransExit;
            }
            finally
            {
                // Runs on every exit, including the early returns. In file mode the transaction
                // file is closed, and after a failure the masked backup is wiped so a failed
                // transmission leaves no backup behind.
                if (!m_bSendTranFlag)
                {
                    if (tran != null)
                        tran.closeR();
                    if (err && !string.IsNullOrEmpty(MaskedTranBackFile))
                    {// Delete "tran back up" 
                        error = "";
                        Utils.Utils.WipeFile(MaskedTranBackFile, ref error);
                        if (!string.IsNullOrEmpty(error))
                            Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE  file error :" + error, false);
                    }
                }
            }
            #region Update statis
            string tmpTranFile = "";
            // After success in file mode, the transaction file is first renamed to "<name>.tmp",
            // replacing any old one, and the .tmp copy is what gets wiped below. If the rename
            // fails, tmpTranFile is empty and the original path is wiped instead.
            if (err == false)
            {
                if (!m_bSendTranFlag)
                {
                    try
                    {
                        tmpTranFile = tran.folderName + tran.fileName + ".tmp";
                        if (System.IO.File.Exists(tmpTranFile))
                            System.IO.File.Delete(tmpTranFile);
                        System.IO.File.Move(System.IO.Path.Combine(tran.folderName, tran.fileName), tmpTranFile);
                    }
                    catch
                    {
                        tmpTranFile = "";
                    }
                }
                // CheckResp is non-null here because err became false only with a parsed reply.
                statisInfo.SessionNumber = CheckResp.SessionNumber;
                statisInfo.Date = System.DateTime.Now;
                
                StatisXml statisXml;

                statisXml = new StatisXml(CurWorkDirectory, "");

                // Backup mode. WriteToStatisInfo stores the statistics with the backup file name
                // and reports old backup files to remove; those names are resolved against the
                // transaction folder. Without outParm, TotalXml goes into a throwaway
                // StartBatchOut.
                if (terminalData.Start.BackUpTran > 0 && !m_bRunByWebService)
                {
                    #region Delete "tran back_up" file
                    try
                    {
                        if (!m_bSendTranFlag)
                        {                            
                            error = "";
                            string path = string.IsNullOrEmpty(tmpTranFile) ? System.IO.Path.Combine(tran.folderName, tran.fileName) : tmpTranFile;
                            Utils.Utils.WipeFile(path, ref error);
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE tran file error :" + e.Message, false);
                        EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'".Replace("<FN>", "תנועות"));
                    }
                    #endregion
                    statisInfo.BackupFileName = System.IO.Path.GetFileName(MaskedTranBackFile);

                    List<string> ListOldTranFile = null;
                    StartBatchOut result = outParm != null ? outParm.Result : new StartBatchOut();
                    bool bRes = statisXml.WriteToStatisInfo(statisInfo, terminalData.Start.BackUpTran, m_bDuplicateRun, ref ListOldTranFile, ref result.TotalXml);

                    if (!bRes)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Write Data To Statis File Failed", false);
                        EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", StatisXml.STATIS_FILE + @"\" + StatisXml.TOTAL_FILE));
                    }
                    try
                    {// Delete files
                        if (ListOldTranFile != null)
                        {
                            foreach (string s in ListOldTranFile)
                            {
                                if (System.IO.File.Exists(tran.folderName + s))
                                {
                                    error = "";
                                    Utils.Utils.WipeFile(tran.folderName + s, ref error);
                                    if (!string.IsNullOrEmpty(error))
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Delete backup file Error: " + error, false);
                                    else
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Delete backup file : " + tran.folderName + s);

                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Delete OLD Tran File Failed : " + e.Message, false);
                    }
                }
                else
                {// Backup flag = 0
                    // Without backups, the statistics are only returned as XML and the transaction
                    // file is wiped in desktop file mode.
                    if (outParm != null)
                        outParm.Result.TotalXml = statisXml.GetStatisObjXML(statisInfo);
                    if (!m_bRunByWebService && !this.m_bSendTranFlag)
                    {
                        try
                        {
                            error = "";
                            string path = string.IsNullOrEmpty(tmpTranFile) ? System.IO.Path.Combine(tran.folderName, tran.fileName) : tmpTranFile;
                            Utils.Utils.WipeFile(path, ref error);
                        }
                        catch (Exception e)
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE tran file error :" + e.Message, false);
                            EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'".Replace("<FN>", "תנועות"));
                        }
                    }
                }
            }
            #endregion
            try
            {
                // DATA is updated after success, and also in a failed desktop run when the working
                // directory has no tran.txt. Success advances the file number and stamps the
                // transmit time; a missing tran.txt clears FileOpenDate in both cases. Nothing is
                // saved in a duplicate run.
                if (err == false || (!File.Exists(CurWorkDirectory + "tran.txt") && !m_bRunByWebService))
                {
                    if (err == false)
                    {
                        terminalData.Data.IncrementFileNumber();
                        terminalData.Data.LastTransmitTransaction = System.DateTime.Now;
                    }
                    if (!File.Exists(CurWorkDirectory + "tran.txt"))
                        terminalData.Data.FileOpenDate = DateTime.MinValue;

                    if (!m_bDuplicateRun && !terminalData.UpdateDATA(m_LogInfo, out error))
                    {
                        EditResumeFailed(error);
                    }
                }
            }
            catch
            {
                EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", terminalData.DATAPath));
            }
            // The report is requested after success or when there was nothing to send. The session
            // number comes from the check reply, otherwise from Args or stays 0.
            if (err == false || bFileNotFound)
            {
                m_DisplayForm.DisplayMsg("דו\"ח סיכום תנועות", FontStyle.Italic, true);
                if (CheckResp != null)
                    sessionNumber = CheckResp.SessionNumber;

                #region Send Request
                #region TransactionReportReq
                MsgID++;
                ReportReq = new TransactionReportReq(MsgID, sessionNumber, curDate, terminalData.Start.RetailerNumber);
                RetCode = StartMsgRequest("דו\"ח סיכום תנועות", ReportReq, terminalData, ref MsgID, ReportRspMsg);
                #endregion
                if (RetCode == TransReturnCode.TransOK && ReportRspMsg != null && ReportRspMsg.Result != null)
                {
                    // The report text is decoded with the configured receive encoding; an
                    // unparsable reply stops with TransExit.
                    ReportResp = TransactionReportRsp.CreateIfMatch(ReportRspMsg.Result.BufData, Encoding.GetEncoding(Cnf.ReceiveEncoding));
                    if (ReportResp == null)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Problem Converting Message " + ReportRspMsg.Result.HeaderBody.AppMsgId.ToString(), false);
                        EditResumeFailed("תקלה בקליטת מסר - <MC>".Replace("<MC>", ReportRspMsg.Result.HeaderBody.AppMsgId.ToString()));
                        return TransReturnCode.TransExit;
                    }
                    TransReport terReport = new TransReport(ReportResp.ReportText);
                    TransReportFile transReportFile = terminalData.GetTransReport(true);

                    string errStr = "";
                    // The report is stored in the terminal's report file; the duplicate flag is
                    // passed so WriteNewReport can treat a duplicate run's report differently.
                    bool bWriteRes = transReportFile.WriteNewReport(terReport, ref errStr, m_bDuplicateRun);

                    if(outParm != null)
                    {
                        if (!terminalData.Start.ReceiptHebrewReverse)
                            outParm.Result.TransactionsReport = terReport.data;
                        else
                            outParm.Result.TransactionsReport = terReport.originalData;
                    }

                    if (!bWriteRes)
                    {// Problem with write file
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Write Transactions report failed with Error: " + errStr, false);
                        EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", "דו\"ח סיכום תנועות"));
                    }

                    // On-screen display runs on its own thread so this method does not wait for
                    // the user; it happens only if the report was saved.
                    if (bWriteRes && terminalData.Start.PrintOnScreen && !m_bRunByWebService)
                    {
                        Thread DispForm = new Thread(new ParameterizedThreadStart(this.OpenTransReportForm));
                        DispForm.Start(terReport.data);
                    }

                    if (string.IsNullOrEmpty(m_ContentData))
                        return TransReturnCode.TransOK;
                    else
                        return TransReturnCode.TransFailContent;
                }
                else
                    return RetCode;
                #endregion
            }

            return TransReturnCode.TransExit;
        }
        /// <summary>
        /// Single authorization exchange: connects, sends InData as a 2000 message and returns the
        /// reply's BufData in OutData together with the reason and failing field codes. The
        /// connection is closed on every path, and the display is closed at the end.
        /// </summary>
        public TransReturnCode AuthReq(Terminal terminalData, byte[] InData, ref byte[] OutData, 
            ref int ReasonCode, ref int FieldInErr, ref string OutInfoText)
        {
            int MsgID = 0;
            try
            {
                // AuthReq may be the first call on the instance, so it creates the log itself and
                // trims it to Cnf.MaxSizeLogFile under the log object's lock.
                if (this.m_LogInfo == null)
                    m_LogInfo = new LogInfo(Cnf.LogDirectoryPath + TransEMVProcess.TransLogFile, true);
                // Saving the LOG file
                lock (m_LogInfo)
                    Utils.Utils.CheckMaxFileSize(m_LogInfo.LogFile, Cnf.MaxSizeLogFile);

                if (terminalData.Start == null)
                    throw new Exception("Problem with START data");
                m_DisplayForm.DisplayMsg("מסוף: " + terminalData.Start.RetailerNumber_s, FontStyle.Regular, true);
                
                AuthMsg AuthReq = new AuthMsg((int)MsgCode.ConnectionReq_2000, (int)AppMsgID.ConnectionReq_2000, InData);
                OptionalOut<TransEMVMsg> retRsp = new OptionalOut<TransEMVMsg>();
                TransReturnCode retCode = TransReturnCode.TransOK;

                try
                {
                    retCode = ConnectHost(terminalData, " *** AuthReq *** "
                        + terminalData.Start.RetailerNumber_s
                        + (!string.IsNullOrEmpty(CurWorkDirectory) ? " WD=" + CurWorkDirectory : "")
                        );
                    if (retCode == TransReturnCode.TransOK)
                        retCode = StartMsgRequest("בקשה לאישור", AuthReq, terminalData, ref MsgID, retRsp);
                    // StartMsgRequest returns TransExit for a 2000 error reply, so the reason and
                    // field codes are read from that reply here. Without any reply, ReasonCode
                    // becomes -1 only when the request was actually sent.
                    if (retCode != TransReturnCode.TransOK)
                    {
                        if (retRsp.Result != null && retRsp.Result.HeaderBody != null)
                        {
                            ReasonCode = retRsp.Result.HeaderBody.Reason;
                            FieldInErr = retRsp.Result.HeaderBody.FieldInErr;
                        }
                        else
                        {
                            if (tcpObject != null && tcpObject.isSendOK)
                                ReasonCode = -1;
                        }
                        if (retCode != TransReturnCode.TerminateByUser)
                            m_DisplayForm.DisplayMsg("תקלה בתקשורת", FontStyle.Bold, true);
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Return Code = " + ((int)retCode).ToString(), false);
                        return retCode;
                    }

                    // A successful exchange returns the raw reply buffer. A non-zero reason is
                    // logged, but the call still returns TransOK.
                    if (retRsp.Result != null && retRsp.Result.HeaderBody != null)
                    {
                        OutData = retRsp.Result.BufData;
                        ReasonCode = retRsp.Result.HeaderBody.Reason;
                        if (ReasonCode != 0)
                            Utils.Utils.FileWriteToLog(m_LogInfo, "*** Error !!!", false);
                        FieldInErr = retRsp.Result.HeaderBody.FieldInErr;
                    }
                    return TransReturnCode.TransOK;
                }
                catch (Exception e)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Return Code = " + ((int)TransReturnCode.TransExit).ToString() + "  ,Exit With Error: " + e.Message, true);
                    return TransReturnCode.TransExit;
                }
                finally
                {
                    // The connection is dropped and cleared so the next AuthReq or StartBatch
                    // opens a new one.
                    tcpObject.Disconnect(false, true);
                    tcpObject = null;
                }

            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Return Code = " + ((int)TransReturnCode.TransExit).ToString() + "  ,Exit With Error: " + e.Message, false);
                return TransReturnCode.TransExit;
            }
            finally
            {
                // Runs last on every path: it hands back the log's accumulated info text and
                // closes the display, ignoring any error from closing.
                OutInfoText = m_LogInfo.m_InfoText;
                try
                {
                    if (m_DisplayForm != null)
                        m_DisplayForm.CloseDialog();
                }
                catch { }
            }
        }
        /// <summary>
        /// Builds and sends the 1601 blacklist request. When no restart is pending, it asks from
        /// the stored generation. When one is pending, it resumes the pending type after the blocks
        /// already on disk. Setup failures, including ClearTempNegFile's ExceptionUIMessage, return
        /// TransExit; the received blocks themselves are handled by ProcessResponseMsg.
        /// </summary>
        private TransReturnCode NegReq(ref int MsgID, Terminal terminalData)
        {
            m_DisplayForm.DisplayMsg("קובץ חסומים", FontStyle.Italic, true);
            TransReturnCode retCode = TransReturnCode.TransOK;
            if (terminalData.Jenr == null)
                throw new Exception("Problem with 'JENR' data");
            if (terminalData.Jenr == null)
                throw new Exception("Problem with 'START' data");
            int lastGen = 0;

            DynamicMishudarMasofInfo dynamicMishudarMasofInfo = null;
            // A pending restart needs the stored DynamicMishudarMasof data for the generation
            // being resumed; without it the request is not built.
            if (terminalData.Jenr.NegRestartCode != (int)NegRestartCode.Reset)
            {
                dynamicMishudarMasofInfo = terminalData.GetDynamicMishudarMasof(m_LogInfo);
                if (dynamicMishudarMasofInfo == null)
                    throw new Exception("Problem With 'DynamicMishudarMasof' data");
            }
            terminalData.ReceiveBlock = 0;
            NegRequestMsg negReq = null;
            try
            {
                if (terminalData.Jenr.NegRestartCode != (int)NegRestartCode.Reset)
                {
                    MsgDetails msgDt = null;
                    if (terminalData.Jenr.NegRestartCode == (int)NegRestartCode.BlackList)
                    { // Next NegTxt to Get is 1604
                        msgDt = TransHdrBody.MsgDetailsFindByMsgID(AppMsgID.ModelBin_1604);
                    }
                    else if (terminalData.Jenr.NegRestartCode == (int)NegRestartCode.White)
                    { // Next NegTxt to Get is 1602
                        msgDt = TransHdrBody.MsgDetailsFindByMsgID(AppMsgID.RemoveBin_1602);
                    }
                    else if (terminalData.Jenr.NegRestartCode == (int)NegRestartCode.Black)
                    { // Next NegTxt to Get is 1603
                        msgDt = TransHdrBody.MsgDetailsFindByMsgID(AppMsgID.AddCardBin_1603);
                    }

                    // Blocks already received are derived from the piece file size, rounding up.
                    // Example: a block length of 2000 bytes and a 4500-byte file give 2 full
                    // blocks plus a remainder, so ReceiveBlock is 3 and StartBlockNo below is 4. A
                    // zero block length is forced to 1 to avoid dividing by zero.
                    int len = terminalData.Start.GetNegBlockValue() * NegHashInfo.GetLength();
                    if (len == 0) len = 1;
                    lastGen = dynamicMishudarMasofInfo.BlackListGen;
                    long fileLen = Utils.Utils.GetFileSize(CurWorkDirectory + msgDt.FileName + ".bin");
                    terminalData.ReceiveBlock = (int)(fileLen / len);
                    if ((fileLen % len) != 0)
                        terminalData.ReceiveBlock += 1;
                }
                else
                    lastGen = terminalData.Jenr.BlackListGen;
                
                if (m_bRunByWebService)
                    lastGen = 0;

                negReq = new NegRequestMsg((int)MsgCode.Manpik_1600, (int)AppMsgID.NegTxt_1601, terminalData.Start, lastGen, terminalData.Jenr.NegRestartCode);
                MsgID++;
                negReq.Header.MessageID = MsgID;
                // A fresh request starts at block 0; otherwise it starts after the last counted
                // block.
                if (terminalData.ReceiveBlock == 0 && negReq.RestartCode == (int)NegRestartCode.Reset)
                {// Take number from var
                    negReq.StartBlockNo = terminalData.ReceiveBlock;
                }
                else
                    negReq.StartBlockNo = terminalData.ReceiveBlock + 1;
                // Removes the pieces that do not belong to the pending type, so stale pieces
                // cannot mix into the merge.
                ClearTempNegFile(terminalData.Jenr.NegRestartCode);
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Error Before get BlackList :" + e.Message, false);
                EditResumeFailed("ארעה שגיאה בקליטת חסומים");
                if (e.GetType() == typeof(ExceptionUIMessage))
                {
                    EditResumeFailed(((ExceptionUIMessage)e).UIMessage);
                }
                return TransReturnCode.TransExit;
            }
            OptionalOut<TransEMVMsg> outMsg = new OptionalOut<TransEMVMsg>();
            retCode = StartMsgRequest("קובץ חסומים", negReq, terminalData, ref MsgID, outMsg);

            if (retCode != TransReturnCode.TransOK)
                return retCode;

            return retCode;
        }
        /// <summary>
        /// Builds the binary NEG.bin from the received .bin pieces. A full list (1604) replaces it
        /// directly; otherwise the current NEG.bin is copied to TNEG.bin without the cards listed
        /// in 1602, and the 1603 cards are appended. The result must match num_of_neg_records
        /// before it replaces NEG.bin and is encrypted. Then JENR gets the host generation and a
        /// Reset restart code, and DATA and the report are updated.
        /// </summary>
        private TransReturnCode NegHashProcess(Terminal terminalData)
        {
            string error = "";

            string headerFileName1604 = CurWorkDirectory + 1604.ToString() + ".bin";
            string headerFileName1602 = CurWorkDirectory + 1602.ToString() + ".bin";
            string headerFileName1603 = CurWorkDirectory + 1603.ToString() + ".bin";
            string curHeaderFileNeg = CurWorkDirectory + "NEG.bin";
            string bakHeaderFileNeg = CurWorkDirectory + "TNEG.bin";

            bool is1604 = System.IO.File.Exists(headerFileName1604);
            bool is1602 = System.IO.File.Exists(headerFileName1602);
            bool is1603 = System.IO.File.Exists(headerFileName1603);
            // No pieces means nothing new: only the in-memory timestamp changes. It reaches disk
            // when a later UpdateDATA saves DATA, as StartBatch does with the Done stage.
            if (!is1604 && !is1602 && !is1603)
            {
                terminalData.Data.LastTransmitBlock = DateTime.Now;
                return TransReturnCode.TransOK;
            }
            ParammClalimInfo paramClalim = terminalData.GetParamClalim(m_LogInfo);
            if (paramClalim == null)
                throw new Exception("Problem With 'ParammClalim' data");

            string infoErr = "תקלה בקבלת קובץ חסומים, דור <NG>".Replace("<NG>", m_CurHostBlackListGen.ToString());
            string newNegFileName = "";
            if (is1604)
                newNegFileName = headerFileName1604;
            else if (is1602 || is1603)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "NegHashProcess", false);
                HashNegFile curNegFile = null;
                HashNegFile removeNegFile = null;
                HashNegFile addNegFile = null;
                HashNegFile tnegFile = null;

                try
                {
                    NegHashInfo negInfo = null;
                    NegHashInfo negInfo2 = null;
                    // is1604 is reused here to mean that a current NEG.bin exists; without it the
                    // merge starts from an empty list and only the 1603 cards are written.
                    is1604 = System.IO.File.Exists(curHeaderFileNeg);
                    if (is1604)
                        curNegFile = new HashNegFile(curHeaderFileNeg);
                    if (is1602)
                        removeNegFile = new HashNegFile(headerFileName1602);
                    if (is1603)
                        addNegFile = new HashNegFile(headerFileName1603);
                    try
                    {
                        // File.Delete does not fail on a missing file, so an error here is a real
                        // one (for example a locked file) and stops the merge.
                        System.IO.File.Delete(bakHeaderFileNeg);
                    }
                    catch (Exception e)
                    {
                        EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'".Replace("<FN>", bakHeaderFileNeg));
                        throw e;
                    }
                    tnegFile = new HashNegFile(bakHeaderFileNeg);

                    tnegFile.OpenFile(true, FileAccess.Write);
                    if (is1604)
                        curNegFile.OpenFile(false, FileAccess.Read);
                    if (is1602)
                    {
                        removeNegFile.OpenFile(false, FileAccess.Read);
                        // All removal records are loaded into memory. Each current record is
                        // looked up and, when found, dropped from the output and from that list,
                        // so the two counts logged show how many removals matched.
                        removeNegFile.ReadRecords();
                    }

                    bool b;
                    if (is1602)
                        Utils.Utils.FileWriteToLog(m_LogInfo, removeNegFile.negRecs.Count.ToString(), false);
                    do
                    {
                        negInfo = curNegFile != null ? curNegFile.ReadNextRecord() : null;
                        if (negInfo != null)
                        {
                            b = is1602 && removeNegFile.FindNegCardAndRemove(negInfo.CardNumber);
                            if (!b)
                                tnegFile.WriteRecord(negInfo);
                        }
                    } while (negInfo != null);
                    if (is1602)
                        Utils.Utils.FileWriteToLog(m_LogInfo, removeNegFile.negRecs.Count.ToString(), false);
                    // Added cards are appended after the copied ones in file order; nothing is
                    // sorted or de-duplicated.
                    if (is1603)
                    {
                        addNegFile.OpenFile(false, FileAccess.Read);
                        negInfo2 = addNegFile.ReadNextRecord();
                        while (negInfo2 != null)
                        {
                            tnegFile.WriteRecord(negInfo2);
                            negInfo2 = addNegFile.ReadNextRecord();
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Create Neg File process Failed \r\n********** " + e.Message, false);
                    EditResumeFailed(infoErr);
                    if (e.GetType() == typeof(ExceptionUIMessage))
                    {
                        EditResumeFailed(((ExceptionUIMessage)e).UIMessage);
                    }
                    return TransReturnCode.TransExit;
                }
                finally
                {
                    if (curNegFile != null)
                        curNegFile.CloseFile();
                    if (removeNegFile != null)
                        removeNegFile.CloseFile();
                    if (addNegFile != null)
                        addNegFile.CloseFile();
                    if (tnegFile != null)
                        tnegFile.CloseFile();
                    if (error != "")
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Create Neg File process Failed with Error: " + error, false);
                        EditResumeFailed(infoErr);
                    }
                }
                newNegFileName = bakHeaderFileNeg;
            }

            try
            {
                long fl = Utils.Utils.GetFileSize(newNegFileName);
                // Integer division by the record length. Example: num_of_neg_records 1000 with
                // 20-byte records accepts sizes from 20000 to 20019 bytes. A mismatch keeps the
                // old NEG.bin and stops.
                if (paramClalim.num_of_neg_records != (fl / NegHashInfo.GetLength()))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  number of cards in received  neg file, different then terminal settings(num_of_neg_records)", false);
                    EditResumeFailed(infoErr);
                    EditResumeFailed("גודל הקובץ '<FN>' לא תקין".Replace("<FN>", newNegFileName));
                    return TransReturnCode.TransExit;
                }
                try
                {
                    // The old list is removed before the rename because the new file takes its
                    // exact name.
                    if (File.Exists(curHeaderFileNeg))
                        File.Delete(curHeaderFileNeg);
                }
                catch (Exception e)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  DELETE Exists Neg File with Error: " + e.Message, false);
                    EditResumeFailed(infoErr);
                    EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'".Replace("<FN>", curHeaderFileNeg));
                    return TransReturnCode.TransExit;
                }
                try
                {
                    File.Move(newNegFileName, curHeaderFileNeg);
                }
                catch (Exception e)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  Rename new Neg File To NEG.bin failed, with Error: " + e.Message, false);
                    EditResumeFailed(infoErr);
                    EditResumeFailed("שינוי השם לקובץ <FN> נכשלה".Replace("<FN>", newNegFileName));
                    return TransReturnCode.TransExit;
                }
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Error *** finish create NEG.bin failed, with Error: " + e.Message, false);
                EditResumeFailed(infoErr);
                return TransReturnCode.TransExit;
            }

            string headerErrStr = "";
            // An encryption failure is reported once but does not stop the generation from being
            // recorded.
            bool bHeaderRes = SecurityUtility.EncryptAshEMVFile(curHeaderFileNeg, ref headerErrStr, Cnf.ProtectionScope);
            if (!bHeaderRes || headerErrStr != "")
            {
                if (headerErrStr != "")
                    Utils.Utils.FileWriteToLog(m_LogInfo, headerErrStr, false);
                else
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Encryption DATA failed : " + curHeaderFileNeg, false);
                if (!m_bErrInEnc)
                {
                    EditResumeFailed("תקלה בהצפנת קובץ נתונים");
                    m_bErrInEnc = true;
                }
            }

            try
            {
                // Only after NEG.bin is in place is the host generation stored and the restart
                // code returned to Reset, so a failure earlier leaves JENR describing the
                // incomplete state.
                terminalData.Jenr.BlackListGen = m_CurHostBlackListGen;
                terminalData.Jenr.NegRestartCode = (int)NegRestartCode.Reset;
                if (!UpdateJenr(terminalData))
                    return TransReturnCode.TransExit;

                m_finallyMsg += "התקבל דור " + terminalData.Jenr.BlackListGen;
                terminalData.Data.LastTransmitBlock = DateTime.Now;
                string err;
                if (!terminalData.UpdateDATA(m_LogInfo, out err))
                {
                    EditResumeFailed(infoErr);
                    EditResumeFailed(err);
                    return TransReturnCode.TransExit;
                }

                string errStr = "";
                TransReportFile transReportFile = terminalData.GetTransReport(true);
                if (transReportFile != null && !transReportFile.WriteReport("התקבל דור " + terminalData.Jenr.BlackListGen, out errStr, false))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, errStr, false);
                }
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Error *** Update JENR / DATA files failed with Error: " + e.Message, false);
                EditResumeFailed(infoErr);
                if (e.GetType() == typeof(ExceptionUIMessage))
                {
                    EditResumeFailed(((ExceptionUIMessage)e).UIMessage);
                }
            }
            return TransReturnCode.TransOK;
        }
        /// <summary>
        /// Text counterpart of NegHashProcess for NEG.txt. A full 1604 list replaces it directly;
        /// otherwise NEG.txt, the 1602 removals and the 1603 additions are merged as three streams
        /// ordered by card number, and the result goes to TNEG.txt. The size check, replacement and
        /// encryption follow the same steps as the binary version, but JENR and DATA are not
        /// updated here.
        /// </summary>
        private TransReturnCode NegProcess(Terminal terminalData)
        {
            string error = "";

            if (terminalData.Jenr == null)
                throw new Exception("Problem with 'JENR' data");
            ParammClalimInfo paramClalim = terminalData.GetParamClalim(m_LogInfo);
            if (paramClalim == null)
                throw new Exception("Problem With 'ParammClalim' data");

            string headerFileName1604 = CurWorkDirectory + 1604.ToString() + ".txt";
            string headerFileName1602 = CurWorkDirectory + 1602.ToString() + ".txt";
            string headerFileName1603 = CurWorkDirectory + 1603.ToString() + ".txt";
            string curHeaderFileNeg = CurWorkDirectory + "NEG.txt";
            string bakHeaderFileNeg = CurWorkDirectory + "TNEG.txt";

            bool is1604 = System.IO.File.Exists(headerFileName1604);
            bool is1602 = System.IO.File.Exists(headerFileName1602);
            bool is1603 = System.IO.File.Exists(headerFileName1603);
            if (!is1604 && !is1602 && !is1603)
                return TransReturnCode.TransOK;

            string infoErr = "תקלה בקבלת קובץ חסומים, דור <NG>".Replace("<NG>", m_CurHostBlackListGen.ToString());
            string newNegFileName = "";
            if (is1604)
                newNegFileName = headerFileName1604;
            else if (is1602 || is1603)
            {
                NegFile curNegFile = null;
                NegFile removeNegFile = null;
                NegFile addNegFile = null;
                NegFile tnegFile = null;
                try
                {
                    NegInfo negInfo = null;
                    NegInfo negInfo2 = null;
                    NegInfo negInfo3 = null;
                    is1604 = System.IO.File.Exists(curHeaderFileNeg);
                    if (is1604)
                        curNegFile = new NegFile(curHeaderFileNeg);
                    if (is1602)
                        removeNegFile = new NegFile(headerFileName1602);
                    if (is1603)
                        addNegFile = new NegFile(headerFileName1603);
                    
                    // File.Delete ignores a missing file. Unlike the binary version, any error
                    // here goes straight to the catch below.
                    System.IO.File.Delete(bakHeaderFileNeg);
                    tnegFile = new NegFile(bakHeaderFileNeg);

                    tnegFile.OpenFile(true, FileAccess.Write);
                    if (is1604)
                    {
                        curNegFile.OpenFile(false, FileAccess.Read);
                        negInfo = curNegFile.ReadNextRecord();
                    }
                    if (is1602)
                    {
                        removeNegFile.OpenFile(false, FileAccess.Read);
                        negInfo2 = removeNegFile.ReadNextRecord();
                    }
                    if (is1603)
                    {
                        addNegFile.OpenFile(false, FileAccess.Read);
                        negInfo3 = addNegFile.ReadNextRecord();
                    }

                    
                    // The merge keeps the output ordered when each input is ordered by card number
                    // (string comparison). Example: NEG 100,200,300, removals 200 and additions
                    // 150 give 100, then 150 (before 200), then 200 dropped as equal, then 300.
                    do
                    {
                        if (negInfo3 != null)
                        {
                            do
                            {
                                // Writes every pending addition whose card number is not above the
                                // current record, or all of them once NEG.txt is exhausted. An
                                // addition equal to an existing card is written in front of it,
                                // and the existing record is kept too.
                                if (negInfo == null || negInfo.CardNumber.CompareTo(negInfo3.CardNumber) >= 0)
                                {
                                    tnegFile.WriteRecord(negInfo3);
                                    negInfo3 = addNegFile.ReadNextRecord();
                                }
                            } while (negInfo3 != null
                                && (negInfo == null || negInfo.CardNumber.CompareTo(negInfo3.CardNumber) >= 0));
                        }
                        // Equal cards are dropped from both streams; a smaller current card is
                        // copied; a smaller removal card is skipped because it does not occur in
                        // the current list.
                        if (negInfo2 != null && negInfo!=null)
                        {
                            if (negInfo.CardNumber.CompareTo(negInfo2.CardNumber) == 0)
                            {//Equal
                                negInfo = curNegFile.ReadNextRecord();
                                negInfo2 = removeNegFile.ReadNextRecord();
                            }
                            else if (negInfo.CardNumber.CompareTo(negInfo2.CardNumber) < 0)
                            { // i1 < i2
                                tnegFile.WriteRecord(negInfo);
                                negInfo = curNegFile.ReadNextRecord();
                            }
                            else if (negInfo.CardNumber.CompareTo(negInfo2.CardNumber) > 0)
                                negInfo2 = removeNegFile.ReadNextRecord();

                        }
                        else if (negInfo != null)
                        {
                            tnegFile.WriteRecord(negInfo);
                            negInfo = curNegFile.ReadNextRecord();
                        }
                        else if (negInfo2 != null)
                            negInfo2 = removeNegFile.ReadNextRecord();

                    } while (negInfo != null || negInfo2 != null || negInfo3 !=null);
                }
                catch (Exception e)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Create Neg File process Failed \r\n********** " + e.Message, false);
                    EditResumeFailed(infoErr);
                    if (e.GetType() == typeof(ExceptionUIMessage))
                    {
                        EditResumeFailed(((ExceptionUIMessage)e).UIMessage);
                    }
                    return TransReturnCode.TransExit;
                }
                finally
                {
                    if (curNegFile != null)
                        curNegFile.CloseFile();
                    if (removeNegFile != null)
                        removeNegFile.CloseFile();
                    if (addNegFile != null)
                        addNegFile.CloseFile();
                    if (tnegFile != null)
                        tnegFile.CloseFile();
                    if (error != "")
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Create Neg File process Failed with Error: " + error, false);
                        EditResumeFailed(infoErr);
                    }
                }
                newNegFileName = bakHeaderFileNeg;
            }

            try
            {
                long fl = Utils.Utils.GetFileSize(newNegFileName);
                // Expected record count is size / (NegResponseData.GetDataLength() * 2). The
                // integer division accepts a few extra trailing bytes, as in the binary check.
                if (paramClalim.num_of_neg_records != (fl / (NegResponseData.GetDataLength()*2)))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  number of cards in received  neg file, different then terminal settings(num_of_neg_records)", false);
                    EditResumeFailed(infoErr);
                    EditResumeFailed("גודל הקובץ '<FN>' לא תקין".Replace("<FN>", newNegFileName));
                    return TransReturnCode.TransExit;
                }
                try
                {
                    if (File.Exists(curHeaderFileNeg))
                        File.Delete(curHeaderFileNeg);
                }
                catch (Exception e)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  DELETE Exists Neg File with Error: " + e.Message, false);
                    EditResumeFailed(infoErr);
                    EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'".Replace("<FN>", curHeaderFileNeg));
                    return TransReturnCode.TransExit;
                }
                try
                {
                    File.Move(newNegFileName, curHeaderFileNeg);
                }
                catch (Exception e)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Error ***  Rename new Neg File To NEG.txt failed, with Error: " + e.Message, false);
                    EditResumeFailed(infoErr);
                    EditResumeFailed("שינוי השם לקובץ <FN> נכשלה".Replace("<FN>", newNegFileName));
                    return TransReturnCode.TransExit;
                }
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Error *** finish create NEG.txt failed, with Error: " + e.Message, false);
                EditResumeFailed(infoErr);
                return TransReturnCode.TransExit;
            }

            string errStr = "";
            bool bRes = SecurityUtility.EncryptAshEMVFile(curHeaderFileNeg, ref errStr, Cnf.ProtectionScope);
            if (!bRes || errStr != "")
            {
                if (errStr != "")
                    Utils.Utils.FileWriteToLog(m_LogInfo, errStr, false);
                else
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Encryption DATA failed : " + curHeaderFileNeg, false);
                if (!m_bErrInEnc)
                {
                    EditResumeFailed("תקלה בהצפנת קובץ נתונים");
                    m_bErrInEnc = true;
                }
            }

            return TransReturnCode.TransOK;
        }
        /// <summary>
        /// Deletes the received blacklist pieces that do not belong to the pending restart type.
        /// 1604 survives only for BlackList, 1602 for White or Black, and 1603 for Black. Example:
        /// White deletes the 1604 and 1603 files and keeps 1602. File.Delete ignores missing files,
        /// so only real errors raise the ExceptionUIMessage naming the file that failed.
        /// </summary>
        private void ClearTempNegFile(int rc)
        {
            string file="";
            try
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "ClearTempNegFile NegRestartCode:" + rc.ToString());
                    if (rc != (int)NegRestartCode.BlackList)
                    {
                        file = CurWorkDirectory + 1604.ToString() + ".txt";
                        System.IO.File.Delete(file);
                        file = CurWorkDirectory + 1604.ToString() + ".bin";
                        System.IO.File.Delete(file);
                    }
                    if (rc != (int)NegRestartCode.White && rc != (int)NegRestartCode.Black)
                    {
                        file = CurWorkDirectory + 1602.ToString() + ".txt";
                        System.IO.File.Delete(file);
                        file = CurWorkDirectory + 1602.ToString() + ".bin";
                        System.IO.File.Delete(file);
                    }
                    if (rc != (int)NegRestartCode.Black)
                    {
                        file = CurWorkDirectory + 1603.ToString() + ".txt";
                        System.IO.File.Delete(file);
                        file = CurWorkDirectory + 1603.ToString() + ".bin";
                        System.IO.File.Delete(file);
                    }

                    // Without the text blacklist, the text NEG files are not kept at all.
                    if (!this.NEG_TXT)
                    {
                        System.IO.File.Delete(CurWorkDirectory + "NEG.txt");
                        System.IO.File.Delete(CurWorkDirectory + "NEGMIN.txt");
                    }
            }
            catch (Exception e)
            {
                throw new ExceptionUIMessage("Clear Temp Neg Files Faild with Error:" + e.Message, "תקלה במחיקת הקובץ - " + file);
            }
        }
        /// <summary>
        /// Sends the three stored PIN pad hashes (parameters, CA keys, BIN table) in a 1700
        /// request. Hashes cleared by CheckNecessaryFiles go out empty. The replies are stored by
        /// ProcessResponseMsg as .xml files plus hash .txt files.
        /// </summary>
        private TransReturnCode PINPADParamsReq(ref int MsgID, Terminal terminalData)
        {
            m_DisplayForm.DisplayMsg("פרמטרים ל PINPAD", FontStyle.Italic, true);
            TransReturnCode retCode = TransReturnCode.TransOK;
            PinPadParamsReqMsg req = null;
            try
            {
                MsgID++;
                req = new PinPadParamsReqMsg(MsgID, terminalData.Start);
                
                if (terminalData.PPHash != null)
                {
                    req.PinPadParamsHash = terminalData.PPHash.PinPadParamsHash;
                    req.CAKeysHash = terminalData.PPHash.CAKeysHash;
                    req.BinHash = terminalData.PPHash.BinHash;
                }
            }
            catch (Exception e)
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Request PIN PAD Params failed with Error: " + e.Message, false);
                EditResumeFailed("תקלה בקבלת פרמטרים ל  PINPAD ");
                return TransReturnCode.TransExit;
            }
            retCode = StartMsgRequest("עדכון פרמטרים ל - PinPad", req, terminalData, ref MsgID);
            return retCode;
        }
        /// <summary>
        /// Version update. A 1801 request yields the 1802 file list; for each file, a 1803 request
        /// is sent with the stored version, length and FVV, and new data arriving as 1804 blocks is
        /// checked for length and FVV before it replaces the receive file and is recorded in the
        /// download info. Any exception is rethrown as a plain Exception with a prefixed message,
        /// so the ExceptionUIMessage type is not kept.
        /// </summary>
        private TransReturnCode DownloadReq(ref int MsgID, Terminal terminalData)
        {
            try
            {
                string error = "";
                TransReturnCode retCode = TransReturnCode.TransOK;
                OptionalOut<TransEMVMsg> retMsg = new OptionalOut<TransEMVMsg>();
                if (terminalData.Start == null)
                    throw new ExceptionUIMessage("Problem with 'START' data", "שגיאה בקובץ START");

                // Send 1801 message
                m_DisplayForm.DisplayMsg("עדכון גירסה", FontStyle.Italic, true);
                MsgID++;
                DownloadReqMsg_1801 dlReq_1801 = new DownloadReqMsg_1801(MsgID, terminalData.Start);
                retCode = StartMsgRequest("עדכון גירסה", dlReq_1801, terminalData, ref MsgID, retMsg);

                if (retCode == TransReturnCode.TransOK && retMsg.Result != null)
                {
                    BLL.Download_1802 dl_1802 = new BLL.Download_1802();
                    Model.DownloadInfo_1802 dl_1802_resp = dl_1802.GetObject(retMsg.Result.Data, false);
                    if (dl_1802_resp.records != null)
                    {
                        // The receive directory is taken from the constructor first, then the
                        // configuration, else left empty for DownloadFiles to handle.
                        int recIndex = 0;
                        string recDir = "";
                        if (!string.IsNullOrEmpty(m_DownloadDirectory))
                            recDir = m_DownloadDirectory;
                        else if(!string.IsNullOrEmpty(Cnf.DownloadDirectory))
                            recDir = Cnf.DownloadDirectory;

                        terminalData.DNDfile = new TransDAL.DownloadFiles(CurWorkDirectory, recDir);
                        // An unreadable download info file is deleted so it can be rebuilt; only a
                        // failed delete stops the download.
                        if (terminalData.DNDfile.GetDownloadDoc() == null)
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "GetDownloadDoc failed ", false);
                            EditResumeFailed("שגיאה בקריאה מקובץ <FN>".Replace("<FN>", terminalData.DNDfile.filePath));
                            if (terminalData.DNDfile.DeleteFile() != 0)
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "Delete download.xml file failed", false);
                                EditResumeFailed("ארעה שגיאה במחיקת קובץ '<FN>'".Replace("<FN>", terminalData.DNDfile.filePath));
                                return TransReturnCode.TransExit;
                            }
                        }

                        TransModel.DownloadInfo dnInfo;
                        foreach (RecordsDataDownload_1802 fileRec in dl_1802_resp.records)
                        {
                            recIndex++;
                            dnInfo = terminalData.DNDfile.GetDownloadInfoByFile(fileRec.File_Name, fileRec.manuf_id, fileRec.model, ref error);
                            if (!string.IsNullOrEmpty(error))
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "GetDownloadInfoByFile  failed with error " + error, false);
                                EditResumeFailed("שגיאה בקריאה מקובץ <FN>".Replace("<FN>", terminalData.DNDfile.filePath));
                                return TransReturnCode.TransExit;
                            }

                            // Send 1803 message
                            MsgID++;
                            DownloadFileReq_1803 dlReq_1803 = new DownloadFileReq_1803(MsgID, terminalData.Start);
                            dlReq_1803.FileName = fileRec.File_Name;
                            dlReq_1803.ManufId = fileRec.manuf_id;
                            dlReq_1803.Model = fileRec.model;
                            if (dnInfo != null)
                            {
                                dlReq_1803.FileVersion = dnInfo.FileVersion;
                                dlReq_1803.FileLen = dnInfo.FileLen.ToString();
                                dlReq_1803.FVV = dnInfo.FVV; 
                                dlReq_1803.FvvType = dnInfo.FvvType;
                            }
                            OptionalOut<TransEMVMsg> retMsg1804 = new OptionalOut<TransEMVMsg>();
                            // The shared writer is cleared before each file so blocks of one file
                            // never continue another file's writer.
                            terminalData.curDownloadBW = null;
                            retCode = StartMsgRequest("עדכון גירסה", dlReq_1803, terminalData, ref MsgID, retMsg1804);
                            if (retCode == TransReturnCode.TransOK)
                            {
                                if (retMsg1804.bNewData)
                                {
                                    string dlRecFileName = terminalData.DNDfile.GetTempReceiveFileName(fileRec.File_Name);
                                    FileInfo fInfo = new FileInfo(dlRecFileName);
                                    if (fInfo == null)
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Download File not found - " + dlRecFileName, false);
                                        return TransReturnCode.TransExit;
                                    }
                                    // FileInfo.Length throws when the temporary file does not
                                    // exist; that ends in the catch below as a rethrown Exception.
                                    // A size different from File_len stops the download without
                                    // touching the old file.
                                    if (fInfo.Length != long.Parse(fileRec.File_len))
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Compare Download File Length failed with Error: File Length are not equal", false);
                                        return TransReturnCode.TransExit;
                                    }

                                    if (!TransDAL.DownloadFiles.CompareFVV(fileRec.FVV, fileRec.fvv_type, dlRecFileName, ref error))
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "CompareFVV failed with Error: " + error, false);
                                        return TransReturnCode.TransExit;
                                    }

                                    try
                                    {
                                        if (System.IO.File.Exists(dlRecFileName))
                                        {
                                            // The old receive file is deleted first because
                                            // File.Move does not overwrite an existing target.
                                            System.IO.File.Delete(terminalData.DNDfile.GetReceiveFileName(fileRec.File_Name));
                                            System.IO.File.Move(dlRecFileName, terminalData.DNDfile.GetReceiveFileName(fileRec.File_Name));
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Rename '" + dlRecFileName + "' file failed - " + e.Message, false);
                                        return TransReturnCode.TransExit;
                                    }
                                    // The download info records the new version, length and FVV,
                                    // which the next run sends in its 1803 request for this file.
                                    if (!terminalData.DNDfile.WriteToDownloadFileInfo(fileRec.File_Name, fileRec.File_version, long.Parse(fileRec.File_len), fileRec.manuf_id, fileRec.model, fileRec.FVV, fileRec.fvv_type, ref error))
                                    {
                                        Utils.Utils.FileWriteToLog(m_LogInfo, "Write To Download.xml failed with Error: " + error, false);
                                        EditResumeFailed("תקלה בעדכון קובץ '<FN>'".Replace("<FN>", terminalData.DNDfile.filePath));
                                        return TransReturnCode.TransExit;
                                    }
                                }
                            }
                            else
                                return retCode;
                            // Send Ack for 1804 - End receive 
                            if (recIndex == dl_1802_resp.records.Length)
                            {
                                MsgID++;
                                retCode = StartMsgRequest("עדכון גירסה", new AckMsg((int)MsgCode.DownloadReq_1800,
                                    retMsg1804.Result.HeaderBody.AppMsgId, MsgID, retMsg1804.Result.HeaderBody.MsgSeq), terminalData, ref MsgID);
                            }
                        }
                    }
                }
                return retCode;
            }
            catch (Exception e)
            {
                throw new Exception("DownloadReq Exception :" + e.Message);
            }
            finally
            {
                // The writer is closed and its reference cleared on every exit.
                if (terminalData.curDownloadBW != null)
                    terminalData.curDownloadBW.Close();
                terminalData.curDownloadBW = null;
            }
        }
        /// <summary>
        /// Resets JENR fields and deletes local files that no longer match the terminal. A
        /// configured message whose .txt file is missing gets its JENR counter reset. All files go
        /// when the stored retailer is 0 or differs from START. NEG.bin and the blacklist
        /// generation must agree, and PIN pad hashes are cleared when their XML files are absent.
        /// </summary>
        public void CheckNecessaryFiles(ref Terminal terminalData)
        {
            string s = "";
            FieldInfo fld = null;
            bool isCounterFile = false;
            foreach (MsgDetails msgDt in TransHdrBody.AppCode)
            {
                // The message table is walked in order and the walk stops at the first entry with
                // code 1400 or above, so only entries placed before it are checked.
                if ((int)msgDt.MsgCode >= (int)MsgCode.TransactionCheckingMsg_1400)
                    break;

                if (!string.IsNullOrEmpty(msgDt.FileName))
                {
                    // s keeps the field of the most recent entry that names one, so an entry
                    // without its own field acts on the previous one. The field is reset at most
                    // once per group. Example: entry A with field F and file present, followed by
                    // entry B without a field whose file is missing, resets F once.
                    if (!string.IsNullOrEmpty(msgDt.UpdateData) && !string.IsNullOrEmpty(msgDt.FieldInDataType))
                    { // counter file
                        s = msgDt.UpdateData;
                        isCounterFile = false;
                    }
                    string recFileName = CurWorkDirectory + msgDt.FileName + ".txt";
                    if (s != "" && !File.Exists(recFileName) && !isCounterFile)
                    {
                        // Ids 1059 to 1066 are reset through SetJenrTkefimFutureManpik; other
                        // fields are reset by type, DateTime to MinValue and int to 0, and fields
                        // of other types are left as they are.
                        if (msgDt.AppCode >= AppMsgID.Tkefim1_1059 && msgDt.AppCode <= AppMsgID.Tkefim8_1066)
                        {
                            terminalData.SetJenrTkefimFutureManpik((int)msgDt.AppCode, DateTime.MinValue);
                        }
                        else
                        {
                            fld = typeof(JENRInfo).GetField(s);
                            if (fld.FieldType == typeof(System.DateTime))
                                terminalData.SetJenrByField(fld.Name, System.DateTime.MinValue);
                            else if (fld.FieldType == typeof(int))
                                terminalData.SetJenrByField(fld.Name, 0);
                        }
                        isCounterFile = true;
                    }
                    if (File.Exists(recFileName))
                    {
                        // A stored retailer of 0 or one that differs from START means the files
                        // belong to another terminal setup, so each configured .txt file is
                        // deleted; a failed delete is only logged.
                        if (terminalData.Jenr.Retailer == 0 || terminalData.Jenr.Retailer != terminalData.Start.RetailerNumber)
                        {
                            try
                            {
                                File.Delete(recFileName);
                            }
                            catch (Exception e)
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE file '" + recFileName + "' failed:" + e.Message , false);
                            }
                        }
                    }
                }
            }
            string negBinFile = CurWorkDirectory + "NEG.bin";

            string negTxtFile = CurWorkDirectory + "NEG.txt";
            // A missing NEG.bin (or a missing NEG.txt when text is kept) sets the generation to 0,
            // so the next request asks from generation 0. A generation of 0 with NEG.bin present
            // deletes that file instead.
            if (!System.IO.File.Exists(negBinFile) || (!System.IO.File.Exists(negTxtFile) && NEG_TXT))
            {
                terminalData.Jenr.BlackListGen = 0;
            }
            else if (terminalData.Jenr.BlackListGen == 0 && System.IO.File.Exists(negBinFile))
                File.Delete(negBinFile);
            
            string[] arr = PPConst.GetPPConst();
            // PIN pad files follow the same retailer rule: on a mismatch every hash is cleared and
            // every XML file deleted; otherwise only the hash of each missing XML file is cleared.
            if (terminalData.Jenr.Retailer == 0 || terminalData.Jenr.Retailer != terminalData.Start.RetailerNumber)
            {// PINPAD files are belong to terminal
                terminalData.PPHash.PinPadParamsHash = "";
                terminalData.PPHash.CAKeysHash = "";
                terminalData.PPHash.BinHash = "";
                foreach (string s1 in arr)
                {
                    string recFileName = CurWorkDirectory + s1 + ".xml";
                    try
                    {
                        if (System.IO.File.Exists(recFileName))
                            File.Delete(recFileName);
                    }
                    catch (Exception e)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "DELETE file '" + recFileName + "' failed:" + e.Message, false);
                    }
                }
            }
            else
            {
                foreach (string s1 in arr)
                {
                    if (!File.Exists(CurWorkDirectory + s1 + ".xml"))
                    {
                        if (s1 == "Config")
                            terminalData.PPHash.PinPadParamsHash = "";
                        if (s1 == "CAKey")
                            terminalData.PPHash.CAKeysHash = "";
                        if (s1 == "BinTable")
                            terminalData.PPHash.BinHash = "";
                    }
                }
            }
        }
        /// <summary>
        /// Writes a one-line dump for a failed run and returns retCode unchanged. The prefix
        /// depends on the kind of failure, the stage comes from DATA's FinishTransac, and for the
        /// blacklist stage the block count and type are added. The line goes to this terminal's
        /// report along with DetailsErrDump, then either to the front of m_finallyMsg or, for a
        /// child terminal, to the summary and the parent's report.
        /// </summary>
        private TransReturnCode RetCodeMngWithUpdateDump(TransReturnCode retCode, Terminal terminalData)
        {
            if (terminalData.Data == null) return retCode;
            if (terminalData.Start == null) return retCode;
            TransReportFile transReportFile = terminalData.GetTransReport(true);

            if (retCode != TransReturnCode.TransOK)
            {
                string finishState = "";
                int finishNum = 0;
                string finishBlockTran = "";

                if (int.TryParse(terminalData.Data.FinishTransac, out finishNum))
                {

                    // Stage text comes from FinishTransacDesc for values 1 to Count-1, and only
                    // while m_MessageFinishTransac is set. An unparsable FinishTransac leaves
                    // finishNum at 0 and no stage text.
                    if (finishNum >= 1 && finishNum < AshEMVCodes.FinishTransacDesc.Count && m_MessageFinishTransac)
                        finishState = AshEMVCodes.FinishTransacDesc[finishNum];

                    // A failure in the blacklist stage after blocks arrived names the block count
                    // and replaces the stage text with a word for the pending type. Example:
                    // TransCommFail, 3 blocks, BlackList gives the disconnect prefix, the
                    // after-block-3 text, then the BlackList word.
                    if (finishNum == (int)DataFinishTransac.SendNeg && terminalData.ReceiveBlock > 0)
                    {
                        finishBlockTran = "לאחר בלוק " + terminalData.ReceiveBlock.ToString() + " ";
                        if (terminalData.Jenr != null)
                        {
                            if (terminalData.Jenr.NegRestartCode == (int)NegRestartCode.BlackList)
                                finishState = "מלא";
                            else if (terminalData.Jenr.NegRestartCode == (int)NegRestartCode.White)
                                finishState = "ביטולים";
                            else if (terminalData.Jenr.NegRestartCode == (int)NegRestartCode.Black)
                                finishState = "תוספות";
                        }
                    }
                }

                string dumpStr = "";
                // A failure still at the Command stage, that is before connecting, gets the
                // generic failure prefix whatever retCode says, and no block text.
                if (finishNum == (int)DataFinishTransac.Command)
                {
                    dumpStr = "תקלה ";
                    if (finishState != "")
                        dumpStr += "ב" + finishState;
                }
                else if (retCode == TransReturnCode.TransCommFail)
                {
                    dumpStr = "ניתוק ";
                    if (finishState != "")
                        dumpStr += finishBlockTran + "ב" + finishState;
                }
                else if (retCode == TransReturnCode.TerminateByUser)
                {
                    dumpStr = "ניתוק ע\"י המשתמש ";
                    if (finishState != "")
                        dumpStr += finishBlockTran + "ב" + finishState;
                }
                else
                {
                    dumpStr = "ארעה שגיאה ";
                    if (finishState != "")
                        dumpStr += finishBlockTran + "ב" + finishState;
                }
                string errStr;
                if (transReportFile != null)  
                {                 
                    string s = dumpStr;
                    if(terminalData.DetailsErrDump != "")
                        s += "\r\n"+terminalData.DetailsErrDump;
                    if (!transReportFile.WriteReport(s, out errStr, m_bDuplicateRun))
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, errStr, false);
                    }
                }
                  
                // For the top terminal, the dump leads the final message; a child terminal's line
                // instead goes to the summary and to the parent report, prefixed with its
                // directory.
                if (terminalData.ParentTerminal == null)
                {
                    if (m_finallyMsg != "")
                        dumpStr += "\r\n";
                    m_finallyMsg = dumpStr + m_finallyMsg;
                }
                else
                {
                    EditResumeFailed(dumpStr);
                    transReportFile = terminalData.ParentTerminal.GetTransReport(false);
                    if (transReportFile != null && !transReportFile.WriteReport(this.CurWorkDirectory + Environment.NewLine + dumpStr, out errStr, m_bDuplicateRun))
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, errStr, false);
                    }
                }
            }
            if (retCode != TransReturnCode.TransOK)
                Utils.Utils.FileWriteToLog(m_LogInfo, "Return Code = " + ((int)retCode).ToString(), false);
            return retCode;
        }
        /// <summary>
        /// Runs one terminal's sequence and saves a FinishTransac checkpoint before each stage:
        /// Command, connect, Connect, 1000 parameters, UpdateParamam, transactions, then SendNeg
        /// and the blacklist request (only for the terminal that fetches blacklists). PinPadParam
        /// and the PIN pad request come next, then an optional download and Done, with a RavSapak
        /// request when another terminal follows. Any non-OK step returns at once with its code.
        /// </summary>
        private TransReturnCode BatchByTerminal(Terminal terminalData, ref int MsgID, string sTransactions, OptionalOut<StartBatchOut> outParm = null)
        {            
            TransReturnCode retCode = TransReturnCode.TransOK;
            if (terminalData.Start == null)
                throw new ExceptionUIMessage("Problem with 'START' data", "שגיאה בקובץ START");
            m_DisplayForm.DisplayMsg("מסוף: " + terminalData.Start.RetailerNumber_s, FontStyle.Regular, true);
            if (terminalData.Jenr == null)
                throw new ExceptionUIMessage("Problem with 'JENR' data", "שגיאה בקובץ JENR");
            if (terminalData.Data == null)
                throw new ExceptionUIMessage("Problem with 'DATA' data", "שגיאה בקובץ DATA");

            string error = null;
            TransReportFile transReportFile;
            // The previous run's dump is deleted before starting, except in a duplicate run, which
            // must leave the other run's files alone.
            if (!m_bDuplicateRun)
            {
                transReportFile = terminalData.GetTransReport(true);
                if (transReportFile != null && !transReportFile.DeleteDump(out error))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, error, false);
                }
            }

            // check retailer number
            if (terminalData.Start.RetailerNumber != terminalData.Jenr.Retailer)
            {
                if (this.m_bDuplicateRun)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "retailer number changed , check retailer", false);
                    EditResumeFailed("מספר מסוף שונה, לא ניתן לשדר מקבילי");
                    return TransReturnCode.TransExit;
                }
                if (terminalData.Jenr.Retailer != 0)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "reset JENR file, retailer changed, "
                        + terminalData.Jenr.Retailer.ToString() + " : " + terminalData.Start.RetailerNumber);
                }
                // clsTran serves only to compose the transaction file path here; when
                // m_TranFileToSend is null, its default file name is used.
                clsTran tran = new clsTran();
                if (m_TranFileToSend != null)
                {
                    tran.fileName = m_TranFileToSend;
                }
                tran.folderName = CurWorkDirectory;
                
                if (System.IO.File.Exists(tran.folderName+tran.fileName))
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "'" + tran.folderName + tran.fileName + "' file exists and retailer number changed , check retailer", false);
                    EditResumeFailed("נמצא קובץ תנועות, כאשר מספר מסוף שונה");
                    return TransReturnCode.TransExit;
                }
                if (terminalData.Jenr.Retailer != 0)
                {
                    try
                    {
                        if (System.IO.File.Exists(CurWorkDirectory + StatisXml.STATIS_FILE))
                        {
                            System.IO.File.Delete(CurWorkDirectory + StatisXml.STATIS_FILE + ".bak");
                            System.IO.File.Move(CurWorkDirectory + StatisXml.STATIS_FILE, CurWorkDirectory + StatisXml.STATIS_FILE + ".bak");
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Utils.FileWriteToLog(m_LogInfo, "Rename '" + CurWorkDirectory + StatisXml.STATIS_FILE + "' file failed - " + e.Message, false);
                    }
                }
                terminalData.ResetJenr();
                terminalData.ResetData();
            }
            // Run after a possible JENR reset, while Retailer may still be 0, so a changed
            // retailer deletes all configured files before the new number is stored below.
            if (!m_bDuplicateRun)
                CheckNecessaryFiles(ref terminalData);

            if (terminalData.Jenr.Retailer == 0)
                terminalData.Jenr.Retailer = terminalData.Start.RetailerNumber;

            // Only the terminal that fetches blacklists (TranPTR index 0, or a single desktop run)
            // reads the host generation, and only while a restart is pending; missing data gives
            // -1, which cannot equal a real generation.
            if ((m_tranPtr.IsExist && m_tranPtr.ind==0) || (!m_tranPtr.IsExist && !m_bRunByWebService ))
            {
                if(terminalData.Jenr.NegRestartCode != (int)NegRestartCode.Reset)
                {
                    DynamicMishudarMasofInfo dynamicMishudarMasofInfo = terminalData.GetDynamicMishudarMasof(m_LogInfo);
                    if (dynamicMishudarMasofInfo != null)
                        m_CurHostBlackListGen = dynamicMishudarMasofInfo.BlackListGen;
                    else
                        m_CurHostBlackListGen = -1;
                }
            }

            retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.Command);
            if (retCode != TransReturnCode.TransOK)
                return retCode;

            // The connection is reused across terminals; a dropped one is discarded and a new one
            // opened before the 1000 message.
            if (this.tcpObject != null && this.tcpObject.Connected == false) // Close and Open connection before '1000' message
            {
                this.tcpObject.Disconnect(false, true);
                this.tcpObject = null;
            }
            if (this.tcpObject == null || this.tcpObject.Connected == false)
            {
                retCode = ConnectHost(terminalData, "");
                if (retCode != TransReturnCode.TransOK)
                    return retCode;
            }

            #region Update DATA.txt after connection
            retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.Connect);
            if (retCode != TransReturnCode.TransOK)
                return retCode;
            #endregion

            #region Create 1000 Msg
            // The 1000 message is built from JENR and START; a non-empty error text stops the
            // terminal with TransExit.
            TransBatchMsg batch = new TransBatchMsg((int)MsgCode.TransactionSendMsg_1000, (int)AppMsgID.Transactions_1001, terminalData.Jenr, terminalData.Start, this.m_bRunByWebService, ref error);
            if (!string.IsNullOrEmpty(error))
            {
                Utils.Utils.FileWriteToLog(m_LogInfo, "Create 1001 message failed with Error:" + error, false);
                return TransReturnCode.TransExit;
            }
            retCode = StartMsgRequest("עדכון פרמטרים", batch, terminalData, ref MsgID);
            #endregion
            if (retCode != TransReturnCode.TransOK)
                return retCode;

            #region Update DATA.txt after finish sending "TransactionSendMsg_1001"
            retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.UpdateParamam);
            if (retCode != TransReturnCode.TransOK)
                return retCode;
            #endregion

            #region Send transactions
            retCode = SendTransactions(terminalData, sTransactions, ref MsgID, outParm);
            if (retCode != TransReturnCode.TransOK)
                return retCode;
            #endregion
            // A duplicate run ends after the transactions, before any blacklist, PIN pad or
            // download exchange.
            if (this.m_bDuplicateRun) return TransReturnCode.TransOK;
            if ((m_tranPtr.IsExist && m_tranPtr.ind == 0) || (!m_tranPtr.IsExist && !m_bRunByWebService))
            {
                #region Update DATA.txt before requesting the blacklist
                retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.SendNeg);
                if (retCode != TransReturnCode.TransOK)
                    return retCode;
                #endregion

                #region Request BlackList
                // Setup problems in NegReq, such as missing stored data, surface as exceptions and
                // are turned into TransExit here.
                try
                {
                    retCode = NegReq(ref MsgID, terminalData);
                }
                catch
                {
                    retCode = TransReturnCode.TransExit;
                }
                if (retCode != TransReturnCode.TransOK)
                    return retCode;
                #endregion
            }
            #region Update DATA.txt
            retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.PinPadParam);
            if (retCode != TransReturnCode.TransOK)
                return retCode;
            #endregion
            #region Request PIN PAD params
            retCode = PINPADParamsReq(ref MsgID, terminalData);
            if (retCode != TransReturnCode.TransOK)
                return retCode;
            #endregion

            if (!m_tranPtr.IsExist || m_tranPtr.ind == 0)
            {
                // A download is requested only by the first or single terminal, and only when the
                // latest 1002 reply asked for it with "1".
                if (terminalData.DynamicMishudarMasof != null
                    && terminalData.DynamicMishudarMasof.download == "1")
                {
                    #region Update DATA.txt before download
                    retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.UpdateFromDonwLoad);
                    if (retCode != TransReturnCode.TransOK)
                        return retCode;
                    #endregion

                    #region Request For downlaod
                    retCode = DownloadReq(ref MsgID, terminalData);
                    #endregion
                }
            }
            if (retCode != TransReturnCode.TransOK)
                return retCode;

            retCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.Done);

            // When another TranPTR terminal follows, a RavSapak request is sent on the same
            // connection before moving on; its result replaces the Done result.
            if (m_tranPtr.IsExist && m_tranPtr.ind + 1 < m_tranPtr.Length)
            {
                MsgID++;
                retCode = StartMsgRequest("רב ספק", new RavSapakRequestMsg(MsgID, terminalData.Start.RetailerNumber), terminalData, ref MsgID);
                if (retCode != TransReturnCode.TransOK)
                    return retCode;
            }

            if (retCode != TransReturnCode.TransOK)
                return retCode;
            return TransReturnCode.TransOK;
        }
        /// <summary>
        /// Entry point for a batch. It sets the mode flags, trims the log, takes the lock file and
        /// runs every terminal, then disconnects and merges the blacklist. After that it writes the
        /// dump, releases the lock, prints, builds the final message and report output, and closes
        /// the display. sTransactions non-null selects string mode, tranFileName names the file
        /// otherwise, and bRunByWS suppresses dialogs and some file work.
        /// </summary>
        public TransReturnCode StartBatch(Terminal terminalData, string tranFileName, string sTransactions, bool bRunByWS, OptionalOut<StartBatchOut> outParm = null)
        {
            {
                m_finallyMsg = "";

                // Even an empty string selects string mode; SendTransactions then finds nothing to
                // send and only requests the report.
                m_bSendTranFlag = sTransactions != null;

                m_bRunByWebService = bRunByWS;
                m_TranFileToSend = tranFileName;
                TransReturnCode retCode = TransReturnCode.TransOK;
                bool bProcessLock = false;
                LockApp processLock = null;
                if(this.m_LogInfo == null)
                    m_LogInfo = new LogInfo(Cnf.LogDirectoryPath + TransEMVProcess.TransLogFile, true);
                // Saving the LOG file
                lock (m_LogInfo)
                {
                    Utils.Utils.CheckMaxFileSize(m_LogInfo.LogFile, Cnf.MaxSizeLogFile);
                    if (terminalData != null && terminalData.Start != null)
                        LogInfo.DeleteOldFilesByDate(m_LogInfo.LogFile, TransLogFile, terminalData.Start.BackUpTran);
                }

                SoftwareTypeInfo swInfo = new SoftwareTypeInfo(bRunByWS);
                string retailerNumWork = terminalData.Start!=null ? " *** " + terminalData.Start.RetailerNumber_s : "";
                retailerNumWork += !string.IsNullOrEmpty(tranFileName) ? " *** TR=" + tranFileName : "";
                retailerNumWork += !string.IsNullOrEmpty(sTransactions) ? " *** sTranData " : "";

                Utils.Utils.FileWriteToLog(m_LogInfo, "Start BATCH *** WD=" + CurWorkDirectory + retailerNumWork + " *** Version: " + swInfo.ManufID+"16.18 ***");

                try
                {
                    if (terminalData == null)
                        throw new ExceptionUIMessage("Terminal Object is NULL", "ארעה שגיאה !");
                    if (terminalData.Start == null)
                        throw new ExceptionUIMessage("Problem with 'START' data", "שגיאה בקובץ START");

                    m_DisplayForm.DisplayMsg("מסוף: " + terminalData.Start.RetailerNumber_s, FontStyle.Regular, true);

                    processLock = new LockApp(CurWorkDirectory + BATCH_FILE_LOCK);
                    string strException = "";
                    bProcessLock = processLock.Open(ref strException);
                    // When the lock is held: with DuplicateTransmit and string mode, the run
                    // continues in duplicate mode. A web-service run waits MsgBxTimeOut and
                    // continues without owning the lock, so it will not delete it. A desktop run
                    // asks the user and stops on No.
                    if (!bProcessLock)
                    {
                        if (Cnf.DuplicateTransmit && this.m_bSendTranFlag)
                        {
                            m_bDuplicateRun = true;
                            Utils.Utils.FileWriteToLog(m_LogInfo, "Duplicate Run Mode");
                        }
                        else
                        {
                            Utils.Utils.FileWriteToLog(m_LogInfo, "Create '" + CurWorkDirectory + BATCH_FILE_LOCK + "' file failed - " + strException);

                            MessageBoxButtons msgBtn = MessageBoxButtons.YesNo;
                            string s = "קובץ '<FN>' קיים,\r\n יתכן ותוכנית שידור הופעלה יותר מפעם אחת".Replace("<FN>", CurWorkDirectory + BATCH_FILE_LOCK);

                            if (bRunByWS)
                            {
                                System.Threading.Thread.Sleep(terminalData.Start.MsgBxTimeOut);
                            }
                            else
                            {
                                // The dialog closes itself after MsgBxTimeOut, with No as the
                                // default button.
                                DialogResult sb = AutoClosingMessageBox.Show(null, s + ", האם ברצונך להמשיך?", "תקשורת שב\"א", terminalData.Start.MsgBxTimeOut, msgBtn, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2);

                                // A result of None comes from the box closing on its own, and it is
                                // treated like Yes.
                                if (sb == DialogResult.Yes || sb == DialogResult.None)
                                    bProcessLock = true;
                                if (!bProcessLock)
                                {
                                    EditResumeFailed(s);
                                    return TransReturnCode.TransExit;
                                }
                            }
                        }
                    }

                    // The summary starts empty for the terminal loop; the only earlier message,
                    // from declining the lock dialog, has already been returned.
                    m_ResumeFailed = "";
                    int MsgID = 0;
                    #region Run terminals loop
                    // Index 0 (or the single terminal) uses the caller's object; later indices
                    // load the terminal from their own directory with the first one as parent. A
                    // failed install counts as TransExit with the install's info added to the
                    // summary.
                    do
                    {
                        Terminal t=null;
                        try
                        {
                            if (!m_tranPtr.IsExist || m_tranPtr.ind == 0)
                            {
                                t = terminalData;
                            }
                            else
                            {
                                Utils.Utils.FileWriteToLog(m_LogInfo.LogFile, "*** START: "+CurWorkDirectory+" ***");
                                t = new Terminal(this.CurWorkDirectory, terminalData);
                            }

                            string errMsg, errInfo;

                            if (!t.InstallTerminal(m_LogInfo, out errMsg, out errInfo, false))
                            {
                                retCode = TransReturnCode.TransExit;
                                EditResumeFailed(errInfo);
                            }
                            else{
                            retCode = BatchByTerminal(t, ref MsgID, sTransactions, outParm);
                            }
                        }
                        catch (Exception e)
                        {                            
                            // An exception on the first or single terminal is rethrown to the
                            // outer catch; on later terminals it is logged with the index and
                            // counted as TransExit.
                            if (!m_tranPtr.IsExist || m_tranPtr.ind == 0)
                                throw e;
                            Utils.Utils.FileWriteToLog(m_LogInfo.LogFile, "BATCH failed, 'TRANPTR' index = " + m_tranPtr.ind.ToString() +
                                (e.Message != "" ? ", with ERROR: "+e.Message : ""));
                            retCode = TransReturnCode.TransExit;
                        }

                        // A failure on the first or single terminal, or a user termination on any,
                        // stops the loop. Later failures are dumped, marked on TranPTR and cleared
                        // so the loop continues. Example: three directories where index 1 fails
                        // with TransCommFail: its dump is written, UpdateError is called, and
                        // index 2 still runs.
                        if (((!m_tranPtr.IsExist || m_tranPtr.ind == 0) && retCode != TransReturnCode.TransOK) || retCode == TransReturnCode.TerminateByUser)
                            break;

                        if (retCode != TransReturnCode.TransOK)
                        { // UPDATE DUMP AND DATA.TXT
                            RetCodeMngWithUpdateDump(retCode, t);
                            m_tranPtr.UpdateError();
                            retCode = TransReturnCode.TransOK;
                        }
                    }
                    while (m_tranPtr.IsExist && m_tranPtr.NextPath()!=-1);
                    #endregion

                    #region After bacth finish.
                    if (this.tcpObject != null)
                    {
                        // The first argument is always true here, and the second reports whether
                        // the run ended with TransOK.
                        this.tcpObject.Disconnect(true, retCode == TransReturnCode.TransOK);
                        tcpObject = null;
                    }

                    if (!m_bDuplicateRun)
                    {
                        // The merge runs after success, or when the first terminal stopped at the
                        // PinPadParam stage, because by then its blacklist request had completed.
                        if (retCode == TransReturnCode.TransOK || (terminalData.Data != null && terminalData.Data.FinishTransac == ((int)DataFinishTransac.PinPadParam).ToString()))
                        {
                            #region Neg functions
                            TransReturnCode negRetCode = TransReturnCode.TransOK;
                            if (m_tranPtr.IsExist)
                            {
                                // Index 0 points CurWorkDirectory back at the first terminal,
                                // whose directory holds the received blacklist pieces.
                                m_tranPtr.ind = 0;
                                m_DisplayForm.DisplayMsg("מסוף: " + terminalData.Start.RetailerNumber_s, FontStyle.Regular, true);
                            }
                            if (terminalData.Jenr == null)
                                throw new Exception("Problem with 'JENR' data");
                            // Desktop runs and TranPTR runs merge the pieces themselves; a
                            // single-terminal web-service run only copies the date from NegPath.
                            if (!m_bRunByWebService || m_tranPtr.IsExist)
                            {
                                m_DisplayForm.DisplayMsg("עיבוד קבצי חסומים", FontStyle.Italic, true);
                                m_DisplayForm.DisplayMsg("נא להמתין ...", FontStyle.BoldItalic, true);
                                DateTime lastTransDate = terminalData.Data.LastTransmitBlock;

                                // The SendNeg checkpoint is saved before merging, so a crash
                                // during the merge is reported as that stage; a failed save
                                // returns at once with the lock still released by the finally
                                // block.
                                negRetCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.SendNeg);
                                if (negRetCode != TransReturnCode.TransOK)
                                    return negRetCode;


                                if (NEG_TXT)
                                {
                                    negRetCode = NegProcess(terminalData);
                                    if (negRetCode != TransReturnCode.TransOK)
                                    {
                                        terminalData.Jenr.NegRestartCode = (int)NegRestartCode.Reset;
                                        terminalData.Jenr.BlackListGen = 0;
                                        UpdateJenr(terminalData);
                                    }
                                }

                                negRetCode = NegHashProcess(terminalData);
                                if (negRetCode != TransReturnCode.TransOK)
                                {
                                    terminalData.Jenr.NegRestartCode = (int)NegRestartCode.Reset;
                                    terminalData.Jenr.BlackListGen = 0;
                                    UpdateJenr(terminalData);
                                }

                                // The new blacklist date is copied to the other TranPTR
                                // directories only when it moved to a later calendar day. Example:
                                // yesterday's date followed by today's merge is copied; two merges
                                // on the same day are not.
                                if (m_tranPtr.IsExist && terminalData.Data.LastTransmitBlock.Date > lastTransDate.Date)
                                    UpdateLastTransmitBlock(terminalData, terminalData.Data.LastTransmitBlock);
                                m_DisplayForm.DisplayMsg("", FontStyle.BoldItalic, true);
                            }
                            else if (m_bRunByWebService)
                            {
                                UpdateDataFromNegPath(terminalData);
                            }

                            if (negRetCode == TransReturnCode.TransOK && retCode == TransReturnCode.TransOK)
                                negRetCode = UpdateDATAFinishTransac(terminalData, DataFinishTransac.Done);

                            // Merge failures change the returned code only when a NegPath other
                            // than the working directory is configured; otherwise they are
                            // reported but the run still counts as successful.
                            if (!string.IsNullOrEmpty(Cnf.NegPath) && Cnf.NegPath != CurWorkDirectory && retCode == TransReturnCode.TransOK)
                                retCode = negRetCode;
                            #endregion
                        }
                    }
                    if (retCode != TransReturnCode.TransOK)
                        RetCodeMngWithUpdateDump(retCode, terminalData);

                    #endregion

                    #region Release Mutex
                    // The lock is released before printing; the finally block repeats this for
                    // exception paths, and clearing processLock prevents a second delete.
                    if (processLock != null && bProcessLock)
                    {
                        processLock.Delete();
                        processLock = null;
                    }
                    #endregion

                    // Prints the report file from the first terminal's directory when
                    // PrintOnPrinter is set; the print error text is not checked.
                    if (terminalData.Start.PrintOnPrinter)
                    {
                        TransReportFile printReportFile = terminalData.GetTransReport(false);
                        if (printReportFile != null)
                        {
                            string printError = null;
                            PrintToPrinter printer = new PrintToPrinter(CurWorkDirectory + printReportFile.FileName, terminalData.Start.PrinterName);
                            printer.Print(ref printError);
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.Utils.FileWriteToLog(m_LogInfo, "StartBatch function failed, Error Message: " + e.Message, false);
                    // The summary keeps the exception's user-facing text, or a generic line if
                    // nothing was recorded, and the dump is written for the caller's terminal.
                    if (e.GetType() == typeof(ExceptionUIMessage))
                    {
                        EditResumeFailed(((ExceptionUIMessage)e).UIMessage);
                    }
                    if (m_ResumeFailed == "")
                        EditResumeFailed("ארעה שגיאה !");
                    retCode = TransReturnCode.TransExit;
                    RetCodeMngWithUpdateDump(retCode, terminalData);
                }
                finally
                {
                    #region Release mutex if necessary
                    if (processLock != null && bProcessLock)
                    {
                        processLock.Delete();
                        processLock = null;
                    }
                    #endregion
                }


                if (!m_tranPtr.IsExist && !string.IsNullOrEmpty(m_listDataFiles))
                    Utils.Utils.FileWriteToLog(m_LogInfo, "Received Files : " + m_listDataFiles);

                #region final finallyMsg using retCode
                // The final message gets one of three prefixes: failure (with the collected text),
                // ended with some TranPTR terminals failing, or ended successfully.
                if (retCode!=TransReturnCode.TransOK || (m_tranPtr.IsExist && m_tranPtr.ErrorOccur()))
                {
                    if (retCode == TransReturnCode.TransOK)
                        m_finallyMsg = "תקשורת הסתיימה \r\n" + m_finallyMsg;
                    else
                        m_finallyMsg = "תקשורת נכשלה - " + m_finallyMsg;
                }
                else if (retCode == TransReturnCode.TransOK)
                    m_finallyMsg = "תקשורת הסתיימה בהצלחה\r\n" + m_finallyMsg;
                #endregion

                try
                {
                    // The caller receives the whole report dump, reversed or not according to
                    // ReceiptHebrewReverse; any error here is ignored.
                    if (terminalData != null && terminalData.Start != null && outParm != null)
                    {
                        TransReportFile transReportFile = terminalData.GetTransReport(false);
                        if (transReportFile != null)
                        {
                            if (!terminalData.Start.ReceiptHebrewReverse)
                                outParm.Result.TransactionsReport = transReportFile.DumpData;
                            else
                                outParm.Result.TransactionsReport = transReportFile.DumpDataRev;
                        }
                    }
                }
                catch { }
                m_DisplayForm.DisplayMsg(m_finallyMsg, FontStyle.Italic, true);
                // Close display item
                if (terminalData!=null && terminalData.Start != null && !terminalData.Start.PrintOnScreen && m_DisplayForm != null)
                {
                    m_DisplayForm.CloseDialog();
                }
                return retCode;
            }
        }

        /// <summary>
        /// Thread body started by SendTransactions with the report text as data; it builds the
        /// report window and runs it until the user or its own close ends it.
        /// </summary>
        private void OpenTransReportForm(object data)
        {
            TransReportForm trfForm = new TransReportForm();
            trfForm.txtReport = (string)data;
            // Its own message loop on this thread: under Mono, ShowDialog here would disable the progress
            // window on the caller's thread, and a disabled form ignores its one-minute Close.
            Application.Run(trfForm);
        }
    }
}
