// The clearing host's stand-in for TransEMV's tests and example, not the real host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using TransStructures;

namespace HostStub
{
    /// <summary>
    /// Listens on 127.0.0.1 and answers TransEMV's messages from the files of a data folder.
    /// Framing uses the library's TransHdr/TransEMVMsg; the exchanges are in HostExchanges.cs.
    /// </summary>
    public partial class HostServer
    {
        static readonly Encoding Heb = Encoding.GetEncoding("iso-8859-8");
        const string NoError = "000000";
        const string Failed = "000001";

        readonly string m_DataDir;
        readonly X509Certificate2 m_Cert;
        readonly object m_LogLock = new object();
        readonly object m_StateLock = new object();
        readonly List<TcpClient> m_Clients = new List<TcpClient>();
        TcpListener m_Listener;
        volatile bool m_Stopped;
        int m_ConnCount;

        public int Port;

        /// <summary>One connection's state: the replies still to send and the transactions being collected.</summary>
        class Conn
        {
            public int Id;
            public Stream Stream;
            public int MsgId;
            public long Retailer;
            public Queue<TransEMVMsg> Pending = new Queue<TransEMVMsg>();
            public TransEMVMsg LastSent;
            public TransEMVMsg DropAfter;
            public List<EmvTran.clsISO> Records;
            public long TranRetailer;
            public bool Closed;
        }

        public HostServer(int port, string dataDir, X509Certificate2 serverCert = null)
        {
            Port = port;
            m_DataDir = Path.GetFullPath(dataDir);
            m_Cert = serverCert;
        }

        public void Start()
        {
            Directory.CreateDirectory(m_DataDir);
            m_Listener = new TcpListener(IPAddress.Loopback, Port);
            m_Listener.Start();
            Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            Thread t = new Thread(AcceptLoop);
            t.IsBackground = true;
            t.Start();
            Log("host stand-in on 127.0.0.1:" + Port + (m_Cert != null ? " (TLS)" : "") + ", data " + m_DataDir);
        }

        public void Stop()
        {
            m_Stopped = true;
            try
            {
                m_Listener?.Stop();
            }
            catch { }
            lock (m_Clients)
            {
                foreach (TcpClient c in m_Clients)
                {
                    try
                    {
                        c.Close();
                    }
                    catch { }
                }
                m_Clients.Clear();
            }
        }

        void AcceptLoop()
        {
            while (!m_Stopped)
            {
                try
                {
                    TcpClient client = m_Listener.AcceptTcpClient();
                    lock (m_Clients)
                        m_Clients.Add(client);
                    Thread t = new Thread(() => Serve(client));
                    t.IsBackground = true;
                    t.Start();
                }
                catch (Exception e)
                {
                    if (!m_Stopped)
                        Log("accept failed: " + e.Message);
                }
            }
        }

        void Serve(TcpClient client)
        {
            Conn c = new Conn { Id = Interlocked.Increment(ref m_ConnCount) };
            Log("#" + c.Id + " connection from " + client.Client.RemoteEndPoint);
            try
            {
                c.Stream = client.GetStream();
                if (m_Cert != null)
                {
                    SslStream ssl = new SslStream(c.Stream, false, ValidateClient);
                    ssl.AuthenticateAsServer(m_Cert, true, SslProtocols.Tls12 | SslProtocols.Tls11, false);
                    c.Stream = ssl;
                }
                while (!c.Closed && !m_Stopped)
                {
                    TransEMVMsg req = Read(c.Stream);
                    if (req == null)
                        break;
                    LogMsg(c, "RECV", req);
                    if (req.Header.MessageCode == (int)MsgType.EndSession || req.Header.MessageCode == (int)MsgType.FaildSession)
                        break;
                    Handle(c, req);
                }
            }
            catch (Exception e)
            {
                if (!m_Stopped)
                    Log("#" + c.Id + " connection error: " + e.Message);
            }
            finally
            {
                try
                {
                    c.Stream?.Close();
                    client.Close();
                }
                catch { }
                lock (m_Clients)
                    m_Clients.Remove(client);
                Log("#" + c.Id + " connection closed");
            }
        }

        bool ValidateClient(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            if (cert == null)
            {
                Log("TLS: no client certificate, refused");
                return false;
            }
            X509Chain ch = new X509Chain();
            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            bool ok = ch.Build(new X509Certificate2(cert));
            Log("TLS: client certificate " + cert.Subject + (ok ? " accepted" : " refused, its chain does not build"));
            return ok;
        }

        /// <summary>Reads one message: 28 header bytes, then BodyLength bytes; null when the peer closed.</summary>
        static TransEMVMsg Read(Stream s)
        {
            int hl = TransHdr.GetLength();
            byte[] hb = new byte[hl];
            if (!ReadExact(s, hb, 0, hl))
                return null;
            string hs = Encoding.ASCII.GetString(hb);
            if (!TransHdr.IsMatch(hs))
                throw new InvalidDataException("bad header '" + hs + "'");
            TransHdr hdr = new TransHdr(hs);
            byte[] buf = new byte[hl + hdr.BodyLength];
            Array.Copy(hb, buf, hl);
            if (!ReadExact(s, buf, hl, hdr.BodyLength))
                return null;
            return new TransEMVMsg(hdr, Heb.GetString(buf, hl, hdr.BodyLength), buf, hl);
        }

