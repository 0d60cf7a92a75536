namespace EAGetMail
{
    using System;
    using System.Text;

	/// <summary>
	/// The mail server, the account and the proxy that MailClient.Connect uses.
	/// </summary>
    public class MailServer
    {
        private string m_server = "";
        private string m_user = "";
        private string m_password = "";
        private string m_alias = "";
        private ServerProtocol m_protocol = ServerProtocol.Pop3;
        private ServerAuthType m_authType = ServerAuthType.AuthLogin;
        /// <summary>
        /// Matches DefaultPort(Pop3, false), which is the state before the constructor sets
        /// Protocol.
        /// </summary>
        private int m_port = 110;
        private bool m_ssl = false;
        private SSLConnectType m_sslType = SSLConnectType.ConnectSSLAuto;
        private SocksProxyProtocol m_proxyProtocol = SocksProxyProtocol.Socks5;
        private string m_proxyServer = "";
        private int m_proxyPort = 1080;
        private string m_proxyUser = "";
        private string m_proxyPassword = "";

        /// <summary>
        /// Initialize an instance of MailServer Class.
        /// </summary>
        /// <param name="server">server address, or host:port for Exchange</param>
        /// <param name="user">user name</param>
        /// <param name="password">password</param>
        /// <param name="protocol">server protocol</param>
        public MailServer(string server, string user, string password, ServerProtocol protocol)
        {
            m_server = server;
            m_user = user;
            m_password = password;
            Protocol = protocol;
        }

        /// <summary>
        /// Server address.
        /// </summary>
        public string Server
        {
            get { return m_server; }
            set { m_server = value; }
        }

        /// <summary>
        /// User name.
        /// </summary>
        public string User
        {
            get { return m_user; }
            set { m_user = value; }
        }

        /// <summary>
        /// Password.
        /// </summary>
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        /// <summary>
        /// Exchange mailbox alias; the user name is used when it is empty.
        /// </summary>
        public string Alias
        {
            get { return m_alias; }
            set { m_alias = value; }
        }

        /// <summary>
        /// Server protocol; setting it sets the default port of that protocol.
        /// </summary>
        public ServerProtocol Protocol
        {
            get { return m_protocol; }
            set
            {
                m_protocol = value;
                // Setting Protocol always resets Port to that protocol's default, so a custom port
                // must be set after Protocol. The constructor runs this setter while SSL is off,
                // so a new server starts on 110, 143 or 80.
                m_port = DefaultPort(value, m_ssl);
            }
        }

        /// <summary>
        /// Authentication type.
        /// </summary>
        public ServerAuthType AuthType
        {
            get { return m_authType; }
            set { m_authType = value; }
        }

        /// <summary>
        /// Server port.
        /// </summary>
        public int Port
        {
            get { return m_port; }
            set { m_port = value; }
        }

        /// <summary>
        /// Use SSL/TLS; the default port follows it (110/995, 143/993).
        /// </summary>
        public bool SSLConnection
        {
            get { return m_ssl; }
            set
            {
                // The port moves only while it still equals the default for the current SSL state.
                // For example, Imap4 on 143 becomes 993, but a custom 1143 is kept. m_ssl is
                // assigned last because the check needs its old value.
                if (m_port == DefaultPort(m_protocol, m_ssl))
                    m_port = DefaultPort(m_protocol, value);
                m_ssl = value;
            }
        }

        /// <summary>
        /// How the SSL/TLS connection starts.
        /// </summary>
        public SSLConnectType SSLType
        {
            get { return m_sslType; }
            set { m_sslType = value; }
        }

        /// <summary>
        /// Proxy protocol.
        /// </summary>
        public SocksProxyProtocol ProxyProtocol
        {
            get { return m_proxyProtocol; }
            set { m_proxyProtocol = value; }
        }

        /// <summary>
        /// Proxy server address; empty connects directly.
        /// </summary>
        public string SocksProxyServer
        {
            get { return m_proxyServer; }
            set { m_proxyServer = value; }
        }

        /// <summary>
        /// Proxy server port.
        /// </summary>
        public int SocksProxyPort
        {
            get { return m_proxyPort; }
            set { m_proxyPort = value; }
        }

        /// <summary>
        /// Proxy user name.
        /// </summary>
        public string SocksProxyUser
        {
            get { return m_proxyUser; }
            set { m_proxyUser = value; }
        }

        /// <summary>
        /// Proxy password.
        /// </summary>
        public string SocksProxyPassword
        {
            get { return m_proxyPassword; }
            set { m_proxyPassword = value; }
        }

        /// <summary>
        /// Returns a copy of this server.
        /// </summary>
        public MailServer Copy()
        {
            // MemberwiseClone is a shallow copy. All fields are strings or value types, so
            // changing the copy's properties does not affect this instance.
            return (MailServer)this.MemberwiseClone();
        }

        /// <summary>
        /// Returns the server settings for the conversation log; the passwords are not written.
        /// </summary>
        public string ToConversationString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Server: {0}\r\n", m_server);
            sb.AppendFormat("Port: {0}\r\n", m_port);
            sb.AppendFormat("Protocol: {0}\r\n", m_protocol);
            sb.AppendFormat("User: {0}\r\n", m_user);
            sb.AppendFormat("AuthType: {0}\r\n", m_authType);
            sb.AppendFormat("SSLConnection: {0}\r\n", m_ssl);
            // Proxy lines are written only when a proxy server is set. Neither password is ever
            // appended.
            if (m_proxyServer.Length > 0)
            {
                sb.AppendFormat("ProxyProtocol: {0}\r\n", m_proxyProtocol);
                sb.AppendFormat("SocksProxyServer: {0}:{1}\r\n", m_proxyServer, m_proxyPort);
                sb.AppendFormat("SocksProxyUser: {0}\r\n", m_proxyUser);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every protocol other than Pop3 and Imap4 falls to 80 or 443.
        /// </summary>
        private static int DefaultPort(ServerProtocol protocol, bool ssl)
        {
            switch (protocol)
            {
                case ServerProtocol.Pop3:
                    return ssl ? 995 : 110;
                case ServerProtocol.Imap4:
                    return ssl ? 993 : 143;
                default:
                    return ssl ? 443 : 80;
            }
        }
    }
}
