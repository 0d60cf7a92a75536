/*
 * Opens and manages the client's network connection and its IMAP folder list. ResolveAndConnect
 * clears the session and either hands off to kt when a proxy server is set, or resolves the host
 * and tries each address in turn, with a polled timeout and an idle-cancel hook. The HTTP CONNECT
 * and SOCKS5 negotiators build a proxy tunnel with Basic, NTLM or username/password
 * authentication. Close clears the session flags and releases security handles, stream and socket.
 * Folder loading sends IMAP LIST and LSUB, joins lines split by literals, marks subscriptions and
 * builds the root folder tree that the folder accessors read, caching it until Close or
 * RefreshFolders clears the loaded flag.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Authentication;

namespace EAGetMail
{
    /// <summary>
    /// Interface MailClient Implementation
    /// </summary>
    public sealed partial class MailClient
    {
        /// <summary>
        /// Sends an HTTP CONNECT for the mail server's host and port. If the proxy does not answer
        /// 200, it retries with proxy credentials using Basic or NTLM, chosen from the
        /// Proxy-Authenticate headers. A rejection by the proxy throws ProxyServerException
        /// carrying the last status and response text. The method returns normally only after a
        /// 200.
        /// </summary>
        private void ConnectThroughHttpProxy(MailServer server,
                                                SocksProxyProtocol protocol,
                                                bool firstFlag,
                                                bool secondFlag)
        {
            StringBuilder request = new StringBuilder();
            request.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n",
                server.Server, server.Port));
            request.Append("User-Agent: EAGetMail Client\r\n");
            request.Append(string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
            request.Append("Content-Length: 0\r\n");
            request.Append("Proxy-Connection: Keep-Alive\r\n");
            // The header lines are captured before the blank terminator line is added. Each
            // authenticated retry reuses them, appends a Proxy-Authorization line, and only then
            // closes the header block.
            string requestHeader = request.ToString();
            request.Append("\r\n");

            Send(request.ToString());

            int statusCode = 0;
            string response = "";

            // The returned headers are kept for the Proxy-Authenticate and Proxy-Connection checks
            // below. The response text goes into the conversation transcript and the log.
            HeaderCollection headers = ku(ref statusCode, ref response, true);
            m_conversation.Append(response);
            WriteLog(response);

            //proxy server returns OK
            if (statusCode == 200)
            {
                return;
            }

            // Without both a user and a password no authenticated retry is possible, so any answer
            // other than 200 is final here.
            if (server.SocksProxyUser.Length == 0 ||
                server.SocksProxyPassword.Length == 0)
            {
                throw new ProxyServerException(statusCode, response);
            }

            //Proxy-Authentication required
            if (statusCode < 400 || statusCode >= 500)
            {
                // Only 4xx answers, such as 407, lead to an authentication attempt; 1xx to 3xx and
                // 5xx responses are thrown as they are.
                throw new ProxyServerException(statusCode, response);
            }

            int headerCount = headers.Count;
            bool hasAuthenticate = false;
            string authMethods = "";

            // Every Proxy-Authenticate value is concatenated with a trailing space, so a bare
            // scheme such as "NTLM" still matches the "NTLM " search below. The header name is
            // compared without regard to case.
            for (int i = 0; i < headerCount; i++)
            {
                HeaderItem item = headers[i] as HeaderItem;
                if (string.Compare("Proxy-Authenticate", item.HeaderKey, true) == 0)
                {
                    authMethods += item.HeaderValue;
                    authMethods += " ";
                    hasAuthenticate = true;
                }
            }

            //Proxy server doesn't offer the authentication information
            if (!hasAuthenticate)
            {
                throw new ProxyServerException(statusCode, response);
            }

            // Upper-casing makes the scheme search case-insensitive. For example, Basic
            // realm="proxy" becomes BASIC REALM="PROXY", which contains "BASIC ".
            authMethods = authMethods.ToUpper();


            //The server issued Connection: Close in the last response.
            //So reconnect the proxy server.
            int index = headers.SearchKey("Proxy-Connection");
            // The value is trimmed of spaces, tabs, line breaks, ';' and ':' and then compared
            // with Close ignoring case. On a match the socket is closed and ks is called before
            // the credentials are sent.
            if (index != -1)
            {
                string connectionValue = (headers[index] as HeaderItem).HeaderValue.Trim(" \t\r\n;:".ToCharArray());

                if (string.Compare(connectionValue, "Close", true) == 0)
                {
                    Close();
                    ks(server, server.ProxyProtocol, server.SocksProxyPort);
                }
            }


            // Basic is chosen over NTLM whenever both are offered, because this test comes first.
            if (authMethods.IndexOf("BASIC ") >= 0)
            {
                // The buffer holds the user, a ':' separator (0x3A) and the password. Its size
                // counts characters, which matches the ASCII byte count one to one. Example: user
                // "bob" and password "pw" give the 6 bytes "bob:pw", sent as "Basic Ym9iOnB3".
                byte[] credentials = new byte[server.SocksProxyUser.Length + server.SocksProxyPassword.Length + 1];

                Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser),
                                                        0,
                                                        credentials,
                                                        0,
                                                        server.SocksProxyUser.Length);
                credentials[server.SocksProxyUser.Length] = 0x3A;
                Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(server.SocksProxyPassword),
                                                        0,
                                                        credentials,
                                                        server.SocksProxyUser.Length + 1,
                                                        server.SocksProxyPassword.Length);

                request = new StringBuilder();
                request.Append(requestHeader);
                request.Append(string.Format("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(credentials)));
                request.Append("\r\n");

                m_previousCommand = request.ToString();
                Send(m_previousCommand);

                headers = ku(ref statusCode, ref response, true);
                m_conversation.Append(response);
                WriteLog(response);

                // Basic has a single round: any answer other than 200 after the credentials are
                // sent is a final failure.
                if (statusCode != 200)
                {
                    throw new ProxyServerException(statusCode, response);
                }
            }
            else if (authMethods.IndexOf("NTLM ") >= 0)
            {
                // NTLM runs as further rounds on the same connection. The first token is what BS
                // leaves in outputBuffer when it gets no input; the second is built from the
                // proxy's challenge. BSTRs, unmanaged buffers and SSPI handles are released after
                // the try block whether or not a step failed.
                IntPtr packageName = Marshal.StringToBSTR("NTLM");

                IntPtr outputBuffer = (IntPtr.Zero);
                IntPtr domainPtr = (IntPtr.Zero);
                IntPtr userPtr = (IntPtr.Zero);
                IntPtr serverTokenBuffer = (IntPtr.Zero);
                IntPtr passwordPtr = (IntPtr.Zero);

                // The flags in this context record which handles the cleanup after the try block
                // must release.
                Sspi.SspiContext context = default(Sspi.SspiContext);
                context.wb = false;
                context.wc = false; // client CredHandle initialized
                context.wd = false; // context initialized
                Exception error = null;

                try
                {
                    IntPtr packageInfoPtr = IntPtr.Zero;

                    // Get max size of security packages token
                    if (Sspi.QuerySecurityPackageInfoW(packageName, ref packageInfoPtr) != Sspi.tn)
                        throw new System.ComponentModel.Win32Exception();

                    // The package information is copied into a managed struct so the native buffer
                    // can be freed right after. outputBuffer is sized from it once and reused for
                    // both rounds.
                    Sspi.SecurityPackageInfo packageInfo;
                    packageInfo = (Sspi.SecurityPackageInfo)Marshal.PtrToStructure(packageInfoPtr, typeof(Sspi.SecurityPackageInfo));
                    uint maxTokenSize = packageInfo.uo;
                    outputBuffer = Marshal.AllocHGlobal((int)maxTokenSize);

                    Sspi.FreeContextBuffer(packageInfoPtr);

                    Sspi.AuthIdentity identity = default(Sspi.AuthIdentity);
                    identity.Flags = Sspi.ui;
                    string fullUser = server.SocksProxyUser;
                    string password = server.SocksProxyPassword;

                    string user = fullUser;
                    string domain = "";
                    index = fullUser.IndexOfAny("\\/".ToCharArray());
                    if (index != -1)
                    {
                        domain = fullUser.Substring(0, index);
                        user = fullUser.Substring(index + 1);
                    }
                    else
                    {
                        index = fullUser.IndexOf("@");
                        if (index != -1)
                        {
                            user = fullUser.Substring(0, index);
                            domain = fullUser.Substring(index + 1);
                        }
                    }

                    userPtr = Marshal.StringToBSTR(user);
                    // An empty domain is passed as a null pointer with length 0, not as an empty
                    // string.
                    domainPtr = (domain.Length == 0 ? IntPtr.Zero : Marshal.StringToBSTR(domain));
                    passwordPtr = Marshal.StringToBSTR((password));

                    identity.User = userPtr;
                    // The lengths given to the identity are character counts of the strings.
                    identity.vq = (uint)user.Length;
                    identity.vr = domainPtr;
                    identity.vs = (uint)domain.Length;
                    identity.Password = passwordPtr;
                    identity.vt = (uint)password.Length;
                    bool done = false;
                    // tokenSize goes in holding the buffer capacity. The code afterwards treats it
                    // as the number of token bytes to copy out of outputBuffer.
                    uint tokenSize = maxTokenSize;

                    BS(ref context,
                       ref identity,
                       IntPtr.Zero,
                       0,
                       outputBuffer,
                       ref tokenSize,
                       ref done,
                       packageName);

                    byte[] token = new byte[tokenSize];
                    Marshal.Copy(outputBuffer, token, 0, (int)tokenSize);

                    request = new StringBuilder();
                    request.Append(requestHeader);
                    request.Append(string.Format("Proxy-Authorization: NTLM {0}\r\n",
                        Convert.ToBase64String(token)));
                    request.Append("\r\n");

                    m_previousCommand = request.ToString();
                    Send(m_previousCommand);

                    headers = ku(ref statusCode, ref response, true);

                    //Proxy-Authentication required
                    if (statusCode < 400 || statusCode >= 500)
                    {
                        throw new ProxyServerException(statusCode, response);
                    }

                    // The challenge is taken from the Proxy-Authenticate header that SearchKey
                    // finds; if that header is missing, the handshake ends with an exception.
                    index = headers.SearchKey("Proxy-Authenticate");
                    if (index < 0)
                    {
                        throw new ProxyServerException(statusCode, response);
                    }
                    // A leading "NTLM" scheme name is stripped, ignoring case, so "NTLM <base64>"
                    // leaves only the base64 text to decode. Text that is not valid base64 makes
                    // Convert.FromBase64String throw.
                    string challenge = (headers[index] as HeaderItem).HeaderValue.Trim("\r\n \t".ToCharArray());
                    if (string.Compare(challenge, 0, "NTLM", 0, "NTLM".Length, true) == 0)
                    {
                        challenge = challenge.Substring("NTLM".Length).Trim("\r\n \t".ToCharArray());
                    }
                    byte[] serverToken = Convert.FromBase64String(challenge);

                    // The decoded challenge is copied into unmanaged memory so it can be handed to
                    // BS as an input pointer together with its length.
                    serverTokenBuffer = Marshal.AllocHGlobal(serverToken.Length);

                    Marshal.Copy(serverToken, 0, serverTokenBuffer, serverToken.Length);

                    // Reset to the full capacity, because the first round left tokenSize at the
                    // length of the first token.
                    tokenSize = maxTokenSize;

                    BS(ref context,
                       ref identity,
                       serverTokenBuffer,
                       (uint)serverToken.Length,
                       outputBuffer,
                       ref tokenSize,
                       ref done,
                       packageName);

                    token = new byte[tokenSize];
                    Marshal.Copy(outputBuffer, token, 0, (int)tokenSize);

                    request = new StringBuilder();
                    request.Append(requestHeader);
                    request.Append(string.Format("Proxy-Authorization: NTLM {0}\r\n",
                        Convert.ToBase64String(token)));
                    request.Append("\r\n");

                    m_previousCommand = request.ToString();
                    Send(m_previousCommand);

                    headers = ku(ref statusCode, ref response, true);

                    // The final exchange must answer 200; anything else fails the tunnel.
                    if (statusCode != 200)
                    {
                        throw new ProxyServerException(statusCode, response);
                    }
                }
                catch (Exception ex)
                {
                    // Capturing the exception instead of letting it escape lets the cleanup below
                    // run on every path; the exception is rethrown once everything is released.
                    error = ex;
                }

                // Each pointer is freed only if it was allocated, then reset to zero. A failure
                // early in the try block therefore frees only what had been created by then.
                if (serverTokenBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(serverTokenBuffer);
                    serverTokenBuffer = IntPtr.Zero;
                }

                if (userPtr != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(userPtr);
                    userPtr = IntPtr.Zero;
                }

                if (domainPtr != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(domainPtr);
                    domainPtr = IntPtr.Zero;
                }

                if (passwordPtr != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(passwordPtr);
                    passwordPtr = IntPtr.Zero;
                }

                if (outputBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(outputBuffer);
                    outputBuffer = IntPtr.Zero;
                }

                // Each SSPI handle is released only when its flag shows it was set up, and the
                // flag is cleared afterwards.
                if (context.wd)
                {
                    Sspi.DeleteSecurityContext(ref context.DJ);
                    context.wd = false;
                }

                if (context.wc)
                {
                    Sspi.FreeCredentialsHandle(ref context.we);
                    context.wc = false;
                }

                // The package name BSTR was allocated before the try block, so it is freed last,
                // after all the SSPI handles.
                if (packageName != IntPtr.Zero)
                {
                    Marshal.FreeBSTR(packageName);
                    packageName = IntPtr.Zero;
                }

                if (error != null)
                {
                    throw error;
                }
            }
            else
            {
                //Unknown Proxy-Authentication method.
                throw new ProxyServerException(statusCode, response);
            }
        }

        /// <summary>
        /// Performs the SOCKS5 client handshake: method selection, an optional username/password
        /// sub-negotiation, then a CONNECT request for the mail server addressed by IPv4, IPv6 or
        /// domain name. Each request buffer is passed to kl, and the arrays returned by CS are read
        /// as the proxy's replies. A rejection at any stage throws ProxyServerException with the
        /// proxy's code.
        /// </summary>
        private void NegotiateSocks5(MailServer server, 
                                                   SocksProxyProtocol protocol, 
                                                   bool flag)
        {
            // A successful parse means server.Server is a literal IP address. A parse failure
            // leaves address null, and the destination is then sent as a domain name.
            IPAddress address = null;

            try
            {
                address = IPAddress.Parse(server.Server);
            }
            catch (Exception)
            {
            }

            // The greeting is VER, NMETHODS and the method list. It is 3 bytes when it offers only
            // no-authentication, or 4 bytes when it also offers username/password (0x02), which
            // happens only when both credentials are set.
            int length = ((server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0) ? 4 : 3);
            ByteCursor cursor = (ByteCursor)new byte[length];

            //VER = 5
            cursor.ck(0x05);
            cursor = ByteCursor.cq(cursor);

            //NMETHODS
            cursor.ck((byte)((length == 4) ? 2 : 1));
            cursor = ByteCursor.cq(cursor);

            //NO AUTHENTICATION REQUIRED
            cursor.ck(0x00);
            cursor = ByteCursor.cq(cursor);

            //USERNAME/PASSWORD
            if (length == 4)
            {
                cursor.ck(0x02);
                cursor = ByteCursor.cq(cursor);
            }

            kl(cursor.Buffer, false);

            byte[] reply = CS(2);

            // reply[1] is the method the proxy chose; 0xFF means none of the offered methods was
            // accepted.
            if (reply[1] == 0xFF)
            {
                throw new ProxyServerException(0xFF, 
                    "None of the authentication method was accepted by socks5 proxy server.");
            }

            // A chosen method of 0x00 skips the sub-negotiation and goes straight to the CONNECT
            // request.
            if (reply[1] == 0x02)
            {
                if (server.SocksProxyUser.Length == 0 ||
                    server.SocksProxyPassword.Length == 0)
                {
                    throw new ProxyServerException(02, 
                        "User authentication is required by socks5 proxy server.");
                }

                // The sub-negotiation is VER 1, ULEN, UNAME, PLEN, PASSWD, so its size is the two
                // string lengths plus 3. Example: "bob" and "pw" give 01 03 b o b 02 p w, 8 bytes.
                length = server.SocksProxyUser.Length + server.SocksProxyPassword.Length + 3;

                cursor = (ByteCursor)new byte[length];
                //VER = 0x01
                cursor.ck(0x01);
                cursor = ByteCursor.cq(cursor);

                cursor.ck((byte)server.SocksProxyUser.Length);
                cursor = ByteCursor.cq(cursor);

                System.Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser),
                                                        0,
                                                        cursor.Buffer,
                                                        cursor.Index,
                                                        server.SocksProxyUser.Length);
                cursor = ByteCursor.cr(cursor, server.SocksProxyUser.Length);

                cursor.ck((byte)server.SocksProxyPassword.Length);
                cursor = ByteCursor.cq(cursor);

                System.Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(server.SocksProxyPassword),
                                                        0,
                                                        cursor.Buffer,
                                                        cursor.Index,
                                                        server.SocksProxyPassword.Length);
                cursor = ByteCursor.cr(cursor, server.SocksProxyPassword.Length);

                kl(cursor.Buffer, false);

                reply = CS(2);

                // reply[1] is the status byte; only 0x00 means the credentials were accepted.
                if (reply[1] != 0x00)
                {
                    throw new ProxyServerException(reply[1], 
                        "Socks5 Proxy Bad Username/Password.");
                }
            }

            // On a little-endian host BitConverter yields the low byte first, so the loops below
            // write the port bytes in reverse to put the high byte first. Example: port 993 is
            // 0x03E1; GetBytes gives E1 03, and the request carries 03 E1.
            byte[] portBytes = System.BitConverter.GetBytes((ushort)server.Port);
            byte[] addressBytes;
            int i, j, k;

            if (address != null)
            {
                addressBytes = address.GetAddressBytes();

                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Request size is VER, CMD, RSV and ATYP (4 bytes), plus the address, plus 2
                    // port bytes: 10 bytes for IPv4.
                    cursor = (ByteCursor)new byte[6 + addressBytes.Length];
                    //VER=5
                    cursor.ck(0x05);
                    cursor = ByteCursor.cq(cursor);

                    //CMD CONNECT
                    cursor.ck(0x01);
                    cursor = ByteCursor.cq(cursor);

                    //RESERVED
                    cursor.ck(0x00);
                    cursor = ByteCursor.cq(cursor);

                    //ATYP=IPv4
                    cursor.ck(0x01);
                    cursor = ByteCursor.cq(cursor);

                    Buffer.BlockCopy(addressBytes, 0, cursor.Buffer, cursor.Index, addressBytes.Length);
                    cursor = ByteCursor.cr(cursor, addressBytes.Length);

                    //Network-Order
                    for (i = portBytes.Length - 1; i >= 0; i--)
                    {
                        cursor.ck(portBytes[i]);
                        cursor = ByteCursor.cq(cursor);
                    }

                }
                else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // Same layout with ATYP 0x04 and a 16-byte address, 22 bytes in all.
                    cursor = (ByteCursor)new byte[6 + addressBytes.Length];
                    //VER=5
                    cursor.ck(0x05);
                    cursor = ByteCursor.cq(cursor);

                    //CMD CONNECT
                    cursor.ck(0x01);
                    cursor = ByteCursor.cq(cursor);

                    //RESERVED
                    cursor.ck(0x00);
                    cursor = ByteCursor.cq(cursor);

                    //ATYP=IPv6
                    cursor.ck(0x04);
                    cursor = ByteCursor.cq(cursor);

                    Buffer.BlockCopy(addressBytes, 0, cursor.Buffer, cursor.Index, addressBytes.Length);
                    cursor = ByteCursor.cr(cursor, addressBytes.Length);

                    //Network-Order
                    for (j = portBytes.Length - 1; j >= 0; j--)
                    {
                        cursor.ck(portBytes[j]);
                        cursor = ByteCursor.cq(cursor);
                    }
                }
                else
                {
                    // Only IPv4 and IPv6 literals can be encoded; any other address family throws.
                    throw new Exception("Unknown dest AddressFamily.");
                }
            }
            else
            {
                // The domain-name form puts a length byte before the name: 4 header bytes, 1
                // length byte, the name and 2 port bytes. Example: "imap.example.com" (16
                // characters) gives 23 bytes.
                length = 7 + server.Server.Length;

                cursor = (ByteCursor)new byte[length];

                //VER=5
                cursor.ck(0x05);
                cursor = ByteCursor.cq(cursor);

                //CMD CONNECT
                cursor.ck(0x01);
                cursor = ByteCursor.cq(cursor);

                //RESERVED
                cursor.ck(0x00);
                cursor = ByteCursor.cq(cursor);

                //ATYP=DOMAINNAME
                cursor.ck(0x03);
                cursor = ByteCursor.cq(cursor);


                cursor.ck((byte)server.Server.Length);
                cursor = ByteCursor.cq(cursor);

                Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(server.Server), 0, cursor.Buffer, cursor.Index, server.Server.Length);
                cursor = ByteCursor.cr(cursor, server.Server.Length);

                for (k = portBytes.Length - 1; k >= 0; k--)
                {
                    cursor.ck(portBytes[k]);
                    cursor = ByteCursor.cq(cursor);
                }
            }

            kl(cursor.Buffer, false);

            reply = CS(5);

            // reply[1] is the REP field. Each known nonzero code becomes a ProxyServerException
            // with a matching message, and unknown codes get a generic message.
            int replyCode = reply[1];
            if (replyCode != 0)
            {
                int code = replyCode;
                switch (code)
                {
                    case 0x01:
                        throw new ProxyServerException(replyCode, 
                            "General SOCKS server failure.");
                    case 0x02:
                        throw new ProxyServerException(replyCode, 
                            "Connection not allowed by ruleset.");
                    case 0x03:
                        throw new ProxyServerException(replyCode, 
                            "Network unreachable.");
                    case 0x04:
                        throw new ProxyServerException(replyCode, 
                            "Host unreachable.");
                    case 0x05:
                        throw new ProxyServerException(replyCode, 
                            "Connection refused.");
                    case 0x06:
                        throw new ProxyServerException(replyCode, 
                            "TTL expired.");
                    case 0x07:
                        throw new ProxyServerException(replyCode, 
                            "Command not supported.");
                    case 0x08:
                        throw new ProxyServerException(replyCode, 
                            "Address type not supported.");
                    default:
                        throw new ProxyServerException(replyCode, 
                            "Unknown error with socks5 proxy server.");
                }
            }

            // reply[3] is the ATYP of the bound address. The five bytes examined so far cover VER,
            // REP, RSV, ATYP and the first byte of BND.ADDR. What remains is therefore 3 address
            // bytes plus 2 port bytes for IPv4 (5), or 15 plus 2 for IPv6 (17). For a domain name,
            // reply[4] is the name length, so what remains is that many name bytes plus 2.
            if (reply[3] == 0x01)
            {
                length = 5;
            }
            else if (reply[3] == 0x04)
            {
                length = 17;
            }
            else
            {
                length = reply[4] + 2;
            }

            //rest of BND.ADDR and BND.PORT
            reply = CS(length);
        }
        /// <summary>
        /// Connect Server
        /// </summary>
        /// <param name="server">Server information structure</param>
        private void ResolveAndConnect(MailServer server)
        {
            // Any previous connection and its session state are torn down first, so calling this
            // on an open client starts a fresh connection.
            Close();
            resolveDone = false;

            // The conversation transcript is emptied so it describes only this connection attempt.
            m_conversation.Remove(0, m_conversation.Length);
            m_previousCommand = "";

            // With a proxy server set, the connection is left to kt, and none of the resolving or
            // logging below runs.
            if (server.SocksProxyServer.Length > 0)
            {
                kt(server, server.ProxyProtocol);
                return;
            }
            m_conversation.Append("Resolving server ...\r\n");
            m_conversation.Append(m_server.ToConversationString());
            m_conversation.Append("\r\n");

            WriteLog(m_conversation.ToString());

            //Resolve DNS or translate IP address
            IPHostEntry hostEntry = null;
            IPAddress address = null;

            // A literal IP skips DNS: hostEntry stays null and count stays 1, so the loop tries
            // exactly that address.
            try
            {
                address = IPAddress.Parse(server.Server);
            }
            catch (Exception)
            {
                address = null;
            }

            if (address == null)
            {
                // Dns.GetHostEntry throws for a host it cannot resolve, and that exception reaches
                // the caller before any socket is created.
                hostEntry = Dns.GetHostEntry(server.Server);
            }

            int i = 0, count = 1;

            if (hostEntry != null)
            {
                count = hostEntry.AddressList.Length;
            }

            /*
             *Try to connect one by one in all addresses.
            */
            for (i = 0; i < count; i++)
            {
                //hostEntry == null mean ip address
                if (hostEntry != null)
                {
                    // Each attempt takes the next resolved address, in the order Dns.GetHostEntry
                    // returned them.
                    address = hostEntry.AddressList[i];
                }
                /*
                  *Create socket 
                */
                try
                {
                    string message = string.Format("Create socket {0},{1},{2} ...\r\n",
                        address.AddressFamily,
                        SocketType.Stream,
                        ProtocolType.Tcp);
                    m_conversation.Append(message);
                    WriteLog(message);
                    socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                }
                catch (Exception ex)
                {
                    string errorMessage = string.Format("{0}\r\n", ex.Message);
                    m_conversation.Append(errorMessage);
                    WriteLog(errorMessage);

                    // A failed socket creation is logged and the next address is tried; only a
                    // failure on the last address is rethrown.
                    if (i == count - 1)
                    {
                        throw ex;
                    }
                    else
                    {
                        continue;
                    }
                }
                /*
                  *Connect remote server
                */
                try
                {
                    m_conversation.Append("Start to connecting ... \r\n");
                    WriteLog("Start to connecting ... \r\n");

                    string endpointInfo = string.Format("{0}, {1}\r\n", address.ToString(), server.Port);
                    m_conversation.Append(endpointInfo);
                    WriteLog(endpointInfo);

                    remoteEndPoint = new IPEndPoint(address, server.Port);

                    // The connect starts asynchronously and its wait handle is polled every 100
                    // ms. This lets the timeout and the idle callback act while a slow connect is
                    // pending.
                    IAsyncResult asyncResult = socket.BeginConnect(remoteEndPoint, null, socket);

                    DateTime start = DateTime.Now;
                    while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
                    {
                        DateTime now = DateTime.Now;
                        // Ticks are 100 ns, so dividing by 10,000,000 gives whole seconds,
                        // truncated. The test is strictly greater, so with timeoutSeconds 30 the
                        // timeout fires at the first poll after 31 full seconds.
                        long elapsedSeconds = (now.Ticks - start.Ticks) / 10000000;
                        if (elapsedSeconds > timeoutSeconds)
                        {
                            try
                            {
                                Close();
                            }
                            catch (Exception)
                            {
                            }

                            // The socket is closed before the throw, and a failure inside Close is
                            // ignored, so the caller sees the timeout error.
                            throw new SocketException((int)SocketError.TimedOut);
                        }

                        if (idleHandler != null)
                        {
                            bool cancel = false;
                            // The idle handler can set cancel to abort the connect; the client is
                            // then closed and ClientTerminatedException is thrown.
                            idleHandler(this, ref cancel);

                            if (cancel)
                            {
                                //This client object requests to be terminated.
                                try
                                {
                                    Close();
                                }
                                catch (Exception)
                                {
                                }

                                throw new ClientTerminatedException();
                            }
                        }
                    }

                    // EndConnect raises any connection error, such as a refused port, and the
                    // general catch treats it like any other failed attempt.
                    socket.EndConnect(asyncResult);

                    m_conversation.Append("Connected\r\n\r\n");
                    WriteLog("Connected\r\n\r\n");
                }
                catch (ClientTerminatedException terminatedEx)
                {
                    // Termination is rethrown at once, so the general catch below cannot turn a
                    // user cancel into a retry on the next address.
                    throw terminatedEx;
                }
                catch (Exception connectEx)
                {
                    // As with socket creation, a failed connect moves on to the next address; the
                    // failure on the last address is rethrown.
                    if (i == count - 1)
                    {
                        throw connectEx;
                    }
                    else
                    {
                        continue;
                    }
                }

                // Reached only after a successful connect; it ends the address loop with socket
                // connected.
                break;
            }

            // The stream wraps the connected socket; Close later closes the stream before shutting
            // the socket down.
            networkStream = new NetworkStream(socket);
            if (connectedHandler != null)
            {
                bool cancel = false;
                // If the connected handler sets cancel, ClientTerminatedException is thrown after
                // the stream has been created.
                connectedHandler(this, ref cancel);

                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }
        }
        /// <summary>
        /// Test if the client is connected to the server
        /// </summary>
        public bool Connected
        {
            // The Exchange EWS and WebDAV protocols report the ewsConnected flag instead of a
            // socket state. Other protocols report false when there is no socket, and otherwise
            // Socket.Connected, which reflects the last socket operation rather than probing the
            // peer.
            get
            {
                if (m_server.Protocol == ServerProtocol.ExchangeEWS ||
                        m_server.Protocol == ServerProtocol.ExchangeWebDAV)
                {
                    return ewsConnected;
                }

                if (socket == null)
                {
                    return false;
                }

                return socket.Connected;
            }
        }

        private void FreeContextBuffer(IntPtr buffer)
        {
            Marshal.FreeHGlobal(contextBuffer.vh);
        }
        /// <summary>
        /// Thin wrappers over the SSPI release calls, used by Close for contextHandle and
        /// credentialsHandle.
        /// </summary>
        private void ReleaseSecurityContext(ref Sspi.SecurityHandle handle)
        {
            Sspi.DeleteSecurityContext(ref handle);
        }
        private void ReleaseCredentials(ref Sspi.SecurityHandle handle)
        {
            Sspi.FreeCredentialsHandle(ref handle);
        }

        /// <summary>
        /// Close the server connection gracefully
        /// </summary>
        public void Close()
        {
            // Session flags are cleared first, so the client reads as logged out, with no mailbox
            // selected and folders due to reload, even if a later release step throws.
            try
            {
                foldersLoaded = false;
                isLoggedIn = false;
                isMailboxSelected = false;
                ewsConnected = false;

                // Each unmanaged resource is released only when its marker shows it is held, and
                // the marker is reset afterwards, so a second Close call skips what was already
                // released.
                if (contextBuffer.vh != IntPtr.Zero)
                {
                    FreeContextBuffer(contextBuffer.vh);
                    contextBuffer.vh = IntPtr.Zero;
                    contextBuffer.vg = 0;
                }

                if (hasContext)
                {
                    ReleaseSecurityContext(ref contextHandle);
                    contextHandle.wa = IntPtr.Zero;
                    contextHandle.DE = IntPtr.Zero;
                }
                hasContext = false;

                if (hasCredentials)
                {
                    ReleaseCredentials(ref credentialsHandle);
                    credentialsHandle.wa = IntPtr.Zero;
                    credentialsHandle.DE = IntPtr.Zero;
                }
                hasCredentials = false;
                isSecure = false;

                if (networkStream != null)
                {
                    networkStream.Close();
                    networkStream = null;
                }

                // Shutdown(Both) stops sending and receiving before the socket is closed; the
                // stream was closed first because it wraps this socket.
                if (socket != null)
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    socket = null;
                }
            }
            catch (Exception)
            {
                // Any exception ends Close quietly, and the steps after the failing one do not
                // run.
                return;
            }
        }

        /// <summary>
        /// Refresh Imap4 folder status
        /// </summary>
        public void RefreshFolders()
        {
            // Clearing the flag bypasses the early return in LoadFolders, which forces a fresh
            // LIST and LSUB.
            foldersLoaded = false;
            LoadFolders(null, null);
        }

        /// <summary>
        /// Returns true when the line ends with an IMAP literal marker ("{", one or more digits,
        /// "}") and sets literalIndex to the position of the last "{". Example: for * LIST () "/"
        /// {10} it returns true with literalIndex at the brace. "{1a}", or a line not ending in
        /// "}", returns false.
        /// </summary>
        private bool TryParseLiteralLength(string line, ref int literalIndex)
        {
            int open = line.LastIndexOf('{');

            if (open == -1)
            {
                return false;
            }


            // At least one character must lie between the braces, so "{}" fails here.
            if (open + 1 >= line.Length - 1)
            {
                return false;
            }

            if (line[line.Length - 1] != '}')
            {
                return false;
            }

            bool isLiteral = false;
            for (int i = open + 1; i < line.Length - 1; i++)
            {
                char ch = line[i];
                if (ch >= '0' && ch <= '9')
                {
                    isLiteral = true;
                }
                else
                {
                    isLiteral = false;
                    break;
                }
            }

            literalIndex = open;
            return isLiteral;
        }

        /// <summary>
        /// Builds allFolders and the rootFolders tree once per session; later calls return at once
        /// while foldersLoaded is set. POP3 only marks folders as loaded. EWS and WebDAV assign
        /// rootFolders from nf or nd, with the load mode chosen by ewsConnected. IMAP runs LIST and
        /// then LSUB.
        /// </summary>
        private void LoadFolders(object sender, Exception error)
        {
            if (foldersLoaded)
            {
                return;
            }

            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                foldersLoaded = true;
                return;
            }

            allFolders.Clear();
            rootFolders.Clear();

            if (m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                rootFolders = nf(m_server, "", null, ewsConnected ? FolderLoadMode.AA : FolderLoadMode.AB);
                foldersLoaded = true;
                return;
            }

            if (m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                rootFolders = nd(m_server, "", null, ewsConnected ? FolderLoadMode.AA : FolderLoadMode.AB);
                foldersLoaded = true;
                return;
            }

            // The tag is "A" followed by the value of jv() padded to four digits; for example, 7
            // gives "A0007". The tagged completion line is recognised by this prefix.
            string tag = string.Format("A{0}", jv().ToString("d4"));

            m_previousCommand = string.Format("{0} LIST \"\" \"*\"\r\n", tag);
            Send(m_previousCommand);

            string status = "";
            string responseText = "";

            Ck(tag, ref status, ref responseText);


            // Only the first two characters of status are compared, ignoring case, so "OK" and
            // "ok" both pass; anything else throws with the response text.
            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", responseText);
            }

            string listResponse = responseText;

            // The response is split on line feeds. The loop stops one piece short, so the text
            // after the final line feed is never processed.
            string[] lines = listResponse.Split(new char[] { '\n' });
            int lineCount = lines.Length;

            string pending = "";

            for (int i = 0; i < lineCount - 1; i++)
            {
                string line = lines[i].TrimEnd("\r\n".ToCharArray());

                // The tagged completion line ends the run of untagged LIST lines.
                if (string.Compare(tag, 0, line, 0, tag.Length, true) == 0)
                {
                    break;
                }

                int literalIndex = -1;

                // A mailbox name sent as a literal arrives on the next line. The text before "{n}"
                // is kept in pending and joined with that line. Example: * LIST (\HasNoChildren)
                // "/" {10} followed by Sent Items becomes * LIST (\HasNoChildren) "/" Sent Items
                // before it is split.
                if (TryParseLiteralLength(line, ref literalIndex))
                {
                    line = line.Substring(0, literalIndex);
                    pending += line;
                }
                else
                {
                    pending += line;

                    // The code treats fields[2] as the flag list and fields[4] as the mailbox
                    // name, so a line that splits into fewer than five fields is dropped.
                    string[] fields = kd(pending);

                    if (fields.Length < 5)
                    {
                        pending = "";
                        continue;
                    }

                    string serverPath = fields[4].Trim("\"".ToCharArray());

                    // More than five fields means the name itself was split, for instance at a
                    // space. The name is then taken from the last occurrence of its first piece to
                    // the end of the line. Example: with fields[4] "Sent", a line ending in "/"
                    // Sent Items yields "Sent Items".
                    if (fields.Length > 5)
                    {
                        int pos = pending.LastIndexOf(serverPath);
                        if (pos != -1)
                        {
                            serverPath = pending.Substring(pos).Trim("\"".ToCharArray());
                        }
                    }

                    pending = "";

                    // With escapeBackslash set, a doubled backslash in the name becomes a single
                    // one; ExistFolder doubles them again when it sends a path.
                    if (escapeBackslash)
                    {
                        serverPath = serverPath.Replace("\\\\", "\\");
                    }

                    // The server path is passed through jt, and an empty result skips the folder.
                    string fullPath = jt(serverPath, IntPtr.Zero, null);

                    if (fullPath.Length == 0)
                    {
                        continue;
                    }

                    string rawPath = serverPath;

                    if (rawPath.Length > 0 && rawPath[0] == '\"')
                    {
                        rawPath = rawPath.Trim("\"".ToCharArray());
                    }

                    // The display name is the text after the last delimiter, unless the delimiter
                    // is the last character. Example with '/': "INBOX/Work" gives "Work", while
                    // "Archive/" keeps "Archive/" as its name.
                    int lastDelimiter = fullPath.LastIndexOf(m_delimiter);
                    string name = fullPath;

                    if (lastDelimiter != -1 && lastDelimiter != fullPath.Length - 1)
                    {
                        name = fullPath.Substring(lastDelimiter + 1);
                    }

                    Imap4Folder folder = new Imap4Folder();
                    folder.m_serverpath = rawPath;
                    folder.m_delimiter = m_delimiter;
                    folder.m_imap4flags = fields[2];
                    folder.m_fullpath = fullPath;
                    folder.m_name = name;

                    // NOSELECT is matched ignoring case anywhere in the flag text, so "(\Noselect
                    // \HasChildren)" sets m_noselect.
                    string flags = folder.m_imap4flags.ToUpper();
                    if (flags.IndexOf("NOSELECT") != -1)
                    {
                        folder.m_noselect = true;
                    }

                    allFolders.Add(folder);
                }
            }

            // LSUB uses a fresh tag and the same literal joining. It only marks folders that LIST
            // already found as subscribed; names returned only by LSUB are ignored.
            tag = string.Format("A{0}", jv().ToString("d4"));

            m_previousCommand = string.Format("{0} LSUB \"\" \"*\"\r\n", tag);
            Send(m_previousCommand);

            status = "";
            responseText = "";

            Ck(tag, ref status, ref responseText);

            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", responseText);
            }

            string lsubResponse = responseText;

            lines = lsubResponse.Split(new char[] { '\n' });
            lineCount = lines.Length;

            // folderCount is taken after LIST. The inner search stops at the first folder whose
            // FullPath matches, ignoring case.
            int folderCount = allFolders.Count;
            pending = "";
            for (int j = 0; j < lineCount - 1; j++)
            {
                string lsubLine = lines[j].TrimEnd("\r\n".ToCharArray());

                if (string.Compare(tag, 0, lsubLine, 0, tag.Length, true) == 0)
                {
                    break;
                }

                int lsubLiteralIndex = -1;

                if (TryParseLiteralLength(lsubLine, ref lsubLiteralIndex))
                {
                    lsubLine = lsubLine.Substring(0, lsubLiteralIndex);
                    pending += lsubLine;
                }
                else
                {
                    pending += lsubLine;

                    string[] lsubFields = kd(pending);

                    if (lsubFields.Length < 5)
                    {
                        pending = "";
                        continue;
                    }

                    string lsubPath = lsubFields[4].Trim("\"".ToCharArray());

                    if (lsubFields.Length > 5)
                    {
                        int lsubPos = pending.LastIndexOf(lsubPath);
                        if (lsubPos != -1)
                        {
                            lsubPath = pending.Substring(lsubPos).Trim("\"".ToCharArray());
                        }
                    }

                    pending = "";

                    if (escapeBackslash)
                    {
                        lsubPath = lsubPath.Replace("\\\\", "\\");
                    }

                    string lsubFullPath = jt(lsubPath, IntPtr.Zero, null);

                    for (int k = 0; k < folderCount; k++)
                    {
                        Imap4Folder existing = allFolders[k] as Imap4Folder;
                        if (string.Compare(existing.FullPath, lsubFullPath, true) == 0)
                        {
                            existing.m_subscribed = true;
                            break;
                        }
                    }
                }
            }

            BuildFolderTree();

            // Starting from an empty parent path puts the top-level folders into rootFolders and,
            // through the recursion, fills in every folder's children.
            CollectChildFolders(allFolders, rootFolders, "");

            foldersLoaded = true;
        }

        /// <summary>
        /// Clears children, then fills it with the folders in source that are direct children of
        /// parentPath, and recurses for each one. A folder qualifies when its path is longer than
        /// parentPath and starts with it, ignoring case, followed by the delimiter (or parentPath
        /// is empty). It must also have no further delimiter except possibly a trailing one.
        /// Example with '/': under "INBOX", "INBOX/Work" qualifies but "INBOX/Work/Old" does not;
        /// under "", "INBOX" qualifies.
        /// </summary>
        private void CollectChildFolders(ArrayList source, ArrayList children, string parentPath)
        {
            children.Clear();

            int count = source.Count;

            for (int i = 0; i < count; i++)
            {
                Imap4Folder folder = source[i] as Imap4Folder;
                string path = folder.FullPath;

                if (path.Length > parentPath.Length)
                {
                    if (parentPath.Length == 0 ||
                        (string.Compare(path, 0, parentPath, 0, parentPath.Length, true) == 0 &&
                        (path.Length <= parentPath.Length || path[parentPath.Length] == m_delimiter)))
                    {
                        // The search starts one past the length of parentPath, skipping the
                        // delimiter that follows the parent. For the root it starts at index 1, so
                        // a leading delimiter is not counted.
                        int pos = path.IndexOf(m_delimiter, parentPath.Length + 1);

                        if (pos == -1 || pos == path.Length - 1)
                        {
                            children.Add(folder);

                            // A trailing delimiter is dropped from the path passed down as parent,
                            // so the children of "Archive/" are matched as "Archive/..." entries.
                            if (pos == path.Length - 1)
                            {
                                path = path.Substring(0, path.Length - 1);
                            }
                            // The recursive call clears folder.m_ar and fills it with this
                            // folder's own direct children.
                            CollectChildFolders(source, folder.m_ar, path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Read or get Imap4 folders
        /// </summary>
        public Imap4Folder[] Imap4Folders
        {
            get
            {
                // The first access triggers the load; rootFolders is then copied into a new array,
                // so later changes to the list do not alter an array already returned.
                LoadFolders(null, null);

                int count = rootFolders.Count;
                Imap4Folder[] folders = new Imap4Folder[count];

                for (int i = 0; i < count; i++)
                {
                    folders[i] = rootFolders[i] as Imap4Folder;
                }

                return folders;
            }
        }

        /// <summary>
        /// Get Imap4 folders by root folder
        /// </summary>
        /// <param name="root">full path of the root folder</param>
        /// <param name="folders">root folders collection</param>
        /// <returns>sub folders of the root folder</returns>
        public Imap4Folder[] GetImap4FoldersByRoot(string root, Imap4Folder[] folders)
        {
            // Depth-first search by FullPath, ignoring case, that returns the SubFolders of the
            // first match. A failed search of one subtree throws, and the catch moves on to the
            // next sibling. Only a search that finds nothing anywhere, including one given an
            // empty array, reaches the final throw.
            for (int count = folders.Length, i = 0; i < count; i++)
            {
                Imap4Folder folder = folders[i];
                if (string.Compare(folder.FullPath, root, true) == 0)
                {
                    return folder.SubFolders;
                }

                if (folder.SubFolders.Length > 0)
                {
                    try
                    {
                        Imap4Folder[] subFolders = GetImap4FoldersByRoot(root, folder.SubFolders);
                        return subFolders;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }

            throw new Exception("No folders found!");
        }

        /// <summary>
        /// Check if a specified folder exists
        /// </summary>
        /// <param name="folder">Imap4 folder</param>
        /// <returns>true if the folder exists, false if not</returns>
        public bool ExistFolder(Imap4Folder folder)
        {
            // POP3 has no folders, so the call throws MailServerException.
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            // For EWS and WebDAV the folder exists when nh or ng returns without throwing; any
            // exception counts as absent.
            if (m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                try
                {
                    nh(folder);
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }
            if (m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                try
                {
                    ng(folder);
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }
            // For IMAP, a LIST is sent for exactly this path. Backslashes are doubled when
            // escapeBackslash is set, the reverse of the collapsing done while loading folders.
            string tag = string.Format("A{0}", jv().ToString("d4"));
            string serverPath = folder.ServerPath;

            if (escapeBackslash)
            {
                m_previousCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n",
                    tag, serverPath.Replace(@"\", @"\\"));
            }
            else
            {
                m_previousCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", tag, serverPath);
            }

            Send(m_previousCommand);

            string status = "";
            string responseText = "";
            Ck(tag, ref status, ref responseText);

            // A match shows up as an untagged line starting with '*' ahead of the tagged
            // completion, so the first character of responseText decides the result.
            return (responseText[0] == '*');
        }
    }
}
