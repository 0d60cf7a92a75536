using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    /// <summary>
    /// Starts dovecot (Debian's dovecot-pop3d/imapd) for the tests with the config in servers/,
    /// on EAGETMAIL_TEST_HOST (127.0.0.1) and two free ports; each test takes a user of its own.
    /// </summary>
    public sealed class DovecotServer : IDisposable
    {
        public readonly string Host = Environment.GetEnvironmentVariable("EAGETMAIL_TEST_HOST") ?? "127.0.0.1";
        public readonly int Pop3Port = FreePort();
        public readonly int ImapPort = FreePort();
        public const string Password = "secret";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "eagetmail-dovecot-" + Guid.NewGuid().ToString("N"));
        private readonly string conf;
        private int userCount = 0;
        private ProxyServers proxies;

        public DovecotServer()
        {
            Directory.CreateDirectory(Path.Combine(dir, "mail"));
            File.SetUnixFileMode(Path.Combine(dir, "mail"), (UnixFileMode)0x1FF);
            StringBuilder users = new StringBuilder();
            for (int i = 1; i <= 100; i++)
                users.AppendFormat("user{0}:{{PLAIN}}{1}\n", i, Password);
            File.WriteAllText(Path.Combine(dir, "users"), users.ToString());
            conf = Path.Combine(dir, "dovecot.conf");
            File.WriteAllText(conf, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers", "dovecot.conf"))
                .Replace("{DIR}", dir).Replace("{HOST}", Host)
                .Replace("{POP3}", Pop3Port.ToString()).Replace("{IMAP}", ImapPort.ToString()));
            Run("dovecot", "-c " + conf, null);
            WaitForPort(Host, ImapPort);
            WaitForPort(Host, Pop3Port);
        }

        /// <summary>The proxies in front of this server, started on first use.</summary>
        public ProxyServers Proxies
        {
            get
            {
                lock (this)
                {
                    if (proxies == null)
                        proxies = new ProxyServers(this);
                    return proxies;
                }
            }
        }

        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static void WaitForPort(string host, int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient(host, port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("server did not start on port " + port);
        }

        /// <summary>A new user with an empty INBOX.</summary>
        public string NewUser()
        {
            return "user" + Interlocked.Increment(ref userCount);
        }

        /// <summary>Delivers a mail into a folder of the user, as a delivery agent would.</summary>
        public void Deliver(string user, byte[] mail, string folder = "INBOX")
        {
            Run("doveadm", string.Format("-c {0} save -u {1} -m {2}", conf, user, folder), mail);
        }

        public MailServer Server(string user, ServerProtocol protocol)
        {
            MailServer server = new MailServer(Host, user, Password, protocol);
            server.Port = protocol == ServerProtocol.Pop3 ? Pop3Port : ImapPort;
            return server;
        }

        public MailClient Connect(string user, ServerProtocol protocol)
        {
            MailClient client = new MailClient("TryIt");
            client.Connect(Server(user, protocol));
            return client;
        }

        internal static void Run(string file, string args, byte[] input)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.RedirectStandardInput = true;
            psi.RedirectStandardError = file != "dovecot";
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                if (input != null)
                    p.StandardInput.BaseStream.Write(input, 0, input.Length);
                p.StandardInput.Close();
                string err = psi.RedirectStandardError ? p.StandardError.ReadToEnd() : "";
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception(file + " " + args + ": " + err);
            }
        }

        public void Dispose()
        {
            if (proxies != null)
                proxies.Dispose();
            try { Run("doveadm", "-c " + conf + " stop", null); } catch (Exception) { }
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    [CollectionDefinition("dovecot")]
    public class DovecotCollection : ICollectionFixture<DovecotServer>
    {
    }
}