        static bool ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                int n = s.Read(buf, offset, count);
                if (n <= 0)
                    return false;
                offset += n;
                count -= n;
            }
            return true;
        }

        /// <summary>A reply to be sent; MessageID and ReplyID are set when it goes out.</summary>
        static TransEMVMsg Make(int code, int app, int seq, byte[] data, string error = NoError, int reason = 0, int field = 0)
        {
            TransEMVMsg m = new TransEMVMsg(code, 0);
            m.Header.Error = error;
            m.HeaderBody.AppMsgId = app;
            m.HeaderBody.MsgSeq = seq;
            m.HeaderBody.Reason = reason;
            m.HeaderBody.FieldInErr = field;
            m.BufData = data;
            return m;
        }

        static TransEMVMsg Refuse(int code = (int)MsgCode.CheckingCode_9999)
        {
            return Make(code, (int)AppMsgID.CheckingCode_9999, 1, null, Failed, 5);
        }

        /// <summary>Closes an exchange: 9999 under its code, with the code as reason (as the terminal checks),
        /// reason 0 under 9999 and 1400.</summary>
        static TransEMVMsg Done(int code)
        {
            return Make(code, (int)AppMsgID.CheckingCode_9999, 1, null, NoError,
                code == (int)MsgCode.CheckingCode_9999 || code == (int)MsgCode.TransactionCheckingMsg_1400 ? 0 : code);
        }

        /// <summary>Sends the next pending reply as the answer to req.</summary>
        void SendNext(Conn c, TransEMVMsg req)
        {
            TransEMVMsg m = c.Pending.Dequeue();
            m.Header.MessageID = ++c.MsgId;
            m.Header.ReplyID = req.Header.MessageID;
            byte[] head = Encoding.UTF8.GetBytes(m.ToString());
            c.Stream.Write(head, 0, head.Length);
            if (m.BufData != null && m.BufData.Length > 0)
                c.Stream.Write(m.BufData, 0, m.BufData.Length);
            c.Stream.Flush();
            c.LastSent = m;
            LogMsg(c, "SEND", m);
            if (m == c.DropAfter)
            {
                Log("dropneg: closing the connection after this block");
                c.Closed = true;
            }
        }

        static bool IsAckOf(TransEMVMsg req, TransEMVMsg sent)
        {
            return sent != null && (req.BufData == null || req.BufData.Length == 0)
                && req.Header.MessageCode == sent.Header.MessageCode
                && req.HeaderBody.AppMsgId == sent.HeaderBody.AppMsgId
                && req.HeaderBody.MsgSeq == sent.HeaderBody.MsgSeq;
        }

        #region log, files, state
        /// <summary>Also write the log lines to the console (the program does; tests read host.log).</summary>
        public bool LogToConsole;

        void Log(string line)
        {
            lock (m_LogLock)
            {
                if (LogToConsole)
                    Console.WriteLine(line);
                try
                {
                    File.AppendAllText(Path.Combine(m_DataDir, "host.log"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff ") + line + Environment.NewLine);
                }
                catch { }
            }
        }

        /// <summary>One line a message: codes, ids, error, reason and length; never the data (no PAN).</summary>
        void LogMsg(Conn c, string dir, TransEMVMsg m)
        {
            Log(string.Format("#{11} {0} {1}/{2} seq {3} id {4} reply {5} err {6} reason {7} field {8} len {9} retailer {10}",
                dir, m.Header.MessageCode, m.HeaderBody?.AppMsgId, m.HeaderBody?.MsgSeq, m.Header.MessageID, m.Header.ReplyID,
                m.Header.Error, m.HeaderBody?.Reason, m.HeaderBody?.FieldInErr, m.BufData?.Length ?? 0, c.Retailer, c.Id));
        }

        string DataPath(params string[] parts)
        {
            string p = m_DataDir;
            foreach (string s in parts)
                p = Path.Combine(p, s);
            return p;
        }

        /// <summary>XmlSerializer object from a data file; default when missing or unreadable.</summary>
        T ReadXml<T>(string name) where T : class
        {
            string path = DataPath(name);
            if (!File.Exists(path))
                return null;
            try
            {
                using (FileStream fs = File.OpenRead(path))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
            }
            catch (Exception e)
            {
                Log("cannot read " + name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>XML without declaration, iso-8859-8 bytes (the terminal decodes with that encoding).</summary>
        static byte[] XmlBytes(object o)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
                new XmlSerializer(o.GetType()).Serialize(w, o);
            return Heb.GetBytes(sb.ToString());
        }

        /// <summary>state/&lt;retailer&gt;/&lt;name&gt;; the folder is made when create is true.</summary>
        string StateFile(long retailer, string name, bool create = false)
        {
            string dir = DataPath("state", retailer.ToString());
            if (create)
                Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        long ReadState(long retailer, string name, long def)
        {
            lock (m_StateLock)
            {
                long v;
                string f = StateFile(retailer, name);
                if (File.Exists(f) && long.TryParse(File.ReadAllText(f).Trim(), out v))
                    return v;
                return def;
            }
        }

        void WriteState(long retailer, string name, long value)
        {
            lock (m_StateLock)
                File.WriteAllText(StateFile(retailer, name, true), value.ToString());
        }

        long NextState(long retailer, string name)
        {
            lock (m_StateLock)
            {
                long v = ReadState(retailer, name, 0) + 1;
                WriteState(retailer, name, v);
                return v;
            }
        }

        static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        /// <summary>Fixed-width field of the request's ASCII data; "" when short.</summary>
        static string Field(string data, int start, int len)
        {
            if (data == null || data.Length < start + len)
                return "";
            return data.Substring(start, len);
        }

        static long Num(string s)
        {
            long v;
            return long.TryParse(s.Trim(), out v) ? v : -1;
        }
        #endregion
    }
}
