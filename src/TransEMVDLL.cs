using System;
using System.Linq;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using TransStructures;

namespace TransEMV
{
    /// <summary>
    /// Public entry point. Each AuthReq or StartBatch call reloads the terminal settings, then runs
    /// the request inline, or on a background worker while the progress dialog is shown when
    /// dynamic print is on.
    /// </summary>
    public class TransEMVDLL
    {
        TranPTR tranPtr = null;
        Terminal terminalData;
        TransEMVProcess transProcess = null;
        DisplayProc displayProc;
        // The execution result code
        TransStructures.TransReturnCode RetValue;
        private BackgroundWorker BackgroundWorker1;
        bool bRunByWS;
        bool isCompleted = false;

        private string m_InfoText = "";
        public string InfoText { get { return m_InfoText; } }

        private string workingDirectory = "";
        private string downloadDirectory = "";
        public string contentData = "";
        Utils.LogInfo m_logInfo;

        ConfigApp Cnf = new ConfigApp();
        string LogFile = "";

        /// <summary>
        /// Contracted component, by supplying the working path (including backslash(\) at the end).
        /// </summary>
        /// <param name="WD">path ended with "\"</param>
        public TransEMVDLL(string WD, bool isRunByWS = false)
        {
            if (WD != "")
            {
                // Adds the trailing backslash so that "LOGS\" and the pointer file name can be
                // appended, e.g. "C:\Pos" gives "C:\Pos\LOGS\Trans.log".
                if (WD.Substring(WD.Length - 1, 1) != @"\")
                    WD = WD + @"\";
                string s = WD + @"LOGS\";
                PRUtility.Helper.CreateDir(s);
                LogFile = s + "Trans.log";
            }
            else
            {
                LogFile = Cnf.LogDirectoryPath + "Trans.log";
            }

            m_logInfo = new Utils.LogInfo(LogFile, true);

            bRunByWS = isRunByWS;
            // When a pointer file exists, the working directory becomes its first listed folder
            // instead of WD. If it lists no folders the path is "", and resetAll falls back to
            // Cnf.WorkingDirectory.
            tranPtr = new TranPTR((WD != "" ? WD : Cnf.WorkingDirectory));
            if (tranPtr.IsExist)
                WD = tranPtr.GetCurrentTerminalPath();
            workingDirectory = WD;
        }

        /// <summary>
        /// Contracted component, without transfer of path requests path and general settings
        /// file exist in perinent location
        /// </summary>
        public TransEMVDLL()
            : this("")
        {
        }
        public TransEMVDLL(string WD, string DownloadDirectory)
            : this(WD)
        {
            // Set after this(WD) has finished, so the log and pointer file setup does not use it.
            downloadDirectory = DownloadDirectory;
        }


        /// <summary>
        /// Reset values in all component
        /// </summary>
        private void resetAll()
        {
            try
            {
                string sTrRootPath = workingDirectory;
                // A new Terminal is built on every call, so settings are read from disk again for
                // each request.
                terminalData = new Terminal((sTrRootPath != "" ? sTrRootPath : Cnf.WorkingDirectory), null);
                string errTrace, resumeErr;

                // On install failure the reason goes to InfoText and the log, and the process
                // object of an earlier call is dropped, so the caller returns 200.
                if (!terminalData.InstallTerminal(null, out errTrace, out resumeErr, true))
                {
                    transProcess = null;
                    m_InfoText = errTrace;
                    Utils.Utils.FileWriteToLog(LogFile, m_InfoText);
                    return;
                }
                if (tranPtr.IsExist)
                    tranPtr.RavSapakRetailer = terminalData.Start.RetailerNumber;

                // Display stays off when dynamic print is off or the call runs by WS; DisplayProc
                // treats only 1 as on.
                displayProc = new DisplayProc((!terminalData.Start.DynamicPrint || bRunByWS ? 0 : 1));
                transProcess = new TransEMVProcess(displayProc, tranPtr, sTrRootPath, downloadDirectory, m_logInfo, Cnf);
            }
            catch (Exception ex)
            {
                // Callers catch this and return 200.
                throw new Exception("Exception in 'resetAll' " + ex.Message);
            }
        }

        private void InitializeBackgroundWorker()
        {
            Application.DoEvents();
            BackgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            // A new worker with its own handlers is created on each call.
            BackgroundWorker1.DoWork += new DoWorkEventHandler(BackgroundWorker1_DoWork);
            BackgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker1_RunWorkerCompleted);
        }

