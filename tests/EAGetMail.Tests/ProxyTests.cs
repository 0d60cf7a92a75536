using System;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    [Collection("dovecot")]
    public class ProxyTests
    {
        private readonly DovecotServer dovecot;

        public ProxyTests(DovecotServer dovecot)
        {
            this.dovecot = dovecot;
        }

        private MailServer ThroughProxy(string user, ServerProtocol protocol, SocksProxyProtocol proxy, int port, string proxyUser, string proxyPassword)
        {
            MailServer server = dovecot.Server(user, protocol);
            server.ProxyProtocol = proxy;
            server.SocksProxyServer = dovecot.Host;
            server.SocksProxyPort = port;
            server.SocksProxyUser = proxyUser;
            server.SocksProxyPassword = proxyPassword;
            return server;
        }

        [Theory]
        [InlineData(SocksProxyProtocol.Socks4, ServerProtocol.Pop3, false)]
        [InlineData(SocksProxyProtocol.Socks5, ServerProtocol.Imap4, false)]
        [InlineData(SocksProxyProtocol.Socks5, ServerProtocol.Imap4, true)]
        [InlineData(SocksProxyProtocol.Http, ServerProtocol.Pop3, true)]
        public void ListsMailThroughTheProxy(SocksProxyProtocol proxy, ServerProtocol protocol, bool withPassword)
        {
            ProxyServers proxies = dovecot.Proxies;
            string user = dovecot.NewUser();
            dovecot.Deliver(user, MailClientTests.SimpleMail("via proxy"));
            int port = proxy == SocksProxyProtocol.Http ? proxies.HttpPort : withPassword ? proxies.SocksAuthPort : proxies.SocksPort;
            MailServer server = ThroughProxy(user, protocol, proxy, port,
                withPassword ? ProxyServers.User : "", withPassword ? ProxyServers.Password : "");

            MailClient client = new MailClient("TryIt");
            client.Connect(server);
            MailInfo[] infos = client.GetMailInfos();
            Assert.Single(infos);
            Assert.Equal("via proxy", client.GetMail(infos[0]).Subject);
            client.Quit();
        }

        [Theory]
        [InlineData(SocksProxyProtocol.Socks5)]
        [InlineData(SocksProxyProtocol.Http)]
        public void WrongProxyPasswordRaisesProxyServerException(SocksProxyProtocol proxy)
        {
            ProxyServers proxies = dovecot.Proxies;
            MailServer server = ThroughProxy(dovecot.NewUser(), ServerProtocol.Imap4, proxy,
                proxy == SocksProxyProtocol.Http ? proxies.HttpPort : proxies.SocksAuthPort, ProxyServers.User, "wrong");
            Assert.Throws<ProxyServerException>(() => new MailClient("TryIt").Connect(server));
        }

        [Theory]
        [InlineData(SocksProxyProtocol.Socks4)]
        [InlineData(SocksProxyProtocol.Socks5)]
        [InlineData(SocksProxyProtocol.Http)]
        public void RefusedDestinationRaisesProxyServerException(SocksProxyProtocol proxy)
        {
            ProxyServers proxies = dovecot.Proxies;
            bool http = proxy == SocksProxyProtocol.Http;
            MailServer server = ThroughProxy(dovecot.NewUser(), ServerProtocol.Imap4, proxy,
                http ? proxies.HttpPort : proxies.SocksPort, http ? ProxyServers.User : "", http ? ProxyServers.Password : "");
            server.Port = DovecotServer.FreePort();
            Assert.Throws<ProxyServerException>(() => new MailClient("TryIt").Connect(server));
        }
    }
}
