using System;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    public class MailClientTests
    {
        [Fact]
        public void UidlManagerRemembersDownloadedMail()
        {
            MailServer server = new MailServer("mail.example.org", "tester", "secret", ServerProtocol.Pop3);
            MailInfo[] infos = { new MailInfo(), new MailInfo() };
            infos[0].UIDL = "uidl-one";
            infos[1].UIDL = "uidl-two";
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
            System.IO.File.Delete(file);
        }
    }
}
