using System;
using System.Diagnostics;
using System.IO;
using EAGetMail;

namespace EAGetMail.Tests
{
    /// <summary>
    /// Starts Debian's dante (SOCKS4/5), microsocks (SOCKS5 with user/password) and tinyproxy
    /// (HTTP CONNECT with Basic auth) on free ports, in front of the tests' dovecot.
    /// </summary>
    public sealed class ProxyServers : IDisposable
    {
        public const string User = "proxyuser";
        public const string Password = "proxypass";
        public readonly int SocksPort = DovecotServer.FreePort();
        public readonly int SocksAuthPort = DovecotServer.FreePort();
        public readonly int HttpPort = DovecotServer.FreePort();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "eagetmail-proxy-" + Guid.NewGuid().ToString("N"));
        private readonly Process[] processes;

        public ProxyServers(DovecotServer dovecot)
        {
            Directory.CreateDirectory(dir);
            processes = new Process[] {
                Start("danted", "-f " + Config("danted.conf", dovecot, SocksPort)),
                Start("microsocks", string.Format("-i {0} -p {1} -u {2} -P {3}", dovecot.Host, SocksAuthPort, User, Password)),
                Start("tinyproxy", "-d -c " + Config("tinyproxy.conf", dovecot, HttpPort))
            };
            DovecotServer.WaitForPort(dovecot.Host, SocksPort);
            DovecotServer.WaitForPort(dovecot.Host, SocksAuthPort);
            DovecotServer.WaitForPort(dovecot.Host, HttpPort);
        }

        private string Config(string name, DovecotServer dovecot, int port)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers", name))
                .Replace("{HOST}", dovecot.Host).Replace("{PORT}", port.ToString())
                .Replace("{POP3}", dovecot.Pop3Port.ToString()).Replace("{IMAP}", dovecot.ImapPort.ToString())
                .Replace("{USER}", User).Replace("{PASSWORD}", Password));
            return file;
        }

        private static Process Start(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            Process p = Process.Start(psi);
            p.OutputDataReceived += delegate { };
            p.ErrorDataReceived += delegate { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public void Dispose()
        {
            foreach (Process p in processes)
            {
                try { p.Kill(true); p.WaitForExit(); } catch (Exception) { }
            }
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }
}
