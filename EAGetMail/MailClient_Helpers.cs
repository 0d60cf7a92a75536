/*
 * Opens the TCP connection to the mail server, either directly or through a SOCKS5 proxy, and
 * tears it down again. ConnectToServer first calls Close and resets the conversation log. If a
 * proxy server is set, it hands off to PerformProxyHandshake and returns before onConnected.
 * Otherwise it resolves the host and tries each address in turn, using an asynchronous connect
 * polled every 100 ms against timeout and idleHandler, and then raises onConnected.
 * ConnectThroughSocks5 runs the SOCKS5 negotiation over an already open socket through SendChunks
 * and ReceiveExactly. Close resets folder, selection, session and SSPI state, shuts the socket and
 * swallows any error.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices; 

namespace EAGetMail
{
    public sealed partial class MailClient
    {
        /// <summary>
        /// Performs the SOCKS5 greeting, an optional username/password exchange and a CONNECT
        /// request for server.Server and server.Port. It expects the socket to the proxy to be
        /// connected already; bprefetch is not used. Any refusal raises ProxyServerException, whose
        /// code is the proxy's method, status or reply byte.
        /// </summary>
        private void ConnectThroughSocks5(MailServer server,
            SocksProxyProtocol socksInfo, 
            bool bprefetch)
        {
            // connect to socks5 proxy server
            IPAddress dest = null;
            // If server.Server parses as an IP literal, dest holds it and the request uses address
            // type 1 or 4. Otherwise dest stays null and the host name is sent as type 3 for the
            // proxy to resolve.
            try
            {
                dest = IPAddress.Parse(server.Server);
            }
            catch (Exception)
            {
            }

            // The authenticate method selection request packet
            // +----+----------+----------+
            // |VER | NMETHODS | METHODS  |
            // +----+----------+----------+
            // | 1  |    1     | 1 to 255 |
            // +----+----------+----------+
            int pkt_len = (server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0) ? 4 : 3;
            // The greeting offers method 0x00 (no authentication), plus 0x02 (username/password)
            // only when both user and password are non-empty. That gives the 4 bytes 05 02 00 02,
            // or the 3 bytes 05 01 00. buf.Buffer is the whole packet handed to SendChunks.
            ByteCursor buf = (ByteCursor)new byte[pkt_len];

            // Protocol version: 5
            buf.SetCurrentByte(0x5);
            buf = ByteCursor.Next(buf);
            // Count of authenticate method type
            buf.SetCurrentByte((byte)((pkt_len == 4) ? 2 : 1));
            buf = ByteCursor.Next(buf);
            // no authenticate required
            // GSSAPI (X'01')
            // USERNAME/PASSWORD (X'02')
            // IANA ASSIGNED (X'03' to X'7F')
            // RESERVED FOR PRIVATE METHODS (X'80' to X'FF')
            buf.SetCurrentByte(0x00);
            buf = ByteCursor.Next(buf);

            if (pkt_len == 4)
            {
                buf.SetCurrentByte(0x02);
                buf = ByteCursor.Next(buf);
            }

            SendChunks(buf.Buffer, false);

            // The authenticate method selection response packet
            // +----+--------+
            // |VER | METHOD |
            // +----+--------+
            // | 1  |   1    |
            // +----+--------+

            byte[] resp = ReceiveExactly(2);

            // 0xFF means the proxy accepted none of the offered methods.
            if (resp[1] == 0xFF)
            {
                throw new ProxyServerException(0xFF, "None of the authentication method was accepted by socks5 proxy server.");
            }

            // If the proxy picks 0x02 but no credentials are set, this throws with code 2. Any
            // other chosen method, such as 0x00, goes straight on to the CONNECT request.
            if (resp[1] == 0x02)
            {
                // the negotiated method is username/password method.

                if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
                {
                    throw new ProxyServerException(2, "User authentication is required by socks5 proxy server.");
                }

                // The username/password sub-negotiation begins with
                // the client producing a Username/Password request:
                //
                // +----+------+----------+------+----------+
                // |VER | ULEN |  UNAME   | PLEN |  PASSWD  |
                // +----+------+----------+------+----------+
                // | 1  |  1   | 1 to 255 |  1   | 1 to 255 |
                // +----+------+----------+------+----------+

                pkt_len = server.SocksProxyUser.Length +
                    server.SocksProxyPassword.Length + 3;

                // The 3 covers the version, user-length and password-length bytes. For example, a
                // 3-character user and a 6-character password give 3 + 6 + 3 = 12 bytes.
                buf = (ByteCursor)new byte[pkt_len];

                buf.SetCurrentByte(0x1); // Version always 1
                buf = ByteCursor.Next(buf);

                buf.SetCurrentByte((byte)server.SocksProxyUser.Length);
                buf = ByteCursor.Next(buf);

                // ASCII encoding yields one byte per character, so the string Length equals the
                // number of bytes copied.
                Buffer.BlockCopy(
                    Encoding.ASCII.GetBytes(server.SocksProxyUser),
                    0,
                    buf.Buffer,
                    buf.Index,
                    server.SocksProxyUser.Length);

                buf = ByteCursor.Advance(buf, server.SocksProxyUser.Length);

                buf.SetCurrentByte((byte)server.SocksProxyPassword.Length);
                buf = ByteCursor.Next(buf);

                Buffer.BlockCopy(
                    Encoding.ASCII.GetBytes(server.SocksProxyPassword),
                    0,
                    buf.Buffer,
                    buf.Index,
                    server.SocksProxyPassword.Length);

                buf = ByteCursor.Advance(buf, server.SocksProxyPassword.Length);

                SendChunks(buf.Buffer, false);

                // Server response for username/password authentication

                // +----+--------+
                // |VER | STATUS |
                // +----+--------+
                // | 1  |   1    |
                // +----+--------+
                resp = ReceiveExactly(2);

                // Any non-zero status rejects the credentials, and the status byte becomes the
                // exception code.
                if (resp[1] != 0)
                {
                    throw new ProxyServerException(resp[1], "Socks5 Proxy Bad Username/Password.");
                }
            }

            // The cast keeps the port at two bytes, and BitConverter returns them in machine
            // order. The loops below write them last to first, which on a little-endian machine
            // gives network order. For example, 1080 = 0x0438 gives bytes 38 04, which are written
            // as 04 38.
            byte[] bPort = BitConverter.GetBytes((UInt16)server.Port);

            // The IP form of the request is 4 header bytes, the address, then 2 port bytes, so 6 +
            // d.Length: 10 bytes for IPv4 and 22 for IPv6.
            if (dest != null)
            {
                byte[] d = dest.GetAddressBytes();
                //  The connection request packet
                //
                // +----+-----+-------+------+----------+----------+
                // |VER | CMD |  RSV  | ATYP | DST.ADDR | DST.PORT |
                // +----+-----+-------+------+----------+----------+
                // | 1  |  1  | X'00' |  1   | Variable |    2     |
                // +----+-----+-------+------+----------+----------+

                if (dest.AddressFamily == AddressFamily.InterNetwork)
                {
                    // IP V4 address: X'01'
                    // IP V6 address: X'04'
                    // DOMAINNAME: X'03'
                    buf = (ByteCursor)new byte[6 + d.Length];
                    // Protocol version 5
                    buf.SetCurrentByte(0x5);
                    buf = ByteCursor.Next(buf);

                    // Establish a TCP/IP stream connection: X'01'
                    buf.SetCurrentByte(0x1);
                    buf = ByteCursor.Next(buf);

                    // The reserved field
                    buf.SetCurrentByte(0x0);
                    buf = ByteCursor.Next(buf);

                    // Address type 0x01 marks the 4-byte IPv4 address that follows.
                    buf.SetCurrentByte(0x1);
                    buf = ByteCursor.Next(buf);

                    Buffer.BlockCopy(
                        d,
                        0,
                        buf.Buffer,
                        buf.Index,
                        d.Length);

                    buf = ByteCursor.Advance(buf, d.Length);

                    for (int i = bPort.Length - 1; i >= 0; i--)
                    {
                        buf.SetCurrentByte(bPort[i]);
                        buf = ByteCursor.Next(buf);
                    }
                }
                else if (dest.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // IP V4 address: X'01'
                    // IP V6 address: X'04'
                    // DOMAINNAME: X'03'
                    buf = (ByteCursor)new byte[6 + d.Length];
                    // Protocol version 5
                    buf.SetCurrentByte(0x5);
                    buf = ByteCursor.Next(buf);

                    // Establish a TCP/IP stream connection: X'01'
                    buf.SetCurrentByte(0x1);
                    buf = ByteCursor.Next(buf);

                    // The reserved field
                    buf.SetCurrentByte(0x0);
                    buf = ByteCursor.Next(buf);

                    // Address type 0x04 marks the 16-byte IPv6 address that follows.
                    buf.SetCurrentByte(0x4);
                    buf = ByteCursor.Next(buf);

                    Buffer.BlockCopy(
                        d,
                        0,
                        buf.Buffer,
                        buf.Index,
                        d.Length);

                    buf = ByteCursor.Advance(buf, d.Length);

                    for (int i = bPort.Length - 1; i >= 0; i--)
                    {
                        buf.SetCurrentByte(bPort[i]);
                        buf = ByteCursor.Next(buf);
                    }
                }
                else
                {
                    throw (new Exception("Unknown dest AddressFamily."));
                }
            }
            else
            {
                // The domain form is 4 header bytes, one length byte, the name, then 2 port bytes.
                // A 12-character host therefore gives 19 bytes.
                pkt_len = 7 + server.Server.Length;
                buf = (ByteCursor)new byte[pkt_len];
                // Protocol version 5
                buf.SetCurrentByte(0x5);
                buf = ByteCursor.Next(buf);
                // Establish a TCP/IP stream connection: X'01'
                buf.SetCurrentByte(0x1);
                buf = ByteCursor.Next(buf);
                // The reserved field
                buf.SetCurrentByte(0x0);
                buf = ByteCursor.Next(buf);
                buf.SetCurrentByte(0x3);
                buf = ByteCursor.Next(buf);
                buf.SetCurrentByte((byte)server.Server.Length);
                buf = ByteCursor.Next(buf);

                Buffer.BlockCopy(
                    Encoding.ASCII.GetBytes(server.Server),
                    0,
                    buf.Buffer,
                    buf.Index,
                    server.Server.Length);

                buf = ByteCursor.Advance(buf, server.Server.Length);

                for (int i = (bPort.Length - 1); i >= 0; i--)
                {
                    buf.SetCurrentByte(bPort[i]);
                    buf = ByteCursor.Next(buf);
                }
            }

            SendChunks(buf.Buffer, false);

            // The connect response packet
            // +----+-----+-------+------+----------+----------+
            // |VER | REP |  RSV  | ATYP | BND.ADDR | BND.PORT |
            // +----+-----+-------+------+----------+----------+
            // | 1  |  1  | X'00' |  1   | Variable |    2     |
            // +----+-----+-------+------+----------+----------+

            // VER: 0x05
            // REP: 
            // X'00' succeeded
            // X'01' general SOCKS server failure
            // X'02' connection not allowed by ruleset
            // X'03' Network unreachable
            // X'04' Host unreachable
            // X'05' Connection refused
            // X'06' TTL expired
            // X'07' Command not supported
            // X'08' Address type not supported
            // X'09' to X'FF' unassigned
            // RSV: 0x00
            // ATYP: 0x01 - IP V4 address
            // ATYP: 0x03 - DOMAINNAME
            // ATYP: 0x04 - IP V6 address
            // BND.ADDR: server bound address
            // BND.PORT: server bound port in network octet order
            // we have to receive required packet length.

            resp = ReceiveExactly(5);

            // Five bytes are read first: VER, REP, RSV, ATYP and the first address byte. For a
            // domain reply that fifth byte is the name length, which fixes how much is left to
            // read.
            int rep = resp[1];
            if (rep != 0x0)
            {
                switch (rep)
                {
                    case 0x01:
                        throw new ProxyServerException(rep, "General SOCKS server failure.");
                    case 0x02:
                        throw new ProxyServerException(rep, "Connection not allowed by ruleset.");
                    case 0x03:
                        throw new ProxyServerException(rep, "Network unreachable.");
                    case 0x04:
                        throw new ProxyServerException(rep, "Host unreachable.");
                    case 0x05:
                        throw new ProxyServerException(rep, "Connection refused.");
                    case 0x06:
                        throw new ProxyServerException(rep, "TTL expired.");
                    case 0x07:
                        throw new ProxyServerException(rep, "Command not supported.");
                    case 0x08:
                        throw new ProxyServerException(rep, "Address type not supported.");
                    default:
                        throw new ProxyServerException(rep, "Unknown error with socks5 proxy server.");
                }
            }

            // The remaining byte count depends on the address type. IPv4 is 4 + 2 - 1 = 5 and IPv6
            // is 16 + 2 - 1 = 17. For a domain it is the length byte plus 2, so a 10-character
            // name leaves 12 bytes. Any other type is handled like a domain.
            if (resp[3] == 0x01)
            {
                pkt_len = 5;
            }
            else if (resp[3] == 0x04)
            {
                pkt_len = 17;
            }
            else
            {
                pkt_len = resp[4] + 2;
            }

            // The bound address and port are read and discarded, so the stream is left at the
            // first byte coming through the tunnel.
            resp = ReceiveExactly(pkt_len);
        }

        /// <summary>
        /// Reconnecting calls Close first, which also drops the cached folders, selection flags and
        /// authentication state from any earlier session.
        /// </summary>
        private void ConnectToServer( MailServer server )
        {   
            // release socket
            Close();

            // The conversation log and last command are reset, so the log shows only this
            // connection.
            connectionReady = false;
            m_conversation.Remove(0, m_conversation.Length);
            m_previousCommand = "";

            // The proxy path returns here, so onConnected is raised only for direct connections.
            if (server.SocksProxyServer.Length > 0)
            {
                PerformProxyHandshake(server, server.ProxyProtocol);
                return;
            }
            else
            {
                m_conversation.Append("Resolving server ...\r\n");
                m_conversation.Append(m_server.ToConversationString());
                m_conversation.Append("\r\n");
                WriteLog(m_conversation.ToString());

                IPHostEntry hostent = null;
                IPAddress ipAddress = null;

                // An IP literal skips DNS and is tried once, with count = 1. A host name is
                // resolved with GetHostEntry, and each returned address is tried in order.
                try
                {
                    ipAddress = IPAddress.Parse(server.Server);
                }
                catch (Exception)
                {
                    ipAddress = null;
                }

                if ( ipAddress == null )
                    hostent = System.Net.Dns.GetHostEntry(server.Server);

                int i = 0;
                int count = 1;

                if (hostent != null)
                    count = hostent.AddressList.Length;

                for (i = 0; i < count; i++)
                {
                    if (hostent != null)
                        ipAddress = hostent.AddressList[i];

                    // If a socket cannot be created for one address family, the error is logged
                    // and the next address is tried. Only the failure for the last address is
                    // rethrown.
                    try
                    {
                        string log = string.Format("Create socket {0},{1},{2} ...\r\n",
                            ipAddress.AddressFamily,
                            SocketType.Stream,
                            ProtocolType.Tcp);
                        m_conversation.Append(log);
                        WriteLog(log);

                        socket = new Socket(ipAddress.AddressFamily,
                            SocketType.Stream,
                            ProtocolType.Tcp);
                    }
                    catch (Exception exp)
                    {
                        string err = string.Format("{0}\r\n", exp.Message);
                        m_conversation.Append(err);
                        WriteLog(err);

                        if (i == count - 1)
                        {
                            throw exp;
                        }
                        else
                            continue;
                    }

                    try
                    {
                        m_conversation.Append("Start to connecting ... \r\n");
                        WriteLog("Start to connecting ... \r\n");
                        string msg = string.Format("{0}, {1}\r\n",
                            ipAddress.ToString(),
                            server.Port);
                        m_conversation.Append(msg);
                        WriteLog(msg);
                        remoteEndPoint = new IPEndPoint(ipAddress, server.Port);
                        // The connect is asynchronous so that WaitOne(100) wakes every 100 ms to
                        // check the elapsed time and to call idleHandler. elapsed is whole seconds
                        // truncated, so with timeout 30 the attempt gives up only after at least
                        // 31 seconds.
                        IAsyncResult asyncConnect = socket.BeginConnect(remoteEndPoint, null, socket);

                        DateTime dtStart = DateTime.Now;
                        while (!asyncConnect.AsyncWaitHandle.WaitOne(100, false))
                        {
                            DateTime dtNow = DateTime.Now;
                            long elapsed = (dtNow.Ticks - dtStart.Ticks) / TimeSpan.TicksPerSecond;
                            if (elapsed > timeout)
                            {
                                // Timeout
                                try
                                {
                                    // The socket is closed before the timeout is thrown, and any
                                    // close error is ignored so the caller sees the timeout.
                                    Close();
                                }
                                catch (Exception)
                                {
                                }
                                throw new SocketException((int)SocketError.TimedOut);
                            }

                            // Long wait idle handle
                            if (idleHandler != null)
                            {
                                bool cancel = false;
                                idleHandler(this, ref cancel);
                                if (cancel)
                                {
                                    try
                                    {
                                        Close();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    // A cancel from idleHandler surfaces as
                                    // ClientTerminatedException. The catch below rethrows it
                                    // instead of trying the next address.
                                    throw new ClientTerminatedException();
                                }
                            }
                        }

                        socket.EndConnect(asyncConnect);

                        m_conversation.Append("Connected\r\n\r\n");
                        WriteLog("Connected\r\n\r\n");
                    }
                    catch (ClientTerminatedException ex2)
                    {
                        throw ex2;
                    }
                    catch(Exception ex)
                    {
                        // Any other connect failure moves on to the next resolved address, and the
                        // failure for the last address is rethrown.
                        if (i == count - 1)
                        {
                            throw ex;
                        }                       

                        continue;
                    }

                    // The loop stops at the first address that connects.
                    break;
                }
            }

            // A handler may set cancel, which ends the connect with ClientTerminatedException
            // after the socket is already connected.
            if (onConnected != null)
            {
                bool cancel = false;
                onConnected(this, ref cancel);
                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }
        }

        /// <summary>
        /// Get the status of the connection to MailServer.
        /// </summary>
        public bool Connected
        {
            get
            {
                // EWS and WebDAV report the connectionActive flag. Otherwise Socket.Connected is
                // used, which reflects the state as of the last socket operation rather than a
                // fresh probe.
                if (m_server.Protocol == ServerProtocol.ExchangeEWS
                    || m_server.Protocol == ServerProtocol.ExchangeWebDAV)
                {
                    return connectionActive;
                }

                if (socket == null)
                    return false;

                return socket.Connected;
            }
        }

        /// <summary>
        /// Close and logout the connection to mail server.
        /// </summary>
        public void Close()
        {
            // Every step is inside one try block whose errors are swallowed, so ConnectToServer
            // can call Close before connecting and on timeout without it throwing. The state flags
            // are reset first, so they are cleared even if a later release throws.
            try
            {
                foldersLoaded = false;
                folderSelected = false;
                folderSelected2 = false;
                connectionActive = false;

                //  NTLM
                if (credentialData.paCred != IntPtr.Zero)
                {
                    // The unmanaged credential buffer is freed and its pointer and count zeroed,
                    // so a second Close finds IntPtr.Zero and does not free it again.
                    Marshal.FreeHGlobal(credentialData.paCred);
                    credentialData.paCred = IntPtr.Zero;
                    credentialData.cCreds = 0;
                }                

                // The security context is deleted only when authentication completed. Both handles
                // are zeroed and the flag cleared, so the next Close skips it.
                if (isAuthComplete)
                {
                    SspiNative.DeleteSecurityContext(ref securityContext);
                    securityContext.dwLower = IntPtr.Zero;
                    securityContext.dwUpper = IntPtr.Zero;
                }
               
                isAuthComplete = false;

                if (credentialsAcquired)
                {
                    // The credentials handle is released only when it was acquired, and is zeroed
                    // afterwards for the same reason.
                    SspiNative.FreeCredentialsHandle(ref credentialHandle);
                    credentialHandle.dwLower = IntPtr.Zero;
                    credentialHandle.dwUpper = IntPtr.Zero;
                }
               
                credentialsAcquired = false;

                authenticated = false;

                if (socket != null)
                {
                    // Both directions are shut down before the socket is closed and the field set
                    // to null, which makes Connected report false.
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    socket = null;
                }

                authCookies = null;

            }
            catch (Exception)
            {
            }
        }
    }
}
