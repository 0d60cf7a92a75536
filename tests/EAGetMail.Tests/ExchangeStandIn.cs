using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using EAGetMail;

namespace EAGetMail.Tests
{
    /// <summary>
    /// Starts the Exchange stand-in of stubs/ExchangeServer on a free port of 127.0.0.1
    /// (or EAGETMAIL_TEST_HOST), with its Inbox seeded from the given mails.
    /// </summary>
    public sealed class ExchangeStandIn : IDisposable
    {
        public const string User = "owner";
        public const string Password = "exchpass";
        public readonly int Port = DovecotServer.FreePort();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "eagetmail-exchange-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public ExchangeStandIn(bool forms, params byte[][] mails)
        {
            Directory.CreateDirectory(dir);
            StringBuilder args = new StringBuilder();
            args.AppendFormat("\"{0}\" --port {1} --user {2} --password {3}{4}",
                Path.Combine(AppContext.BaseDirectory, "ExchangeServer.dll"), Port, User, Password, forms ? " --forms" : "");
            for (int i = 0; i < mails.Length; i++)
            {
                string file = Path.Combine(dir, i + ".eml");
                File.WriteAllBytes(file, mails[i]);
                args.AppendFormat(" \"{0}\"", file);
            }
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", args.ToString());
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            process = Process.Start(psi);
            string line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening"))
                throw new Exception("the Exchange stand-in did not start");
        }

        public string Host
        {
            get { return (Environment.GetEnvironmentVariable("EAGETMAIL_TEST_HOST") ?? "127.0.0.1") + ":" + Port; }
        }

        public MailServer Server(ServerProtocol protocol)
        {
            return new MailServer(Host, User, Password, protocol);
        }

        public MailClient Connect(ServerProtocol protocol)
        {
            MailClient client = new MailClient("TryIt");
            client.Connect(Server(protocol));
            return client;
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(); } catch (Exception) { }
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }
}
