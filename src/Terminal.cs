/*
 * Holds one terminal's records, loaded through BLL classes from files in a working directory:
 * START, JENR and DATA. It writes JENR and DATA changes back to their files. InstallTerminal loads
 * START first, then JENR and DATA. It optionally copies communication settings and the last
 * transmitted block from a parent terminal, then reads hash values from three text files. START
 * and DATA are kept after their first successful load, the BLL objects are created on first use
 * and reused, and the optional-file readers log failures and return null.
 */
using BLL;
using Model;
using ModelInsideData;
using PRUtility;
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using Utils;
using TransStructures;
using System.Reflection;
using TransDAL;

namespace TransEMV
{
    public class Terminal
    {
        /// <summary>
        /// File names are appended directly to WorkingDirectory, so that path needs a trailing
        /// separator.
        /// </summary>
        const string JENRFileName = "JENR.txt", DATAFileName = "DATA.txt";
        string WorkingDirectory;
        public BinaryWriter curDownloadBW;
        Terminal parentTerminal;

        StartInfo start;
        JENRInfo jenr;
        DataInfo data;
        PPHashInfo ppHash;
        DynamicMishudarMasofInfo dynamicMishudarMasof;

        Start bllStart;
        JENR bllJENR;
        BLL.Data bllData;
        DynamicMishudarMasof bllDynamicMishudarMasof;
        ParammClalim bllParammClalim;
        TransReportFile transReport;
        DownloadFiles dndFile;

        /// <summary>
        /// Starts at -1 and changes only through the ReceiveBlock setter.
        /// </summary>
        int receiveBlock;
        string detailsErrDump = "";

        public Terminal(string WD, Terminal parentT = null)
        {
            parentTerminal = parentT;
            WorkingDirectory = WD;
            receiveBlock = -1;
        }

        public StartInfo Start { get { return start; } }
        public JENRInfo Jenr { get { return jenr; } }
        public string DetailsErrDump { get { return detailsErrDump; } set { detailsErrDump = value; } }
        public DataInfo Data { get { return data; } }
        public PPHashInfo PPHash { get { return ppHash; } }
        public int ReceiveBlock { get { return receiveBlock; } set { receiveBlock = value; } }

        public string JenrPath { get { return WorkingDirectory + JENRFileName; } }
        public DynamicMishudarMasofInfo DynamicMishudarMasof { get { return dynamicMishudarMasof; } set { dynamicMishudarMasof = value; } }
        public DownloadFiles DNDfile { get { return dndFile; } set { dndFile = value; } }

        public string DATAPath { get { return WorkingDirectory + DATAFileName; } }

        public Terminal ParentTerminal { get { return parentTerminal; } }
        /// <summary>
        /// Loads START, and unless bStartOnly is set, also JENR and DATA, stopping at the first
        /// failure with a Hebrew resumeErr naming the file. errTrace comes from ReadStartData, and
        /// is overwritten by ReadData once DATA is read. Parent data is applied only after all
        /// three loads succeed, and the hash data last.
        /// </summary>
        public bool InstallTerminal(LogInfo logInfo, out string errTrace, out string resumeErr, bool bStartOnly = false)
        {
            resumeErr = "";
            if (!ReadStartData(logInfo, out errTrace, out resumeErr))
            {
                // ReadStartData always leaves resumeErr empty, so the fixed START message is what
                // the caller receives.
                if (string.IsNullOrEmpty(resumeErr))
                    resumeErr = "שגיאה בקובץ START";
                return false;
            }

            if (bStartOnly)
                return true;

            if (!ReadJENRData(logInfo))
            {
                resumeErr = "שגיאה בקובץ JENR";
                return false;
            }

            if (!ReadData(logInfo, out errTrace))
            {
                resumeErr = "שגיאה בקובץ DATA";
                return false;
            }

            if (parentTerminal != null)
            {
                if (parentTerminal.Start != null)
                    SetParentStartData(parentTerminal.Start);

                // data is not null here, because ReadData has just succeeded.
                if (parentTerminal.data != null)
                    data.LastTransmitBlock = parentTerminal.data.LastTransmitBlock;
            }
            // Needs both Jenr and Start loaded, since InitPPHashData compares their retailer
            // numbers.
            InitPPHashData();

            return true;
        }
        private bool ReadJENRData(LogInfo logInfo)
        {
            try
            {
                if (bllJENR == null)
                    bllJENR = new BLL.JENR();

                string sErr = "";
                // Reloaded on every call, unlike START and DATA. A non-empty sErr counts as
                // failure even when an object was returned.
                jenr = bllJENR.GetJENRInfo(ref sErr, WorkingDirectory);
                if (jenr == null || sErr != "")
                {
                    throw new Exception(sErr);
                }
            }
            catch
            {
                Utils.Utils.FileWriteToLog(logInfo, "Get data from JENR file failed ", true);
                return false;
            }
            return true;
        }

        public void ResetJenr()
        {
            jenr = new JENRInfo();
        }

