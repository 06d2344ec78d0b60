using System;
using System.Xml.Serialization;

namespace TransEMV
{
    /// <summary>
    /// Class for sending separate buffer and manage messages.
    /// If successful, the OutData return byte array.
    /// </summary>
    public class AuthorizationRequest
    {
        public byte[] InData;
        public byte[] OutData;
        public int ReasonCode;
        public int FieldInErr;
        public string InfoText;
        Terminal terminalData;
        TransEMVProcess emvDll = null;

        public AuthorizationRequest(Terminal terminal, byte[] buff, TransEMVProcess dllProc)
        {
            InData = buff;
            emvDll = dllProc;
            terminalData = terminal;
        }

        /// <summary>
        /// OutData, ReasonCode, FieldInErr and InfoText are filled by reference, so read them only
        /// after this returns.
        /// </summary>
        public Int32 AuthReq()
        {
            return (Int32)emvDll.AuthReq(terminalData, InData, ref OutData, ref ReasonCode, ref FieldInErr, ref InfoText);
        }
    }

    /// <summary>
    /// Setting a new batch.
    /// To set a different batch of yesterday if you specify blue file(blue.dt) in path
    /// or in additional variable contain number other than 1 or 2, and according to the part
    /// will be found a file extension 001 or 002, the operation will abort, and an error message is returned.
    /// </summary>
    public class StartBatchRequest
    {
        TransEMVProcess emvDLL;
        string sTransactions;
        string sTranFileName;
        bool bRunByWS;
        public TransStructures.StartBatchOut StartBatchParam;
        public string sContentData = "";
        Terminal terminalData;

        public StartBatchRequest(Terminal terminal, string sTrans, bool bWS, TransEMVProcess dllProc, string tranFileName)
        {
            emvDLL = dllProc;
            sTransactions = sTrans;
            bRunByWS = bWS;
            terminalData = terminal;
            sTranFileName = tranFileName;
            StartBatchParam = new TransStructures.StartBatchOut();
        }

        public Int32 StartBatch()
        {
            TransStructures.OptionalOut<TransStructures.StartBatchOut> param = null;
            // StartBatchParam is created in the constructor; setting it to null makes the call run
            // without the optional output.
            if (StartBatchParam != null)
            {
                param = new TransStructures.OptionalOut<TransStructures.StartBatchOut>();
                param.Result = StartBatchParam;
            }

            Int32 i = (Int32)emvDLL.StartBatch(terminalData, sTranFileName, sTransactions, bRunByWS, param);
            // Read right after the call so that sContentData belongs to this batch run.
            sContentData = emvDLL.GetContentData();
            return i;
        }
    }

    public class TranFileName
    {
        public string FileName = "";
        public TranFileName(string s)
        {
            FileName = s;
        }
    }
}