        // Set what to do when the BackgroundWorker thread begis 
        void BackgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Do not access the form's BackgroundWorker reference directly.
            // Instead, use the reference provided by the sender parameter.

            if (e.Argument.GetType() == typeof(AuthorizationRequest))
            {
                // Dispatch is on the exact type; any other argument leaves Result null, which the
                // completion handler maps to trUnknownError.
                AuthorizationRequest authReq = (AuthorizationRequest)e.Argument;
                e.Result = authReq.AuthReq();
            }
            else if (e.Argument.GetType() == typeof(StartBatchRequest))
            {
                StartBatchRequest startBatchReq = (StartBatchRequest)e.Argument;
                e.Result = startBatchReq.StartBatch();
            }
        }

        // Set what to do when the BackgroundWorker thread completes
        void BackgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The Result object is accessible through the RunWorkerCompletedEventArgs parameter.
            // Note this code is operating under the context of the UI thread. 

            try
            {
                // If DoWork threw, reading e.Result throws, and the catch maps that to
                // trUnknownError.
                if (e.Result != null)
                {
                    RetValue = (TransStructures.TransReturnCode)e.Result;
                }
                else
                {
                    RetValue = TransStructures.TransReturnCode.trUnknownError;
                };
            }
            catch
            {
                RetValue = TransStructures.TransReturnCode.trUnknownError;
            };
            // The wait loops in AuthReq and StartBatch poll this flag.
            isCompleted = true;
        }

        /// <summary>
        /// Direct sign authorization request from card holder. The specified sum.
        /// Whether for debit type, type of credit, whether in installments or the entire on request from the card holder.
        /// </summary>
        /// <param name="InData">The data transmitted in Base64</param>
        /// <param name="OutData">The data according to perinent protocol</param>
        /// <param name="ReasonCode"> if >0 error</param>
        /// <param name="FieldInErr">Error location</param>
        /// <returns>Return codes done(0) or error codes (1-9).If return code 200 there is an error in parameters passing through pipes.</returns>
        public Int32 AuthReq(byte[] InData, out byte[] OutData, out Int32 ReasonCode, out Int32 FieldInErr)
        {
            OutData = null;
            ReasonCode = -1;
            FieldInErr = -1;
            try
            {
                resetAll();
                if (transProcess == null)
                    return 200;

                // With DynamicPrint on but run by WS, the worker path is still used while the
                // dialog stays hidden; ShowDialog then returns at once and the DoEvents loop
                // waits.
                bool bOut = (terminalData != null && terminalData.Start != null && terminalData.Start.DynamicPrint);
                m_InfoText = "";
                // The log's info text gathers for the whole object: each call hands back its own lines.
                m_logInfo.m_InfoText = "";

                if (InData == null)
                    Utils.Utils.FileWriteToLog(LogFile, "InData is null");

                AuthorizationRequest requestA = new AuthorizationRequest(terminalData, InData, transProcess);

                if (bOut)
                {
                    InitializeBackgroundWorker();
                    BackgroundWorker1.RunWorkerAsync(requestA);

                    // With false the dialog has no auto-close timer, so it stays open until it is
                    // closed by code or by the user.
                    displayProc.ShowDialog(false);
                    // DoEvents pumps messages so that RunWorkerCompleted, posted to this thread,
                    // can run and set isCompleted.
                    while (BackgroundWorker1.IsBusy || !isCompleted)
                        Application.DoEvents();
                }
                else
                {
                    RetValue = (TransStructures.TransReturnCode)requestA.AuthReq();
                }

                // Outputs are taken from the request only after the worker or inline call has
                // finished.
                OutData = requestA.OutData;
                ReasonCode = requestA.ReasonCode;
                FieldInErr = requestA.FieldInErr;
                m_InfoText = requestA.InfoText;

                return (Int32)RetValue;
            }
            catch (Exception ex)
            {
                Utils.Utils.FileWriteToLog(LogFile, "AuthReq Error:" + ex.Message);
                // 200 is returned for any exception, not only for parameter errors.
                return 200;
            }
        }

        /// <summary>
        /// Runs the close of the financial data, by transaction file name or by transactions data.
        /// </summary>
        /// <param name="sTranFileName"></param>
        /// <param name="sTransactions"></param>
        /// <returns></returns>
        private Int32 StartBatch(string sTranFileName, string sTransactions, out StartBatchOut startBatchOut)
        {
            startBatchOut = null;
            // Start your component
            try
            {
                resetAll();
                if (transProcess == null)
                    return 200;

                bool bOut = (terminalData != null && terminalData.Start != null && terminalData.Start.DynamicPrint);

                StartBatchRequest requestA = new StartBatchRequest(terminalData, sTransactions, bRunByWS, transProcess, sTranFileName);
                if (bOut)
                {
                    InitializeBackgroundWorker();
                    BackgroundWorker1.RunWorkerAsync(requestA);

                    // With true the dialog closes on its own about 60 seconds after the last
                    // message.
                    displayProc.ShowDialog(true);
                    while (BackgroundWorker1.IsBusy || !isCompleted)
                        Application.DoEvents();
                }
                else
                {
                    RetValue = (TransStructures.TransReturnCode)requestA.StartBatch();
                }

                startBatchOut = requestA.StartBatchParam;
                contentData = requestA.sContentData;
                // Cleared after the batch; resetAll builds a new one on the next call.
                terminalData = null;
                return (Int32)RetValue;
            }
            catch (Exception ex)
            {
                Utils.Utils.FileWriteToLog(LogFile, "StartBatch Error:" + ex.Message);
                return 200;
            }
        }

        /// <summary>
        /// Initiate the required component for the  close financial data.
        /// </summary>
        /// <returns>Return codes done(0) or error codes (1-9).If return code 200 there is an error in parameters passing through pipes.</returns>
        public Int32 StartBatch()
        {
            TransStructures.StartBatchOut startBatchOut;
            // Both null: the process gets neither a file name nor transaction data.
            return StartBatch(null, null, out startBatchOut);
        }

        /// <summary>
        /// Initiate the required component for the  close financial data.
        /// </summary>
        /// <returns>Return codes done(0) or error codes (1-9).If return code 200 there is an error in parameters passing through pipes.</returns>
        public Int32 StartBatch(out StartBatchOut startBatchOut)
        {
            return StartBatch(null, null, out startBatchOut);
        }

        /// <summary>
        /// Initiate the required component for the  close financial data.
        /// </summary>
        /// <param name="sTranFileName">Transaction data file name</param>
        /// <returns>Return codes done(0) or error codes (1-9).If return code 200 there is an error in parameters passing through pipes.</returns>
        public Int32 StartBatch(string sTranFileName)
        {
            TransStructures.StartBatchOut startBatchOut;
            return StartBatch(sTranFileName, null, out startBatchOut);
        }

        /// <summary>
        /// Initiate the required component for the  close financial data.
        /// </summary>
        /// <returns>Return codes done(0) or error codes (1-9).If return code 200 there is an error in parameters passing through pipes.</returns>
        public Int32 StartBatch(string sTranData, out StartBatchOut startBatchOut)
        {
            // A dot after the first character means a file name, otherwise transaction data:
            // "tran.001" is a file name, while ".dat", text with no dot, or null is passed as
            // data.
            if (sTranData != null && sTranData.IndexOf(".") > 0)
                return StartBatch(sTranData, null, out startBatchOut);
            else
                return StartBatch(null, sTranData, out startBatchOut);
        }

    }

}
