/*
 * Holds the types MailClient uses around its transfers. PostRequest sends an XML body with HTTP
 * POST and waits for the reply, polling every 100 ms so RaiseEvents can run while asynchronous
 * callbacks fill a TransferState. One TransferState carries the request body through the
 * request-stream phase, and a second collects the response bytes and any error, which PostRequest
 * rethrows. IDLEAsyncResult repeats RunIdle calls on a worker thread and signals its wait handle
 * and callback when they stop. The exception classes carry server or proxy error codes and
 * messages, and MailReport exposes delivery-report fields.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Text;


namespace EAGetMail
{
	public sealed partial class MailClient
	{	
		/// <summary>
		/// Bit flags that PostRequest tests with &amp;. The named aliases map request kinds onto
		/// these three bits: Upload equals SendDataStream, Login equals Connected, and several
		/// names share the value 0.
		/// </summary>
		private enum RequestKind
		{
			None = 0,
			Connected = 1,
			SendDataStream = 2,
			ReceiveDataStream = 4,
			Connect = None,
			Normal = None,
			Login = Connected,
			Upload = SendDataStream,
			Download = ReceiveDataStream,
			ms_exchange_2007 = None,
			ms_exchange_2007_upload = SendDataStream,
			ms_webdav_dasl = ReceiveDataStream
		}




		/// <summary>
		/// Returns the response body decoded as UTF-8. The flags choose whether the sent body and
		/// the received text are logged in full or only as a count. A non-null respheader receives
		/// every response header plus a status-code line.
		/// </summary>
		private string PostRequest(string szUrl, string szUser, string szPassword, byte[]data, RequestKind flags, MailInfo info, HeaderCollection respheader)
		{
			try
			{
				HttpWebRequest request7;
				
				request7 = WebRequest.Create(szUrl) as HttpWebRequest;

				// A global validation callback is installed only when none is set, so an existing
				// process-wide callback is left in place. The callback installed here accepts a
				// certificate only when there are no SSL policy errors.
				RemoteCertificateValidationCallback svc = System.Net.ServicePointManager.ServerCertificateValidationCallback;

				if ( acceptAllCertificates == null)
				{
					acceptAllCertificates = new RemoteCertificateValidationCallback( MailClient.AllowAnyCertificate );
				}

				if ( svc == null )
				{
					System.Net.ServicePointManager.ServerCertificateValidationCallback = acceptAllCertificates;
				}

				string m_user = szUser;
				string m_pwd = szPassword;
				string m_domain = "";

				// A user such as DOMAIN\name is split at the first backslash into domain "DOMAIN"
				// and user "name". Without a backslash the domain stays empty and a two-part
				// credential is used.
				int domainPos = m_user.IndexOf("\\");
				if ( domainPos != -1 )
				{
					m_domain = m_user.Substring(0,domainPos);
					m_user = m_user.Substring(domainPos + 1);
				}

				

				if( m_domain.Length == 0 )
				{
					request7.Credentials = new NetworkCredential(m_user,m_pwd);
				}
				else
				{
					request7.Credentials = new NetworkCredential(m_user,m_pwd,m_domain);
				}

				
				if( m_domain.Length == 0 )
				{
					request7.Credentials = new NetworkCredential(m_user,m_pwd);
				}
				else
				{
					request7.Credentials = new NetworkCredential(m_user,m_pwd,m_domain);
				}



				
				request7.Method = "POST";
				request7.ContentType = "text/xml";
				// The body's length is declared before the body is written, and the body reaches
				// the request-stream callback inside the TransferState.
				request7.ContentLength = data.Length;

				TransferState post;
				
				post = new TransferState(this,request7,data);

				
				if(!InIdle)
				{
					m_conversation.Append("\r\nSend data\r\n");
					this.WriteLog("\r\nSend data data\r\n");
				}

				string sz = "";

				// With SendDataStream set, only the size is logged, e.g. "[Data Stream 2048]" for
				// a 2048-byte body. Otherwise the body is decoded as UTF-8 and logged whole.
				if ((flags & RequestKind.SendDataStream) == RequestKind.SendDataStream)
				{
					sz = string.Format("[Data Stream {0}]\r\n", data.Length);
				}
				else
				{
					sz = Encoding.UTF8.GetString(data, 0, data.Length);
					sz+="\r\n";
				}

				if(!InIdle)
				{
					m_conversation.Append(sz);
					this.WriteLog(sz);
				}

				request7.BeginGetRequestStream( new AsyncCallback(OnGetRequestStream), post);

				// WaitOne with a 100 ms timeout returns false until the callback signals the
				// state. RaiseEvents therefore runs about ten times a second while the request
				// stream is handled, and once more after it finishes.
				while( !post.AsyncWaitHandle.WaitOne(100, false) )
				{
					RaiseEvents(flags, post, request7);
				}
				
				RaiseEvents(flags, post, request7);

				// An error recorded during the request-stream phase stops the call here, before
				// any response is requested.
				if( post.error != null )
					throw( post.error );

				TransferState state2 = new TransferState(this, request7, null);

				state2.mailInfo = info;
				
				
				if(!InIdle)
				{
					m_conversation.Append("\r\nReady to get data\r\n");
					this.WriteLog("\r\nReady to get data\r\n");
				}
				
				request7.BeginGetResponse( new AsyncCallback(OnGetResponse), state2 );
				
				// Only the ReceiveDataStream bit carries into the response phase, so an upload's
				// SendDataStream bit does not reach RaiseEvents while waiting for the reply.
				RequestKind flags1;
				flags1 = RequestKind.None;
					
				if((flags & RequestKind.ReceiveDataStream) == RequestKind.ReceiveDataStream )
				{
					flags1 = RequestKind.ReceiveDataStream;
				}
				
				while( !state2.AsyncWaitHandle.WaitOne(100, false) )
				{
					RaiseEvents(flags1, state2, request7);
				}
				RaiseEvents(flags1, state2, request7);
				// The response is closed and cleared before its error is checked, so it is
				// released even when the transfer failed.
				if ( state2.response != null)
				{
					if ( respheader != null)
					{
						for( int i = 0; i < state2.response.Headers.Count; i++)
						{
							respheader.Add( state2.response.Headers.GetKey(i), state2.response.Headers.Get(i));
						}
						// The status code is added as one more entry in the form
						// "HTTP-Response-Code: OK".
						respheader.Add(string.Format("HTTP-Response-Code: {0}", state2.response.StatusCode));
					}

					state2.response.Close();
					state2.response = null;
				}

				if( state2.error != null )
					throw( state2.error );

				sz = "";

				if(((RequestKind.ReceiveDataStream & flags) == RequestKind.ReceiveDataStream ) || this.headersOnly )
				{
					// The logged count is the number of decoded characters, not the number of
					// bytes received.
					sz = string.Format("[Data Stream {0} Received]\r\n", state2.ResponseText.Length);
				}
				else
				{
					sz = state2.ResponseText;
					sz+="\r\n";
				}
					
				if(!InIdle)
				{
					m_conversation.Append(sz);
					this.WriteLog(sz);
				}
				
				return state2.ResponseText;
			}
			catch( Exception ex )
			{
				// Every failure is written to the conversation and the log, and headersOnly is
				// reset before the exception reaches the caller.
				m_conversation.Append(ex.ToString());
				this.WriteLog(ex.ToString());
				headersOnly = false;
				throw ex;
			}
		}
		
		/// <summary>
		/// Despite their names, each of these three callbacks accepts a certificate only when
		/// validation reported no policy errors.
		/// </summary>
		private static bool IgnoreCertificateErrors(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			return errors == SslPolicyErrors.None;
		}

		private static bool TrustAllCertificates(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			return errors == SslPolicyErrors.None;
		}

		private static bool AllowAnyCertificate(object c, X509Certificate v, X509Chain h, SslPolicyErrors errors)
		{
			return errors == SslPolicyErrors.None;
		}

		

		/// <summary>
		/// Each handler receives cancel by reference, so a value it sets is visible to the code
		/// that raised the event.
		/// </summary>
		public delegate void OnAuthorizedEventHandler(object sender, ref bool cancel);
		
		public delegate void OnConnectedEventHandler(object sender, ref bool cancel);
		
		public delegate void OnIdleEventHandler(object sender, ref bool cancel);
		
		public delegate void OnQuitEventHandler(object sender, ref bool cancel);
		
		public delegate void OnReceiveResponseEventHandler(object sender, byte[] data, bool dataStream, ref bool cancel);
		
		public delegate void OnReceivingDataStreamEventHandler(object sender, MailInfo info, int received, int total, ref bool cancel);
		
		public delegate void OnSecuringEventHandler(object sender, ref bool cancel);
		
		public delegate void OnSendCommandEventHandler(object sender, byte[] data, bool dataStream, ref bool cancel);
		
		public delegate void OnSendingDataStreamEventHandler(object sender, int sent, int total, ref bool cancel);
	}

	/// <summary>
	/// Always reports the fixed message "Operation was cancelled!" whatever caused the stop.
	/// </summary>
	public class ClientTerminatedException : Exception
	{
		public ClientTerminatedException()
		{

		}
		public override string Message
		{
			get
			{
				return "Operation was cancelled!";
	
			}
		}
	}


	/// <summary>
	/// Carries a numeric proxy error code. Message returns the stored error text instead of the
	/// base exception message.
	/// </summary>
	public class ProxyServerException : Exception
	{
		protected int	m_errorCode;
		protected string	m_errorMessage="";


		public ProxyServerException(int errorCode,string errorMessage)
		{
			m_errorCode = errorCode;
			m_errorMessage = errorMessage;
		}

		public int ErrorCode
		{
			get
			{
				return m_errorCode; 
			}
			set
			{
				m_errorCode = value; 
			}
		}
		public override string Message
		{
			get{
				return m_errorMessage;
			}
		}
		
		public string ErrorMessage
		{
			get
			{
				return m_errorMessage; 
			}
			set
			{
				m_errorMessage = value; 
			}
		}
	}



	//Mail Server Exception
	public class MailServerException : Exception
	{
		/// <summary>
		/// The constructor does not set Server, PreviousCommand or Conversation. They stay null or
		/// empty until assigned through their properties.
		/// </summary>
		protected MailServer m_server;
		protected string m_errorCode="";
		protected string m_errorMessage="";
		protected string m_previousCommand="";
		protected string m_conversation="";

		public MailServerException(string errorCode,string errorMessage)
		{
			m_errorCode = errorCode;
			m_errorMessage = errorMessage;
		}

		public string ErrorCode
		{
			get
			{
				return m_errorCode; 
			}
			set
			{
				m_errorCode = value; 
			}
		}
		public override string Message
		{
			get{
				return m_errorMessage;
			}
		}
		
		public string ErrorMessage
		{
			get
			{
				return m_errorMessage; 
			}
			set
			{
				m_errorMessage = value; 
			}
		}

		public string PreviousCommand
		{
			get
			{
				return m_previousCommand; 
			}
			set
			{
				m_previousCommand = value; 
			}
		}
		public MailServer Server
		{
			get
			{ 
				return m_server;
			}
			set
			{ 
				m_server = value;
			}
		}
		public string Conversation
		{
			get
			{ 
				return m_conversation;
			}
			set
			{ 
				m_conversation = value;
			}
		}
		
	}

	#region IDLE Async Result
	/// <summary>
	/// Completes only when the worker loop in ThreadProc ends. AsyncWaitHandle is completeSignal,
	/// and CompletedSynchronously is always false.
	/// </summary>
	public class IDLEAsyncResult : IAsyncResult
	{
		internal object asyncState = null;

		public object AsyncState
		{
			get
			{
				return asyncState;
			}
		}

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				return completeSignal;
			}
		}

		public bool CompletedSynchronously
		{
			get
			{
				return false;
			}
		}

		public bool IsCompleted
		{
			get
			{
				return m_completed;
			}
		}

		internal Exception asyncException = null;
		internal MailClient client;
		internal ManualResetEvent completeSignal = new ManualResetEvent(false);
		internal string serverId = "";
		internal string tag = "";
		internal DateTime lastActivity = DateTime.Now;
		/// <summary>
		/// The default of 60 is replaced in the constructor by the client's Timeout.
		/// </summary>
		private int m_Timeout = 60;
		internal int maxIdleSeconds = 600;
		internal int mailCount;
		internal ManualResetEvent waitSignal = new ManualResetEvent(false);


		internal bool stopRequested = false;
		internal bool isPolling = false;
		internal bool isStopping = false;

		protected bool m_completed = false;
		protected event AsyncCallback m_callback;

		public IDLEAsyncResult(MailClient oClient, AsyncCallback callback, object state, string szId, int mailcount, string water)
		{
			client = oClient;
			asyncState = state;
			m_callback = callback;
			serverId = szId;
			m_Timeout = client.Timeout;
			mailCount = mailcount;
			this.tag = water;
		}


		#region  run new thread
		//the new thread will run this function
		protected internal void ThreadProc()
		{
			try
			{
				client.InIdle = true;
				this.lastActivity = DateTime.Now;
				// lastSent starts an hour back, so the first pass calls RunIdle at once. After
				// that, RunIdle runs at most every 3 seconds, checked in 100 ms sleeps, unless
				// stopRequested skips the wait.
				DateTime lastSent = DateTime.Now.AddHours(-1);
				while(true)
				{
					if( (DateTime.Now.Subtract(lastSent).TotalSeconds < 3) && (!stopRequested) )
					{
						Thread.Sleep(100);
					}
					else
					{
						// A false return from RunIdle ends the loop and leads to normal
						// completion.
						if ( !client.RunIdle(this) )
							break;
						else
							lastSent = DateTime.Now;
					}	
				}

				client.InIdle = false;	
				m_completed = true;

				completeSignal.Set();
				if( m_callback != null )
					m_callback(this);
			}
			catch(Exception e)
			{
				// An exception raised after a stop request is dropped, so the stop is reported as
				// normal completion with no asyncException.
				if(!stopRequested)
					asyncException = e;

				m_completed = true;
				completeSignal.Set();
				if( m_callback != null )
					m_callback(this);
			}
			// InIdle is also cleared here, after the catch block, so it ends false on both paths.
			client.InIdle = false;
		}	

		#endregion
	}
	
	#endregion 
	/// <summary>
	/// Shared between PostRequest and the asynchronous callbacks. Request data goes in through
	/// m_data, and the response bytes, bytesRead, error and wait event come back out.
	/// </summary>
	internal class TransferState
	{
		public const int BufferSize = 8192;

		public HttpWebResponse response;
		public HttpWebRequest request;

		public byte[]	m_data ;
		public Stream requestStream;
		public Stream responseStream;
		public int bytesRead;

		protected internal Exception error = null;

		public MailClient owner;

		public int startIndex;
		public int chunkSize;

		public MailInfo mailInfo;

		public bool isReceiving = false;

		public bool isComplete = false;
	
		protected internal ManualResetEvent asyncWaitEvent = new ManualResetEvent(false);
		/// <summary>
		/// Starts empty, so with bytesRead at 0, ResponseText is "" and ResponseBytes is a
		/// zero-length array.
		/// </summary>
		public byte[]	responseBuffer = new byte[0];
		public int maxBufferSize = 16384; //default 16K

		public TransferState(MailClient oClient, HttpWebRequest request, byte[] data )
		{
			this.request = request;
			m_data = data;
			owner = oClient;
		}

		public WaitHandle AsyncWaitHandle
		{
			get 
			{
				return asyncWaitEvent;
			}
		}
		
		public string ResponseText
		{
			get 
			{
				if( responseBuffer != null)
				{
					// Only the first bytesRead bytes are decoded. With a 16384-byte buffer and
					// bytesRead 300, the remaining 16084 bytes are ignored.
					return Encoding.UTF8.GetString(responseBuffer, 0, bytesRead);
				}
				else
				{
					return "";
				}
				
			}
		}

		public byte[] ResponseBytes
		{
			get 
			{
				// Returns a new array trimmed to bytesRead, so changes to it do not affect
				// responseBuffer.
				byte[] Body = new byte[bytesRead];
				System.Buffer.BlockCopy(responseBuffer, 0, Body, 0, bytesRead);
				
				return Body;
			}
		}

	}

	/// <summary>
	/// The public properties only read internal fields and have no setters, so only code in this
	/// assembly can fill a report.
	/// </summary>
	public sealed class MailReport
	{
		internal DeliveryReportType reportType;
		public DeliveryReportType ReportType
		{
			get{ return reportType;}
		}

		public HeaderCollection OriginalHeaders
		{
			get{ return originalHeaders;}
		}

		public string OriginalSender
		{
			get{ return originalSender;}
		}

		public string OriginalRecipient
		{
			get{ return originalRecipient;}
		}

		public string OriginalSubject
		{
			get{ return originalSubject;}
		}

		public string OriginalMessageID
		{
			get{ return originalMessageId;}
		}

		public string ErrCode
		{
			get{ return errorCode;}
		}

		public string ErrDescription
		{
			get{ return errorDescription;}
		} 

		public string ReportMTA
		{
			get{ return reportMta;}
		}  

		public MailReport()
		{

		}

		internal HeaderCollection originalHeaders = new HeaderCollection();
		internal string originalSender = "";
		internal string originalRecipient = "";
		internal string originalSubject = "";
		internal string originalMessageId = "";
		/// <summary>
		/// Until they are set, a report shows error code "500" and "unknown error", while the other
		/// text fields stay empty.
		/// </summary>
		internal string errorCode = "500";
		internal string errorDescription = "unknown error";
		internal string reportMta = "";
	}
}
