using System.IO;
using System.Text;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>AuthReq through TransEMVDLL against the host's stand-in.</summary>
    public class AuthTests
    {
        [Fact]
        public void ApprovedAndRefusedRequests()
        {
            using (TestSite site = new TestSite())
            {
                site.HostFile("blacklist.txt", "1 +4580000000000666\n");
                TransEMVDLL dll = new TransEMVDLL(site.Wd);
                byte[] outData;
                int reason, field;

                // One object for both, as a point-of-sale program keeps it: each call's InfoText is its own.
                int rc = dll.AuthReq(Encoding.ASCII.GetBytes(TestSite.Record("UID-B", "4580000000000666", "00", 100)), out outData, out reason, out field);
                Assert.Equal(1, rc);
                Assert.Equal(3, reason);
                Assert.Equal(2, field);
                Assert.Contains("Reason Code: 3", dll.InfoText);

                rc = dll.AuthReq(Encoding.ASCII.GetBytes(TestSite.Record("UID-A", "4580123456789012", "00", 7700)), out outData, out reason, out field);
                Assert.Equal(0, rc);
                Assert.Equal(0, reason);
                string reply = Encoding.ASCII.GetString(outData);
                // The reply starts with the uid padded to 23 characters followed by 000, and ends
                // with the amount as 12 digits: 7700 gives 000000007700.
                Assert.StartsWith("UID-A".PadRight(23) + "000", reply);
                Assert.EndsWith("000000007700", reply);
                Assert.Equal("", dll.InfoText);

                // START gone: the same object refuses with 200, and runs no request on the earlier call's settings.
                File.Delete(site.Wd + "START.txt");
                Assert.Equal(200, dll.AuthReq(Encoding.ASCII.GetBytes(TestSite.Record("UID-C", "4580123456789012", "00", 7700)), out outData, out reason, out field));
                Assert.Equal(2, site.HostLogCount("RECV 2000/2000"));
            }
        }

        [Fact]
        public void NoHostListeningIsACommunicationFailure()
        {
            using (TestSite site = new TestSite())
            {
                site.Host.Stop();
                TransEMVDLL dll = new TransEMVDLL(site.Wd);
                byte[] outData;
                int reason, field;
                int rc = dll.AuthReq(Encoding.ASCII.GetBytes(TestSite.Record("UID-A", "4580123456789012", "00", 7700)), out outData, out reason, out field);
                // With the listener stopped, rc 2 comes back with no output data, and InfoText
                // names the connection step.
                Assert.Equal(2, rc);
                Assert.Null(outData);
                Assert.Contains("Connected", dll.InfoText);
            }
        }
    }
}
