using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Serialization;
using HostStub;
using Model;
using ModelInsideData;
using TransDAL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransEMV.Tests
{
    /// <summary>
    /// A temporary folder holding the host's stand-in (serving its data folder on 127.0.0.1) and the
    /// working directory of a terminal whose START points at it.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "transemv-" + Guid.NewGuid().ToString("N")) + "/";
        public readonly HostServer Host;
        public string HostData { get { return Root + "host/"; } }
        public string Wd { get { return Root + "wd/"; } }

        public TestSite(long retailer = 1234567001, Action<StartInfo> set = null, X509Certificate2 serverCert = null)
        {
            Directory.CreateDirectory(HostData);
            Host = new HostServer(0, HostData, serverCert);
            Host.Start();
            Terminal(Wd, retailer, set);
        }

        /// <summary>Writes START.txt of a terminal in wd.</summary>
        public StartInfo Terminal(string wd, long retailer, Action<StartInfo> set = null)
        {
            Directory.CreateDirectory(wd);
            StartInfo s = new StartInfo { RetailerNumber = retailer, Address = "127.0.0.1", TcpipPort = Host.Port,
                SizeOfNegBlock = "2", BackUpTran = 2, MsgBxTimeOut = 1000 };
            if (set != null)
                set(s);
            using (StreamWriter w = new StreamWriter(wd + "START.txt"))
                new XmlSerializer(typeof(StartInfo)).Serialize(w, s);
            return s;
        }

        /// <summary>JENR.txt of wd naming the retailer, as a first session leaves it: a tran file is sent only
        /// when JENR names START's retailer.</summary>
        public static void FirstSessionHeld(string wd, long retailer)
        {
            string err;
            new BLL.JENR().WriteChangesToJENRInfo(new JENRInfo { Retailer = retailer }, out err, wd);
        }

        /// <summary>A transaction record as a tran file line: base64 of the fixed-width text.</summary>
        public static string Record(string uid, string pan, string tranType, long amount)
        {
            string rec = uid.PadRight(23) + "0200" + pan.PadRight(19) + tranType + amount.ToString("D12")
                + (pan + "=2812101").PadRight(37) + "376" + "01";
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(rec));
        }

        /// <summary>The cards NEG.bin of wd holds, as their hashes.</summary>
        public static List<string> NegCards(string wd)
        {
            List<string> cards = new List<string>();
            HashNegFile neg = new HashNegFile(wd + "NEG.bin");
            neg.OpenFile(false, FileAccess.Read);
            for (NegHashInfo r = neg.ReadNextRecord(); r != null; r = neg.ReadNextRecord())
                cards.Add(r.CardNumber);
            neg.CloseFile();
            cards.Sort();
            return cards;
        }

        /// <summary>A card as NEG.bin holds it: SHA-1 of its digits, hex.</summary>
        public static string Hash(string card)
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(card))).Replace("-", "");
        }

        public string HostLog { get { return File.ReadAllText(HostData + "host.log"); } }

        /// <summary>Writes a file of the stand-in's data folder.</summary>
        public void HostFile(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HostData + name));
            File.WriteAllText(HostData + name, text);
        }

        /// <summary>How many times the stand-in's log shows this text.</summary>
        public int HostLogCount(string text)
        {
            return HostLog.Split(new[] { text }, StringSplitOptions.None).Length - 1;
        }

        public void Dispose()
        {
            Host.Stop();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
