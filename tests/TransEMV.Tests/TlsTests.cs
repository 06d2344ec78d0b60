/*
 * Makes a short-lived CA and certificates with openssl and installs the CA and the client
 * certificate into Mono's stores. It then runs AuthReq and StartBatch over TLS against HostServer,
 * which presents one of the server certificates. TlsCertificates is an xunit class fixture: it is
 * built once for TlsTests, and its Dispose removes what it installed. The success test finds the
 * client certificate by retailer number or by START's ThumbPrint. The failure tests expect
 * TransCommFail with a reason in InfoText or the batch report, and put the client certificate back
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Model;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    /// <summary>
    /// Certificates made for the run with openssl: a test CA, the stand-in's server certificate, the terminal's
    /// client certificate (issued to the retailer number's first seven digits), an untrusted server
    /// certificate and a trusted one issued to another host name. The CA and the client certificate go into
    /// this machine's Mono stores and leave with Dispose.
    /// </summary>
    public sealed class TlsCertificates : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "transemv-tls-" + Guid.NewGuid().ToString("N")) + "/";
        public readonly X509Certificate2 Server, Untrusted, OtherName;
        readonly X509Certificate2 ca, client;
        public string ClientThumbprint { get { return client.Thumbprint; } }
        readonly string hashedCa;

        /// <summary>
        /// Starts the tool without a shell and reads stdout, then stderr, to the end before waiting
        /// for exit. A nonzero exit code fails the test with the command line as the message;
        /// otherwise it returns stdout trimmed.
        /// </summary>
        static string Run(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, file + " " + args);
            return output.Trim();
        }

        /// <summary>
        /// Writes the extension line to name.ext and makes a 2048-bit key and CSR with the given
        /// subject. It then signs the CSR with the test CA for two days, applying that extension
        /// file; -CAcreateserial creates the serial file on first use.
        /// </summary>
        void Issue(string name, string subject, string ext)
        {
            File.WriteAllText(Dir + name + ".ext", ext + "\n");
            Run("openssl", "req -newkey rsa:2048 -nodes -keyout " + Dir + name + ".key -out " + Dir + name + ".csr -subj " + subject);
            Run("openssl", "x509 -req -in " + Dir + name + ".csr -CA " + Dir + "ca.crt -CAkey " + Dir + "ca.key -CAcreateserial -days 2 -out "
                + Dir + name + ".crt -extfile " + Dir + name + ".ext");
        }

        /// <summary>
        /// Packs name.crt and name.key into name.pfx and loads it with the same password, so the
        /// returned certificate carries its private key.
        /// </summary>
        X509Certificate2 Pfx(string name)
        {
            // Mono reads a .pfx written with the legacy algorithms only.
            Run("openssl", "pkcs12 -export -in " + Dir + name + ".crt -inkey " + Dir + name + ".key -out " + Dir + name + ".pfx -passout pass:test"
                + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            return new X509Certificate2(Dir + name + ".pfx", "test");
        }

        public TlsCertificates()
        {
            Directory.CreateDirectory(Dir);
            // The self-signed CA, valid for two days, that issues the server, client and othername
            // certificates.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + Dir + "ca.key -out " + Dir + "ca.crt -days 2 -subj /CN=TransEMV-Test-CA");
            Issue("server", "/CN=127.0.0.1", "subjectAltName=IP:127.0.0.1");
            Issue("client", "/CN=1234567", "extendedKeyUsage=clientAuth");
            Issue("othername", "/CN=other.example", "subjectAltName=DNS:other.example");
            Server = Pfx("server");
            OtherName = Pfx("othername");
            client = Pfx("client");
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + Dir + "untrusted.key -out " + Dir + "untrusted.crt -days 2 -subj /CN=127.0.0.1");
            Untrusted = Pfx("untrusted");

            // The CA: Mono's managed Trust store (the stand-in's chain check) and btls's hashed folder (the
            // terminal's check of the server); the client certificate with its key: the user's My store.
            // LocalMachine's My store, which the terminal searches next, must exist as it does on Windows.
            ca = new X509Certificate2(Dir + "ca.crt");
            Run("certmgr", "-add -c Trust " + Dir + "ca.crt");
            string trust = Environment.GetEnvironmentVariable("HOME") + "/.config/.mono/new-certs/Trust/";
            Directory.CreateDirectory(trust);
            // The file in the hashed folder must be named after the subject hash that openssl x509
            // -hash prints, followed by ".0".
            hashedCa = trust + Run("openssl", "x509 -hash -noout -in " + Dir + "ca.crt") + ".0";
            File.Copy(Dir + "ca.crt", hashedCa, true);
            AddClientCertificate();
            new X509Store(StoreName.My, StoreLocation.LocalMachine).Open(OpenFlags.ReadWrite);
        }

        public void AddClientCertificate()
        {
            Run("certmgr", "-add -c -p test My " + Dir + "client.pfx");
        }

        /// <summary>
        /// Removes the client certificate from CurrentUser's My store so the terminal's lookup no
        /// longer finds it. AddClientCertificate puts it back.
        /// </summary>
        public void RemoveClientCertificate()
        {
            X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            my.Remove(client);
            my.Close();
        }

        public void Dispose()
        {
            // Removes the client certificate and the CA from CurrentUser's Root store, then
            // deletes the hashed CA copy and the folder holding the keys.
            RemoveClientCertificate();
            X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Remove(ca);
            root.Close();
            File.Delete(hashedCa);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>AuthReq and StartBatch over TLS against the stand-in serving TLS.</summary>
    public class TlsTests : IClassFixture<TlsCertificates>
    {
        readonly TlsCertificates certs;

        public TlsTests(TlsCertificates certs)
        {
            this.certs = certs;
        }

        /// <summary>
        /// Sends one record for 7700 through AuthReq and returns its code. dll is handed back so
        /// its InfoText can be read afterwards.
        /// </summary>
        static int Auth(TestSite site, out TransEMVDLL dll, out int reason)
        {
            dll = new TransEMVDLL(site.Wd);
            byte[] outData;
            int field;
            return dll.AuthReq(Encoding.ASCII.GetBytes(TestSite.Record("UID-T", "4580123456789012", "00", 7700)), out outData, out reason, out field);
        }

        [Fact]
        public void AuthAndBatchOverTlsWithTheClientCertificate()
        {
            using (TestSite site = new TestSite(set: s => s.ConnectByType = ConnectType.SSL, serverCert: certs.Server))
            {
                TransEMVDLL dll;
                int reason;
                Assert.Equal(0, Auth(site, out dll, out reason));
                Assert.Equal(0, reason);
                // The host log shows that the client certificate was found and accepted by its CN.
                Assert.Contains("client certificate CN=1234567 accepted", site.HostLog);

                // Another retailer, so that only START's ThumbPrint finds the certificate.
                site.Terminal(site.Wd, 7654321001, s => { s.ConnectByType = ConnectType.SSL; s.ThumbPrint = certs.ClientThumbprint; });
                // JENR must name the new retailer, or the tran file is not sent.
                TestSite.FirstSessionHeld(site.Wd, 7654321001);
                File.WriteAllLines(site.Wd + "tran.txt", new[] { TestSite.Record("UID-1", "4580123456789012", "00", 12500) });
                StartBatchOut sbo;
                Assert.Equal(0, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                Assert.Equal(1, sbo.NumberOfRec);
                // The amount 12500 appears in the report as 125.00, with the PAN masked.
                Assert.Contains("458012******9012 חיוב 125.00", sbo.TransactionsReport);
            }
        }

        [Fact]
        public void NoClientCertificateOrAnUntrustedServerIsAnSslFailure()
        {
            // Untrusted, or trusted but issued to another name than the address START gives.
            foreach (X509Certificate2 serverCert in new[] { certs.Untrusted, certs.OtherName })
                using (TestSite site = new TestSite(set: s => s.ConnectByType = ConnectType.SSL, serverCert: serverCert))
                {
                    TransEMVDLL dll;
                    int reason;
                    // Either server certificate fails the check, which gives TransCommFail and
                    // "Certificate Authentication Failed".
                    Assert.Equal((int)TransReturnCode.TransCommFail, Auth(site, out dll, out reason));
                    Assert.Contains("Certificate Authentication Failed", dll.InfoText);
                }
            using (TestSite site = new TestSite(set: s => s.ConnectByType = ConnectType.SSL, serverCert: certs.Server))
            {
                // The server is trusted here, but the client certificate is removed. The finally
                // block adds it back so the fixture stays usable for the other tests.
                certs.RemoveClientCertificate();
                try
                {
                    TransEMVDLL dll;
                    int reason;
                    Assert.Equal((int)TransReturnCode.TransCommFail, Auth(site, out dll, out reason));
                    Assert.Contains("Certificate not found", dll.InfoText);

                    StartBatchOut sbo;
                    Assert.Equal((int)TransReturnCode.TransCommFail, new TransEMVDLL(site.Wd).StartBatch(out sbo));
                    // StartBatch also fails, and its report marks the reason with "(SSL)".
                    Assert.Contains("(SSL)", sbo.TransactionsReport);
                }
                finally
                {
                    certs.AddClientCertificate();
                }
            }
        }
    }
}
