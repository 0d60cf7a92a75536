/*
 * Carries the client's byte traffic and drives the Windows SSPI security handshakes. Outgoing text
 * becomes ASCII bytes, which are sent in chunks with logging and cancellation callbacks. Replies
 * are read until a terminator or a tagged line, and their status word is parsed one way for POP3
 * and another for the tagged protocol. InitializeSspi acquires SChannel credentials,
 * NegotiateAuthentication sends the first token, and ReceiveHandshakeData loops until the context
 * completes, leaving any surplus bytes in pendingBytes for ReceiveData. Once the authenticated
 * field is set, SendBytes and ReceiveData switch to EncryptData and DecryptData.
 */
using System;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace EAGetMail
{
    public sealed partial class MailClient
	{
		/// <summary>
		/// Runs one step of a security-context exchange against a credential the caller holds
		/// across calls. On the first call it acquires a credential handle for the named package
		/// from identity and passes no input token. Later calls pass the stored context and the
		/// caller's inputToken. The token produced is written into the caller's outputToken buffer:
		/// outputLength gives its capacity on entry and the bytes written on return. completed is
		/// false while the package asks for another round.
		/// </summary>
		private void InitializeSecureContext(ref SspiNative.NtlmCredentialHandle credential, ref SspiNative.AuthIdentity identity, IntPtr inputToken, uint inputLength, IntPtr outputToken, ref uint outputLength, ref bool completed, IntPtr packageName)
		{
			IntPtr outputBufferPtr = IntPtr.Zero;
			IntPtr inputDescPtr = IntPtr.Zero;
			IntPtr inputBufferPtr = IntPtr.Zero;
			IntPtr outputDescPtr = IntPtr.Zero;
			bool deleteOld = true;
			int status = 0;
			// Scratch block passed as the expiry out-parameter to every SSPI call in this method;
			// it is freed after the catch, on both paths.
			IntPtr expiry = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
			Exception error = null;
			try
			{
				// m_isAuthenticated is only set at the end of a successful step, so on this path
				// it means a first round has already run.
				if (!credential.m_isAuthenticated)
				{
					IntPtr identityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
					Marshal.StructureToPtr(identity, identityPtr, deleteOld);
					status = SspiNative.AcquireCredentialsHandleW(IntPtr.Zero, packageName, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, identityPtr, IntPtr.Zero, IntPtr.Zero, ref credential.m_credHandle, expiry);
					// The identity is read back from unmanaged memory and that memory is freed
					// before the status is checked, so a failing acquire does not keep the block.
					identity = (SspiNative.AuthIdentity)Marshal.PtrToStructure(identityPtr, typeof(SspiNative.AuthIdentity));
					Marshal.FreeHGlobal(identityPtr);
					if (status < 0)
					{
						throw new Win32Exception(status);
					}
					credential.m_hasCredHandle = true;
				}
				SspiNative.SecBufferDesc outputDesc = default(SspiNative.SecBufferDesc);
				SspiNative.SecBuffer outputBuffer = default(SspiNative.SecBuffer);
				SspiNative.SecBufferDesc inputDesc = default(SspiNative.SecBufferDesc);
				SspiNative.SecBuffer inputBuffer = default(SspiNative.SecBuffer);
				uint contextAttributes = 0u;
				outputBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBuffer)));
				inputBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBuffer)));
				// No allocate-memory flag is requested, so SSPI fills the caller's buffer;
				// outputLength must already hold its size.
				outputBuffer.cbBuffer = outputLength;
				outputBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
				outputBuffer.pvBuffer = outputToken;
				Marshal.StructureToPtr(outputBuffer, outputBufferPtr, deleteOld);
				outputDesc.ulVersion = SspiNative.SECBUFFER_VERSION;
				outputDesc.cBuffers = 1u;
				outputDesc.pBuffers = outputBufferPtr;
				// The first round sends no server token, so the input descriptor stays zeroed and
				// IntPtr.Zero is passed in its place below.
				if (credential.m_isAuthenticated)
				{
					inputBuffer.cbBuffer = inputLength;
					inputBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
					inputBuffer.pvBuffer = inputToken;
					Marshal.StructureToPtr(inputBuffer, inputBufferPtr, deleteOld);
					inputDesc.ulVersion = 0u;
					inputDesc.cBuffers = 1u;
					inputDesc.pBuffers = inputBufferPtr;
				}
				inputDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
				Marshal.StructureToPtr(inputDesc, inputDescPtr, deleteOld);
				outputDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
				Marshal.StructureToPtr(outputDesc, outputDescPtr, deleteOld);
				uint contextRequirements = 0u;
				IntPtr contextPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityHandle)));
				// The existing context handle is marshalled in only on later rounds; the first
				// round passes IntPtr.Zero so a new context is created.
				if (credential.m_isAuthenticated)
				{
					Marshal.StructureToPtr(credential.m_secCtxHandle, contextPtr, deleteOld);
					credential.m_secCtxHandle = (SspiNative.SecurityHandle)Marshal.PtrToStructure(contextPtr, typeof(SspiNative.SecurityHandle));
				}
				SspiNative.SecurityHandle newContext = default(SspiNative.SecurityHandle);
				// Whatever handle comes back in newContext replaces the stored context, and it is
				// then used by CompleteAuthToken and by the next call.
				status = SspiNative.InitializeSecurityContextW(ref credential.m_credHandle, credential.m_isAuthenticated ? contextPtr : IntPtr.Zero, IntPtr.Zero, contextRequirements, 0u, SspiNative.SECURITY_NATIVE_DREP, credential.m_isAuthenticated ? inputDescPtr : IntPtr.Zero, 0u, ref newContext, outputDescPtr, ref contextAttributes, expiry);
				credential.m_secCtxHandle = newContext;
				Marshal.FreeHGlobal(contextPtr);
				if (status < 0)
				{
					throw new Win32Exception(status);
				}
				credential.m_hasContext = true;
				// Both complete-needed codes require CompleteAuthToken on the same output
				// descriptor before the token is sent.
				if (status == (int)SspiNative.SEC_I_COMPLETE_NEEDED || status == (int)SspiNative.SEC_I_COMPLETE_AND_CONTINUE)
				{
					status = SspiNative.CompleteAuthToken(ref credential.m_secCtxHandle, outputDescPtr);
					if (status < 0)
					{
						throw new Win32Exception(status);
					}
				}
				// SSPI rewrites cbBuffer with the real token size, so the length is read back from
				// unmanaged memory rather than from the local struct.
				outputDesc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(outputDescPtr, typeof(SspiNative.SecBufferDesc));
				outputBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(outputDesc.pBuffers, typeof(SspiNative.SecBuffer));
				outputLength = outputBuffer.cbBuffer;
				if (!credential.m_isAuthenticated)
				{
					credential.m_isAuthenticated = true;
				}
				// Both continue codes mean the peer must answer before the next call; any other
				// non-negative status ends the exchange.
				completed = (status != (int)SspiNative.SEC_I_CONTINUE_NEEDED && status != (int)SspiNative.SEC_I_COMPLETE_AND_CONTINUE);
			}
			catch (Exception ex)
			{
				error = ex;
			}
			// Cleanup runs after the catch so every allocation is released whether or not a step
			// threw; the saved exception is then rethrown.
			if (inputBufferPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(inputBufferPtr);
				inputBufferPtr = IntPtr.Zero;
			}
			if (inputDescPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(inputDescPtr);
				inputDescPtr = IntPtr.Zero;
			}
			if (outputBufferPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(outputBufferPtr);
				outputBufferPtr = IntPtr.Zero;
			}
			if (outputDescPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(outputDescPtr);
				outputDescPtr = IntPtr.Zero;
			}
			if (expiry != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(expiry);
				expiry = IntPtr.Zero;
			}
			if (error != null)
			{
				throw error;
			}
		}
		/// <summary>
		/// Returns initial plus whatever is received, stopping once the accumulated text ends with
		/// terminator. The first pass appends nothing, so an initial value that already ends with
		/// the terminator returns at once without reading. For example, initial "+OK\r\n" with
		/// terminator "\r\n" returns immediately.
		/// </summary>
		private string ReadUntilAfter(string terminator, string initial)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(initial);
			bool readMore = false;
			while (true)
			{
				string text = "";
				// readMore is false only on the first pass, which lets the terminator test run on
				// initial before any socket read.
				if (readMore)
				{
					byte[] data = ReceiveData();
					text = Encoding.ASCII.GetString(data, 0, data.Length);
				}
				readMore = true;
				builder.Append(text);
				if (builder.Length >= terminator.Length)
				{
					string tail = builder.ToString(builder.Length - terminator.Length, terminator.Length);
					if (string.Compare(tail, terminator) == 0)
					{
						break;
					}
				}
			}
			return builder.ToString();
		}
		/// <summary>
		/// Always performs at least one ReceiveData call. Only the end of the accumulated text is
		/// tested, so a chunk carrying the terminator followed by more bytes does not stop the
		/// loop.
		/// </summary>
		private string ReadUntil(string terminator)
		{
			StringBuilder builder = new StringBuilder();
			while (true)
			{
				byte[] data = ReceiveData();
				string text = Encoding.ASCII.GetString(data, 0, data.Length);
				builder.Append(text);
				// Until the text is at least as long as the terminator, no comparison is possible
				// and the loop keeps reading.
				if (builder.Length >= terminator.Length)
				{
					string tail = builder.ToString(builder.Length - terminator.Length, terminator.Length);
					if (string.Compare(tail, terminator) == 0)
					{
						break;
					}
				}
			}
			return builder.ToString();
		}
		/// <summary>
		/// Reads the server greeting and throws MailServerException with the reply text when it is
		/// not positive. For POP3 the reply's first character must be '+'. For other protocols the
		/// status word must start with OK, compared without regard to case.
		/// </summary>
		private void ExpectOkResponse(Exception error, string command, Exception innerError)
		{
			string status = "";
			string error_message = "";
			// The tag "*" makes ReadResponse wait, outside POP3, for a line starting with "*",
			// whose second word becomes the status.
			this.ReadResponse("*", ref status, ref error_message);
			int stampStart = error_message.IndexOf('<');
			// Keeps the span from the first '<' through the next '>', inclusive. For example, a
			// reply "+OK ready <1.2@host>" yields "<1.2@host>". With no '<' the timestamp becomes
			// empty.
			this.apopTimestamp = (stampStart == -1) ? "" : error_message.Substring(stampStart, error_message.IndexOf('>', stampStart) - stampStart + 1);
			if (this.m_server.Protocol == ServerProtocol.POP3)
			{
				// For POP3, ExtractStatusLine returns the whole line, so only its first character
				// is tested here.
				if (status[0] != '+')
				{
					throw new MailServerException("0", error_message);
				}
			}
			else
			{
				if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
				{
					throw new MailServerException("0", error_message);
				}
			}
		}
		/// <summary>
		/// Splits on spaces and tabs while keeping quoted, parenthesised, bracketed, braced and
		/// angle-bracketed groups as single tokens, each with its delimiters.
		/// </summary>
		private static string[] SplitArguments(string text)
		{
			return MailClient.SplitTokens(text, "\"([{<", "\")]}>", " \t");
		}
		/// <summary>
		/// Walks the text for separators and openers and collects trimmed, non-empty tokens. Null
		/// or empty text yields an empty array. Example for SplitArguments: a "b c" (d e) gives a,
		/// "b c" and (d e). A bracket of another kind inside a group does not open a new group,
		/// because the search narrows to the active pair.
		/// </summary>
		private static string[] SplitTokens(string text, string openers, string closers, string separators)
		{
			string[] result = new string[0];
			if (text == null)
			{
				return result;
			}
			if (text.Length == 0)
			{
				return result;
			}
			ArrayList tokens = new ArrayList();
			ByteCursor tokenStart = (ByteCursor)text;
			ByteCursor cursor = tokenStart.Copy();
			int depth = 0;
			// Outside a group, the scan stops at any separator or opener; inside one, it stops
			// only at that group's opener and closer.
			string searchChars = string.Format("{0}{1}", separators, openers);
			ByteCursor openerCursor = (ByteCursor)openers;
			ByteCursor separatorCursor = (ByteCursor)separators;
			byte openChar = 0;
			byte closeChar = 0;
			string enclosure = "";
			while ((cursor = cursor.IndexOfAny(searchChars)) != null)
			{
				ByteCursor opener = openerCursor.IndexOf(cursor.PeekByte());
				// An opener preceded by byte 92 is stepped over. Since '"' is in both lists, this
				// also covers a closing quote inside a quoted group.
				if (opener != null && cursor.Index > 0 && cursor.PeekByteAt(-1) == 92)
				{
					cursor = ByteCursor.Next(cursor);
				}
				else if (opener != null && enclosure.Length == 0)
				{
					openChar = cursor.PeekByte();
					// The closer sits at the same position in closers as the opener does in
					// openers, so '(' pairs with ')' and '<' with '>'.
					closeChar = Convert.ToByte(closers[ByteCursor.Distance(opener, openerCursor)]);
					searchChars = string.Format("{0}{1}", Convert.ToChar(openChar), Convert.ToChar(closeChar));
					enclosure = searchChars;
					cursor = ByteCursor.Next(cursor);
					depth++;
				}
				else
				{
					// The closer is tested first, so for quotes, where opener and closer are the
					// same byte, a second quote closes the group and does not nest.
					if (cursor.PeekByte() == closeChar)
					{
						depth--;
						cursor = ByteCursor.Next(cursor);
					}
					else
					{
						if (cursor.PeekByte() == openChar)
						{
							depth++;
							cursor = ByteCursor.Next(cursor);
						}
					}
					// A token ends only at depth zero, and only if the byte at the cursor is a
					// separator or 0. A group directly followed by other characters therefore
					// stays joined to them.
					if (depth <= 0)
					{
						if (cursor.PeekByte() == 0 || separatorCursor.IndexOf(cursor.PeekByte()) != null)
						{
							enclosure = "";
							searchChars = string.Format("{0}{1}", separators, openers);
							// The token spans from tokenStart up to, but not including, the
							// cursor, and is trimmed of whitespace and separators.
							string token = tokenStart.ToString(ByteCursor.Distance(cursor, tokenStart)).Trim(" \r\n\t".ToCharArray());
							token = token.Trim(separators.ToCharArray());
							if (token.Length > 0)
							{
								tokens.Add(token);
							}
							// A byte of 0 at the cursor ends the scan; tokenStart is cleared so
							// the block after the loop adds nothing.
							if (cursor.PeekByte() == 0)
							{
								tokenStart = null;
								break;
							}
							cursor = ByteCursor.Next(cursor);
							tokenStart = cursor.Copy();
						}
					}
				}
			}
			// Any text after the last separator, or an unclosed group, becomes the final token.
			if (tokenStart != null)
			{
				string lastToken = tokenStart.ToString().Trim(" \r\n\t".ToCharArray());
				lastToken = lastToken.Trim(separators.ToCharArray());
				if (lastToken.Length > 0)
				{
					tokens.Add(lastToken);
				}
			}
			int count = tokens.Count;
			result = new string[count];
			for (int i = 0; i < count; i++)
			{
				result[i] = (tokens[i] as string);
			}
			return result;
		}
		/// <summary>
		/// Asks the server to begin TLS and throws MailServerException unless it agrees. POP3 sends
		/// STLS and needs a '+' reply. Otherwise a tagged STARTTLS is sent and the tagged status
		/// must start with OK, compared here with case mattering.
		/// </summary>
		private void StartTls(Exception error, Exception innerError, Exception outerError, string command)
		{
			string status = "";
			string error_message = "";
			if (this.m_server.Protocol == ServerProtocol.POP3)
			{
				// m_previousCommand keeps the exact text sent, alongside the call to Send.
				this.m_previousCommand = string.Format("STLS\r\n", new object[0]);
				this.Send(this.m_previousCommand);
				this.ReadResponse("", ref status, ref error_message);
				if (status[0] != '+')
				{
					throw new MailServerException("0", error_message);
				}
			}
			else
			{
				// The tag is "A" plus the command number padded to four digits; for example, 7
				// gives "A0007 STARTTLS".
				string tag = string.Format("A{0}", this.NextCommandNumber().ToString("d4"));
				this.m_previousCommand = string.Format("{0} STARTTLS\r\n", tag);
				this.Send(this.m_previousCommand);
				this.ReadResponse(tag, ref status, ref error_message);
				if (string.Compare(status, 0, "OK", 0, "OK".Length) != 0)
				{
					throw new MailServerException("0", error_message);
				}
			}
		}
		/// <summary>
		/// Picks the status word out of a reply line. Empty input gives "-ERR" for POP3 and "BAD"
		/// otherwise. POP3 gets the line unchanged. For other protocols, an empty tag yields the
		/// first word, and a non-empty tag yields the second word: "A0007 OK done\r\n" gives "OK".
		/// A line with no whitespace, or an empty second word, gives "BAD".
		/// </summary>
		private string ExtractStatusLine(string tag, string line, object state, Exception error, object extra)
		{
			if (line.Length == 0)
			{
				if (this.m_server.Protocol == ServerProtocol.POP3)
				{
					return "-ERR";
				}
				return "BAD";
			}
			else
			{
				int index = 0;
				if (this.m_server.Protocol == ServerProtocol.POP3)
				{
					return line;
				}
				index = line.IndexOfAny(" \t\r\n".ToCharArray());
				if (index == -1)
				{
					return "BAD";
				}
				string status = "";
				// With no tag the first word is the status; if trimming leaves nothing, the whole
				// line is returned.
				if (tag.Length == 0)
				{
					status = line.Substring(0, index).TrimEnd(" \t\r\n".ToCharArray());
					if (status.Length == 0)
					{
						status = line;
					}
					return status;
				}
				// Skips the single whitespace character after the tag; the status runs to the next
				// whitespace or to the end of the line.
				index++;
				int start = index;
				index = line.IndexOfAny(" \t\r\n".ToCharArray(), start);
				if (index == -1)
				{
					status = line.Substring(start).TrimEnd(" \t\r\n".ToCharArray());
				}
				else
				{
					status = line.Substring(start, index - start).TrimEnd(" \t\r\n".ToCharArray());
				}
				if (status.Length == 0)
				{
					status = "BAD";
				}
				return status;
			}
		}
		/// <summary>
		/// Returns the last line of data as ASCII and sets lineStart to where it begins, but only
		/// when the final byte is 10; otherwise it returns an empty string and leaves lineStart
		/// unchanged. For example, with six bytes ending in 10 and another 10 at index 2, lineStart
		/// becomes 3 and the last three bytes are returned. A one-byte array skips the loop and
		/// returns an empty string.
		/// </summary>
		private string FindLastLineStart(int start, byte[] data, ref int lineStart)
		{
			if (data[data.Length - 1] != 10)
			{
				return "";
			}
			int length = data.Length;
			for (int i = length - 2; i >= start; i--)
			{
				if (data[i] == 10)
				{
					lineStart = i + 1;
					return Encoding.ASCII.GetString(data, lineStart, data.Length - lineStart);
				}
				// If no earlier byte 10 is found down to start, the line is taken to begin at
				// start itself.
				if (i == start)
				{
					lineStart = i;
					return Encoding.ASCII.GetString(data, lineStart, data.Length - lineStart);
				}
			}
			return "";
		}
		/// <summary>
		/// Fills status and response with the reply. For POP3, or when the tag is empty, one line
		/// is read and parsed. Otherwise lines are read until the last line of a chunk begins with
		/// the tag, compared without regard to case. response then holds every line read, including
		/// untagged ones.
		/// </summary>
		private void ReadResponse(string tag, ref string status, ref string response)
		{
			StringBuilder builder = new StringBuilder();
			status = "";
			response = "";
			if (tag.Length == 0 || this.m_server.Protocol == ServerProtocol.POP3)
			{
				builder.Append(this.ReadUntil("\n"));
				status = this.ExtractStatusLine(tag, builder.ToString(), null, null, null);
				response = builder.ToString();
				return;
			}
			while (true)
			{
				string text = this.ReadUntil("\n");
				builder.Append(text);
				int length = text.Length;
				// Scans backwards from before the final newline to find where the last line of
				// this chunk begins; only that line is checked against the tag.
				for (int i = length - 2; i >= 0; i--)
				{
					if (text[i] != '\n' && i != 0)
					{
						continue;
					}
					int startIndex = (i == 0) ? 0 : (i + 1);
					string lastLine = text.Substring(startIndex, text.Length - startIndex);
					if (string.Compare(lastLine, 0, tag, 0, tag.Length, true) == 0)
					{
						status = this.ExtractStatusLine(tag, lastLine, null, null, null);
						response = builder.ToString();
						return;
					}
					// The last line is not tagged, so the outer loop reads again. A one-character
					// chunk skips this scan and likewise reads again.
					break;
				}
			}
		}
		/// <summary>
		/// Encodes with ASCII, so any character outside that range is sent as '?'.
		/// </summary>
		public void Send(string data)
		{
			byte[] c = Encoding.ASCII.GetBytes(data);
			this.Send(c);
		}
		public void Send(byte[] data)
		{
			this.SendBytes(data);
		}
		/// <summary>
		/// Prepares a TLS client credential and then runs the whole handshake through
		/// NegotiateAuthentication. securingHandler may cancel first, which throws
		/// ClientTerminatedException. On success credentialsAcquired is true. Failures surface as
		/// Win32Exception after the expiry block is freed.
		/// </summary>
		private void InitializeSspi(object state, Exception error, Exception innerError)
		{
			bool cancel;
			if (this.securingHandler != null)
			{
				cancel = false;
				this.securingHandler(this, ref cancel);
				if (cancel)
				{
					throw new ClientTerminatedException();
				}
			}
			int status = 0;
			IntPtr expiry = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
			Exception failure = null;
			// Both flags are reset first, so a failure partway leaves them false.
			this.credentialsAcquired = false;
			this.isAuthComplete = false;
			bool deleteOld = true;
			try
			{
				// A certificate context, when set, is passed as the only client credential;
				// otherwise cCreds keeps whatever value credentialData already held.
				if (this.certificateSettings.Context != IntPtr.Zero)
				{
					this.credentialData.cCreds = 1u;
					this.credentialData.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
					Marshal.WriteIntPtr(this.credentialData.paCred, this.certificateSettings.Context);
				}
				this.credentialData.dwVersion = SspiNative.SCHANNEL_CRED_VERSION;
				// Enables TLS 1.0, 1.1 and 1.2 client protocols.
				this.credentialData.grbitEnabledProtocols = (SspiNative.SP_PROT_TLS1_CLIENT | SspiNative.SP_PROT_TLS1_1_CLIENT | SspiNative.SP_PROT_TLS1_2_CLIENT);
				this.credentialData.cMappers = 0u;
				this.credentialData.aphMappers = IntPtr.Zero;
				// Turns off default credentials and built-in server certificate validation, as the
				// two flag names state.
				this.credentialData.dwFlags = (SspiNative.SCH_CRED_NO_DEFAULT_CREDS | SspiNative.SCH_CRED_MANUAL_CRED_VALIDATION);
				IntPtr credentialPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.LoginState)));
				Marshal.StructureToPtr(this.credentialData, credentialPtr, deleteOld);
				IntPtr packagePtr = Marshal.StringToBSTR(SspiNative.UNISP_NAME);
				status = SspiNative.AcquireCredentialsHandleW(IntPtr.Zero, packagePtr, SspiNative.SECPKG_CRED_OUTBOUND, IntPtr.Zero, credentialPtr, IntPtr.Zero, IntPtr.Zero, ref this.credentialHandle, expiry);
				Marshal.FreeBSTR(packagePtr);
				// The credential structure is read back before its unmanaged copy is freed, so any
				// change made during the acquire is kept in credentialData.
				this.credentialData = (SspiNative.LoginState)Marshal.PtrToStructure(credentialPtr, typeof(SspiNative.LoginState));
				Marshal.FreeHGlobal(credentialPtr);
				if (status != (int)SspiNative.SEC_E_OK)
				{
					throw new Win32Exception(status);
				}
				this.credentialsAcquired = true;
			}
			catch (Exception ex)
			{
				failure = ex;
			}
			Marshal.FreeHGlobal(expiry);
			if (failure != null)
			{
				throw failure;
			}
			// Runs only after credentials were acquired, because a failure above rethrows first.
			this.NegotiateAuthentication();
		}
		/// <summary>
		/// Produces the first handshake token, with no server input and the server host as target
		/// name, and sends it raw. It then hands over to ReceiveHandshakeData. Any status other
		/// than continue-needed here throws Win32Exception.
		/// </summary>
		private void NegotiateAuthentication()
		{
			uint contextRequirements = 0u;
			uint contextAttributes = 0u;
			int status = 0;
			IntPtr expiry = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
			Exception error = null;
			bool deleteOld = true;
			try
			{
				IntPtr outputDescPtr = IntPtr.Zero;
				IntPtr outputBufferPtr = IntPtr.Zero;
				SspiNative.SecBufferDesc outputDesc = default(SspiNative.SecBufferDesc);
				SspiNative.SecBuffer outputBuffer = default(SspiNative.SecBuffer);
				outputBuffer.cbBuffer = 0u;
				outputBuffer.pvBuffer = IntPtr.Zero;
				outputBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
				outputBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBuffer)));
				Marshal.StructureToPtr(outputBuffer, outputBufferPtr, deleteOld);
				outputDesc.cBuffers = 1u;
				outputDesc.ulVersion = SspiNative.SECBUFFER_VERSION;
				outputDesc.pBuffers = outputBufferPtr;
				outputDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
				Marshal.StructureToPtr(outputDesc, outputDescPtr, deleteOld);
				// ISC_REQ_ALLOCATE_MEMORY makes SSPI allocate the output token, which is why it is
				// later released with FreeContextBuffer and not FreeHGlobal.
				contextRequirements = (SspiNative.ISC_REQ_SEQUENCE_DETECT | SspiNative.ISC_REQ_REPLAY_DETECT | SspiNative.ISC_REQ_CONFIDENTIALITY | SspiNative.ISC_REQ_EXTENDED_ERROR | SspiNative.ISC_REQ_ALLOCATE_MEMORY | SspiNative.ISC_REQ_STREAM);
				IntPtr targetName = Marshal.StringToBSTR(this.m_server.Server);
				status = SspiNative.InitializeSecurityContextW(ref this.credentialHandle, IntPtr.Zero, targetName, contextRequirements, 0u, SspiNative.SECURITY_NATIVE_DREP, IntPtr.Zero, 0u, ref this.securityContext, outputDescPtr, ref contextAttributes, expiry);
				Marshal.FreeBSTR(targetName);
				outputDesc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(outputDescPtr, typeof(SspiNative.SecBufferDesc));
				outputBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(outputDesc.pBuffers, typeof(SspiNative.SecBuffer));
				Marshal.FreeHGlobal(outputDescPtr);
				Marshal.FreeHGlobal(outputBufferPtr);
				outputDescPtr = IntPtr.Zero;
				outputBufferPtr = IntPtr.Zero;
				if (status != (int)SspiNative.SEC_I_CONTINUE_NEEDED)
				{
					throw new Win32Exception(status);
				}
				byte[] token = new byte[outputBuffer.cbBuffer];
				// The token is copied to managed memory before FreeContextBuffer, then sent
				// through SendChunks with logData false, so it is neither encrypted, logged nor
				// shown to handlers.
				if (outputBuffer.pvBuffer != IntPtr.Zero && outputBuffer.cbBuffer != 0u)
				{
					Marshal.Copy(outputBuffer.pvBuffer, token, 0, (int)outputBuffer.cbBuffer);
					SspiNative.FreeContextBuffer(outputBuffer.pvBuffer);
					this.SendChunks(token, false);
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}
			Marshal.FreeHGlobal(expiry);
			if (error != null)
			{
				throw error;
			}
			this.ReceiveHandshakeData(null);
		}
		/// <summary>
		/// Chooses the plain path, with logging, before the authenticated field is set, and
		/// EncryptData afterwards.
		/// </summary>
		private void SendBytes(byte[] data)
		{
			if (!this.authenticated)
			{
				this.SendChunks(data, true);
				return;
			}
			this.EncryptData(data);
		}
		/// <summary>
		/// Sends data in chunks of at most 8194 bytes, advancing by the byte count socket.Send
		/// reports for each call. With logData set, each chunk can be logged and offered to
		/// sendCommandHandler, and any handler can cancel by throwing ClientTerminatedException.
		/// For example, 20,000 bytes go out as 8194, 8194 and 3612 when each send is complete.
		/// </summary>
		private void SendChunks(byte[] data, bool logData)
		{
			int offset = 0;
			int remaining = data.Length;
			int maxChunkSize = 8194;
			int chunkSize = 0;
			int chunkCount = 0;
			while (remaining > 0)
			{
				if (remaining > maxChunkSize)
				{
					chunkSize = maxChunkSize;
				}
				else
				{
					chunkSize = remaining;
				}
				// Text logging happens only while isAuthenticated is false and outside idle mode.
				if (!this.isAuthenticated)
				{
					if (logData && !this.InIdle)
					{
						string text = Encoding.Default.GetString(data, offset, chunkSize);
						this.m_conversation.Append(text);
						this.WriteLog(text);
					}
				}
				// The handler sees a copy of the chunk before it is written, so a cancel here
				// stops the send before those bytes leave.
				if (this.sendCommandHandler != null)
				{
					if (logData && !this.InIdle)
					{
						byte[] chunk = new byte[chunkSize];
						Buffer.BlockCopy(data, offset, chunk, 0, chunkSize);
						bool cancel = false;
						this.sendCommandHandler(this, chunk, this.isAuthenticated, ref cancel);
						if (cancel)
						{
							throw new ClientTerminatedException();
						}
					}
				}
				int sent = this.socket.Send(data, offset, chunkSize, SocketFlags.None);
				// While isAuthenticated is set, logged data reports progress: each sent count is
				// added to bytesReceived and passed with totalBytes to sendingDataHandler.
				if (this.sendingDataHandler != null && logData && this.isAuthenticated)
				{
					this.bytesReceived += sent;
					bool cancelSending = false;
					this.sendingDataHandler(this, this.bytesReceived, this.totalBytes, ref cancelSending);
					if (cancelSending)
					{
						throw new ClientTerminatedException();
					}
				}
				else
				{
					if (this.sendingDataHandler != null && this.isAuthenticated && !logData && !this.InIdle && this.idleHandler != null)
					{
						bool cancelIdle = false;
						this.idleHandler(this, ref cancelIdle);
						if (cancelIdle)
						{
							throw new ClientTerminatedException();
						}
					}
				}
				// After every eleventh chunk the idle handler gets a chance to cancel; the counter
				// then restarts.
				chunkCount++;
				if (chunkCount > 10)
				{
					if (this.idleHandler != null && !this.InIdle)
					{
						bool cancelIdle = false;
						this.idleHandler(this, ref cancelIdle);
						if (cancelIdle)
						{
							throw new ClientTerminatedException();
						}
					}
					chunkCount = 0;
				}
				offset += sent;
				remaining -= sent;
			}
		}
		/// <summary>
		/// Returns the next non-empty block of received bytes. Plain mode returns just the bytes of
		/// the latest read. Once authenticated, it first consumes pendingBytes without reading the
		/// socket, and passes everything buffered so far to DecryptData. Before connectionReady the
		/// result is logged as text and passed to receiveResponseHandler, which may cancel.
		/// </summary>
		private byte[] ReceiveData()
		{
			int bufferSize = 131072;
			byte[] buffer = new byte[bufferSize + 1];
			int offset = 0;
			int length = 0;
			byte[] result = new byte[0];
			do
			{
				bool readSocket = true;
				// offset and length carry over between iterations, so when DecryptData returns
				// nothing, the next read appends to the bytes already buffered.
				if (this.authenticated && this.pendingBytes.Length > 0)
				{
					offset = this.pendingBytes.Length;
					length = this.pendingBytes.Length;
					Buffer.BlockCopy(this.pendingBytes, 0, buffer, 0, length);
					this.pendingBytes = new byte[0];
					readSocket = false;
				}
				int received = 0;
				if (readSocket)
				{
					// Reads at most the space left in the 131072-byte buffer after the bytes
					// already held.
					received = this.ReceiveWithTimeout(buffer, offset, bufferSize - length);
					offset += received;
					length += received;
				}
				if (this.authenticated)
				{
					result = this.DecryptData(buffer, length);
				}
				else
				{
					result = new byte[received];
					Buffer.BlockCopy(buffer, 0, result, 0, received);
				}
			}
			while (result.Length <= 0);
			// Logging and the response handler both stop once connectionReady is true or while
			// idle.
			if (!this.connectionReady && !this.InIdle)
			{
				string text = Encoding.Default.GetString(result, 0, result.Length);
				this.m_conversation.Append(text);
				this.WriteLog(text);
			}
			if (this.receiveResponseHandler != null && !this.connectionReady && !this.InIdle)
			{
				bool cancel = false;

				this.receiveResponseHandler(this, result, this.connectionReady, ref cancel);
				if (cancel)
				{
					throw new ClientTerminatedException();
				}
			}
			return result;
		}
		/// <summary>
		/// Feeds server bytes to InitializeSecurityContextW until the context completes, sending
		/// each output token back. SEC_E_INCOMPLETE_MESSAGE reads more and retries with all bytes
		/// received so far. Bytes SSPI reports as extra are either carried into the next round or,
		/// after SEC_E_OK, left in pendingBytes for ReceiveData. Unmanaged buffers are rebuilt on
		/// every pass and freed after the catch.
		/// </summary>
		private void ReceiveHandshakeData(object state)
		{
			bool deleteOld = true;
			int bufferSize = 131072;
			byte[] buffer = new byte[bufferSize + 1];
			uint contextRequirements = 0u;
			uint contextAttributes = 0u;
			int secBufferSize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
			int status = 0;
			IntPtr expiry = Marshal.AllocHGlobal(3 * Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
			Exception error = null;
			IntPtr tokenPtr = IntPtr.Zero;
			IntPtr inputBuffersPtr = IntPtr.Zero;
			IntPtr inputDescPtr = IntPtr.Zero;
			IntPtr outputBufferPtr = IntPtr.Zero;
			IntPtr outputDescPtr = IntPtr.Zero;
			contextRequirements = (SspiNative.ISC_REQ_SEQUENCE_DETECT | SspiNative.ISC_REQ_REPLAY_DETECT | SspiNative.ISC_REQ_CONFIDENTIALITY | SspiNative.ISC_REQ_EXTENDED_ERROR | SspiNative.ISC_REQ_ALLOCATE_MEMORY | SspiNative.ISC_REQ_STREAM);
			try
			{
				int received = 0;
				status = (int)SspiNative.SEC_I_CONTINUE_NEEDED;
				while (status == (int)SspiNative.SEC_I_CONTINUE_NEEDED || (status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE || status == (int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS))
				{
					// A socket read happens on the first pass, after a round used all its input,
					// and on an incomplete message; extra bytes moved to the front skip the read.
					if (received == 0 || status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
					{
						int count = this.ReceiveWithTimeout(buffer, received, bufferSize - received);
						received += count;
					}
					if (tokenPtr != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(tokenPtr);
						tokenPtr = IntPtr.Zero;
					}
					tokenPtr = Marshal.AllocHGlobal(received);
					Marshal.Copy(buffer, 0, tokenPtr, received);
					SspiNative.SecBuffer inputBuffer = default(SspiNative.SecBuffer);
					inputBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
					inputBuffer.pvBuffer = tokenPtr;
					inputBuffer.cbBuffer = (uint)received;
					if (inputBuffersPtr != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(inputBuffersPtr);
						inputBuffersPtr = IntPtr.Zero;
					}
					// Two input buffers are used: the token holds every received byte, and the
					// empty second one is where SSPI reports unconsumed extra bytes.
					inputBuffersPtr = Marshal.AllocHGlobal(2 * secBufferSize);
					Marshal.StructureToPtr(inputBuffer, inputBuffersPtr, deleteOld);
					inputBuffer = default(SspiNative.SecBuffer);
					inputBuffer.BufferType = SspiNative.SECBUFFER_EMPTY;
					inputBuffer.pvBuffer = IntPtr.Zero;
					inputBuffer.cbBuffer = 0u;
					Marshal.StructureToPtr(inputBuffer, MailClient.OffsetPointer(inputBuffersPtr, secBufferSize), deleteOld);
					SspiNative.SecBufferDesc inputDesc = default(SspiNative.SecBufferDesc);
					inputDesc.cBuffers = 2u;
					inputDesc.pBuffers = inputBuffersPtr;
					inputDesc.ulVersion = SspiNative.SECBUFFER_VERSION;
					if (inputDescPtr != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(inputDescPtr);
						inputDescPtr = IntPtr.Zero;
					}
					inputDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
					Marshal.StructureToPtr(inputDesc, inputDescPtr, deleteOld);
					SspiNative.SecBufferDesc outputDesc = default(SspiNative.SecBufferDesc);
					SspiNative.SecBuffer outputBuffer = default(SspiNative.SecBuffer);
					outputBuffer.cbBuffer = 0u;
					outputBuffer.pvBuffer = IntPtr.Zero;
					outputBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
					if (outputBufferPtr != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(outputBufferPtr);
						outputBufferPtr = IntPtr.Zero;
					}
					outputBufferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBuffer)));
					Marshal.StructureToPtr(outputBuffer, outputBufferPtr, deleteOld);
					outputDesc.cBuffers = 1u;
					outputDesc.ulVersion = SspiNative.SECBUFFER_VERSION;
					outputDesc.pBuffers = outputBufferPtr;
					if (outputDescPtr != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(outputDescPtr);
						outputDescPtr = IntPtr.Zero;
					}
					outputDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
					Marshal.StructureToPtr(outputDesc, outputDescPtr, deleteOld);
					IntPtr contextPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecurityHandle)));
					// The current context goes in by pointer; the handle read back from that
					// pointer afterwards becomes securityContext.
					Marshal.StructureToPtr(this.securityContext, contextPtr, deleteOld);
					SspiNative.SecurityHandle newContext = default(SspiNative.SecurityHandle);
					status = SspiNative.InitializeSecurityContextW(ref this.credentialHandle, contextPtr, IntPtr.Zero, contextRequirements, 0u, SspiNative.SECURITY_NATIVE_DREP, inputDescPtr, 0u, ref newContext, outputDescPtr, ref contextAttributes, expiry);
					this.securityContext = (SspiNative.SecurityHandle)Marshal.PtrToStructure(contextPtr, typeof(SspiNative.SecurityHandle));
					Marshal.FreeHGlobal(contextPtr);
					// On a failure with extended-error output, the token SSPI produced is sent
					// before the exception below is thrown.
					if (status == (int)SspiNative.SEC_E_OK || status == (int)SspiNative.SEC_I_CONTINUE_NEEDED || (status < 0 && (contextAttributes & SspiNative.ISC_REQ_EXTENDED_ERROR) > 0u))
					{
						outputDesc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(outputDescPtr, typeof(SspiNative.SecBufferDesc));
						outputBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(outputDesc.pBuffers, typeof(SspiNative.SecBuffer));
						if (outputBuffer.cbBuffer > 0u && outputBuffer.pvBuffer != IntPtr.Zero)
						{
							byte[] token = new byte[outputBuffer.cbBuffer];
							Marshal.Copy(outputBuffer.pvBuffer, token, 0, (int)outputBuffer.cbBuffer);
							SspiNative.FreeContextBuffer(outputBuffer.pvBuffer);
							this.SendChunks(token, false);
						}
					}
					if (status == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
					{
						continue;
					}
					// Success sets isAuthComplete. Extra bytes are the tail of the buffer: with
					// 500 bytes received and 120 extra, pendingBytes gets bytes 380 to 499.
					if (status == (int)SspiNative.SEC_E_OK)
					{
						this.isAuthComplete = true;
						inputDesc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(inputDescPtr, typeof(SspiNative.SecBufferDesc));
						inputBuffersPtr = inputDesc.pBuffers;
						inputBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(MailClient.OffsetPointer(inputBuffersPtr, secBufferSize), typeof(SspiNative.SecBuffer));
						if (inputBuffer.BufferType == SspiNative.SECBUFFER_EXTRA && inputBuffer.cbBuffer > 0u)
						{
							this.pendingBytes = new byte[inputBuffer.cbBuffer];
							Buffer.BlockCopy(buffer, (int)(received - (long)inputBuffer.cbBuffer), this.pendingBytes, 0, (int)inputBuffer.cbBuffer);
							break;
						}
						this.pendingBytes = new byte[0];
						break;
					}
					else
					{
						if (status < 0)
						{
							throw new Win32Exception(status);
						}
						// Incomplete credentials are treated as continue; received is left
						// unchanged, so the same input is submitted again without a read.
						if (status == (int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS)
						{
							status = (int)SspiNative.SEC_I_CONTINUE_NEEDED;
						}
						else
						{
							inputDesc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(inputDescPtr, typeof(SspiNative.SecBufferDesc));
							inputBuffersPtr = inputDesc.pBuffers;
							inputBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(MailClient.OffsetPointer(inputBuffersPtr, secBufferSize), typeof(SspiNative.SecBuffer));
							if (inputBuffer.BufferType == SspiNative.SECBUFFER_EXTRA && inputBuffer.cbBuffer > 0u)
							{
								this.pendingBytes = new byte[inputBuffer.cbBuffer];
								Buffer.BlockCopy(buffer, (int)(received - (long)inputBuffer.cbBuffer), this.pendingBytes, 0, (int)inputBuffer.cbBuffer);
								// Extra bytes move to the start of the buffer and received shrinks
								// to their count, so the next round starts from them.
								received = (int)inputBuffer.cbBuffer;
								Buffer.BlockCopy(this.pendingBytes, 0, buffer, 0, received);
								this.pendingBytes = new byte[0];
							}
							else
							{
								received = 0;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}
			// Runs on success and on failure, freeing every unmanaged block before any saved
			// exception is rethrown.
			if (tokenPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(tokenPtr);
				tokenPtr = IntPtr.Zero;
			}
			if (inputBuffersPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(inputBuffersPtr);
				inputBuffersPtr = IntPtr.Zero;
			}
			if (inputDescPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(inputDescPtr);
				inputDescPtr = IntPtr.Zero;
			}
			if (outputDescPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(outputDescPtr);
				outputDescPtr = IntPtr.Zero;
			}
			if (outputBufferPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(outputBufferPtr);
				outputBufferPtr = IntPtr.Zero;
			}
			if (expiry != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(expiry);
				expiry = IntPtr.Zero;
			}
			if (error != null)
			{
				throw error;
			}
		}

		/// <summary>
		/// Reads and writes the timeout field directly; any value, including zero or a negative
		/// number, is stored as given.
		/// </summary>
		public int Timeout
		{
			get
			{
				return timeout;
			}
			set
			{
				timeout = value;
			}
		}
	}
}
