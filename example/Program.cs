/*
 * Downloads each message that GetMailInfos lists for one mailbox and saves it as a .eml file. Main
 * requires at least four arguments and maps the protocol word to a ServerProtocol, returning 2 if
 * either check fails. It then builds the MailServer and connects. For each MailInfo it fetches the
 * mail, prints its index, size, sender, subject and attachment names, and saves it. Finally it
 * calls Quit and returns 0.
 */
using System;
using System.IO;
using EAGetMail;

namespace EAGetMailExample
{
    /// <summary>
    /// Lists and downloads the mail of a mailbox:
    /// dotnet run --project example -- &lt;pop3|imap4|ews|webdav&gt; &lt;server[:port]&gt; &lt;user&gt; &lt;password&gt; [folder]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: <pop3|imap4|ews|webdav> <server[:port]> <user> <password> [folder]");
                return 2;
            }

            ServerProtocol protocol;
            switch (args[0].ToLower())
            {
                case "pop3": protocol = ServerProtocol.Pop3; break;
                case "imap4": protocol = ServerProtocol.Imap4; break;
                case "ews": protocol = ServerProtocol.ExchangeEWS; break;
                case "webdav": protocol = ServerProtocol.ExchangeWebDAV; break;
                default:
                    Console.Error.WriteLine("unknown protocol: " + args[0]);
                    return 2;
            }

            string host = args[1];
            MailServer server = new MailServer(host, args[2], args[3], protocol);
            // Only POP3 and IMAP4 split a ":port" off at the last colon, so "mail:995" gives
            // Server "mail" and Port 995; EWS and WebDAV keep the text whole. A port that is not a
            // number makes int.Parse throw.
            int colon = host.LastIndexOf(':');
            if (colon != -1 && (protocol == ServerProtocol.Pop3 || protocol == ServerProtocol.Imap4))
            {
                server.Server = host.Substring(0, colon);
                server.Port = int.Parse(host.Substring(colon + 1));
            }

            // The optional folder argument, "inbox" by default, names the local directory the
            // files go to; mail 3 is saved there as 3.eml.
            string folder = args.Length > 4 ? args[4] : "inbox";
            Directory.CreateDirectory(folder);

            MailClient client = new MailClient(TrialCode.Placeholder());
            client.Connect(server);
            MailInfo[] infos = client.GetMailInfos();
            Console.WriteLine("{0} mail(s)", infos.Length);
            foreach (MailInfo info in infos)
            {
                Mail mail = client.GetMail(info);
                Console.WriteLine("#{0} {1} bytes, from {2}, subject {3}", info.Index, info.Size, mail.From.Address, mail.Subject);
                foreach (Attachment att in mail.Attachments)
                    Console.WriteLine("  attachment {0}", att.Name);

                string fileName = Path.Combine(folder, string.Format("{0}.eml", info.Index));
                mail.SaveAs(fileName, true);
            }
            client.Quit();
            return 0;
        }
    }
}
