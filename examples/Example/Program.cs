using System;
using System.Text;
using TransEMV;
using TransStructures;

namespace Example
{
    /// <summary>
    /// The library's one short example: calls TransEMVDLL as a point-of-sale program does and prints
    /// what comes back.
    ///   Example auth &lt;wd&gt; &lt;request&gt;                          (request: base64 of a transaction record)
    ///   Example batch &lt;wd&gt; [tran file | ';'-separated records] [SessionNumber=N [SessionDate=yyyyMMdd]]
    /// </summary>
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "auth" && args[0] != "batch") || (args[0] == "auth" && args.Length < 3))
            {
                Console.WriteLine("usage: Example auth <wd> <request> | Example batch <wd> [tran file | records]");
                return 2;
            }
            string wd = args[1];
            if (args[0] == "auth")
            {
                TransEMVDLL dll = new TransEMVDLL(wd);
                byte[] outData;
                int reasonCode, fieldInErr;
                int ret = dll.AuthReq(Encoding.ASCII.GetBytes(args[2]), out outData, out reasonCode, out fieldInErr);
                Console.WriteLine("return: " + ret);
                Console.WriteLine("ReasonCode: " + reasonCode);
                Console.WriteLine("FieldInErr: " + fieldInErr);
                Console.WriteLine("OutData: " + (outData == null ? "" : Encoding.ASCII.GetString(outData)));
                Console.WriteLine("InfoText: " + dll.InfoText);
                return 0;
            }

            // A ';'-separated string of records goes in as a web service sends it; a file name (it has a dot)
            // names the tran file. SessionNumber=N [SessionDate=yyyyMMdd] are read by the library itself.
            string tran = args.Length > 2 && !args[2].StartsWith("Session") ? args[2] : null;
            bool records = tran != null && tran.IndexOf(".") <= 0;
            TransEMVDLL batch = new TransEMVDLL(wd, records);
            StartBatchOut sbo;
            int rc = tran == null ? batch.StartBatch(out sbo) : batch.StartBatch(tran, out sbo);
            Console.WriteLine("return: " + rc);
            if (sbo != null)
            {
                Console.WriteLine("ReceiptNo: " + sbo.ReceiptNo);
                Console.WriteLine("NumberOfRec: " + sbo.NumberOfRec);
                Console.WriteLine("TotalCreditTransSum: " + sbo.TotalCreditTransSum);
                Console.WriteLine("TotalDebitTransSum: " + sbo.TotalDebitTransSum);
                Console.WriteLine("TotalXml: " + sbo.TotalXml);
                Console.WriteLine("TransactionsReport:\n" + sbo.TransactionsReport);
            }
            Console.WriteLine("contentData: " + batch.contentData);
            Console.WriteLine("InfoText: " + batch.InfoText);
            return 0;
        }
    }
}
