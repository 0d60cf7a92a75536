/*
 * Implements connection setup and login for a mail client that talks POP3 or IMAP4 over a socket,
 * or Exchange EWS or WebDAV over HTTP. Connect keeps a copy of the server settings and resets the
 * session flags. For the HTTP protocols it loads the folder tree and returns. Otherwise it opens
 * the socket and switches to TLS either before or after reading the greeting. It then logs in with
 * USER/PASS or LOGIN, APOP or CRAM-MD5, or NTLM through SSPI, raises the authorized event, and for
 * IMAP asks the server for its folder delimiter. Static helpers edit parenthesized flag lists and
 * convert folder names to and from IMAP modified UTF-7.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections;

namespace EAGetMail
{
    public sealed partial class MailClient
    {
        private const int BufferSize = 8194;
        private Socket socket = null;
        private IPEndPoint remoteEndPoint = null;
        private int timeout = 60;
        private int bytesReceived = 0;
        private int totalBytes = 0;
        private bool connectionActive = false;
        private bool connectionReady = false;
        private bool isAuthenticated = false;
        private bool folderSelected = false;
        private bool credentialsAcquired = false;
        private bool isAuthComplete = false;
        private bool authenticated = false;
        private int requestCounter = 0;
        private bool escapeBackslashes = false;
        private object m_tag = null;
        private bool foldersLoaded = false;
        /// <summary>
        /// Cleared at the start of every Connect call.
        /// </summary>
        internal bool InIdle = false;

        private OnConnectedEventHandler onConnected;
        private OnSendCommandEventHandler sendCommandHandler;
        private OnReceiveResponseEventHandler receiveResponseHandler;
        private OnIdleEventHandler idleHandler;
        private OnSendingDataStreamEventHandler sendingDataHandler;
        private OnAuthorizedEventHandler authorizedHandler;
        private OnSecuringEventHandler securingHandler;
        private OnQuitEventHandler quitHandler;
        private OnReceivingDataStreamEventHandler dataStreamHandler;

        /// <summary>
        /// The add and remove accessors are marked Synchronized, so subscribing and unsubscribing
        /// take a lock on this instance. The same pattern repeats for every event below.
        /// </summary>
        public event OnConnectedEventHandler OnConnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { onConnected += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { onConnected -= value; }
        }

        public event OnSendCommandEventHandler OnSendCommand
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sendCommandHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sendCommandHandler -= value; }
        }

        public event OnReceiveResponseEventHandler OnReceiveResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { receiveResponseHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { receiveResponseHandler -= value; }
        }

        public event OnIdleEventHandler OnIdle
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { idleHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { idleHandler -= value; }
        }

        public event OnSendingDataStreamEventHandler OnSendingDataStream
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sendingDataHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sendingDataHandler -= value; }
        }

        public event OnAuthorizedEventHandler OnAuthorized
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { authorizedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { authorizedHandler -= value; }
        }

        public event OnSecuringEventHandler OnSecuring
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { securingHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { securingHandler -= value; }
        }

        public event OnQuitEventHandler OnQuit
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { quitHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { quitHandler -= value; }
        }

        public event OnReceivingDataStreamEventHandler OnReceivingDataStream
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { dataStreamHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { dataStreamHandler -= value; }
        }

        private IDLEAsyncResult idleResult = null;
        /// <summary>
        /// Exposed as text through the Conversation property.
        /// </summary>
        private StringBuilder m_conversation = new StringBuilder();
        private string logFile = "";

        private SspiNative.LoginState credentialData = new SspiNative.LoginState();
        private SspiNative.SecurityHandle credentialHandle = new SspiNative.SecurityHandle();
        private SspiNative.SecurityHandle securityContext = new SspiNative.SecurityHandle();
        private ArrayList mailInfos = new ArrayList();
        /// <summary>
        /// Starts as INBOX and is what SelectedFolder reports.
        /// </summary>
        private string currentFolderPath = "INBOX";
        private string folderName = "INBOX";
        /// <summary>
        /// Starts as '/' and is replaced by the delimiter QueryFolderDelimiter reads from an IMAP
        /// server.
        /// </summary>
        private char m_delimiter = '/';
        private byte[] pendingBytes = new byte[0];
        /// <summary>
        /// Placeholder until Connect stores a copy of the caller's server. execCommand and
        /// QueryFolderDelimiter pick the protocol from this field.
        /// </summary>
        private MailServer m_server = new MailServer("", "", "", ServerProtocol.Pop3);
        /// <summary>
        /// Each login and command routine below stores the exact text it is about to send here
        /// before calling Send.
        /// </summary>
        private string m_previousCommand = "";
        /// <summary>
        /// Prepended to the password when the APOP digest is built in LoginApopOrCramMd5. It starts
        /// empty.
        /// </summary>
        private string apopTimestamp = "";
        /// <summary>
        /// NextCommandNumber increments before returning, so starting at 1 makes the first IMAP tag
        /// A0002.
        /// </summary>
        private int commandCounter = 1;
        private bool folderSelected2 = false;
        private bool headersOnly = false;
        private bool ewsPublicFolder = false;
        private bool ignoreIdleErrors = false;
        /// <summary>
        /// Reset to null by Connect before any protocol-specific work.
        /// </summary>
        private CookieCollection authCookies = null;

        private ArrayList allFolders = new ArrayList();
        private ArrayList rootFolders = new ArrayList();
        private GetMailInfosParamType getMailInfosParam = new GetMailInfosParamType();

        /// <summary>
        /// Holds the string passed to the constructor, which is handed to both license checks
        /// below.
        /// </summary>
        private string charset = "";
        private string responseBuffer = "";
        /// <summary>
        /// Fixed identifier passed unchanged to every CheckLicenseFormat call.
        /// </summary>
        private string productIdGuid = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";
        private string productVersionGuid = "{4F915954-0C01-4291-B9A3-472E4791871F}";
        /// <summary>
        /// Recomputed by each Mark* method. IsReadyToConnect only consults the trial check while
        /// this is false.
        /// </summary>
        private bool isReady = false;
        private bool isInitialized = false;
        private bool isCoreInitialized = false;
        private bool isProtocolInitialized = false;
        private bool isStreamInitialized = false;
        private bool isCertificateInitialized = false;
        private bool isSettingsInitialized = false;
        private bool isDisposed = false;
        private bool isConnectPending = false;
        private Certificate certificateSettings = new Certificate();

        private static RemoteCertificateValidationCallback defaultCertificateValidation;
        private static RemoteCertificateValidationCallback certificateCallback;
        private static RemoteCertificateValidationCallback acceptAllCertificates;

        /// <summary>
        /// The argument is stored and then checked through five Mark* steps, each followed by
        /// IsReadyToConnect. Only the fifth Mark* call sees all five flags set, so only the last
        /// few calls can pass true as the third argument of CheckLicenseFormat.
        /// </summary>
        public MailClient(string strLicFile)
        {
            charset = strLicFile;

            #region VerifyKey

            MarkCoreInitialized(true, null);
            IsReadyToConnect(null, null, false, null);

            MarkProtocolInitialized(true, false, null);
            IsReadyToConnect(null, null, false, null);

            MarkStreamInitialized(true, false, true, null);
            IsReadyToConnect(null, null, false, null);

            MarkCertificateInitialized(true, false, true, false, null);
            IsReadyToConnect(null, null, false, null);

            MarkSettingsInitialized(true, false, true, false, true, null);
            IsReadyToConnect(null, null, true, null);

            #endregion
        }

        /// <summary>
        /// Sets its flag once, then recomputes isReady by passing the combined state of all five
        /// flags to CheckLicenseFormat. Its parameters are not read. The four Mark* methods that
        /// follow differ only in which flag they set.
        /// </summary>
        private void MarkCoreInitialized(bool bValue, Exception e)
        {
            if (!isCoreInitialized)
                isCoreInitialized = true;

            isReady = MimeCodec.CheckLicenseFormat(charset, productIdGuid, isCoreInitialized && isProtocolInitialized && isStreamInitialized && isCertificateInitialized && isSettingsInitialized);
        }

        private void MarkProtocolInitialized(bool bValue, bool bCheck, Exception e)
        {
            if (!isProtocolInitialized)
                isProtocolInitialized = true;

            isReady = MimeCodec.CheckLicenseFormat(charset, productIdGuid, isCoreInitialized && isProtocolInitialized && isStreamInitialized && isCertificateInitialized && isSettingsInitialized);
        }

        private void MarkStreamInitialized(bool bValue, bool bCheck, bool flag, Exception e)
        {
            if (!isStreamInitialized)
                isStreamInitialized = true;

            isReady = MimeCodec.CheckLicenseFormat(charset, productIdGuid, isCoreInitialized && isProtocolInitialized && isStreamInitialized && isCertificateInitialized && isSettingsInitialized);
        }

        private void MarkCertificateInitialized(bool bValue, bool bCheck, bool flag, bool flag2, Exception e)
        {
            if (!isCertificateInitialized)
                isCertificateInitialized = true;

            isReady = MimeCodec.CheckLicenseFormat(charset, productIdGuid, isCoreInitialized && isProtocolInitialized && isStreamInitialized && isCertificateInitialized && isSettingsInitialized);
        }

        private void MarkSettingsInitialized(bool bValue, bool bCheck, bool flag, bool flag2, bool flag3, Exception e)
        {
            if (!isSettingsInitialized)
                isSettingsInitialized = true;

            isReady = MimeCodec.CheckLicenseFormat(charset, productIdGuid, isCoreInitialized && isProtocolInitialized && isStreamInitialized && isCertificateInitialized && isSettingsInitialized);
        }

        /// <summary>
        /// Calls CheckTrialExpiry only when all five flags are set and isReady is false. Otherwise
        /// it returns false without checking. None of its parameters are read.
        /// </summary>
        private bool IsReadyToConnect(object obj, Exception e, bool check, Exception e2)
        {
            if (isCoreInitialized && isProtocolInitialized && isStreamInitialized && isCertificateInitialized && isSettingsInitialized && !isReady)
                return MimeCodec.CheckTrialExpiry(charset, this.GetType());

            return false;
        }

        /// <summary>
        /// Returns the same Certificate instance on every call, so callers configure it in place.
        /// </summary>
        public Certificate ClientCertificate
        {
            get { return certificateSettings; }
        }

        /// <summary>
        /// Backed by dotStuffed, which defaults to true.
        /// </summary>
        public bool RemoveDoubleDot
        {
            get { return dotStuffed; }
            set { dotStuffed = value; }
        }
        private bool dotStuffed = true;

        public GetMailInfosParamType GetMailInfosParam
        {
            get { return getMailInfosParam; }
        }

        public string Conversation
        {
            get { return m_conversation.ToString();}
        }

        public object Tag
        {
            get { return m_tag;}
            set {m_tag = value;}
        }

        /// <summary>
        /// Backed by appendCrlfAfterCommand, which defaults to true.
        /// </summary>
        public bool CRLFAfterAppendCommand
        {
            get { return appendCrlfAfterCommand; }
            set { appendCrlfAfterCommand = value; }
        }
        private bool appendCrlfAfterCommand = true;

        public string SelectedFolder
        {
            get{return currentFolderPath;}
        }

        public string LogFileName
        {
            get{return logFile;}
            set{logFile = value;}
        }

        public bool _IMAP4UIDOnly
        {
            get { return imap4UidOnly; }
            set { imap4UidOnly = value; }
        }
        private bool imap4UidOnly = false;

        /// <summary>
        /// Adds v to a list such as "(\Seen)" and keeps the parentheses. For s "(\Seen)" and v
        /// "\Flagged", the trimmed body is "\Seen", a space and v are appended, and the result is
        /// "(\Seen \Flagged)". For s "" the result is "(\Flagged)". If ContainsToken already finds
        /// v, or v is empty, s is returned unchanged.
        /// </summary>
        private static string AppendToParenthesizedList(string s, string v, Exception e, Exception e1)
        {
            if (ContainsToken(s, v, null))
            {
                return s;
            }

            // Strips parentheses and spaces from both ends so the list body can be rebuilt and
            // wrapped once.
            string r = s.Trim("() ".ToCharArray());

            if (v.Length == 0)
            {
                return s;
            }

            if (r.Length > 0)
            {
                r += " ";
            }

            r += v;

            r = string.Format("({0})", r);
            return r;
        }

        /// <summary>
        /// Removes the first match of v from a parenthesized list, using the same candidate scan as
        /// ContainsToken. For s "(\Seen \Flagged)" and v "\Seen", the match is at index 1. The
        /// prefix "(" plus the remainder " \Flagged)" is trimmed to "\Flagged" and wrapped as
        /// "(\Flagged)". If there is no match, or v is empty, s is returned unchanged.
        /// </summary>
        private static string RemoveFromParenthesizedList(string s, string v, object o, Exception e)
        {
            string strResp = s;

            if (v.Length == 0)
            {
                return strResp;
            }

            // Candidate start characters are v's first character plus its lowercase form when that
            // is an ASCII capital, so IndexOfAny can jump straight to possible matches.
            string strSamll = "";
            char ch = v[0];
            strSamll += ch;
            
            if (ch >= 'A' && ch <= 'Z')
            {
                char ch1 = (char)(ch + ('a' - 'A'));
                strSamll += ch1;
            }

            int i = 0;
            while ((i = s.IndexOfAny(strSamll.ToCharArray(), i)) != -1)
            {
                // A candidate at the last index of s ends the scan.
                if (i >= s.Length - 1)
                    break;

                // Compares v.Length characters of s at i with v using the default
                // culture-sensitive, case-sensitive comparison. This is a substring match, so v is
                // also found at the start of a longer token.
                if (String.Compare(s, i, v, 0, v.Length) == 0)
                {
                    // Trailing spaces before the match are dropped so that no double space is left
                    // where v was.
                    strResp = s.Substring(0, i).TrimEnd(' ');
                    strResp += s.Substring(i + v.Length);
                    strResp = strResp.Trim("() ".ToCharArray());
                    strResp = string.Format("({0})", strResp);
                    return strResp;
                }
                i++;
            }

            return strResp;
        }

        /// <summary>
        /// Reports whether v occurs in s using the candidate-character scan and the comparison
        /// described in RemoveFromParenthesizedList. An empty v always yields false, which lets
        /// AppendToParenthesizedList reach its own empty check.
        /// </summary>
        private static bool ContainsToken(string s, string v, Exception e)
        {
            if (v.Length == 0)
            {
                return false;
            }

            string strSmall = "";
            char ch = v[0];
            strSmall += ch;
            
            if (ch >= 'A' && ch <= 'Z')
            {
                char ch1 = (char)(ch + ('a' - 'A'));
                strSmall += ch1;
            }

            int i = 0;
            while ((i = s.IndexOfAny(strSmall.ToCharArray(), i)) != -1)
            {
                if (i >= s.Length - 1)
                    break;

                if (String.Compare(s, i, v, 0, v.Length) == 0)
                {
                    return true;
                }
                i++;
            }
            return false;
        }

        /// <summary>
        /// Returns s unchanged when every character is in the safe set. Otherwise it encodes the
        /// whole string with .NET UTF-7 and maps '/' to ',' and '+' to '&amp;' to get IMAP modified
        /// UTF-7. For example, "Entwürfe" becomes UTF-7 "Entw+APw-rfe" and then "Entw&amp;APw-rfe".
        /// '&amp;' is not in the safe set, so callers split it out first.
        /// </summary>
        private static string EncodeModifiedUtf7(string s, Exception e)
        {            
           int n = s.Length;
           bool IllegalCharFound = false;           
           string strSafeChar =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 \t#$%^{}()!@.,;-_?*<>:+[]|=`~";

           //if string only have OK and modified UTF-7 characters, no need to do modified UTF-7
            for(int i = 0; i < n; i++)
            {
                char ch = s[i];
                if (strSafeChar.IndexOf(ch) == -1)
                {
                    IllegalCharFound = true;
                    break;
                }
            }


            if (!IllegalCharFound)
                return s;

            //encode using UTF-7
            byte[] bytes = Encoding.UTF7.GetBytes(s);
            n = bytes.Length;

            //convert to modified UTF-7 characters
            for (int i = 0; i < n; i++)
            { 
                if(bytes[i] == '/')
                    bytes[i] = (byte)',';
                else if (bytes[i] == '+')
                    bytes[i] = (byte)'&';
            }

            //the result String is US-ASCII
            return Encoding.ASCII.GetString(bytes, 0, bytes.Length);        
        }

        /// <summary>
        /// Builds a folder path for the server. The input is split at the delimiter and each
        /// segment is split at literal '&amp;'. Each piece goes through EncodeModifiedUtf7, and
        /// each '&amp;' is written as "&amp;-". With delimiter '/', "A&amp;B/Ünter" gives
        /// "A&amp;-B" for the first segment, then "/", then "&amp;ANw-nter" for the tail, so the
        /// result is "A&amp;-B/&amp;ANw-nter". Empty segments keep only their delimiter.
        /// </summary>
        private static string EncodeFolderPath(string strEncodedString, char delimiter)
        {        
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            int iStart = 0;
            int iEnd = 0;
            string strNeedDecode;
            
            while ((iEnd = strEncodedString.IndexOf(delimiter, iStart)) != -1)
            {
                strNeedDecode = strEncodedString.Substring(iStart, iEnd - iStart);

                if (strNeedDecode.Length > 0)
                {
                    int n1 = 0;
                    int n2 = 0;
                    // Each pass emits the text before one '&', then the "&-" escape, and moves
                    // past that '&'.
                    while ((n1 = strNeedDecode.IndexOf('&', n2)) != -1)
                    {
                        string N = strNeedDecode.Substring(n2, n1 - n2);
                        sb.Append( EncodeModifiedUtf7(N, null));
                        sb.Append( "&-");
                        
                        n1++;
                        n2 = n1;
                        
                        // A trailing '&' in the segment ends the loop, since nothing is left after
                        // it.
                        if(n2 >= strNeedDecode.Length)
                            break;
                    }

                    if (n2 < strNeedDecode.Length)
                    {
                        string rode = strNeedDecode.Substring(n2);
                        sb.Append(EncodeModifiedUtf7(rode, null));
                    }
                }
                
                // The delimiter is copied through as-is, so the path structure is preserved.
                sb.Append(delimiter);
                iEnd ++;
                iStart = iEnd;
                // A delimiter at the very end of the input leaves no tail to process below.
                if(iStart >= strEncodedString.Length)
                    break;
            }

            //the part after the last delimiter
            if ( iStart < strEncodedString.Length)
            {
                string strAllNeedDecode =  strEncodedString.Substring(iStart);
                
                if(strAllNeedDecode.Length > 0)
                {
                    int n1 = 0;
                    int n2 = 0;
                    while ((n1 = strAllNeedDecode.IndexOf('&', n2)) != -1)
                    {
                        string N = strAllNeedDecode.Substring(n2, n1 - n2);
                        sb.Append(EncodeModifiedUtf7(N, null));
                        sb.Append("&-");
                        n1 ++;
                        n2 = n1;
                    }

                    if (n2 < strAllNeedDecode.Length)
                    {
                        string rode =  strAllNeedDecode.Substring(n2);
                        sb.Append(EncodeModifiedUtf7(rode, null));
                    }
                }
            }

            return sb.ToString();        
        }

        /// <summary>
        /// Reverses modified UTF-7 in a folder name received from the server. Plain text is copied
        /// through and "&amp;-" becomes '&amp;'. A span from '&amp;' to the next '-' is rewritten
        /// to standard UTF-7 and decoded. For example, "Entw&amp;APw-rfe" yields "Entw", then "ü"
        /// from "+APw-", then "rfe". A null or empty input returns an empty string.
        /// </summary>
        private static string DecodeFolderName(string s, IntPtr i, object o)
        {
            StringBuilder sb = new StringBuilder();            
            if (s == null)            
                return sb.ToString();

            if (s.Length == 0)
                return sb.ToString();

            ByteCursor buffer = (ByteCursor)s;            
            ByteCursor buffer1 = buffer.Copy();
            
            while ((buffer = buffer1.IndexOf('&')) != null)
            {
                string str = buffer1.ToString(ByteCursor.Distance(buffer, buffer1));
                sb.Append(str);
                // Overwrites the '&' byte with 43 ('+') so that the span can be handed to
                // Encoding.UTF7 as standard UTF-7.
                buffer.SetCurrentByte(43);
                buffer = ByteCursor.Next(buffer);
                
                // 45 is '-'. "&-" is the escape for a literal '&', so the cursor skips both bytes
                // and scanning resumes after them.
                if(buffer.PeekByte() == 45)//'-'
                {
	    			buffer = ByteCursor.Next(buffer);
                    buffer1 = buffer.Copy();
					sb.Append("&");		
                }
                else
                {
                    // Steps back onto the rewritten '+' so that the copied span starts with it.
                    buffer = ByteCursor.Previous(buffer);
                    ByteCursor buffer2 = buffer.IndexOf('-');

                    // Without a closing '-', the loop stops and only the trailing append below
                    // runs.
                    if(buffer2 == null)
                        break;

	    	    	buffer2 = ByteCursor.Next(buffer2);
		    		int len = ByteCursor.Distance(buffer2, buffer);

                    byte[] m_Unit8Array = new byte[len];
                    // Copies len bytes from the '+' through the closing '-'.
                    System.Buffer.BlockCopy(buffer.Buffer, buffer.Index, m_Unit8Array, 0, len);
                    for (int k = 0; k < len; k++)
                    {
                        // Modified UTF-7 uses ',' where standard base64 uses '/', so it is mapped
                        // back before decoding.
                        if (m_Unit8Array[k] == (byte)',')
                            m_Unit8Array[k] = (byte)'/';
                    }
                    string sname = System.Text.Encoding.UTF7.GetString(m_Unit8Array,0,m_Unit8Array.Length);
                    sb.Append(sname);

		    	    buffer1 = buffer2.Copy();
                }   
            }
            // Appends whatever follows the last processed span, unless the cursor's current byte
            // is 0.
            if(buffer1 != null)
	    	    if (buffer1.CurrentByte != 0)
	    		    sb.Append(buffer1.ToString());

            return sb.ToString();        
        }

        /// <summary>
        /// Loads the public folders for the stored server settings and copies them into an array.
        /// Entries that are not Imap4Folder become null through the as cast.
        /// </summary>
        public Imap4Folder[] QueryEWSPublicFolders()
        {
            ArrayList arrList = LoadPublicFolders(m_server, "", null);
            int count = arrList.Count;
            Imap4Folder[] folders = new Imap4Folder[count];
            for (int i = 0; i < count; i++)
            {
                folders[i] = arrList[i] as Imap4Folder;
            }
            return folders;
        }

        /// <summary>
        /// The connection sequence runs in this order: reset state, optionally set up TLS, read the
        /// greeting, authenticate, raise the authorized event, then query the delimiter. Every
        /// failure surfaces as an exception thrown out of Connect.
        /// </summary>
        public void Connect( MailServer server )
        {
            InIdle = false;
            // The client keeps server.Copy() rather than the caller's object, and later commands
            // read their protocol from this copy.
            m_server = server.Copy();
            connectionReady = false;
            isAuthenticated = false;            
            connectionActive = false;
            authCookies = null;
            
            //ews style protocol, don't using socket...
            if (server.Protocol == ServerProtocol.ExchangeEWS)
            {
                foldersLoaded = false;
                rootFolders = LoadMessageFolders(server, "", null, RequestKind.Connected);
                foldersLoaded = true;
                connectionActive = true;
                return;
            }
            
            // WebDAV loads folders over HTTP. An HTTP 440 reply leads to LoginOwa followed by one
            // retry of the load. Any other WebException, or one without a response, is rethrown.
            if (server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                try
                {
                    foldersLoaded = false;
                    rootFolders = LoadDavFolders(server, "", null, RequestKind.Connected);
                    foldersLoaded = true;
                    connectionActive = true;
                }
                catch(WebException ex)
                {
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    if (response == null)
                        throw ex;

                    if (response.StatusCode != (HttpStatusCode)440)
                        throw ex;

                    LoginOwa(server);
                    foldersLoaded = false;
                    rootFolders = LoadDavFolders(server, "", null, RequestKind.Connected);
                    foldersLoaded = true;
                    connectionActive = true;
                }
                return;
            }

            ConnectToServer(server);
            
            // Chooses between a TLS handshake before the greeting and STARTTLS after it. With
            // SSLAutoSelect, POP3 on 110 or IMAP4 on 143 uses STARTTLS, and any other port, such
            // as 993, handshakes first. ConnectTLS always uses STARTTLS.
            if ( server.SSLConnection )
            {
                bool ssl = true;
                if (server.SSLType == SSLConnectType.ConnectTLS)
                {
                    ssl = false; //We should read the initial greeting first
                }
                else if (server.SSLType == SSLConnectType.SSLAutoSelect)
                {
                    if ((server.Protocol == ServerProtocol.Pop3 && server.Port == 110) ||
                        (server.Protocol == ServerProtocol.Imap4 && server.Port == 143))
                        ssl = false;  //We should read the initial greeting first
                }

                if (ssl)
                {
                    // On implicit TLS the handshake must finish before the greeting can be read
                    // through the secured channel.
                    InitializeSspi(null, null, null);//secure first
                    authenticated = true;
                    ExpectOkResponse(null, "", null);
                }
                else
                {
                    // With STARTTLS the greeting arrives in plain text and must be consumed before
                    // StartTls, so that its reply is not mistaken for the greeting.
                    ExpectOkResponse(null, "", null);//read intial response greeting			
                    StartTls(null, null, null, "");
                    InitializeSspi(null, null, null);
                    authenticated = true;
                }
            }
            else //line not switch to SSL
            {
                ExpectOkResponse(null, "", null);//read intial response greeting
            }

            Authenticate(server, null);

            // A handler that sets bEnd to true stops Connect with ClientTerminatedException, so
            // the delimiter query is not sent.
            if (this.authorizedHandler != null)
            {
                bool bEnd = false;

                authorizedHandler(this, ref bEnd);

                if(bEnd)
                {
                    throw new ClientTerminatedException();
                }
            }
            QueryFolderDelimiter(null, null, null, null);
        }

        /// <summary>
        /// For IMAP, sends LIST "" "" and takes the hierarchy delimiter from the fourth argument of
        /// the first reply line. For a line such as * LIST (\Noselect) "/" "", the quotes are
        /// trimmed and '/' is stored. For POP3 it only clears escapeBackslashes and returns.
        /// </summary>
        private void QueryFolderDelimiter(object obj, Exception e, Exception e1, Exception e2)
        {
            escapeBackslashes = false;
            if (m_server.Protocol == ServerProtocol.Pop3)
                return;

            string tag = "";
            string resp = "";

            string format = string.Format("A{0}",
                NextCommandNumber().ToString("d4"));
            m_previousCommand = string.Format("{0} LIST \"\" \"\"\r\n",
                format);

            Send(m_previousCommand);
            ReadResponse(format, ref tag, ref resp);

            // A tagged status that does not start with OK, compared case-insensitively, fails the
            // query with the server's text.
            if (String.Compare(tag, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", resp);
            }

            ByteCursor data1 = (ByteCursor)resp;

            string line = "";

            ReadFirstLine(data1, ref line);

            string[] Delimiter = SplitArguments(line);

            // Fewer than four arguments, or an empty delimiter after trimming, means the reply
            // cannot be used, and a MailServerException carries the raw response.
            if (Delimiter.Length < 4)
            {
                throw new MailServerException("0", resp);
            }

            string del = Delimiter[3];
            del = del.Trim("\" \t".ToCharArray());

            if (del.Length == 0)
            {
                throw new MailServerException("0", resp);
            }

            m_delimiter = del[0];

            // A quoted backslash arrives escaped as two backslashes. The delimiter is then '\',
            // and escapeBackslashes records that it was escaped on the wire.
            if (del.Length > 1 && del[0] == '\\' && del[1] == '\\')
            {
                escapeBackslashes = true;
            }   
        }

        /// <summary>
        /// Returns the first line of d, including its LF, in strFirstLine. When d is null or
        /// contains no LF, it returns false and leaves the line empty.
        /// </summary>
        private bool ReadFirstLine(ByteCursor d, ref string strFirstLine)
        {
            strFirstLine = "";
            if (d == null)
                return false;

	        ByteCursor pos = d.IndexOf((byte)0x0A);//LF

            if (pos == null)
                return false;

            pos = ByteCursor.Next(pos);
            strFirstLine = d.ToString(ByteCursor.Distance(pos, d));
            return true;
        }

        /// <summary>
        /// Yields 2, 3, …, 998 and then wraps to 1, so formatted with "d4" the IMAP tags stay
        /// between A0001 and A0998. For example, a counter of 997 returns 998, and the next call
        /// resets to 1.
        /// </summary>
        private int NextCommandNumber()
        {
            if (commandCounter >= 998)
            {
                commandCounter = 1;
            }
            else
            {
                commandCounter++;
            }

            return commandCounter;
        }

        /// <summary>
        /// AuthCRAM5 maps to APOP on POP3 and CRAM-MD5 on IMAP, and AuthNTLM maps to SSPI.
        /// AuthLogin and any unlisted type fall back to USER/PASS or LOGIN.
        /// </summary>
        private void Authenticate(MailServer server, Exception e)
        {
            switch(server.AuthType)
            {
                case ServerAuthType.AuthCRAM5:
                    LoginApopOrCramMd5( server, null, null);
                    break;
                case ServerAuthType.AuthNTLM:
                    LoginNtlm(server,null,"");
                    break;
                case ServerAuthType.AuthLogin:
                default:
                    LoginPlain(server, null, false);
                    break;
            }
        }

        /// <summary>
        /// Sends one raw command and returns the full response text. Any trailing CR/LF in cmd is
        /// replaced by exactly one CRLF. POP3 succeeds when the status starts with '+'. IMAP gets a
        /// fresh tag and succeeds when the tagged status starts with OK. Any other status throws
        /// MailServerException with the response.
        /// </summary>
        public string execCommand(string cmd)
        {
            string tag = "";
            string resp = "";
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                m_previousCommand = cmd.TrimEnd("\r\n".ToCharArray());
                m_previousCommand += "\r\n";
                Send(m_previousCommand);
                ReadResponse("", ref tag, ref resp);

                if (tag[0] != '+')
                {
                    throw new MailServerException("0", resp);
                }

                return resp;
            }

            string strTag = string.Format("A{0}",
               NextCommandNumber().ToString("d4"));
            m_previousCommand = string.Format("{0} {1}\r\n",
                strTag, cmd.TrimEnd("\r\n".ToCharArray()));

            Send(m_previousCommand);
            ReadResponse(strTag, ref tag, ref resp);

            if (String.Compare(tag, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", resp);
            }

            return resp;
        }

        /// <summary>
        /// POP3 sends USER and then PASS, and each reply must start with '+' before the next step.
        /// IMAP sends a single tagged LOGIN with both values quoted.
        /// </summary>
        private void LoginPlain(MailServer server, Exception e, bool check)
        {
            string tag = "";
            string resp = "";

            if (server.Protocol == ServerProtocol.Pop3)
            {
                m_previousCommand = string.Format("USER {0}\r\n", server.User);

                Send(m_previousCommand);

                ReadResponse("", ref tag, ref resp);

                if (tag[0] != '+')
                {
                    throw new MailServerException("0", resp);
                }

                m_previousCommand = string.Format("PASS {0}\r\n", server.Password);
                Send(m_previousCommand);
                ReadResponse("", ref tag, ref resp);

                if (tag[0] != '+')
                {
                    throw new MailServerException("0", resp);
                }
            }
            else
            {
                string strTag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
                m_previousCommand = string.Format("{0} LOGIN {1} {2}\r\n", strTag, QuoteImapString(server.User), QuoteImapString(server.Password));
                Send(m_previousCommand);
                ReadResponse(strTag, ref tag, ref resp);

                if (String.Compare(tag, 0, "OK", 0, "OK".Length, true) != 0)
                {
                    throw new MailServerException("0", resp);
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the other order, the backslash
        /// added in front of each quote would itself be doubled. For example, a"b\c becomes
        /// "a\"b\\c".
        /// </summary>
        private static string QuoteImapString(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// POP3 uses APOP: the stored timestamp plus the password is hashed, and the user and the
        /// hex digest are sent in one command. IMAP uses AUTHENTICATE CRAM-MD5: the base64
        /// challenge is decoded, HMAC'd with the password as key, and "user hexdigest" is sent back
        /// base64-encoded.
        /// </summary>
        private void LoginApopOrCramMd5( MailServer server, Exception e,Exception e1)
        {
			string tag = "";
			string resp = "";
            
            if (server.Protocol == ServerProtocol.Pop3)
            {
                byte[] digest = SecureMailCrypto.ComputeCryptoHash(0u, Encoding.Default.GetBytes(apopTimestamp + server.Password), null);
                StringBuilder md5pass = new StringBuilder();

                // Each digest byte becomes two lowercase hex digits, so the text is twice as long
                // as the digest.
                for (int i = 0; i < digest.Length; i++)
                {
                    byte b = digest[i];
                    md5pass.Append(b.ToString("x2"));
                }
                m_previousCommand = string.Format("APOP {0} {1}\r\n", server.User, md5pass.ToString());
                Send(m_previousCommand);

                ReadResponse("", ref tag, ref resp);

                if (tag[0] != '+')
                {
                    throw new MailServerException("0", resp);
                }
            }
            else
            {
                string strTag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
                m_previousCommand = string.Format("{0} AUTHENTICATE CRAM-MD5\r\n",strTag);

                Send(m_previousCommand);

                // For this continuation read, the code expects resp to be the raw line starting
                // with '+', and takes tag as the base64 challenge.
                ReadResponse("+", ref tag, ref resp);

                if (resp[0] != '+')
                {
                    throw new MailServerException("0", resp);
                }

                byte[] keystr = System.Convert.FromBase64String( tag );
                byte[] Pass = Encoding.Default.GetBytes( server.Password );
                byte[] HashResult = new byte[16];

                ComputeHmacMd5(keystr,Pass,HashResult);

                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < HashResult.Length; i++)
                {
                    byte bt = HashResult[i];
                    sb.Append(bt.ToString("x2"));
                }

                string format = string.Format("{0} {1}", server.User, sb.ToString());
                byte[] src = Encoding.Default.GetBytes( format );

                m_previousCommand = string.Format("{0}\r\n",
                    System.Convert.ToBase64String( src ));

                Send(m_previousCommand);

                ReadResponse(strTag, ref tag, ref resp);

                if (String.Compare(tag, 0, "OK", 0, "OK".Length, true) != 0)
                {
                    throw new MailServerException("0", resp);
                }
            }
        }

        /// <summary>
        /// HMAC construction. A password longer than 64 bytes is first hashed down to 16 bytes. The
        /// key is zero-padded to 64 bytes and XORed with 54 (0x36) for the inner pad and 92 (0x5C)
        /// for the outer pad. The inner hash covers ipad and the challenge, and the outer hash
        /// covers opad and the inner hash. HashResult receives the first HashResult.Length bytes.
        /// </summary>
        private void ComputeHmacMd5( byte[] echallenge , byte[] ePassword ,byte[] HashResult)
        {            
            byte[] ipad = new byte[64];
            byte[] opad = new byte[64];
            byte[] digest = new byte[ePassword.Length];
            System.Buffer.BlockCopy(ePassword,0,digest,0,ePassword.Length);
            int nLength = ePassword.Length;
            
            if ( nLength > 64 )
            {
                digest = SecureMailCrypto.ComputeCryptoHash(0u, ePassword, null);
                nLength = 16;
            }		

            System.Buffer.BlockCopy(digest,0,ipad,0,nLength);
            Buffer.BlockCopy(digest,0,opad,0,nLength);

            for(int i = 0; i < 64; i ++)
            {
                ipad[i] ^= 54;
                opad[i] ^= 92;
            }						

            byte[] HashIPAD = SecureMailCrypto.ComputeCryptoHash(0u,ipad,echallenge);
            byte[] HashOPAD = SecureMailCrypto.ComputeCryptoHash(0u,opad,HashIPAD);
            Buffer.BlockCopy(HashOPAD,0,HashResult,0,HashResult.Length);
        }

        /// <summary>
        /// NTLM login through SSPI. POP3 first sends AUTH and reads the mechanism list, then AUTH
        /// NTLM, while IMAP sends AUTHENTICATE NTLM. Two InitializeSecureContext rounds follow: one
        /// produces the negotiate token, and one answers the server's challenge. Any exception is
        /// held until every unmanaged buffer, context and credential handle has been freed, and is
        /// then rethrown.
        /// </summary>
        private void LoginNtlm(MailServer server, Exception e, string check)
        {
            IntPtr SecurityBuffer = Marshal.StringToBSTR("NTLM");

            IntPtr pNameBuffer =IntPtr.Zero,  pDomainBuffer = IntPtr.Zero, 
                        pOutBuffer =IntPtr.Zero, pInBuffer =IntPtr.Zero, pMsgBuffer =IntPtr.Zero;

            SspiNative.NtlmCredentialHandle stcredenialhandle = new SspiNative.NtlmCredentialHandle();
            stcredenialhandle.m_isAuthenticated = false;
            stcredenialhandle.m_hasCredHandle = false;
            stcredenialhandle.m_hasContext = false;
            Exception x = null;
    		
            string tag = "";
            string resp="";

            try
            {
                // A tag is taken even for POP3, but only the IMAP command and its final tagged
                // read use it.
                string strTag = string.Format("A{0}",
                    NextCommandNumber().ToString("d4"));

                if (server.Protocol == ServerProtocol.Pop3)
                {
                    m_previousCommand = string.Format("AUTH\r\n", new object[0]);
                }
                else
                {
                    m_previousCommand = string.Format("{0} AUTHENTICATE NTLM\r\n", strTag);
                }

                Send(m_previousCommand);

                ReadResponse("", ref tag, ref resp);

                if (tag[0] != '+')
                {
                    throw new MailServerException("0", resp);
                }

                if (server.Protocol == ServerProtocol.Pop3)
                {
                    // On POP3 the AUTH reply is a multi-line list ended by ".\r\n", which must be
                    // consumed before the next command.
                    ReadUntilAfter( ".\r\n", resp);
                    m_previousCommand = string.Format("AUTH NTLM\r\n", new object[0]);
                    Send(m_previousCommand);

                    ReadResponse("", ref tag, ref resp);

                    if (tag[0] != '+')
                    {
                        throw new MailServerException("0", resp);
                    }
                }

                IntPtr pRealPackageInfo = IntPtr.Zero;

                if (SspiNative.QuerySecurityPackageInfoW(SecurityBuffer, ref pRealPackageInfo) != SspiNative.SEC_E_OK)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                SspiNative.SecPkgInfo RealPackageInfoStructure = (SspiNative.SecPkgInfo)Marshal.PtrToStructure(pRealPackageInfo, typeof(SspiNative.SecPkgInfo));
                // The output buffer is sized to the package's maximum token length, so either
                // round's token fits in it.
                uint cbMaxToken = RealPackageInfoStructure.cbMaxToken;
                pOutBuffer = Marshal.AllocHGlobal((int)cbMaxToken);
                SspiNative.FreeContextBuffer(pRealPackageInfo);

                SspiNative.AuthIdentity AuthInfo = new SspiNative.AuthIdentity();
                AuthInfo.Flags = (uint)SspiNative.SEC_WINNT_AUTH_IDENTITY_UNICODE;

                string strUserAndDomain = server.User;
                string strPassword = server.Password;
                string strUser = strUserAndDomain;
                string strDomain = "";
                
                int n = strUserAndDomain.IndexOfAny(@"\/".ToCharArray());
                if (n != -1)
                {
                    strDomain = strUserAndDomain.Substring(0, n);
                    strUser = strUserAndDomain.Substring(n + 1);
                }
                else
                {
                    n = strUserAndDomain.IndexOf("@");
                    if (n != -1)
                    {
                        strUser = strUserAndDomain.Substring(0, n);
                        strDomain = strUserAndDomain.Substring(n + 1);
                    }
                }

                //allocate memory block for binary
                pNameBuffer = Marshal.StringToBSTR(strUser);
                pDomainBuffer = strDomain.Length == 0 ? IntPtr.Zero : Marshal.StringToBSTR(strDomain);
                pMsgBuffer = Marshal.StringToBSTR(strPassword);

                AuthInfo.User = pNameBuffer;
                // With the Unicode identity flag, these lengths count UTF-16 characters, which
                // matches the BSTR buffers allocated above.
                AuthInfo.UserLength = (uint)strUser.Length;
                AuthInfo.Domain = pDomainBuffer;
                AuthInfo.DomainLength = (uint)strDomain.Length;
                AuthInfo.Password = pMsgBuffer;
                AuthInfo.PasswordLength = (uint)strPassword.Length;

                bool bTrue = false;
                uint cbOut = cbMaxToken;

                // First round, with no input token: produces the negotiate message that is sent
                // base64-encoded.
                InitializeSecureContext(ref stcredenialhandle, ref AuthInfo, IntPtr.Zero, 0, pOutBuffer, ref cbOut, ref bTrue, SecurityBuffer);

                byte[] NTLMNFBody = new byte[cbOut];
                Marshal.Copy(pOutBuffer, NTLMNFBody, 0, (int)cbOut);
                m_previousCommand = string.Format("{0}\r\n",
                    System.Convert.ToBase64String(NTLMNFBody));
                Send(m_previousCommand);
                ReadResponse("", ref tag, ref resp);

                if (tag[0] != '+')
                {
                    throw new MailServerException("0", resp);
                }

                // The challenge is the text after the first space of the continuation line, with
                // spaces, CR and LF trimmed before base64 decoding.
                int nPos = resp.IndexOf(' ');

                if (nPos == -1)
                {
                    throw new MailServerException("0", resp);
                }

                string strNTLMChallenge = resp.Substring(nPos + 1).Trim(" \r\n".ToCharArray());
                byte[] ChallengeMsgBody = System.Convert.FromBase64String(strNTLMChallenge);
                pInBuffer = Marshal.AllocHGlobal(ChallengeMsgBody.Length);
                Marshal.Copy(ChallengeMsgBody, 0, pInBuffer, ChallengeMsgBody.Length);
                // cbOut is reset to the full buffer size because the first call overwrote it with
                // that token's length.
                cbOut = cbMaxToken;

                InitializeSecureContext(ref stcredenialhandle, ref AuthInfo, pInBuffer, (uint)ChallengeMsgBody.Length, pOutBuffer, ref cbOut, ref bTrue, SecurityBuffer);

                NTLMNFBody = new byte[cbOut];
                Marshal.Copy(pOutBuffer, NTLMNFBody, 0, (int)cbOut);

                m_previousCommand = string.Format("{0}\r\n",
                    System.Convert.ToBase64String(NTLMNFBody));
                Send(m_previousCommand);

                // POP3 finishes with a '+' status line, and IMAP with the tagged OK for the
                // AUTHENTICATE command.
                if (server.Protocol == ServerProtocol.Pop3)
                {
                    ReadResponse("", ref tag, ref resp);

                    if (tag[0] != '+')
                    {
                        throw new MailServerException("0", resp);
                    }
                }
                else
                {
                    ReadResponse(strTag, ref tag, ref resp);

                    if (String.Compare(tag, 0, "OK", 0, "OK".Length, true) != 0)
                    {
                        throw new MailServerException("0", resp);
                    }
                }
            }
            catch (Exception ex)
            {
                x = ex;
            }

            // The cleanup below runs after both success and failure, since the try block only
            // records the exception in x.
            if (pInBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pInBuffer);
                pInBuffer = IntPtr.Zero;
            }

            if (pNameBuffer != IntPtr.Zero)
            {
                Marshal.FreeBSTR(pNameBuffer);
                pNameBuffer = IntPtr.Zero;
            }

            if (pDomainBuffer != IntPtr.Zero)
            {
                Marshal.FreeBSTR(pDomainBuffer);
                pDomainBuffer = IntPtr.Zero;
            }

            if (pMsgBuffer != IntPtr.Zero)
            {
                Marshal.FreeBSTR(pMsgBuffer);
                pMsgBuffer = IntPtr.Zero;
            }

            if (pOutBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pOutBuffer);
                pOutBuffer = IntPtr.Zero;
            }
            if (stcredenialhandle.m_hasContext)
            {
                SspiNative.DeleteSecurityContext(ref stcredenialhandle.m_secCtxHandle);
                stcredenialhandle.m_hasContext = false;
            }
            if (stcredenialhandle.m_hasCredHandle)
            {
                SspiNative.FreeCredentialsHandle(ref stcredenialhandle.m_credHandle);
                stcredenialhandle.m_hasCredHandle = false;
            }
            if (SecurityBuffer != IntPtr.Zero)
            {
                Marshal.FreeBSTR(SecurityBuffer);
                SecurityBuffer = IntPtr.Zero;
            }
            // Rethrows the captured exception only after every resource above has been released.
            if (x != null)
            {
                throw x;
            }
        }
    }
}
