/*
 * Checks how StartBatch fetches files from the local HostServer and where it installs them. The
 * three PIN-pad XML files go into the working directory. The files under download/ go into the
 * folder given as the second constructor argument. The tests compare file contents and count 1700
 * and 1800 sub-messages in the host log. When a target path is taken by a folder, the write fails
 * and StartBatch returns TransExit. A failed download, or one marked .badfvv on the host, is not
 * added to download.xml.
 */
using System.IO;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>PIN-pad parameters (1700) and software download (1800) through TransEMVDLL against the stand-in.</summary>
    public class PinPadDownloadTests
    {
        [Fact]
        public void PinPadFilesComeWhenTheirHashDiffers()
        {
            using (TestSite site = new TestSite())
            {
                site.HostFile("pinpad/Config.xml", "<Config><Timeout>30</Timeout></Config>");
                site.HostFile("pinpad/CAKey.xml", "<CAKey><Key>A000000003</Key></CAKey>");
                site.HostFile("pinpad/BinTable.xml", "<BinTable><Bin>458000</Bin></BinTable>");
                // The first session copies all three files byte for byte from pinpad/ on the host
                // into the working directory.
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch());
                foreach (string name in new[] { "Config", "CAKey", "BinTable" })
                    Assert.Equal(File.ReadAllText(site.HostData + "pinpad/" + name + ".xml"), File.ReadAllText(site.Wd + name + ".xml"));

                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch());
                // Across the first two sessions, with unchanged host files, 1703 shows once in the
                // host log.
                Assert.Equal(1, site.HostLogCount("SEND 1700/1703"));

                site.HostFile("pinpad/CAKey.xml", "<CAKey><Key>A000000004</Key></CAKey>");
                // Changing only CAKey.xml adds one 1703 and a single 1702, and the terminal's
                // CAKey.xml then matches the new host copy.
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch());
                Assert.Equal(2, site.HostLogCount("SEND 1700/1703"));
                Assert.Equal(1, site.HostLogCount("SEND 1700/1702"));
                Assert.Equal(File.ReadAllText(site.HostData + "pinpad/CAKey.xml"), File.ReadAllText(site.Wd + "CAKey.xml"));

                // Another retailer in START: the PIN-pad files belong to the terminal, all three come again.
                site.Terminal(site.Wd, 7654321001);
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch());
                // After the retailer change the counts reach 2 for 1702, 3 for 1703 and 2 for
                // 1704.
                Assert.Equal(2, site.HostLogCount("SEND 1700/1702"));
                Assert.Equal(3, site.HostLogCount("SEND 1700/1703"));
                Assert.Equal(2, site.HostLogCount("SEND 1700/1704"));

                // A new Config.xml that can't be written (a folder stands in its place): the batch fails.
                site.HostFile("pinpad/Config.xml", "<Config><Timeout>45</Timeout></Config>");
                File.Delete(site.Wd + "Config.xml");
                Directory.CreateDirectory(site.Wd + "Config.xml");
                // The folder at the Config.xml path makes the write fail, and the batch returns
                // TransExit instead of 0.
                Assert.Equal((int)TransReturnCode.TransExit, new TransEMVDLL(site.Wd).StartBatch());
            }
        }

        /// <summary>
        /// Fills the buffer with bytes that wrap modulo 256, so the content is not constant and
        /// ordering errors show. For example, i = 40 gives 280, stored as 24.
        /// </summary>
        static byte[] Content(int n)
        {
            byte[] b = new byte[n];
            for (int i = 0; i < n; i++)
                b[i] = (byte)(i * 7);
            return b;
        }

        [Fact]
        public void DownloadInstallsNewFilesAndSkipsHeldOnes()
        {
            using (TestSite site = new TestSite())
            {
                site.HostFile("DynamicMishudarMasof.xml", "<DynamicMishudarMasofInfo><Version>1</Version><download>1</download></DynamicMishudarMasofInfo>");
                Directory.CreateDirectory(site.HostData + "download");
                // 10000 bytes, large enough to take more than one 1804 message, next to a small
                // text file.
                File.WriteAllBytes(site.HostData + "download/pos.bin", Content(10000));
                site.HostFile("download/note.txt", "version 2");
                string dl = site.Root + "dl/";
                // The second argument is the install folder for downloaded files; download.xml
                // stays in the working directory.
                Assert.Equal(0, new TransEMVDLL(site.Wd, dl).StartBatch());
                Assert.Equal(Content(10000), File.ReadAllBytes(dl + "pos.bin"));
                Assert.Equal("version 2", File.ReadAllText(dl + "note.txt"));
                string list = File.ReadAllText(site.Wd + "download.xml");
                Assert.Contains("pos.bin", list);
                Assert.Contains("note.txt", list);
                // The first session sends 1804 four times for the two files.
                Assert.Equal(4, site.HostLogCount("SEND 1800/1804"));

                Assert.Equal(0, new TransEMVDLL(site.Wd, dl).StartBatch());
                // The unchanged second session adds two more 1804 sends, and only one of the six
                // carries seq 3.
                Assert.Equal(6, site.HostLogCount("SEND 1800/1804"));
                Assert.Equal(1, site.HostLogCount("SEND 1800/1804 seq 3"));

                // A new version that can't replace the installed file (a folder stands in its place) is not recorded.
                site.HostFile("download/note.txt", "version 3");
                File.Delete(dl + "note.txt");
                Directory.CreateDirectory(dl + "note.txt");
                Assert.Equal((int)TransReturnCode.TransExit, new TransEMVDLL(site.Wd, dl).StartBatch());
                // download.xml keeps exactly the first session's text, so version 3 of note.txt is
                // not recorded.
                Assert.Equal(list, File.ReadAllText(site.Wd + "download.xml"));
            }
        }

        [Fact]
        public void DownloadWithWrongFvvIsNotInstalled()
        {
            using (TestSite site = new TestSite())
            {
                site.HostFile("DynamicMishudarMasof.xml", "<DynamicMishudarMasofInfo><Version>1</Version><download>1</download></DynamicMishudarMasofInfo>");
                site.HostFile("download/note.txt", "version 3");
                // An empty note.txt.badfvv next to the file on the host goes with a TransExit
                // result and no installed note.txt.
                site.HostFile("download/note.txt.badfvv", "");
                string dl = site.Root + "dl/";
                Assert.Equal((int)TransReturnCode.TransExit, new TransEMVDLL(site.Wd, dl).StartBatch());
                Assert.False(File.Exists(dl + "note.txt"));
                // Passes both when download.xml was never written and when it exists without
                // note.txt.
                Assert.False(File.Exists(site.Wd + "download.xml") && File.ReadAllText(site.Wd + "download.xml").Contains("note.txt"));
            }
        }
    }
}
