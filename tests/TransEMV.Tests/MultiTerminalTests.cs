/*
 * Checks batch runs over several terminal folders and around TransLock.txt. A folder whose TranPtr
 * lists terminal folders runs each of them, and one with a bad tran file fails alone. A held lock
 * delays a run by the message box timeout. A records-string run under a held lock sends its
 * records but leaves DATA, JENR and the report file unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using BLL;
using Model;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>Several terminals (TranPtr), the batch lock file and duplicate transmit, against the stand-in.</summary>
    public class MultiTerminalTests
    {
        /// <summary>
        /// Reads a terminal folder's DATA info; the error text is dropped because the tests compare
        /// only its fields.
        /// </summary>
        static DataInfo Data(string wd)
        {
            string err = "";
            return new BLL.Data().GetDataInfo(ref err, wd);
        }

        [Fact]
        public void TerminalsRunInTurnAndABrokenOneDoesNotStopTheOthers()
        {
            using (TestSite site = new TestSite(1111111001))
            {
                string t2 = site.Root + "t2/", t3 = site.Root + "t3/", root = site.Root + "pos/";
                site.Terminal(t2, 2222222001);
                site.Terminal(t3, 3333333001);
                Directory.CreateDirectory(root);
                // The pos folder holds only TranPtr, which names the three terminal folders, so
                // StartBatch on pos runs all three.
                File.WriteAllLines(root + "TranPtr", new[] { site.Wd, t3, t2 });
                TestSite.FirstSessionHeld(site.Wd, 1111111001);
                TestSite.FirstSessionHeld(t2, 2222222001);
                TestSite.FirstSessionHeld(t3, 3333333001);
                File.WriteAllLines(site.Wd + "tran.txt", new[] { TestSite.Record("UID-1", "4580123456789012", "00", 100) });
                File.WriteAllLines(t2 + "tran.txt", new[] { TestSite.Record("UID-2", "4580123456789012", "00", 200), TestSite.Record("UID-3", "4580123456789012", "20", 50) });
                File.WriteAllLines(t3 + "tran.txt", new[] { "bm90IGEgcmVjb3Jk" });
                site.HostFile("blacklist.txt", "1 +4580000000000011\n");

                StartBatchOut sbo;
                Assert.Equal(0, new TransEMVDLL(root).StartBatch(out sbo));
                Assert.Equal(1, Data(site.Wd).FileNumber);
                Assert.Equal(1, Data(t2).FileNumber);
                // The call still returns 0: the first two terminals reach file number 1 while t3,
                // whose only record is bad, stays at 0.
                Assert.Equal(0, Data(t3).FileNumber);
                Assert.Contains("retailer 1111111001", site.HostLog);
                Assert.Contains("retailer 2222222001", site.HostLog);
                Assert.Equal(1, site.HostLogCount("רב ספק 1111111001"));
                // The combined report names t3's folder, followed by an error line for its
                // transmit.
                Assert.Contains(t3 + "\\" + Environment.NewLine + "ארעה שגיאה בשידור עסקאות", sbo.TransactionsReport);
                // Both terminals that sent get the same LastTransmitBlock, and it is set to a real
                // time.
                Assert.Equal(Data(site.Wd).LastTransmitBlock, Data(t2).LastTransmitBlock);
                Assert.NotEqual(DateTime.MinValue, Data(t2).LastTransmitBlock);
            }
        }

        [Fact]
        public void HeldLockAsksWithABoxThatClosesItselfAndTheRunGoesOn()
        {
            using (TestSite site = new TestSite(set: s => s.MsgBxTimeOut = 1500))
            {
                File.WriteAllText(site.Wd + "TransLock.txt", "held");
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch());
                // The held lock costs at least the 1500 ms MsgBxTimeOut set above, after which the
                // session still runs and reaches 1000/1001 once.
                Assert.True(watch.ElapsedMilliseconds >= 1500);
                Assert.Equal(1, site.HostLogCount("RECV 1000/1001"));
            }
        }

        [Fact]
        public void DuplicateTransmitSendsButWritesNoDataOrJenr()
        {
            using (TestSite site = new TestSite())
            {
                // A first run fills DATA.txt, JENR.txt and the retailer's report file, whose bytes
                // are kept to compare after the second run.
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch());
                byte[] data = File.ReadAllBytes(site.Wd + "DATA.txt"), jenr = File.ReadAllBytes(site.Wd + "JENR.txt"),
                    report = File.ReadAllBytes(site.Wd + "Report1234567001.txt");
                File.WriteAllText(site.Wd + "TransLock.txt", "held");

                StartBatchOut sbo;
                // Under the held lock, the records-string run sends both records: 700 + 800 = 1500
                // in the credit sum, and 800 shows as 8.00 in the report.
                Assert.Equal(0, new TransEMVDLL(site.Wd, true).StartBatch(TestSite.Record("UID-1", "4580123456789012", "00", 700)
                    + ";" + TestSite.Record("UID-2", "4580123456789012", "00", 800), out sbo));
                Assert.Equal(2, sbo.NumberOfRec);
                Assert.Equal(1500, sbo.TotalCreditTransSum);
                // The report is the session just sent; the main run's report file stays as it was.
                Assert.Contains("מספר סשן 1", sbo.TransactionsReport);
                Assert.Contains("458012******9012 חיוב 8.00", sbo.TransactionsReport);
                Assert.Equal(1, site.HostLogCount("RECV 1400/1403"));
                // The first run's files are unchanged byte for byte, and the lock file is left
                // where it was.
                Assert.Equal(data, File.ReadAllBytes(site.Wd + "DATA.txt"));
                Assert.Equal(jenr, File.ReadAllBytes(site.Wd + "JENR.txt"));
                Assert.Equal(report, File.ReadAllBytes(site.Wd + "Report1234567001.txt"));
                Assert.True(File.Exists(site.Wd + "TransLock.txt"));
            }
        }
    }
}
