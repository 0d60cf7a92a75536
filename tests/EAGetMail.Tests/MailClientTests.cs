using System;
using System.Collections.Generic;
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    [Collection("dovecot")]
    public class MailClientTests
    {
        private readonly DovecotServer dovecot;

        public MailClientTests(DovecotServer dovecot)
        {
            this.dovecot = dovecot;
        }

        internal static byte[] SimpleMail(string subject, string from = "sender@example.org")
        {
            return Encoding.ASCII.GetBytes(string.Format(
                "From: {0}\r\nTo: user@example.org\r\nSubject: {1}\r\nDate: Tue, 01 Dec 2026 10:00:00 +0000\r\n\r\nHello {1}\r\n", from, subject));
        }

        private string UserWithMail(params string[] subjects)
        {
            string user = dovecot.NewUser();
            foreach (string subject in subjects)
                dovecot.Deliver(user, SimpleMail(subject));
            return user;
        }

        [Theory]
        [InlineData(ServerProtocol.Pop3, ServerAuthType.AuthLogin)]
        [InlineData(ServerProtocol.Pop3, ServerAuthType.AuthCRAM5)]
        [InlineData(ServerProtocol.Imap4, ServerAuthType.AuthLogin)]
        [InlineData(ServerProtocol.Imap4, ServerAuthType.AuthCRAM5)]
        public void ConnectLogsInAndQuits(ServerProtocol protocol, ServerAuthType auth)
        {
            string user = UserWithMail("one");
            MailServer server = dovecot.Server(user, protocol);
            server.AuthType = auth;
            MailClient client = new MailClient("TryIt");
            List<string> events = new List<string>();
            client.OnConnected += delegate(object s, ref bool cancel) { events.Add("connected"); };
            client.OnAuthorized += delegate(object s, ref bool cancel) { events.Add("authorized"); };
            client.OnQuit += delegate(object s, ref bool cancel) { events.Add("quit"); };

            client.Connect(server);
            Assert.True(client.Connected);
            client.NOOP();
            client.Quit();

            Assert.Equal(new string[] { "connected", "authorized", "quit" }, events.ToArray());
            Assert.False(client.Connected);
        }

        [Fact]
        public void SessionControlCommandsAndLog()
        {
            string user = UserWithMail("one");
            string log = System.IO.Path.GetTempFileName();
            MailClient client = new MailClient("TryIt");
            client.LogFileName = log;
            client.Connect(dovecot.Server(user, ServerProtocol.Imap4));
            Assert.Contains("CAPABILITY", client.execCommand("CAPABILITY"));
            Assert.Throws<MailServerException>(() => client.execCommand("BOGUS"));
            Assert.Contains("LOGIN", client.Conversation);
            client.Close();
            Assert.False(client.Connected);
            client.ReConnect();
            Assert.Single(client.GetMailInfos());
            client.Logout();
            Assert.Contains("LOGOUT", System.IO.File.ReadAllText(log));
            System.IO.File.Delete(log);
        }

        [Theory]
        [InlineData(ServerProtocol.Pop3)]
        [InlineData(ServerProtocol.Imap4)]
        public void WrongPasswordRaisesMailServerException(ServerProtocol protocol)
        {
            MailServer server = dovecot.Server(dovecot.NewUser(), protocol);
            server.Password = "wrong";
            Assert.Throws<MailServerException>(() => new MailClient("TryIt").Connect(server));
        }

        [Theory]
        [InlineData(ServerProtocol.Pop3)]
        [InlineData(ServerProtocol.Imap4)]
        public void GetMailInfosListsTheSeededMail(ServerProtocol protocol)
        {
            string user = UserWithMail("one", "two");
            MailClient client = dovecot.Connect(user, protocol);

            MailInfo[] infos = client.GetMailInfos();
            Assert.Equal(2, infos.Length);
            Assert.Equal(2, client.GetMailCount());
            Assert.Equal(1, infos[0].Index);
            Assert.Equal(SimpleMail("one").Length, infos[0].Size);
            Assert.NotEqual("", infos[0].UIDL);
            Assert.NotEqual(infos[0].UIDL, infos[1].UIDL);

            Mail mail = client.GetMail(infos[1]);
            Assert.Equal("two", mail.Subject);
            Mail header = new Mail("TryIt");
            header.Load(client.GetMailHeader(infos[0]));
            Assert.Equal("one", header.Subject);
            if (protocol == ServerProtocol.Imap4)
                Assert.Equal("one", client.u_GetMails(infos)[0].Subject);
            client.Quit();
        }

        [Fact]
        public void SearchAndFiltersSelectMail()
        {
            string user = dovecot.NewUser();
            dovecot.Deliver(user, SimpleMail("alpha report", "ann@example.org"));
            dovecot.Deliver(user, SimpleMail("beta notes", "bob@example.org"));
            dovecot.Deliver(user, SimpleMail("gamma report", "bob@example.org"));
            MailClient client = dovecot.Connect(user, ServerProtocol.Imap4);
            client.MarkAsRead(client.GetMailInfos()[0], true);
            client.Delete(client.GetMailInfos()[2]);

            MailInfo[] found = client.SearchMail("ALL SUBJECT \"report\"");
            Assert.Equal(new bool[] { true, false }, Array.ConvertAll(found, i => i.Read));
            Assert.Equal(new bool[] { false, true }, Array.ConvertAll(found, i => i.Deleted));
            Mail envelope = new Mail("TryIt");
            envelope.Load(MailClient.EnvelopeToMailData(client.u_GetMailInfos()[2].Envelope));
            Assert.Equal("gamma report", envelope.Subject);
            Assert.Equal("bob@example.org", envelope.From.Address);
            envelope.Load(client.GetEnvelope());
            Assert.Equal("alpha report", envelope.Subject);
            Assert.Equal("ann@example.org", envelope.From.Address);

            GetMailInfosParamType p = client.GetMailInfosParam;
            p.GetMailInfosOptions = GetMailInfosOptionType.NewOnly;
            Assert.Equal(2, client.GetMailInfos().Length);
            p.GetMailInfosOptions = GetMailInfosOptionType.ReadOnly;
            Assert.True(Assert.Single(client.GetMailInfos()).Read);
            p.GetMailInfosOptions = GetMailInfosOptionType.SeqRange;
            p.SeqRange = "2:3";
            Assert.Equal(new string[] { "2", "3" }, Array.ConvertAll(client.GetMailInfos(), i => i.UIDL));
            p.GetMailInfosOptions = GetMailInfosOptionType.UIDRange;
            p.UIDRange = "3:*";
            Assert.Equal("gamma report", client.GetMail(client.GetMailInfos()[0]).Subject);
            p.GetMailInfosOptions = GetMailInfosOptionType.All;
            p.SenderContains = "bob";
            p.SubjectContains = "report";
            MailInfo[] infos = client.GetMailInfos();
            Assert.Single(infos);
            Assert.Equal("gamma report", client.GetMail(infos[0]).Subject);
            p.SenderContains = "";
            p.SubjectContains = "";
            p.GetMailInfosOptions = GetMailInfosOptionType.DateRange;
            p.DateRange.SINCE = DateTime.Now.AddDays(1);
            Assert.Empty(client.GetMailInfos());
            p.DateRange.SINCE = DateTime.Now.AddDays(-1);
            Assert.Equal(3, client.GetMailInfos().Length);
            client.Quit();
        }

        [Fact]
        public void ImapFlagsDeleteMoveAndCopy()
        {
            string user = UserWithMail("one", "two", "three");
            MailClient client = dovecot.Connect(user, ServerProtocol.Imap4);
            Imap4Folder trash = client.CreateFolder(null, "Archive");
            MailInfo[] infos = client.GetMailInfos();

            client.MarkAsRead(infos[0], true);
            client.ChangeMailFlags(infos[1], "\\Flagged");
            client.Delete(infos[2]);
            client.Undelete(infos[2]);
            client.Delete(infos[1]);
            client.Expunge();
            infos = client.GetMailInfos();
            Assert.Equal(2, infos.Length);
            Assert.True(infos[0].Read);
            Assert.False(infos[1].Read);

            client.Copy(infos[0], trash);
            client.Move(infos[1], trash);
            client.Expunge();
            Assert.Single(client.GetMailInfos());
            client.SelectFolder(trash);
            Assert.Equal(2, client.GetMailInfos().Length);
            client.Quit();
        }

        [Fact]
        public void Pop3DeleteThenResetOrQuit()
        {
            string user = UserWithMail("one", "two");
            MailClient client = dovecot.Connect(user, ServerProtocol.Pop3);
            MailInfo[] infos = client.GetMailInfos();
            client.Delete(infos[0]);
            client.Reset();
            client.Quit();

            client = dovecot.Connect(user, ServerProtocol.Pop3);
            client.Delete(client.GetMailInfos()[0]);
            client.Quit();

            client = dovecot.Connect(user, ServerProtocol.Pop3);
            infos = client.GetMailInfos();
            Assert.Single(infos);
            Assert.Equal("two", client.GetMail(infos[0]).Subject);
            client.Quit();
        }

        [Fact]
        public void AppendStoresMailWithFlagsAndDate()
        {
            string user = dovecot.NewUser();
            MailClient client = dovecot.Connect(user, ServerProtocol.Imap4);
            Imap4Folder inbox = Imap4Folder.Find(client.Imap4Folders, "INBOX");
            client.Append(inbox, SimpleMail("appended"));
            client.AppendEx(inbox, SimpleMail("flagged"), "(\\Seen)", new DateTime(2020, 5, 6, 7, 8, 9));
            MailInfo[] infos = client.GetMailInfos();
            Assert.Equal(2, infos.Length);
            Assert.False(infos[0].Read);
            Assert.True(infos[1].Read);
            Assert.Equal("flagged", client.GetMail(infos[1]).Subject);
            client.GetMailInfosParam.GetMailInfosOptions = GetMailInfosOptionType.DateRange;
            client.GetMailInfosParam.DateRange.BEFORE = new DateTime(2021, 1, 1);
            Assert.Single(client.GetMailInfos());
            client.Quit();
        }

        [Fact]
        public void FolderManagement()
        {
            string user = UserWithMail("inbox mail");
            MailClient client = dovecot.Connect(user, ServerProtocol.Imap4);
            Imap4Folder projects = client.CreateFolder(null, "Projects");
            client.Append(projects, SimpleMail("projects mail"));
            MailInfo inboxMail = client.GetMailInfos()[0];
            client.GetImap4FolderUID(projects);
            Assert.Equal("inbox mail", client.GetMail(inboxMail).Subject);
            client.RefreshFolderUID(projects);
            Assert.Equal("inbox mail", client.GetMail(inboxMail).Subject);
            Imap4Folder sub = client.CreateFolder(projects, "Old");
            client.RenameFolder(sub, "Archived");
            client.SubscribeFolder(projects);
            client.RefreshFolders();
            projects = Imap4Folder.Find(client.Imap4Folders, "Projects");
            Assert.NotNull(projects);
            Assert.True(projects.Subscribed);
            Assert.True(client.ExistFolder(projects));
            Assert.Equal(new string[] { "Archived" }, Array.ConvertAll(projects.SubFolders, f => f.Name));
            Assert.Equal("Archived", Assert.Single(client.GetImap4FoldersByRoot("Projects", client.Imap4Folders)).Name);
            client.SelectFolder(projects);
            Assert.NotEqual("", client.GetImap4FolderUID(projects));
            client.UnsubscribeFolder(projects);
            client.DeleteFolder(projects.SubFolders[0]);
            client.RefreshFolders();
            projects = Imap4Folder.Find(client.Imap4Folders, "Projects");
            Assert.False(projects.Subscribed);
            Assert.Empty(projects.SubFolders);
            client.Quit();
        }

        [Fact]
        public void WaitNewEmailSeesDeliveredMailAndTimesOut()
        {
            string user = UserWithMail("one");
            MailClient client = dovecot.Connect(user, ServerProtocol.Imap4);
            client.GetMailInfos();
            Assert.False(client.WaitNewEmail(1500));
            client.CancelWaitEmail();

            System.Threading.Tasks.Task delivery = System.Threading.Tasks.Task.Run(() =>
            {
                System.Threading.Thread.Sleep(1000);
                dovecot.Deliver(user, SimpleMail("two"));
            });
            Assert.True(client.WaitNewEmail(20000));
            delivery.Wait();
            Assert.Equal(2, client.GetMailInfos().Length);
            client.Quit();
        }

        [Fact]
        public void UidlManagerRemembersDownloadedMail()
        {
            string user = UserWithMail("one", "two");
            MailServer server = dovecot.Server(user, ServerProtocol.Pop3);
            MailClient client = new MailClient("TryIt");
            client.Connect(server);
            MailInfo[] infos = client.GetMailInfos();
            string file = System.IO.Path.GetTempFileName();

            UIDLManager uidl = new UIDLManager();
            uidl.Load(file);
            uidl.AddUIDL(server, infos[0].UIDL, "one.eml");
            uidl.AddUIDL(server, infos[1].UIDL, "two.eml");
            uidl.AddUIDL(server, "gone-from-server", "old.eml");
            uidl.SyncUIDL(server, infos);
            Assert.Equal(2, uidl.Count);
            uidl.Update();

            UIDLManager again = new UIDLManager();
            again.Load(file);
            Assert.Equal(2, again.Count);
            Assert.Equal("two.eml", again.FindUIDL(server, infos[1].UIDL).FileName);
            Assert.Equal(infos[0].UIDL, again.FindLocalFile("one.eml").UIDL);
            again.RemoveUIDL(server, infos[0].UIDL);
            Assert.Null(again.FindUIDL(server, infos[0].UIDL));
            client.Quit();
            System.IO.File.Delete(file);
        }
    }
}
