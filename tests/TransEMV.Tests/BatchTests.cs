using System.IO;
using System.Linq;
using System.Text;
using BLL;
using Model;
using PRUtility;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>StartBatch through TransEMVDLL against the host's stand-in: parameters, transactions, report.</summary>
    public class BatchTests
    {
        static void HostParameters(TestSite site)
        {
            site.HostFile("DynamicMishudarMasof.xml", "<DynamicMishudarMasofInfo><Version>1</Version><download>0</download></DynamicMishudarMasofInfo>");
            site.HostFile("ParammClalim.xml", "<ParammClalimInfo><Version>5</Version></ParammClalimInfo>");
            site.HostFile("Tkefim2.xml", "<TkefimInfo><FutureDate>2027-03-01T00:00:00</FutureDate></TkefimInfo>");
        }

        [Fact]
        public void FirstSessionWithNothingToSendThenTheTranFile()
        {
            // AutoSetDateTime asks for the Windows clock call, which does nothing here: the session goes on.
            using (TestSite site = new TestSite(set: s => s.AutoSetDateTime = true))
            {
                HostParameters(site);
                string[] records = new[] {
                    TestSite.Record("UID-1", "4580123456789012", "00", 12500),
                    TestSite.Record("UID-2", "5326100000000014", "00", 4990),
                    TestSite.Record("UID-3", "4580123456789012", "20", 2000) };
                // A tran file is sent only by the terminal that JENR names: none before a first session.
                File.WriteAllLines(site.Wd + "tran.txt", records);
                StartBatchOut sbo;
                // A tran.txt present before any session gives TransExit, leaves the file in place,
                // and sends no 1000/1001 request to the host.
                Assert.Equal((int)TransReturnCode.TransExit, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                Assert.True(File.Exists(site.Wd + "tran.txt"));
                Assert.Equal(0, site.HostLogCount("RECV 1000/1001"));

                File.Delete(site.Wd + "tran.txt");
                // Without a tran file the session completes with zero records and a report stating
                // there are no transactions.
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                Assert.Equal(0, sbo.NumberOfRec);
                Assert.Contains("אין עסקאות", sbo.TransactionsReport);

                File.WriteAllLines(site.Wd + "tran.txt", records);
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                // Totals go by type: the two 00 records add to the credit sum (12500 + 4990 =
                // 17490) and the 20 record to the debit sum (2000). Amounts are hundredths, so
                // 4990 shows as 49.90, and the card number shows only its first six and last four
                // digits.
                Assert.Equal(1, sbo.ReceiptNo);
                Assert.Equal(3, sbo.NumberOfRec);
                Assert.Equal(17490, sbo.TotalCreditTransSum);
                Assert.Equal(2000, sbo.TotalDebitTransSum);
                Assert.Contains("458012******9012 זיכוי 20.00", sbo.TransactionsReport);
                Assert.Contains("532610******0014 חיוב 49.90", sbo.TransactionsReport);
                Assert.Contains("<SessionNumber>1</SessionNumber>", sbo.TotalXml);

                string err = "";
                JENRInfo jenr = new JENR().GetJENRInfo(ref err, site.Wd);
                // JENR now holds the site's retailer and the versions from HostParameters. DATA
                // counts one file sent, ParammClalim.txt is stored encrypted yet reads back as
                // version 5, and tran.txt has become one tran_*.bak.
                Assert.Equal(1234567001, jenr.Retailer);
                Assert.Equal(5, jenr.ParammClalimVer);
                Assert.Equal(1, jenr.DynamicMishudarMasofVer);
                Assert.Equal(new System.DateTime(2027, 3, 1), jenr.repeatTkefimManpik[1].TkefimFutureManpik);
                Assert.Equal(1, new BLL.Data().GetDataInfo(ref err, site.Wd).FileNumber);
                Assert.True(SecurityUtility.IsEncrypted(File.ReadAllBytes(site.Wd + "ParammClalim.txt")));
                Assert.Equal(5, new ParammClalim().GetParammClalim(ref err, site.Wd).Version);
                Assert.False(File.Exists(site.Wd + "tran.txt"));
                Assert.Single(Directory.GetFiles(site.Wd, "tran_*.bak"));
                // The parameters came once, in the first session.
                Assert.Equal(1, site.HostLogCount("SEND 1000/1003"));
                // Only the third call sent transactions, while the second and third calls both
                // reached 1500/1501.
                Assert.Equal(1, site.HostLogCount("RECV 1400/1403"));
                Assert.Equal(2, site.HostLogCount("RECV 1500/1501"));
            }
        }

        [Fact]
        public void MaskedBackupsAreKeptForBackUpTranSessions()
        {
            using (TestSite site = new TestSite(set: s => s.BackUpTran = 1))
            {
                TestSite.FirstSessionHeld(site.Wd, 1234567001);
                string newest = null;
                foreach (string uid in new[] { "UID-1", "UID-2" })
                {
                    File.WriteAllLines(site.Wd + "tran.txt", new[] { TestSite.Record(uid, "4580123456789012", "00", 100) });
                    Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch());
                    newest = Directory.GetFiles(site.Wd, "tran_*.bak").OrderBy(f => f).Last();
                }
                // With BackUpTran = 1, the two runs leave just one backup, the newest by name.
                Assert.Equal(new[] { newest }, Directory.GetFiles(site.Wd, "tran_*.bak"));
                // The backup is base64 of the record text, with the middle six digits of the card
                // number turned to 9s: 4580123456789012 becomes 4580129999999012.
                string backup = Encoding.ASCII.GetString(System.Convert.FromBase64String(File.ReadAllText(newest).Trim()));
                Assert.StartsWith("UID-2", backup);
                Assert.Contains("4580129999999012", backup);
                Assert.DoesNotContain("4580123456789012", backup);
            }
        }

        [Fact]
        public void RecordsStringSkipsABadRecordAndHandsItBack()
        {
            using (TestSite site = new TestSite())
            {
                TransEMVDLL dll = new TransEMVDLL(site.Wd, true);
                StartBatchOut sbo;
                // Records go as one string split by semicolons, and the middle entry is not a
                // valid record.
                int rc = dll.StartBatch(TestSite.Record("UID-1", "4580123456789012", "00", 300) + ";bm90IGEgcmVjb3Jk;"
                    + TestSite.Record("UID-2", "5326100000000014", "20", 50), out sbo);
                // The bad entry is handed back in contentData with TransFailContent, and the other
                // two are still counted: 300 in the credit sum and 50 in the debit sum.
                Assert.Equal((int)TransReturnCode.TransFailContent, rc);
                Assert.Equal("bm90IGEgcmVjb3Jk", dll.contentData);
                Assert.Equal(2, sbo.NumberOfRec);
                Assert.Equal(300, sbo.TotalCreditTransSum);
                Assert.Equal(50, sbo.TotalDebitTransSum);

                // TransEMVProcess's own callers may leave the output out: the records are sent all the same.
                Terminal terminal = new Terminal(site.Wd, null);
                string errTrace, resumeErr;
                Assert.True(terminal.InstallTerminal(null, out errTrace, out resumeErr, true));
                TransEMVProcess process = new TransEMVProcess(new DisplayProc(0), new TranPTR(site.Wd), site.Wd, "",
                    new Utils.LogInfo(site.Wd + "process.log", true), new ConfigApp());
                Assert.Equal(TransReturnCode.TransOK, process.StartBatch(terminal, null, TestSite.Record("UID-3", "4580123456789012", "00", 700), true));
                // One 1400/1403 from the DLL call and one from this process call give 2.
                Assert.Equal(2, site.HostLogCount("RECV 1400/1403"));
            }
        }
    }
}
