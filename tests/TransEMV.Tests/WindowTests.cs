/*
 * Checks what the TransEMV windows show and what they print, by calling TransEMVDLL entry points
 * on a TestSite set up with one display or print option. WindowWatch collects the texts of every
 * open form of one type from its own polling thread while the call runs, and the tests assert on
 * those texts afterwards. The tests also check that the progress form is gone when the call
 * returns. The print test instead waits for a new file in the cups-pdf output directory and reads
 * its text with pdftotext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>The progress window, the report window and the printed report, under Xvfb.</summary>
    public class WindowTests
    {
        /// <summary>Collects every text that the controls of open windows of one type show: polls for the
        /// windows from a thread of its own, then follows each control's TextChanged.</summary>
        sealed class WindowWatch : IDisposable
        {
            /// <summary>
            /// Grows in first-seen order and holds no empty strings and no duplicates.
            /// </summary>
            public readonly List<string> Texts = new List<string>();
            /// <summary>
            /// The most recently hooked matching form, written by the polling thread.
            /// </summary>
            public Form Seen;
            /// <summary>
            /// Volatile so that the polling thread sees the write made by Dispose on the test
            /// thread.
            /// </summary>
            volatile bool stop;

            void Add(string text)
            {
                // Add is called both from the polling thread and from TextChanged handlers on the
                // form's own thread, so the list is locked.
                lock (Texts)
                    if (text != "" && !Texts.Contains(text))
                        Texts.Add(text);
            }

            public WindowWatch(Type formType)
            {
                // Forms already hooked are kept here so that no form gets its handlers attached
                // twice; only the polling thread uses this list.
                List<Form> hooked = new List<Form>();
                Thread t = new Thread(() =>
                {
                    while (!stop)
                    {
                        try
                        {
                            // The list of open forms is copied before the loop, and a pass that
                            // throws InvalidOperationException is dropped and retried 5 ms later.
                            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType() == formType && !hooked.Contains(f)).ToList())
                            {
                                hooked.Add(f);
                                Seen = f;
                                // Only the form's direct child controls are followed, not controls
                                // nested inside them.
                                foreach (Control c in f.Controls)
                                {
                                    c.TextChanged += (o, e) => Add(((Control)o).Text);
                                    // The current text is recorded too, since it may have been set
                                    // before the handler was attached.
                                    Add(c.Text);
                                }
                            }
                        }
                        catch (InvalidOperationException) { }
                        Thread.Sleep(5);
                    }
                });
                // A background thread cannot keep the test process alive if its poll loop is still
                // running.
                t.IsBackground = true;
                t.Start();
            }

            public void Dispose()
            {
                // This only sets the flag, so the thread stops after finishing its current pass.
                stop = true;
            }
        }

        [Fact]
        public void ProgressWindowShowsTheAuthorizationAndItsFailure()
        {
            using (TestSite site = new TestSite(set: s => s.DynamicPrint = true))
            using (WindowWatch watch = new WindowWatch(typeof(TransEMVForm)))
            {
                // The blacklist file lists the same card number as the request below, and the
                // result is rc 1 with reason 3.
                site.HostFile("blacklist.txt", "1 +4580000000000666\n");
                byte[] outData;
                int reason, field;
                int rc = new TransEMVDLL(site.Wd).AuthReq(Encoding.ASCII.GetBytes(TestSite.Record("UID-B", "4580000000000666", "00", 100)), out outData, out reason, out field);
                Assert.Equal(1, rc);
                Assert.Equal(3, reason);
                Assert.Contains("מסוף: 1234567001", watch.Texts);
                Assert.Contains("מתקבל מסר - 2000", watch.Texts);
                Assert.Contains(watch.Texts, t => t.StartsWith("קוד שגיאה : '000001', קוד סיבה : '3'"));
                // By the time AuthReq returns, the progress form must already be closed.
                Assert.Empty(Application.OpenForms.OfType<TransEMVForm>());
            }
        }

        [Fact]
        public void ProgressWindowFollowsTheBatchAndClosesWithoutReportWindow()
        {
            using (TestSite site = new TestSite(set: s => s.DynamicPrint = true))
            using (WindowWatch watch = new WindowWatch(typeof(TransEMVForm)))
            {
                site.HostFile("blacklist.txt", "1 +4580000000000011\n");
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch());
                Assert.Contains("מתקבל מסר - 1003", watch.Texts);
                Assert.Contains("בלוק - 1", watch.Texts);
                Assert.Contains(watch.Texts, t => t.StartsWith("תקשורת הסתיימה בהצלחה"));
                Assert.Empty(Application.OpenForms.OfType<TransEMVForm>());
            }
        }

        [Fact]
        public void ReportWindowShowsTheSessionReport()
        {
            using (TestSite site = new TestSite(set: s => s.PrintOnScreen = true))
            using (WindowWatch watch = new WindowWatch(typeof(TransReportForm)))
            {
                TestSite.FirstSessionHeld(site.Wd, 1234567001);
                File.WriteAllLines(site.Wd + "tran.txt", new[] { TestSite.Record("UID-1", "4580123456789012", "00", 12500) });
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch());
                Stopwatch wait = Stopwatch.StartNew();
                // The report form stays open after StartBatch returns, so the test polls for up to
                // 10 s until the masked card line appears.
                while (!watch.Texts.Any(t => t.Contains("458012******9012 חיוב 125.00")) && wait.ElapsedMilliseconds < 10000)
                    Thread.Sleep(50);
                Assert.Contains(watch.Texts, t => t.Contains("458012******9012 חיוב 125.00"));
                // The form belongs to another thread, so Close is marshalled onto that thread
                // through Invoke.
                watch.Seen.Invoke(new MethodInvoker(watch.Seen.Close));
            }
        }
    
        [Fact]
        public void ReportIsPrintedOnTheStartPrinter()
        {
            // test.sh sets up the cups-pdf queue "PDF", which writes each job to $HOME/PDF.
            string pdfDir = Environment.GetEnvironmentVariable("HOME") + "/PDF/";
            Directory.CreateDirectory(pdfDir);
            // This snapshot excludes PDFs left over from earlier runs.
            string[] before = Directory.GetFiles(pdfDir);
            using (TestSite site = new TestSite(set: s => { s.PrintOnPrinter = true; s.PrinterName = "PDF"; }))
            {
                // Two terminals: the first one's report is printed once all have run.
                string t2 = site.Root + "t2/", root = site.Root + "pos/";
                site.Terminal(t2, 2222222001);
                Directory.CreateDirectory(root);
                // TranPtr lists both terminal directories, and StartBatch is given the pos
                // directory rather than a terminal directory.
                File.WriteAllLines(root + "TranPtr", new[] { site.Wd, t2 });
                TestSite.FirstSessionHeld(site.Wd, 1234567001);
                File.WriteAllLines(site.Wd + "tran.txt", new[] { TestSite.Record("UID-1", "4580123456789012", "00", 12500) });
                Assert.Equal(0, new TransEMVDLL(root).StartBatch());
                Stopwatch wait = Stopwatch.StartNew();
                string[] pdf;
                while ((pdf = Directory.GetFiles(pdfDir).Except(before).ToArray()).Length == 0 && wait.ElapsedMilliseconds < 30000)
                    Thread.Sleep(200);
                // The wait of up to 30 s must yield exactly one new file.
                Assert.Single(pdf);
                // The pause gives the queue time to finish writing the file before pdftotext reads
                // it.
                Thread.Sleep(500);
                Process text = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf[0] + "\" -") { RedirectStandardOutput = true, UseShellExecute = false });
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall pdftotext.
                string printed = text.StandardOutput.ReadToEnd();
                text.WaitForExit();
                Assert.Contains("125.00", printed);
                Assert.Contains("1234567001", printed);
            }
        }
    }
}
