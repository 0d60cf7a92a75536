/*
 * Provides the mail client's low-level transport: SSPI encryption and decryption of outgoing and
 * incoming data, polled socket reads with a timeout in seconds and idle callbacks, append-only
 * logging, and connection through a SOCKS4, SOCKS5 or HTTP proxy. PerformProxyHandshake first
 * calls ConnectToProxy to open the TCP socket to the proxy, then speaks the chosen proxy protocol
 * over it. The HTTP path uses ReadResponse, which peeks with ReceiveUntil, parses headers with
 * ParseHeaders and then consumes bytes with ReceiveExactly on top of ReceiveWithTimeout.
 * EncryptData and DecryptData both work on the shared securityContext field, and DecryptData
 * leaves undecrypted trailing bytes in pendingBytes. Most steps record text in m_conversation and
 * pass it to WriteLog, and the idleHandler, sendCommandHandler, sendingDataHandler and onConnected
 * callbacks can stop work by setting their ref flag, which surfaces as ClientTerminatedException.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;

namespace EAGetMail
{
	public sealed partial class MailClient
	{
		/// <summary>
		/// Decrypts one received record through SSPI DecryptMessage. The first size bytes of token
		/// are copied into a 128 KiB native buffer and described by a four-entry SecBuffer array:
		/// the first entry is the data, and the other three are empty slots for the provider to
		/// fill. It returns the plaintext from the entry the provider marks as data and stores any
		/// bytes marked as extra in pendingBytes. When the provider reports the message as
		/// incomplete, it returns an empty array.
		/// </summary>
		private byte[] DecryptData( byte[] token, int size )
		{
			int ret = 0;
			// cbMaxToken holds the size of one SecBuffer and is used as the stride of the native
			// array, so entry i lives at pSecBufferDesc + i * cbMaxToken.
			int cbMaxToken = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
			Exception exp = null;
			byte[] outToken = new byte[0];
			bool bFreeSecBufPtr = true;
			try
			{
				// size is expected to be at most these 128 KiB, since the whole token is copied
				// into this buffer in one piece.
				int cbMaxMessage = 128 * 1024;
				SspiNative.SecBufferDesc secBufferDesc;
				secBufferDesc = new SspiNative.SecBufferDesc();

				// Room for exactly four SecBuffer structures, matching cBuffers = 4 below.
				IntPtr pSecBufferDesc = Marshal.AllocHGlobal(4*cbMaxToken);

				IntPtr pSecData = Marshal.AllocHGlobal(cbMaxMessage);
				Marshal.Copy( token, 0, pSecData, size );
				SspiNative.SecBuffer secBuffer = new SspiNative.SecBuffer();
				secBuffer.cbBuffer = (uint)size;
				secBuffer.pvBuffer = pSecData;
				secBuffer.BufferType  = SspiNative.SECBUFFER_DATA;
				Marshal.StructureToPtr(secBuffer, pSecBufferDesc,bFreeSecBufPtr);
				// Entries 1 to 3 start empty; DecryptMessage may rewrite them, which is why all
				// four entries are read back afterwards.
				for( int i = 1; i <= 3; ++i )
				{
					secBuffer.cbBuffer = 0;
					secBuffer.pvBuffer = IntPtr.Zero;
					secBuffer.BufferType =  SspiNative.SECBUFFER_EMPTY;
					// Ptr operation: pSecBufferDesc += cbMaxToken * i;
					IntPtr OffsetPtr = OffsetPointer(pSecBufferDesc, cbMaxToken * i);
					Marshal.StructureToPtr(secBuffer, OffsetPtr,bFreeSecBufPtr);
				}
				secBufferDesc.cBuffers = 4;
				secBufferDesc.pBuffers = pSecBufferDesc;
				secBufferDesc.ulVersion = SspiNative.SECBUFFER_VERSION;
				
				uint pfQOP= 0;

				ret = SspiNative.DecryptMessage( ref securityContext, ref secBufferDesc, 0, ref pfQOP);
				// An incomplete record is not treated as an error: the native memory is released
				// and the empty array is returned, leaving pendingBytes untouched.
				if( ret == unchecked((int)SspiNative.SEC_E_INCOMPLETE_MESSAGE) )
				{
					// free allocated memory
					Marshal.FreeHGlobal( pSecBufferDesc );
					Marshal.FreeHGlobal( pSecData );
					return outToken;
				}
				else if( ret < 0 )
				{
					// free allocated memory
					Marshal.FreeHGlobal( pSecBufferDesc );
					Marshal.FreeHGlobal( pSecData );
					// Any other negative status is a failure, and the SSPI code becomes the
					// Win32Exception error code.
					throw new Win32Exception(ret);
				}

				// Find the message security buffer
				for( int i = 0; i < 4; ++i )
				{
					// The data and extra entries point into pSecData, so their bytes are copied
					// out before pSecData is freed below.
					secBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(OffsetPointer(pSecBufferDesc,
										i*cbMaxToken), typeof(SspiNative.SecBuffer));
					if( secBuffer.BufferType == SspiNative.SECBUFFER_DATA )
					{
						outToken = new byte[secBuffer.cbBuffer];
						Marshal.Copy( secBuffer.pvBuffer, outToken, 0, (int)secBuffer.cbBuffer);
					}
					else if( secBuffer.BufferType == SspiNative.SECBUFFER_EXTRA )
					{
						// pendingBytes is assigned only when an extra entry exists; otherwise it
						// keeps whatever value it had before this call.
						pendingBytes = new byte[secBuffer.cbBuffer];
						Marshal.Copy( secBuffer.pvBuffer, pendingBytes, 0, (int)secBuffer.cbBuffer);
					}
				}
				
				Marshal.FreeHGlobal(pSecBufferDesc);
				Marshal.FreeHGlobal(pSecData);
			}
			catch(Exception e)
			{
				exp = e;
			}
			if( exp != null )
				throw exp;
			return outToken;
		}

		/// <summary>
		/// Adds a byte offset to a native pointer. It uses 32-bit arithmetic when IntPtr is four
		/// bytes and 64-bit arithmetic otherwise, so ToInt32 is never called on a 64-bit pointer,
		/// where it throws OverflowException for addresses beyond the 32-bit range. For example, a
		/// base of 0x1000 with offset 3 * 16 gives 0x1030.
		/// </summary>
		private static IntPtr OffsetPointer(IntPtr ptr, int offet)
		{
			 if( Marshal.SizeOf(typeof(IntPtr)) == Marshal.SizeOf(typeof(Int32))) 
			 {
				 int intOffset = ptr.ToInt32()+offet;
				 return new IntPtr(intOffset);
			 }
			 else
			 {
				 Int64 int64Offset = ptr.ToInt64()+offet;
				 return new IntPtr(int64Offset);
			 }
		}

		/// <summary>
		/// Encrypts data with the current security context and sends it in chunks of at most
		/// cbMaximumMessage - 1 bytes. Each chunk is encrypted into a native header + data +
		/// trailer buffer and passed to SendChunks straight away. The method returns the encrypted
		/// bytes of the last chunk only, or an empty array when data is empty and nothing is sent.
		/// For 40000 bytes with a maximum message of 16384, the chunks are 16383, 16383 and 7234
		/// bytes.
		/// </summary>
		private byte[] EncryptData( byte[] data)
		{
			int ret                  = 0;
			int offset               = 0, idx = 0;
			int n_temp               = data.Length;
			int size                 = n_temp;
			int cbMaxToken            = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
			Exception exp            = null;
			byte[] outToken = new byte[0];
			bool bFreeSecBufPtr = true;
			try
			{
				//Get the stream sizes
				
				SspiNative.SecPkgContextStreamSizes streamSizes;
				streamSizes = new SspiNative.SecPkgContextStreamSizes();
				IntPtr pStreamSizes = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecPkgContextStreamSizes)));
				Marshal.StructureToPtr(streamSizes,pStreamSizes,bFreeSecBufPtr);
				
				// The stream sizes give the header, trailer and maximum message lengths that size
				// every per-chunk buffer below; the native copy is freed before the status is
				// checked.
				ret = SspiNative.QueryContextAttributes( ref securityContext, SspiNative.SECPKG_ATTR_STREAM_SIZES,
					pStreamSizes );

				streamSizes = (SspiNative.SecPkgContextStreamSizes)Marshal.PtrToStructure(pStreamSizes, 
					typeof(SspiNative.SecPkgContextStreamSizes));
			
				Marshal.FreeHGlobal(pStreamSizes);

				if( ret < 0 )
				{
					throw new Win32Exception(ret);
				}
				
				// One allocation per chunk holds the header area, then the plaintext, then the
				// trailer area, laid out back to back.
				uint cbData = streamSizes.cbHeader + streamSizes.cbTrailer + streamSizes.cbMaximumMessage;
				
				while( n_temp > 0 )
				{
					IntPtr pSecData = Marshal.AllocHGlobal((int)cbData );
					IntPtr pSecTemp = OffsetPointer(pSecData, (int)streamSizes.cbHeader);
					int n_size = n_temp;
					if( n_temp > streamSizes.cbMaximumMessage-1)
					{
						n_size = (int)streamSizes.cbMaximumMessage - 1;
					}
					Marshal.Copy( data, offset, pSecTemp, n_size ); 

					string _temp;
					// Plaintext is appended to the conversation and log only before
					// authentication; afterwards outgoing data is not logged.
					if(!isAuthenticated)
					{
						_temp = Encoding.Default.GetString(data,offset, n_size);					
						m_conversation.Append(_temp);	
						WriteLog(_temp);
					}
					// The handler receives a copy of the plaintext chunk, not the encrypted bytes,
					// and may cancel by setting bTerminated.
					if( sendCommandHandler != null)
					{
						byte[] _bTemp = new byte[n_size];
						Buffer.BlockCopy(data, offset, _bTemp, 0,n_size);
						bool bTerminated = false;
						sendCommandHandler(this, _bTemp,isAuthenticated, ref bTerminated);
					if(bTerminated)
						throw new ClientTerminatedException();
					}
					SspiNative.SecBufferDesc Desc;
					Desc = new SspiNative.SecBufferDesc();
					// Four SecBuffer entries: the header at the start of pSecData, the data at
					// offset cbHeader, the trailer directly after the n_size data bytes, and an
					// empty entry.
					IntPtr pSecDesc = Marshal.AllocHGlobal(4*cbMaxToken);
					SspiNative.SecBuffer Buff;
					Buff = new SspiNative.SecBuffer();
					Buff.cbBuffer = streamSizes.cbHeader;
					Buff.pvBuffer = pSecData;
					Buff.BufferType = SspiNative.SECBUFFER_STREAM_HEADER;
					Marshal.StructureToPtr(Buff,pSecDesc,bFreeSecBufPtr);
					Buff = new SspiNative.SecBuffer();
					Buff.cbBuffer = (uint)n_size;
					Buff.pvBuffer = pSecTemp;
					Buff.BufferType = SspiNative.SECBUFFER_DATA;
					Marshal.StructureToPtr(Buff,OffsetPointer(pSecDesc,cbMaxToken*1),bFreeSecBufPtr);
					Buff = new SspiNative.SecBuffer();
					Buff.cbBuffer = streamSizes.cbTrailer;
					Buff.pvBuffer = OffsetPointer(pSecTemp,n_size);
					Buff.BufferType = SspiNative.SECBUFFER_STREAM_TRAILER;
					Marshal.StructureToPtr(Buff,OffsetPointer(pSecDesc,cbMaxToken*2),bFreeSecBufPtr);
					Buff = new SspiNative.SecBuffer();
					Buff.cbBuffer = 0;
					Buff.pvBuffer = IntPtr.Zero;
					Buff.BufferType = SspiNative.SECBUFFER_EMPTY;
					Marshal.StructureToPtr(Buff,OffsetPointer(pSecDesc,cbMaxToken*3),bFreeSecBufPtr);
					Desc.cBuffers = 4;
					Desc.pBuffers = pSecDesc;
					Desc.ulVersion = SspiNative.SECBUFFER_VERSION;

					// EncryptMessage works in place, writing the header and trailer around the
					// plaintext inside pSecData; it may also update each entry's cbBuffer.
					ret = SspiNative.EncryptMessage(ref securityContext, 0, 
						ref Desc, 0);

					if(ret < 0)
					{
						Marshal.FreeHGlobal(pSecData);
						Marshal.FreeHGlobal(pSecDesc);
						throw new Win32Exception(ret);
					}

					int nChunkSize = 0;
					idx = 0;
					
					// The three sizes are read back instead of taken from streamSizes because the
					// provider may report shorter lengths. Their sum is the wire length, copied
					// from the start of pSecData, which relies on the three parts lying
					// contiguously as laid out above.
					while(idx < 3)
					{
						Buff =	(SspiNative.SecBuffer)Marshal.PtrToStructure(OffsetPointer(pSecDesc,
						cbMaxToken*idx), typeof(SspiNative.SecBuffer));
						nChunkSize += (int)Buff.cbBuffer;
						
						idx ++;
					}

					outToken = new byte[nChunkSize];
					Marshal.Copy( pSecData, outToken, 0, nChunkSize);

					Marshal.FreeHGlobal( pSecData);
					Marshal.FreeHGlobal( pSecDesc );

					// Each encrypted chunk is sent before the next one is built, so a failure part
					// way through leaves the earlier chunks already sent.
					SendChunks(outToken, false);

					// Event
					if( sendingDataHandler != null && isAuthenticated)
					{
						// Progress is reported only after authentication: the plaintext byte count
						// n_size is added to bytesReceived, which is reported against totalBytes.
						this.bytesReceived += n_size;
						bool bTerminated        = false;
						this.sendingDataHandler( this, bytesReceived, totalBytes, ref bTerminated);
					
						if( bTerminated )
						{
							throw new ClientTerminatedException();
						}
					}
					// End Event
				
					offset += n_size;
					n_temp -= n_size;

				}// end of while
			}
			catch(Exception e)
			{
				exp = e;
			}

			if( exp != null )
			{
				throw exp;
			}
			
			return outToken;
		}

		/// <summary>
		/// Waits until the socket's pending data contains terminator and returns that data as ASCII
		/// text without consuming it, because every read uses SocketFlags.Peek; the caller must
		/// remove the bytes itself, as ReadResponse does with ReceiveExactly. The peek window
		/// starts at 256 bytes and grows by 256 whenever a peek returns a different count than the
		/// previous one, so a long header is seen in windows of 256, 512, 768 bytes and so on.
		/// </summary>
		private string ReceiveUntil(string terminator, bool bPeek, bool bAscii, bool bCallIdle)
		{
			DateTime startTime      = DateTime.Now;
			int nRead               = 0, n=256, n_last = 0;

			while(true)
			{
				DateTime dt = DateTime.Now;
				// Ticks are 100 ns each, so dividing by 10,000,000 gives whole elapsed seconds.
				// The timeout is therefore in seconds and measured from the start of the whole
				// call, not from the last data received.
				long lSeconds         = (dt.Ticks - startTime.Ticks) / (10000 * 1000);
				if ( lSeconds > timeout )
				{
					throw new SocketException(10060); //Connection Timeout
				}

				// Poll with a zero wait checks readability without blocking; while nothing is
				// readable, the idle handler runs and the thread sleeps 5 ms.
				if(!socket.Poll(0, SelectMode.SelectRead))
				{
					if( idleHandler != null)
					{
						bool bTerminated = false;
						idleHandler(this, ref bTerminated);
						if(bTerminated)
							throw new ClientTerminatedException();
					}
					Thread.Sleep(5);
				}
				else
				{
					byte[] buff = new byte[n];
					nRead = socket.Receive(buff, 0, n, SocketFlags.Peek);
					// A readable socket that peeks zero bytes means the peer closed the
					// connection, which is reported as SocketException 10064.
					if( nRead == 0 )
					{
						throw new SocketException(10064);
					}

					string sTemp = Encoding.ASCII.GetString(buff, 0,nRead);
					// The returned text includes everything peeked, which may run past the
					// terminator.
					if ( sTemp.IndexOf( terminator ) != -1 )
					{
						return sTemp;
					}
					// When the peek returns the same count as before, the window is not grown, and
					// the loop keeps polling until more data arrives or the timeout fires.
					if( n_last != nRead )
					{
						n_last = nRead;
						n += 256;
					}
				}
			}// end of while

		}
		
		/// <summary>
		/// Waits until the socket is readable, with the same seconds-based timeout and idle
		/// callback as ReceiveUntil, then performs one ordinary Receive into buffer at nOffset and
		/// returns between 1 and nCount bytes. ignoreIdleErrors is cleared on entry and set just
		/// before the timeout exception is thrown.
		/// </summary>
		private int ReceiveWithTimeout(byte[] buffer, int nOffset, int nCount )
		{
			ignoreIdleErrors = false;

			DateTime startTime = DateTime.Now;
			int nRead   = 0;
			
            while (true)
            {
                DateTime dt = DateTime.Now;
                long lSeconds = (dt.Ticks - startTime.Ticks) / (10000 * 1000);
                if (lSeconds > timeout)
                {
                    ignoreIdleErrors = true;
                    throw new SocketException(10060); //Connection Timeout
                }

                if (socket.Poll(0, SelectMode.SelectRead))
                    break;

                // The idle handler is skipped while InIdle is set.
                if (idleHandler != null && !InIdle)
                {
                    bool bTerminated = false;
                    idleHandler(this, ref bTerminated);
                    if (bTerminated)
                        throw new ClientTerminatedException();
                }
                Thread.Sleep(5);
            }

            // Receive may return fewer bytes than nCount; callers that need an exact count loop,
            // as ReceiveExactly does.
            nRead = socket.Receive(buffer, nOffset, nCount, SocketFlags.None);
            if (nRead == 0)
            {
                throw new SocketException(10064);
            }

			return nRead;
		}

		/// <summary>
		/// Returns the m_server field, which ConnectToProxy also reads for its resolution log line.
		/// </summary>
		public MailServer CurrentMailServer
		{
			get
			{
				return m_server;				
			}
		}

		/// <summary>
		/// Appends v to the file named by logFile, encoded with Encoding.Default; a null or empty
		/// logFile turns logging off. The file is opened, sought to its end, written and closed on
		/// every call. Any I/O error is ignored, so a logging failure does not interrupt the
		/// caller.
		/// </summary>
		public void WriteLog( string v)
		{
			if( logFile == null )
				return;
			if( logFile.Length == 0 )
				return;
			try
			{
				FileStream fStream = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
				byte[] bBuffer     = Encoding.Default.GetBytes(v);
				fStream.Seek(0, SeekOrigin.End);
				fStream.Write(bBuffer, 0, bBuffer.Length );
				fStream.Close();
			}
			catch(Exception)
			{
			}
		}


		// ... Socks Related

		private void ConnectToProxy( MailServer server, SocksProxyProtocol protocol, int port)
		{
			// Append Dns Resolving information
			m_conversation.Append("Resolving proxy ...\r\n");
			// Opens the TCP socket to the proxy given by server.SocksProxyServer and
			// server.SocksProxyPort, trying each resolved address in order until one connects. The
			// whole conversation gathered so far is written to the log here, not just the new
			// lines.
			m_conversation.Append(m_server.ToConversationString());
			m_conversation.Append("\r\n");
			WriteLog(m_conversation.ToString());
			// Resolving DNS ...
			IPHostEntry hostEntry   = null;
			IPAddress address      = null;
			try
			{
				// A literal IPv4 or IPv6 address is used directly. IPAddress.Parse throws for a
				// host name, which leaves address null and triggers DNS resolution below.
				address = IPAddress.Parse(server.SocksProxyServer);
			}
			catch (Exception)
			{
				address = null;
			}
			
			if( address == null )
				hostEntry  = Dns.GetHostEntry(server.SocksProxyServer);
				
			int index           = 0;
			// With a literal address the loop runs once; with DNS it runs once per returned
			// address.
			int nCount          = 1;
			if(hostEntry != null)
			{
				nCount = hostEntry.AddressList.Length;
			}

			for(index = 0; index < nCount; index++)
			{
				if( hostEntry != null )
					address = hostEntry.AddressList[index];
				try
				{
					string sCreate  = string.Format("Create socket {0},{1},{2} ...\r\n",
												address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					m_conversation.Append(sCreate);
					WriteLog(sCreate);
					socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				}
				catch(Exception e)
				{
					string sError = string.Format("{0}\r\n",e.Message);
					m_conversation.Append(sError);
					WriteLog(sError);
					// A failure on any address but the last is logged and the next address is
					// tried; the last address's exception is rethrown.
					if(index == nCount - 1)
						throw e;
					else
						continue;
				}

				// Connect ..
				try
				{
					m_conversation.Append("Start to connecting ... \r\n");
					WriteLog("Start to connecting ... \r\n");
					string sAddress = string.Format("{0}, {1}\r\n",address.ToString(), server.SocksProxyPort);
					m_conversation.Append(sAddress);
					WriteLog(sAddress);
					remoteEndPoint = new IPEndPoint(address, server.SocksProxyPort);

					// The connect is asynchronous and polled every 100 ms, so the timeout in
					// seconds and the idle handler can run while it is pending. On timeout or
					// cancellation, the client is closed before the exception is thrown.
					IAsyncResult asyncResult = socket.BeginConnect(remoteEndPoint, null, socket);
					DateTime startTime   = DateTime.Now;
					while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
					{
						DateTime dt     = DateTime.Now;
						long lSeconds = (dt.Ticks-startTime.Ticks)/(10000*1000);
						if( lSeconds > timeout )
						{
							try
							{
								Close();
							}
							catch(Exception)
							{
							}
							throw new SocketException(10060);
						}

						// Event 
						if( idleHandler != null )
						{
							bool bTerminated = false;
							idleHandler(this, ref bTerminated);
							if(bTerminated)
							{
								try
								{
									Close();
								}
								catch(Exception)
								{
								}
								throw new ClientTerminatedException();
							}
						}
						// End Event
						
					}
					// EndConnect rethrows any connect failure, which the catch below turns into a
					// retry on the next address.
					socket.EndConnect(asyncResult);
					
					m_conversation.Append("Connected\r\n\r\n");
					WriteLog("Connected\r\n\r\n");
				}
				catch(ClientTerminatedException e1)
				{
					// Cancellation by the idle handler is never retried on another address.
					throw e1;
				}
				catch(Exception e2)
				{
					if(index == nCount - 1)
						throw e2;
					else
						continue;
				}
				// Reached only after a successful connect, so the remaining addresses are skipped.
				break;				
			}// end of for
	
			m_conversation.Append("Start to send request to proxy server...\r\n");
			WriteLog("Start to send request to proxy server...\r\n");
						
		}

		/// <summary>
		/// Connects to the proxy, then asks it to open a tunnel to server.Server:server.Port using
		/// the given protocol. SOCKS5 and HTTP are delegated with server.ProxyProtocol, while the
		/// SOCKS4 request is built here. On success, the onConnected handler runs and may cancel.
		/// </summary>
		private void PerformProxyHandshake(MailServer server, SocksProxyProtocol protocol)
		{
			// create socket
			ConnectToProxy(server, protocol, server.SocksProxyPort);
			
			IPHostEntry _hostEntry      = null;
			IPAddress _ip               = null;
			int requestLength           = 0;
			int i                       = 0;
			switch(protocol)
			{
				case SocksProxyProtocol.Socks4: // Socks 4
				{
					// SOCKS4 carries only a 4-byte IPv4 destination, so the mail server name is
					// resolved locally and its first address must be IPv4.
					_hostEntry  = Dns.GetHostEntry(server.Server);
					if( _hostEntry.AddressList.Length == 0 )
						throw new Exception("No IP address for dest server found!");
					_ip = _hostEntry.AddressList[0];

					if( _ip.AddressFamily != AddressFamily.InterNetwork )
						throw new Exception("Socks4 Proxy does not support IPv6 Address");

					// Request layout: version byte 4, command 1, a 2-byte port, a 4-byte IP, the
					// ASCII user id and a terminating zero byte, so 1+1+2+4+1 = 9 bytes plus the
					// user length.
					requestLength = 9 + server.SocksProxyUser.Length;
					ByteCursor request = (ByteCursor)new byte[requestLength];
					request.SetCurrentByte(4);
					request = ByteCursor.Next(request);

					request.SetCurrentByte(1);  //TCP/IP stream connection
					request = ByteCursor.Next(request);
					byte[] _bTemp = BitConverter.GetBytes((ushort)server.Port);

					// BitConverter gives the port in host byte order; writing its bytes from last
					// to first puts it in network order on a little-endian host. For example, port
					// 110 (0x006E) is sent as 0x00, 0x6E.
					for(i=_bTemp.Length-1; i>=0; i--)
					{
						request.SetCurrentByte(_bTemp[i]);
						request = ByteCursor.Next(request);
					}

					Buffer.BlockCopy(_ip.GetAddressBytes(),0, request.Buffer,request.Index, 4);
					request = ByteCursor.Advance(request, 4);
				
					if(server.SocksProxyUser.Length > 0)
					{
						byte[] _User = System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser);
						Buffer.BlockCopy(_User, 0,request.Buffer, request.Index, _User.Length);
						request = ByteCursor.Advance(request, _User.Length);
					}

					request.SetCurrentByte(0);
					request = ByteCursor.Next(request);

					// Client Sends Request
					SendChunks(request.Buffer, false);
							
					// Response Packet

					byte[] _response = ReceiveExactly(8);
					// The SOCKS4 reply is 8 bytes and its second byte is the status: 90 means the
					// request was granted, and 91 to 93 are the rejection reasons listed below.
					byte _status = _response[1];

					if (_status != 90)
					{
						switch( _status)
						{
							case 91:
								throw new ProxyServerException(_status,
									"Request rejected or failed.");	
							case 92:
								throw new ProxyServerException(_status,
									"Request rejected becasue SOCKS server cannot connect to identd on the client.");	
							case 93:
								throw new ProxyServerException(_status,
									"Request rejected because the client program and identd report different user-ids.");	
							default:
								throw new ProxyServerException(_status,
									"Unknown error with socks4 proxy server.");
						}
					}

					break;
				}

				case SocksProxyProtocol.Socks5: // Socks 5
					ConnectThroughSocks5(server, server.ProxyProtocol, true);
					break;
				case SocksProxyProtocol.Http:
					ConnectThroughHttpProxy( server, server.ProxyProtocol, true, true);
					break;
			}
			if(onConnected != null)
			{
				bool bTerminated = false;
				onConnected(this, ref bTerminated);
				if(bTerminated)
					throw new ClientTerminatedException();
			}

			m_conversation.Append("Proxy server responds OK.\r\n\r\n");
			WriteLog("Proxy server responds OK.\r\n\r\n");

		}

		/// <summary>
		/// Splits the header block starting at data[offset] into HeaderItem entries, looking at no
		/// more than 20480 bytes. A line that begins with a space or tab is a continuation and is
		/// joined to the previous header, because a header is emitted only when the following line
		/// starts with another character. Lines without a colon, such as an HTTP status line, are
		/// dropped.
		/// </summary>
		private HeaderCollection ParseHeaders(byte[] data, int offset)
		{
			HeaderCollection result = new HeaderCollection();

			ByteCursor _temp = (ByteCursor)data;

			_temp = ByteCursor.Advance(_temp, offset);

			// When a body start is found, only the bytes before it are kept, capped at 20480;
			// otherwise the next check caps the whole remainder at 20480.
			ByteCursor sCmd    = _temp.FindBodyStart();
			byte[] bBuff     = null;
			int n_maximum_peek = 20480;
			int n_size         = 0;
			if(sCmd != null)
			{
				n_size = ByteCursor.Distance(sCmd, _temp);
				if( n_size >= n_maximum_peek )
					n_size = n_maximum_peek;

				bBuff = new byte[n_size];
				Buffer.BlockCopy(data, _temp.Index, bBuff, 0, n_size);
				_temp = (ByteCursor)bBuff;
			}

			if(_temp.Remaining>n_maximum_peek)
			{
				bBuff = new byte[n_maximum_peek];
				Buffer.BlockCopy(_temp.Buffer, _temp.Index, bBuff, 0, n_maximum_peek);
				_temp = (ByteCursor)bBuff;
			}
			
			ByteCursor lineStart = _temp.Copy();

			sCmd    = lineStart.Copy();

			// Try to find CRLF
			while((sCmd = sCmd.SkipLine()) != null)
			{
				// 32 and 9 are space and tab. A folded line leaves lineStart where it was, so the
				// header text grows to include that line.
				if(sCmd.CurrentByte != 32 && sCmd.CurrentByte != 9)
				{
					// The text from lineStart up to the new line start is trimmed of CR, LF,
					// spaces and tabs at both ends only, so the inner line breaks of a folded
					// header remain.
					string _temp2   = lineStart.ToString( ByteCursor.Distance(sCmd, lineStart) ).Trim( "\r\n \t".ToCharArray() );

					if( _temp2.Length > 0 && _temp2.IndexOf(":") != -1 )
					{
						HeaderItem _header = new HeaderItem(_temp2);
						result.Add(_header);
					}
					lineStart = sCmd;
				}
			}
				
			// The last header has no following line start to end it, so it is taken here from
			// lineStart to the end of the buffer.
			if(lineStart != null )
			{
				string _temp3 = lineStart.ToString().Trim("\r\n \t".ToCharArray());
				if( _temp3.Length > 0 && _temp3.IndexOf(":") != -1)
				{
					HeaderItem _header = new HeaderItem(_temp3);
					result.Add(_header);
				}
			}
			return result;
		}

		/// <summary>
		/// Blocks until exactly count bytes have been consumed from the socket, calling
		/// ReceiveWithTimeout for whatever is still missing. Each call has its own timeout, so the
		/// total wait can exceed timeout seconds. For count 8 with reads of 3 and 5 bytes,
		/// remaining goes 8, 5, 0.
		/// </summary>
		private byte[] ReceiveExactly(int count)
		{
			byte[] buffer = new byte[count];
			int offset    = 0;
			int remaining = buffer.Length;
				
			do
			{
				int nRead = ReceiveWithTimeout(buffer, offset, remaining);
				remaining -= nRead;
				offset += nRead;
			}while(remaining > 0);

			return buffer;
		}

		/// <summary>
		/// Reads one HTTP response from the proxy: it peeks up to the blank line, parses the
		/// headers, then consumes exactly the header bytes plus the four-byte blank line so the
		/// socket is positioned after them. n_status is set from the token after the first space
		/// and stays 500 if that token is not a number; s_Response receives the header text without
		/// the blank line. With bReadContentNeeded, a Content-Length body is read and discarded so
		/// the next request on the same connection starts cleanly.
		/// </summary>
		private HeaderCollection ReadResponse(ref int n_status, ref string s_Response, bool bReadContentNeeded)
		{
			s_Response = "";	
			n_status = 500;
			string gs_Response  = ReceiveUntil("\r\n\r\n",true, true, true);
			// Character indexes equal byte indexes because ReceiveUntil decodes the peeked bytes
			// as ASCII, one character per byte.
			int g_Index         = gs_Response.IndexOf("\r\n\r\n");
			s_Response = gs_Response.Substring(0, g_Index);
			g_Index += "\r\n\r\n".Length;
			byte[] _b           = System.Text.Encoding.ASCII.GetBytes(s_Response);
			HeaderCollection headers = ParseHeaders(_b, 0);
			// For a 120-byte header block, the blank line is found at index 120 and 124 bytes are
			// consumed.
			ReceiveExactly(g_Index);
			g_Index             = gs_Response.IndexOf(" ");
			if(g_Index == -1)
			{
				throw new ProxyServerException(500, s_Response);
			}
			
			g_Index++;
			// For "HTTP/1.1 407 Proxy Authentication Required", the first space is at 8, so the
			// status text starts at 9 and ends at the next space at 12, giving 407.
			int statusEnd            = gs_Response.IndexOfAny(" \r\n".ToCharArray(),  g_Index);
			if( statusEnd == -1 )
			{
				throw new ProxyServerException(500, s_Response);			
			}

			string statusText        = gs_Response.Substring(g_Index, (statusEnd - g_Index));
			try
			{
				n_status         = int.Parse(statusText);
			}
			catch(Exception){}

			if( bReadContentNeeded )
			{
				g_Index = headers.SearchKey("Content-Length");
				if( g_Index >= 0)
				{
					int content_length = 0;
					try
					{
						content_length = int.Parse( ((HeaderItem)headers[g_Index]).HeaderValue);

					}
					catch(Exception)
					{
						// A Content-Length that is not an integer is treated as a failed proxy
						// response.
						throw new ProxyServerException(n_status,s_Response);
					}
					if( content_length > 0 )
					{
						ReceiveExactly(content_length);
					}
				}

			}
			return headers;
		}
		/// <summary>
		/// Opens a tunnel with an HTTP CONNECT request to server.Server:server.Port. If the proxy
		/// answers with a 4xx and offers authentication, the request is repeated with Basic or NTLM
		/// credentials. Only a final 200 counts as success; any other outcome throws
		/// ProxyServerException carrying the last status and header text.
		/// </summary>
		private void ConnectThroughHttpProxy(MailServer server, SocksProxyProtocol protocol, bool bReadContentNeeded, bool bClosed)
		{
			// host header
			StringBuilder _connect = new StringBuilder();

			_connect.Append( string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server,server.Port));
				_connect.Append("User-Agent: EAGetMail Client\r\n");
				_connect.Append( string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
				// add Content-Length: 0 for some proxy is necessary
				_connect.Append("Content-Length: 0\r\n");
				_connect.Append("Proxy-Connection: Keep-Alive\r\n");
			// s_temp is the request without the terminating blank line. Every authenticated retry
			// reuses it as a prefix, so only the Proxy-Authorization header is added.
			string s_temp   = _connect.ToString();
			_connect.Append("\r\n");
			Send(_connect.ToString());
			
			// Receive the first response
			
			int n_status                = 0;
			string s_Response           = "";
			HeaderCollection _hds       = ReadResponse(ref n_status, ref s_Response, true);
			m_conversation.Append(s_Response);
			WriteLog(s_Response);

			if( n_status == 200 )
			{
				return; //rfc2817, section 3.2
			}
			
			// denied?
			if(server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
			{
				// No auth, so proxy server denied it!
				throw new ProxyServerException(n_status, s_Response);
			}

			// denied
			if( n_status < 400 ||
				n_status >= 500 )
			{
				// Only a 4xx status can lead to an authentication attempt; 1xx, 2xx other than
				// 200, 3xx and 5xx end here.
				throw new ProxyServerException(n_status, s_Response);
			}
			
			int n_items      = _hds.Count;
			
			// Try to detect proxy authentication
			bool found       = false;
			string s_auth_methods = "";
			int counter      = 0;
			HeaderItem headeritem;
			// Every Proxy-Authenticate value is collected and followed by a space, so after
			// upper-casing a bare "NTLM" value still matches "NTLM " below.
			for( counter = 0;counter < n_items; counter++ )
			{
				headeritem = (HeaderItem)_hds[counter];
				if( string.Compare("Proxy-Authenticate", headeritem.HeaderKey, true) == 0 )
				{
					s_auth_methods += headeritem.HeaderValue;
					s_auth_methods += " ";
					found = true;
				}
			}
			if( !found )
			{
				throw new ProxyServerException(n_status, s_Response);			
			}

			s_auth_methods = s_auth_methods.ToUpper();
			// Support two method: 1) basic, 2) NTLM
						
			// Check connection, if it closed after last response, then reconnect
			int n_temp = _hds.SearchKey("Proxy-Connection");
			if( n_temp == -1)
				n_temp = _hds.SearchKey("Connection");
			if( n_temp != -1)
			{
				// If the proxy says it will close the connection after this response, the socket
				// is closed and reopened before the credentials are sent.
				string proxy_conn_str = ((HeaderItem)_hds[n_temp]).HeaderValue.Trim(":; \r\n\t".ToCharArray());
				if( string.Compare(proxy_conn_str, "Close", true) == 0 )
				{
					Close();
					ConnectToProxy( server, server.ProxyProtocol, server.SocksProxyPort );
				}
			}

			// Basic is used when both schemes are offered, because it is checked first.
			if(s_auth_methods.IndexOf("BASIC ")>= 0)
			{
				// basic Authentication
				byte[] credentials  = new byte[server.SocksProxyUser.Length+
				                     server.SocksProxyPassword.Length+1];
				Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(server.SocksProxyUser), 0, credentials, 0,
					server.SocksProxyUser.Length);
				// 58 is the colon separating user and password, and the byte counts use string
				// lengths, which equal the ASCII byte counts. For user "a" and password "b", the
				// bytes are a:b, sent as YTpi.
				credentials[server.SocksProxyUser.Length] = ((byte)(58));

				Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(server.SocksProxyPassword), 0, 
					credentials, server.SocksProxyUser.Length+1, server.SocksProxyPassword.Length);
				_connect = new StringBuilder();
				_connect.Append(s_temp);
				_connect.Append(string.Format("Proxy-Authorization: Basic {0}\r\n", 
					Convert.ToBase64String(credentials)));
				_connect.Append("\r\n");

				// m_previousCommand keeps the last request sent, including the encoded
				// credentials.
				m_previousCommand = _connect.ToString();
				
				Send(m_previousCommand);
				_hds = ReadResponse(ref n_status, ref s_Response, true);
				m_conversation.Append(s_Response);
				WriteLog(s_Response);
				if(n_status != 200)
				{
					throw new ProxyServerException(n_status, s_Response);			
				}
			}
			else if(s_auth_methods.IndexOf("NTLM ") >= 0 )
			{
				// NTLM runs three legs on the same connection: an initial token from SSPI, the
				// proxy's 4xx challenge in Proxy-Authenticate, and a response token built from
				// that challenge, which must be answered with 200. The native allocations and SSPI
				// handles are released after the try block whether or not it failed, and any
				// exception is rethrown afterwards.
				IntPtr _method          = Marshal.StringToBSTR( "NTLM");
				IntPtr _outBuffer       = IntPtr.Zero;
				IntPtr _bUser           = IntPtr.Zero;
				IntPtr _bDomain         = IntPtr.Zero;
				IntPtr _bToken          = IntPtr.Zero;
				IntPtr _bPassword       = IntPtr.Zero;
				SspiNative.NtlmCredentialHandle _auth;
				_auth                   = new SspiNative.NtlmCredentialHandle();
				_auth.m_hasCredHandle       = false;
				_auth.m_hasContext          = false;
				_auth.m_isAuthenticated     = false;
				Exception exp           = null;
				try
				{
					IntPtr _SecurityFunctionTableA = IntPtr.Zero;
					// The package info's cbMaxToken sizes the single output buffer used for both
					// tokens; the info block itself is freed right after it is read.
					if( SspiNative.QuerySecurityPackageInfoW(_method, ref _SecurityFunctionTableA) != SspiNative.NO_ERROR ) 
					{
						throw new Win32Exception();
					}
					
					SspiNative.SecPkgInfo _packageInfo = (SspiNative.SecPkgInfo)Marshal.PtrToStructure(_SecurityFunctionTableA, typeof(SspiNative.SecPkgInfo));
					uint _maxToken           = _packageInfo.cbMaxToken;
					_outBuffer               = Marshal.AllocHGlobal((int)_maxToken);
					SspiNative.FreeContextBuffer(_SecurityFunctionTableA);
					SspiNative.AuthIdentity _authIdentity = new SspiNative.AuthIdentity();
					_authIdentity.Flags = (uint)SspiNative.SEC_WINNT_AUTH_IDENTITY_UNICODE;

					string _proxyUser        = server.SocksProxyUser;
					string _proxyPassword    = server.SocksProxyPassword;
					string _proxyUsername    = "";
					string _proxyDomain      = "";
					n_temp                   = _proxyUser.IndexOfAny("\\/".ToCharArray());
					if( n_temp != -1)
					{
						_proxyDomain    = _proxyUser.Substring(0, n_temp);
						_proxyUsername  = _proxyUser.Substring(n_temp+1);
					}
					else
					{
						n_temp = _proxyUser.IndexOf("@");
						if( n_temp != -1)
						{
							_proxyUsername = _proxyUser.Substring(0, n_temp);
							_proxyDomain   = _proxyUser.Substring(n_temp+1);						
						}
						else
						{
							_proxyUsername  = _proxyUser;
							_proxyDomain    = "";
						}
					}

					_bUser                     = Marshal.StringToBSTR(_proxyUsername);
					_bDomain                   = _proxyDomain.Length == 0 ? IntPtr.Zero :
						Marshal.StringToBSTR(_proxyDomain);
					_bPassword                 = Marshal.StringToBSTR(_proxyPassword);

					_authIdentity.User         = _bUser;
					// The lengths are in characters, matching the Unicode flag set on the identity
					// above.
					_authIdentity.UserLength   = (uint)_proxyUsername.Length;
					_authIdentity.Domain       = _bDomain;
					_authIdentity.DomainLength = (uint)_proxyDomain.Length;
					_authIdentity.Password     = _bPassword;
					_authIdentity.PasswordLength = (uint)_proxyPassword.Length;
					
					bool _done     = false;

					// _forMax is in/out: it goes in as the output buffer's capacity and comes back
					// as the token length, which is why it is reset to the maximum before the
					// second call.
					uint _forMax               = _maxToken;

					// Call Sspi
					InitializeSecureContext(ref _auth, ref _authIdentity,IntPtr.Zero, 
						0, _outBuffer,ref _forMax,ref _done,_method);
					byte[] _outToken = new byte[_forMax];
					Marshal.Copy(_outBuffer, _outToken,0, (int)_forMax);
					
					_connect = new StringBuilder();
					_connect.Append(s_temp);
					_connect.Append(string.Format("Proxy-Authorization: NTLM {0}\r\n", 
						Convert.ToBase64String(_outToken)));
					_connect.Append("\r\n");
					m_previousCommand = _connect.ToString();
					Send(m_previousCommand);
					
					_hds = ReadResponse(ref n_status, ref s_Response, true);
					if( n_status < 400 || n_status >= 500 )
					{
						throw new ProxyServerException(n_status, s_Response);
					}

					n_temp = _hds.SearchKey("Proxy-Authenticate");
					if( n_temp < 0 )
					{
						throw new ProxyServerException(n_status, s_Response);							
					}
					string _challenge   = ((HeaderItem)_hds[n_temp]).HeaderValue.Trim("\r\n \t".ToCharArray());
					if( string.Compare(_challenge, 0,"NTLM", 
						0, "NTLM".Length, true) == 0)
					{
						// The header value has the form "NTLM <base64>"; the scheme name is
						// stripped case-insensitively before the challenge is decoded.
						_challenge  = _challenge.Substring("NTLM".Length).Trim("\r\n \t".ToCharArray());
					}
					
					byte[] _b         = Convert.FromBase64String(_challenge);
					_bToken           = Marshal.AllocHGlobal(_b.Length);
					Marshal.Copy(_b, 0, _bToken,_b.Length);
					_forMax           = _maxToken;
					InitializeSecureContext(ref _auth, ref  _authIdentity,
						_bToken,(uint)_b.Length, _outBuffer,ref _forMax,ref _done,
						_method);
					
					_outToken = new byte[_forMax];
					Marshal.Copy(_outBuffer, _outToken,0, (int)_forMax);

					_connect = new StringBuilder();
					_connect.Append(s_temp);
					_connect.Append(string.Format("Proxy-Authorization: NTLM {0}\r\n", 
						Convert.ToBase64String(_outToken)));
					_connect.Append("\r\n");
					m_previousCommand = _connect.ToString();
					
					Send(m_previousCommand);
					_hds = ReadResponse(ref n_status, ref s_Response, true);
					if(n_status != 200)
					{
						throw new ProxyServerException(n_status, s_Response);					
					}
				}
				catch(Exception e)
				{
					exp                     = e;
				}

				if(_bToken != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(_bToken);
					_bToken                 = IntPtr.Zero;
				}
				
				if(_bPassword != IntPtr.Zero)
				{
					Marshal.FreeBSTR( _bPassword);
					_bPassword              = IntPtr.Zero;
				}

				if(_bDomain != IntPtr.Zero)
				{
					Marshal.FreeBSTR(_bDomain);
					_bDomain                = IntPtr.Zero;
				}
				
				if(_bUser != IntPtr.Zero)
				{
					Marshal.FreeBSTR(_bUser);
					_bUser                  = IntPtr.Zero;
				}
				
				if(_outBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(_outBuffer);
					_outBuffer              = IntPtr.Zero;
				}

				// The context and credential handles are released only if InitializeSecureContext
				// recorded that it created them.
				if(_auth.m_hasContext)
				{
					SspiNative.DeleteSecurityContext(ref _auth.m_secCtxHandle);
					_auth.m_hasContext      = false;
				}

				if(_auth.m_hasCredHandle)
				{
					SspiNative.FreeCredentialsHandle(ref _auth.m_credHandle);
					_auth.m_hasCredHandle   = false;
				}

				if(_method != IntPtr.Zero)
				{
					Marshal.FreeBSTR(_method);
					_method                 = IntPtr.Zero;
				}
				
				if(exp != null)
					throw exp;
			}
			else
			{
				// None of the offered schemes is Basic or NTLM, so authentication cannot proceed.
				throw new ProxyServerException(n_status, s_Response);	
			}
		}
	}
}
