using System;

namespace TransStructures
{
    /// <summary>An optional result handed back by a callee.</summary>
    public class OptionalOut<T>
    {
        public T Result;
        public bool bNewData;
    }

    /// <summary>What StartBatch hands back to its caller.</summary>
    public class StartBatchOut
    {
        public long ReceiptNo;
        public int NumberOfRec;
        public long TotalCreditTransSum;
        public long TotalDebitTransSum;
        public string TotalXml = "";
        public string TransactionsReport = "";
    }

    /// <summary>An exception that also carries a text for the user.</summary>
    public class ExceptionUIMessage : Exception
    {
        public ExceptionUIMessage(string msg, string ui)
            : base(msg)
        {
            UIMessage = ui;
        }
        public string UIMessage { get; private set; }
    }
}
