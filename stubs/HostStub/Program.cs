// The clearing host's stand-in for TransEMV's tests and example, not the real host.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace HostStub
{
    class Program
    {
        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buf, int size);

        /// <summary>mono HostStub.exe &lt;port&gt; &lt;dataDir&gt; [--tls &lt;server.pfx&gt; &lt;password&gt;]</summary>
        static int Main(string[] args)
        {
            int port;
            if ((args.Length != 2 && !(args.Length == 5 && args[2] == "--tls")) || !int.TryParse(args[0], out port) || port < 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono HostStub.exe <port> <dataDir> [--tls <server.pfx> <password>]");
                return 2;
            }
            try
            {
                Console.OutputEncoding = new UTF8Encoding(false);
            }
            catch { }
            X509Certificate2 cert = args.Length == 5 ? new X509Certificate2(args[3], args[4]) : null;
            HostServer server = new HostServer(port, args[1], cert);
            server.LogToConsole = true;
            server.Start();
            Console.WriteLine("listening " + server.Port);

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            // Stops when stdin closes; a stdin of /dev/null (a background job) is not watched.
            if (!StdinIsDevNull())
            {
                Thread t = new Thread(() =>
                {
                    while (Console.In.ReadLine() != null) { }
                    stop.Set();
                });
                t.IsBackground = true;
                t.Start();
            }
            stop.WaitOne();
            server.Stop();
            return 0;
        }

        static bool StdinIsDevNull()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return false;
            try
            {
                byte[] buf = new byte[256];
                int n = readlink("/proc/self/fd/0", buf, buf.Length);
                return n > 0 && Encoding.ASCII.GetString(buf, 0, n) == "/dev/null";
            }
            catch
            {
                return false;
            }
        }
    }
}