        public void SetJenrByField(string UpdateField, object value)
        {
            // UpdateField must exactly name a public instance field of JENRInfo, and value must be
            // assignable to it. Otherwise GetField gives null or SetValue throws, and the
            // exception reaches the caller.
            FieldInfo fieldInfo = typeof(JENRInfo).GetField(UpdateField);
            fieldInfo.SetValue(jenr, value);
        }
        /// <summary>
        /// Maps an AppMsgID to a manpik code and a slot in repeatTkefimManpik; for example, Haavara
        /// gives code 4 in slot 1, and TransKredit gives code 8 in slot 4. Slots 0 to 7 are used,
        /// so the array needs at least eight entries. Unlisted ids change nothing, and myValue must
        /// not be null because GetType is called on it.
        /// </summary>
        public void SetJenrTkefimFutureManpik(int AppMsgId, object myValue)
        {
            int myManpik = 0;
            int nIndx = -1;
            switch (AppMsgId)
            {
                case (int)AppMsgID.Halvaa:
                    myManpik = 3;
                    nIndx = 0;
                    break;
                case (int)AppMsgID.Haavara:
                    myManpik = 4;
                    nIndx = 1;
                    break;
                case (int)AppMsgID.ChuvZichuy:
                    myManpik = 5;
                    nIndx = 2;
                    break;
                case (int)AppMsgID.TransKredit:
                    myManpik = 8;
                    nIndx = 4;
                    break;
                case (int)AppMsgID.TransIska:
                    myManpik = 9;
                    nIndx = 5;
                    break;
                case (int)AppMsgID.TransIskaPisa:
                    myManpik = 10;
                    nIndx = 6;
                    break;
                case (int)AppMsgID.ZiheuLakoach:
                    myManpik = 11;
                    nIndx = 7;
                    break;
                case (int)AppMsgID.PniyaZichuy:
                    myManpik = 7;
                    nIndx = 3;
                    break;
            }
            if (nIndx != -1)
            {
                if (myValue.GetType() == typeof(DateTime))
                {
                    jenr.repeatTkefimManpik[nIndx].TkefimFutureManpik = (DateTime)myValue;
                    // DateTime.MinValue clears the slot: its manpik is set to 0 instead of the
                    // mapped code. A non-DateTime value only updates manpik.
                    if ((DateTime)myValue == DateTime.MinValue)
                        myManpik = 0;
                }
                jenr.repeatTkefimManpik[nIndx].manpik = myManpik;
            }
        }
        public bool UpdateJenr(LogInfo logInfo, out string resumeErr)
        {
            resumeErr = "";
            try
            {
                if (bllJENR == null)
                    bllJENR = new BLL.JENR();
                string sErr;
                // Fails when the write returns false or reports any error text. The log gets the
                // detail, and resumeErr gets a Hebrew message with the JENR path in place of <FN>.
                if (!bllJENR.WriteChangesToJENRInfo(jenr, out sErr, WorkingDirectory) || sErr != "")
                {
                    if (sErr == "")
                    sErr = "Error writing file '" + JenrPath + "'";
                    Utils.Utils.FileWriteToLog(logInfo, sErr, false);
                    resumeErr = "תקלה בעדכון קובץ '<FN>'".Replace("<FN>", JenrPath);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Utils.Utils.FileWriteToLog(logInfo, ex.Message, false);
                resumeErr = "תקלה בעדכון קובץ '<FN>'".Replace("<FN>", JenrPath);
                return false;
            }
            return true;
        }
        public bool ReadStartData(LogInfo logInfo, out string err, out string resumeErr)
        {
            err = "";
            resumeErr = "";
            // Returns at once when START is already loaded, so a reload needs a new Terminal.
            if (start != null)
                return true;
            try
            {
                if (bllStart == null)
                    bllStart = new BLL.Start();
                start = bllStart.GetStartInfo(ref err, WorkingDirectory);
                if (start == null || err != "")
                {
                    if (err == "")
                        err = "file is not exists or empty Path = '" + WorkingDirectory + "'";
                    throw new Exception(err);
                }
            }
            catch (Exception ex)
            {
                if (logInfo != null)
                {
                    // Logging uses logInfo.LogFile here, and is skipped when no LogInfo is given.
                    Utils.Utils.FileWriteToLog(logInfo.LogFile, "Get data from 'START' file failed with Error : " + ex.Message);
                }
                return false;
            }

            return true;
        }
        /// <summary>
        /// A child terminal takes the parent's backup, print, negative-block-size and address/port
        /// settings. It never sets the date and time automatically, whatever its own START file
        /// says.
        /// </summary>
        public void SetParentStartData(StartInfo parentStart)
        {
            start.BackUpTran = parentStart.BackUpTran;
            start.PrintOnScreen = parentStart.PrintOnScreen;
            start.DynamicPrint = parentStart.DynamicPrint;
            start.SizeOfNegBlock = parentStart.SizeOfNegBlock;
            start.Address = parentStart.Address;
            start.TcpipPort = parentStart.TcpipPort;
            start.AutoSetDateTime = false;
        }

        public bool ReadData(LogInfo logInfo, out string err)
        {
            err = "";
            // Cached like START: a loaded DATA record is never read again from the file.
            if (data != null)
                return true;
            try
            {
                if (bllData == null)
                    bllData = new BLL.Data();
                data = bllData.GetDataInfo(ref err, WorkingDirectory);

                if (data == null || err != "")
                {
                    throw new Exception(err);
                }
            }
            catch (Exception ex)
            {
                if (logInfo != null)
                {
                    Utils.Utils.FileWriteToLog(logInfo.LogFile, "Get data from DATA file failed with Error : " + ex.Message);
                }
                return false;
            }
            return true;
        }
        public bool UpdateDATA(LogInfo logInfo, out string resumeErr)
        {
            resumeErr = "";
            try
            {
                if (bllData == null)
                    bllData = new BLL.Data();
                string sErr;

                // Unlike UpdateJenr, only the return value decides failure; error text with a true
                // result is ignored.
                if (!bllData.WriteChangesToDataInfo(data, out sErr, WorkingDirectory))
                {
                    if (sErr == "")
                    sErr = "Error writing file '" + DATAPath + "'";
                    Utils.Utils.FileWriteToLog(logInfo, sErr, false);
                    resumeErr = "תקלה בעדכון קובץ '<FN>'".Replace("<FN>", DATAPath);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Utils.Utils.FileWriteToLog(logInfo, ex.Message, false);
                resumeErr = "תקלה בעדכון קובץ '<FN>'".Replace("<FN>", DATAPath);
                return false;
            }
            return true;
        }

        public void ResetData()
        {
            data = new DataInfo();
        }

        public bool InitPPHashData()
        {
            // A new PPHashInfo replaces the old one on each call. The three files are read only
            // when the JENR retailer equals the START retailer number; otherwise the hashes keep
            // PPHashInfo's defaults. A file that exists but cannot be read leaves its hash empty,
            // and the method always returns true.
            ppHash = new PPHashInfo();
            string configFile = WorkingDirectory + "Config.txt";
            string caKeysFile = WorkingDirectory + "CAKey.txt";
            string binTableFile = WorkingDirectory + "BinTable.txt";
            if (Jenr.Retailer == Start.RetailerNumber)
            {
                if (File.Exists(configFile))
                {
                    if (!Utils.Utils.FileRead(configFile, ref ppHash.PinPadParamsHash))
                        ppHash.PinPadParamsHash = "";
                }
                if (File.Exists(caKeysFile))
                {
                    if (!Utils.Utils.FileRead(caKeysFile, ref ppHash.CAKeysHash))
                        ppHash.CAKeysHash = "";
                }
                if (File.Exists(binTableFile))
                {
                    if (!Utils.Utils.FileRead(binTableFile, ref ppHash.BinHash))
                        ppHash.BinHash = "";
                }
            }
            return true;
        }
        public DynamicMishudarMasofInfo GetDynamicMishudarMasof(LogInfo logInfo)
        {
            string sErr = "";

            // Returns null after logging if the BLL call throws. The result is not stored in the
            // dynamicMishudarMasof field; callers set it through the property.
            if (bllDynamicMishudarMasof == null)
                bllDynamicMishudarMasof = new DynamicMishudarMasof();
            DynamicMishudarMasofInfo tmpDynamicMishudar = null;

            try
            {
                tmpDynamicMishudar = bllDynamicMishudarMasof.GetDynamicMishudarMasof(ref sErr, WorkingDirectory);
            }
            catch
            {
                Utils.Utils.FileWriteToLog(logInfo, "Get data from DynamicMishudarMasof file failed with error: " + sErr, true);
            }

            return tmpDynamicMishudar;
        }

        public ParammClalimInfo GetParamClalim(LogInfo logInfo)
        {
            string sErr = "";

            // Same pattern as GetDynamicMishudarMasof: the reader is created on first use, an
            // exception is logged with sErr, and null is returned.
            if (bllParammClalim == null)
                bllParammClalim = new ParammClalim();
            ParammClalimInfo tmpParammClalim = null;

            try
            {
                tmpParammClalim = bllParammClalim.GetParammClalim(ref sErr, WorkingDirectory);
            }
            catch
            {
                Utils.Utils.FileWriteToLog(logInfo, "Get data from ParammClalim file failed with error: " + sErr, true);
            }

            return tmpParammClalim;
        }

        /// <summary>
        /// Created once on first use, so START must already be loaded for RetailerNumber_s. With
        /// bCreate false, this returns the existing report or null.
        /// </summary>
        public TransReportFile GetTransReport(bool bCreate = true)
        {
            if (transReport == null && bCreate)
                transReport = new TransReportFile(WorkingDirectory, start.RetailerNumber_s);

            return transReport;
        }
    }
}
