using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    public class ExchangeTests
    {
        private static byte[] Mail(string subject, string from)
        {
            return MailClientTests.SimpleMail(subject, from);
        }

        private static ExchangeStandIn Seeded(bool forms = false)
        {
            return new ExchangeStandIn(forms, Mail("alpha report", "ann@example.org"), Mail("beta notes", "bob@example.org"), Mail("gamma report", "bob@example.org"));
        }

        private static Imap4Folder Find(MailClient client, string name)
        {
            return Imap4Folder.Find(client.Imap4Folders, name);
        }

        [Theory]
        [InlineData(ServerProtocol.ExchangeEWS)]
        [InlineData(ServerProtocol.ExchangeWebDAV)]
        public void ConnectListsFoldersAndMail(ServerProtocol protocol)
        {
            using (ExchangeStandIn exchange = Seeded())
            {
                MailClient client = exchange.Connect(protocol);
                Assert.True(client.Connected);
                Assert.NotNull(Find(client, "Inbox"));
                Assert.NotNull(Find(client, "Sent Items"));
                MailInfo[] infos = client.GetMailInfos();
                Assert.Equal(3, infos.Length);
                Assert.Equal(3, client.GetMailCount());
                Assert.Equal("beta notes", client.GetMail(infos[1]).Subject);
                Mail header = new Mail("TryIt");
                header.Load(client.GetMailHeader(infos[0]));
                Assert.Equal("alpha report", header.Subject);
                Assert.Equal("ann@example.org", header.From.Address);
                client.Quit();
            }
        }

        [Theory]
        [InlineData(ServerProtocol.ExchangeEWS)]
        [InlineData(ServerProtocol.ExchangeWebDAV)]
        public void WrongPasswordRaisesAnError(ServerProtocol protocol)
        {
            using (ExchangeStandIn exchange = Seeded())
            {
                MailServer server = exchange.Server(protocol);
                server.Password = "wrong";
                Assert.ThrowsAny<Exception>(() => new MailClient("TryIt").Connect(server));
            }
        }

        [Theory]
        [InlineData(ServerProtocol.ExchangeEWS)]
        [InlineData(ServerProtocol.ExchangeWebDAV)]
        public void FiltersBySenderSubjectDateAndReadState(ServerProtocol protocol)
        {
            using (ExchangeStandIn exchange = Seeded())
            {
                MailClient client = exchange.Connect(protocol);
                client.MarkAsRead(client.GetMailInfos()[0], true);
                GetMailInfosParamType p = client.GetMailInfosParam;
                p.SenderContains = "bob";
                p.SubjectContains = "report";
                MailInfo[] infos = client.GetMailInfos();
                Assert.Single(infos);
                Assert.Equal("gamma report", client.GetMail(infos[0]).Subject);
                p.SenderContains = "";
                p.SubjectContains = "";
                p.GetMailInfosOptions = GetMailInfosOptionType.NewOnly;
                Assert.Equal(2, client.GetMailInfos().Length);
                p.GetMailInfosOptions = GetMailInfosOptionType.DateRange;
                p.DateRange.SINCE = DateTime.Now.AddDays(1);
                Assert.Empty(client.GetMailInfos());
                p.DateRange.SINCE = DateTime.Now.AddDays(-1);
                Assert.Equal(3, client.GetMailInfos().Length);
                client.Quit();
            }
        }

        [Fact]
        public void EwsListingGivesFlagsAndCategories()
        {
            byte[] tagged = Encoding.ASCII.GetBytes("From: ann@example.org\r\nTo: bob@example.org\r\nSubject: tagged\r\n" +
                "Keywords: Red, Project X\r\nX-Message-Flag: Follow up\r\n\r\nbody\r\n");
            using (ExchangeStandIn exchange = new ExchangeStandIn(false, tagged, Mail("plain", "bob@example.org")))
            {
                MailClient client = exchange.Connect(ServerProtocol.ExchangeEWS);
                client.MarkAsRead(client.GetMailInfos()[1], true);
                client.Append(Find(client, "Inbox"), Mail("draft", "carl@example.org"));
                client.GetMailInfosParam.GetMailInfosOptions = GetMailInfosOptionType.All | GetMailInfosOptionType.GetCategories;
                MailInfo[] infos = client.GetMailInfos();
                Assert.Equal(3, infos.Length);
                Assert.Equal(2, infos[0].Categories.Count);
                Assert.Equal("Red", infos[0].Categories[0].Name);
                Assert.Equal("Project X", infos[0].Categories[1].Name);
                Assert.Equal(0, infos[1].Categories.Count);
                Assert.Equal(new MailFlagsType[] { MailFlagsType.Flagged, MailFlagsType.Seen, MailFlagsType.Draft }, Array.ConvertAll(infos, i => i.Flags));
                client.Quit();
            }
        }

        [Fact]
        public void WebDavSelectsByToCcAndSeqRange()
        {
            byte[] toCarl = Encoding.ASCII.GetBytes("From: ann@example.org\r\nTo: carl@example.org\r\nSubject: to carl\r\n\r\nx\r\n");
            byte[] ccCarl = Encoding.ASCII.GetBytes("From: ann@example.org\r\nTo: bob@example.org\r\nCc: carl@example.org\r\nSubject: cc carl\r\n\r\nx\r\n");
            using (ExchangeStandIn exchange = new ExchangeStandIn(false, toCarl, ccCarl, Mail("other", "dora@example.org")))
            {
                MailClient client = exchange.Connect(ServerProtocol.ExchangeWebDAV);
                GetMailInfosParamType p = client.GetMailInfosParam;
                Func<string[]> subjects = () => Array.ConvertAll(client.GetMailInfos(), i => client.GetMail(i).Subject);
                p.ToContains = "carl";
                Assert.Equal(new string[] { "to carl" }, subjects());
                p.ToContains = "";
                p.CcContains = "carl";
                Assert.Equal(new string[] { "cc carl" }, subjects());
                p.CcContains = "";
                p.ToOrCcContains = "carl";
                Assert.Equal(new string[] { "to carl", "cc carl" }, subjects());
                p.ToOrCcContains = "";
                p.SeqRange = "2:3";
                Assert.Equal(new string[] { "cc carl", "other" }, subjects());
                client.Quit();
            }
        }

        [Theory]
        [InlineData(ServerProtocol.ExchangeEWS)]
        [InlineData(ServerProtocol.ExchangeWebDAV)]
        public void EncodedHeadersAreMatchedAndReturnedDecoded(ServerProtocol protocol)
        {
            byte[] encoded = Encoding.ASCII.GetBytes("From: =?UTF-8?B?SsO8cmdlbg==?= <juergen@example.org>\nSubject: =?UTF-8?B?S8O2bG4gdHJpcCBwbGFubmluZyBmb3IgdGhlIHdob2xlIHRlYW0gaW4gRGVjZW1iZXI=?=\n\nLF only\n");
            using (ExchangeStandIn exchange = new ExchangeStandIn(false, Mail("plain", "ann@example.org"), encoded))
            {
                MailClient client = exchange.Connect(protocol);
                GetMailInfosParamType p = client.GetMailInfosParam;
                p.SubjectContains = "K\u00f6ln";
                MailInfo found = Assert.Single(client.GetMailInfos());
                p.SubjectContains = "";
                p.SenderContains = "J\u00fcrgen";
                Assert.Equal(found.UIDL, Assert.Single(client.GetMailInfos()).UIDL);
                Mail header = new Mail("TryIt");
                header.Load(client.GetMailHeader(found));
                Assert.Equal("K\u00f6ln trip planning for the whole team in December", header.Subject);
                Assert.Equal("juergen@example.org", header.From.Address);
                if (protocol == ServerProtocol.ExchangeWebDAV)
                {
                    Exception e = Record.Exception(() => client.DeleteFolder(Find(client, "Inbox")));
                    Assert.True(e is MailServerException || e is System.Net.WebException);
                }
                client.Quit();
            }
        }

        [Theory]
        [InlineData(ServerProtocol.ExchangeEWS)]
        [InlineData(ServerProtocol.ExchangeWebDAV)]
        public void DeleteMoveCopyAndAppend(ServerProtocol protocol)
        {
            using (ExchangeStandIn exchange = Seeded())
            {
                MailClient client = exchange.Connect(protocol);
                Imap4Folder sent = Find(client, "Sent Items");
                MailInfo[] infos = client.GetMailInfos();
                client.Delete(infos[0]);
                client.Move(infos[1], sent);
                client.Copy(infos[2], sent);
                client.Append(Find(client, "Inbox"), Mail("appended", "carl@example.org"));
                client.RefreshMailInfos();
                infos = client.GetMailInfos();
                Assert.Equal(2, infos.Length);
                Assert.Equal("appended", client.GetMail(infos[1]).Subject);
                client.SelectFolder(sent);
                Assert.Equal(2, client.GetMailInfos().Length);
                client.Quit();
            }
        }

        [Theory]
        [InlineData(ServerProtocol.ExchangeEWS)]
        [InlineData(ServerProtocol.ExchangeWebDAV)]
        public void CreateRenameAndDeleteFolders(ServerProtocol protocol)
        {
            using (ExchangeStandIn exchange = Seeded())
            {
                MailClient client = exchange.Connect(protocol);
                Imap4Folder projects = client.CreateFolder(null, "Projects");
                Assert.True(client.ExistFolder(projects));
                client.RenameFolder(projects, "Archive");
                client.RefreshFolders();
                Imap4Folder archive = Find(client, "Archive");
                Assert.NotNull(archive);
                Assert.Null(Find(client, "Projects"));
                client.DeleteFolder(archive);
                client.RefreshFolders();
                Assert.Null(Find(client, "Archive"));
                client.Quit();
            }
        }

        [Fact]
        public void WebDavLogsInThroughOwaFormsOn440()
        {
            using (ExchangeStandIn exchange = Seeded(true))
            {
                MailClient client = exchange.Connect(ServerProtocol.ExchangeWebDAV);
                MailInfo[] infos = client.GetMailInfos();
                Assert.Equal(3, infos.Length);
                Assert.Equal("alpha report", client.GetMail(infos[0]).Subject);
                client.Quit();

                MailServer server = exchange.Server(ServerProtocol.ExchangeWebDAV);
                server.Password = "wrong";
                Assert.ThrowsAny<Exception>(() => new MailClient("TryIt").Connect(server));
            }
        }

        [Fact]
        public void EwsPublicFoldersAreListed()
        {
            using (ExchangeStandIn exchange = Seeded())
            {
                MailClient client = exchange.Connect(ServerProtocol.ExchangeEWS);
                Imap4Folder[] folders = client.QueryEWSPublicFolders();
                Assert.Equal("Public Share", Assert.Single(folders).Name);
                Assert.True(folders[0].EWSPublicFolder);
                client.Quit();
            }
        }

        [Theory]
        [InlineData(ServerProtocol.ExchangeEWS)]
        [InlineData(ServerProtocol.ExchangeWebDAV)]
        public void WaitNewEmailSeesArrivingMail(ServerProtocol protocol)
        {
            using (ExchangeStandIn exchange = Seeded())
            {
                MailClient client = exchange.Connect(protocol);
                client.GetMailInfos();
                Task delivery = Task.Run(() =>
                {
                    Thread.Sleep(1500);
                    MailClient sender = exchange.Connect(protocol);
                    sender.Append(Imap4Folder.Find(sender.Imap4Folders, "Inbox"), Mail("arrived", "dora@example.org"));
                });
                Assert.True(client.WaitNewEmail(30000));
                delivery.Wait();
                Assert.Equal(4, client.GetMailInfos().Length);
                client.Quit();
            }
        }
    }
}
