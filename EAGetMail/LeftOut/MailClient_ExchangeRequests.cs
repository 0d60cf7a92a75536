/*
 * Carries out Exchange mailbox operations over HTTP: WebDAV-style COPY and MOVE requests for
 * messages and folder renames, EWS SOAP calls that hard-delete or rename folders, and a form login
 * to OWA. Every network call goes through ExecuteHttpRequest or PostSoapRequest. Each starts
 * asynchronous .NET request and response operations, then polls in 100 ms slices and calls
 * HandleTransferEvents on every pass, so user handlers can see progress or cancel. The static
 * callbacks pass one HttpDownloadState between them: they write the body in 8192-byte chunks, read
 * the response into a growing buffer, and finally record Error or signal DoneEvent. A handler that
 * sets cancel produces ClientTerminatedException, a SOAP response code other than NoError produces
 * MailServerException, and traffic is logged to m_conversation and WriteLog unless SuppressLog is
 * set.
 */
#region Using Directives

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

#endregion

namespace EAGetMail
{
    #region Exceptions

    /// <summary>
    /// Exception when client is terminated by user during communication with mail server
    /// </summary>
    public class ClientTerminatedException : Exception
    {
        public ClientTerminatedException()
        {
        }

        /// <summary>
        /// The message is fixed text, so every cancellation raised in this file reads the same no
        /// matter which handler set cancel.
        /// </summary>
        public override string Message
        {
            get
            {
                return "Operation was cancelled!";
            }
        }
    }

    /// <summary>
    /// Exception when failing to communicate with proxy server
    /// </summary>
    public class ProxyServerException : Exception
    {
        /// <summary>
        /// Holds the code given to the constructor; the public setter can change it later.
        /// </summary>
        protected int m_errorCode = 0;

        protected string m_errorMessage = "";		

        /// <summary>
        /// The message is kept in m_errorMessage and not passed to the base constructor; the
        /// Message override below reads it back from there.
        /// </summary>
        public ProxyServerException(int errorCode, string errorMessage)
        {
            m_errorCode = errorCode;
            m_errorMessage= errorMessage;
        }

        /// <summary>
        /// Response Error Code
        /// </summary>
        public int ErrorCode
        {
            get { return m_errorCode; }
            set { m_errorCode = value; }
        }

        /// <summary>
        /// Response Error Message
        /// </summary>
        public override string Message
        {
            // Returns the same field as ErrorMessage, so assigning ErrorMessage also changes
            // Message.
            get { return m_errorMessage; }
        }

        /// <summary>
        /// Response Error Message
        /// </summary>
        public string ErrorMessage
        {
            get { return m_errorMessage; }
            set { m_errorMessage = value; }
        }
    }

    #endregion

    /// <summary>
    /// This class provides serveral events handlers delegate
    /// </summary>
    public sealed partial class MailClient
    {
        /// <summary>
        /// Occurs when client connected
        /// </summary>
        public delegate void OnConnectedEventHandler(
            object sender,
            ref bool cancel);

        /// <summary>
        /// Occurs when client is requesting connection
        /// </summary>
        public delegate void OnSecuringEventHandler(
            object sender,
            ref bool cancel);

        /// <summary>
        /// Occurs when client is idle
        /// </summary>
        public delegate void OnIdleEventHandler(
            object sender,
            ref bool cancel);

        /// <summary>
        /// Occurs when client is disconnecting server
        /// </summary>
        public delegate void OnQuitEventHandler(
            object sender,
            ref bool cancel);

        /// <summary>
        /// Occurs when client received response from server
        /// </summary>
        public delegate void OnReceiveResponseEventHandler(
            object sender,
            byte[] data,
            bool dataStream,
            ref bool cancel);

        /// <summary>
        /// Occurs when client send command to server
        /// </summary>
        public delegate void OnSendCommandEventHandler(
            object sender,
            byte[] data,
            bool dataStream,
            ref bool cancel);

        /// <summary>
        /// Occurs when DataStream is being sent
        /// </summary>
        public delegate void OnSendingDataStreamEventHandler(
            object sender,
            int sent,
            int total,
            ref bool cancel);

        /// <summary>
        /// Occurs when client user/password passed
        /// </summary>
        public delegate void OnAuthorizedEventHandler(
            object sender,
            ref bool cancel);

        /// <summary>
        /// Occurs when DataStream is being received
        /// </summary>
        public delegate void OnReceivingDataStreamEventHandler(
            object sender,
            MailInfo info,
            int received,
            int total,
            ref bool cancel);

        /// <summary>
        /// Bit flags tested with bitwise AND, so one value can combine several modes. Connected
        /// makes HandleTransferEvents raise the connected and authorized events once per transfer
        /// state. SendingDataStream logs the request body as a size summary and enables send
        /// progress. ReceivingDataStream enables receive progress and logs the response as a size
        /// summary.
        /// </summary>
        private enum FolderLoadMode : int
        {
            None = 0,
            Connected = 1,
            SendingDataStream = 2,
            ReceivingDataStream = 4,
        }

        /// <summary>
        /// Copies the message at info.UIDL into folder with an HTTP COPY request. The Destination
        /// header names a new item under the folder's UID, built from a generated identifier plus
        /// ".EML".
        /// </summary>
        private void CopyMessageToFolder(MailInfo info, Imap4Folder folder)
        {
            string destination = folder.UID;

            string host = "";

            int level = 0;

            long ticks = System.DateTime.Now.Ticks;

            string messageId;

            int atIndex;

            HeaderCollection headers;

            // uidCounter is instance state shared with MoveMessageToFolder, so each call, copy or
            // move, consumes the next counter value.
            int counter = uidCounter;

            uidCounter = counter + 1;

            // The value returned by MimeEncoder.xs depends on the current ticks and the counter,
            // so two calls in the same tick still differ as long as the counter differs.
            messageId = MimeEncoder.xs(host, (OptionLevel)level, ticks, counter);

            // Wraps the counter after it passes 90, so the values used cycle through 0 to 90.
            // Example: with uidCounter at 90 this call uses 90, the field becomes 91 and is reset
            // to 0 for the next call.
            if (uidCounter > 90)
            {
                uidCounter = 0;
            }

            // Drops the first character, then shortens the string before its last '@' if there is
            // one, or otherwise drops its last character.
            messageId = messageId.Substring(1);

            atIndex = messageId.LastIndexOf('@');

            if (atIndex != -1)
            {
                messageId = messageId.Substring(0, atIndex - 1);
            }
            else
            {
                messageId = messageId.Substring(0, messageId.Length - 1);
            }

            // folder.UID is used directly as the prefix, so the generated name is appended to it
            // without adding a separator.
            destination += messageId;

            destination += ".EML";

            headers = new HeaderCollection();

            headers.Add("Destination", destination);

            // info.UIDL serves as the source URL. The request carries no body, so only the
            // Destination header tells the server where the copy goes.
            this.SendRequest(info.UIDL, "COPY", "text/xml",
                this.m_server.User,
                this.m_server.Password,
                null, headers, FolderLoadMode.SendingDataStream);
        }

        /// <summary>
        /// Same naming steps as CopyMessageToFolder, but sends MOVE and then marks the source
        /// message as deleted.
        /// </summary>
        private void MoveMessageToFolder(MailInfo info, Imap4Folder folder)
        {
            string destination = folder.UID;

            string host = "";

            int level = 0;

            long ticks = System.DateTime.Now.Ticks;

            string messageId;

            int atIndex;

            HeaderCollection headers;

            int counter = uidCounter;

            uidCounter = counter + 1;

            messageId = MimeEncoder.xs(host, (OptionLevel)level, ticks, counter);

            if (uidCounter > 90)
            {
                uidCounter = 0;
            }

            messageId = messageId.Substring(1);

            atIndex = messageId.LastIndexOf('@');

            if (atIndex != -1)
            {
                messageId = messageId.Substring(0, atIndex - 1);
            }
            else
            {
                messageId = messageId.Substring(0, messageId.Length - 1);
            }

            destination += messageId;

            destination += ".EML";

            headers = new HeaderCollection();

            headers.Add("Destination", destination);

            this.SendRequest(info.UIDL, "MOVE", "text/xml",
                this.m_server.User,
                this.m_server.Password,
                null, headers);

            // After a successful MOVE the item is no longer at its old URL, so it is flagged as
            // deleted locally. If SendRequest throws, this line is never reached and the flag is
            // left unchanged.
            info.Deleted = true;
        }

        #region internal Delete Exchange Folder
        /// <summary>
        /// Sends an EWS DeleteFolder request with DeleteType HardDelete for the folder whose EWS id
        /// is in m_uid. It throws MailServerException when the response carries an error code.
        /// </summary>
        private void HardDeleteFolder(Imap4Folder folder)
        {
            MailServer server = this.m_server.Copy();

            // m_uid here must hold the EWS folder id, not a WebDAV URL as in RenameFolder.
            string folderId = string.Format("<t:FolderId Id=\"{0}\" />", folder.m_uid);

            string url = GetExchangeWebServiceUrl(server);

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";

            // The SOAP header asks the server to process the request under the Exchange2007_SP1
            // schema version.
            request += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";

            request += "<s:Body><DeleteFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"  DeleteType=\"HardDelete\" ><FolderIds>";

            request += folderId;

            request += "</FolderIds></DeleteFolder></s:Body></s:Envelope>";

            byte[] data = System.Text.Encoding.UTF8.GetBytes(request);

            // Transport failures and cancellations surface here as exceptions from
            // PostSoapRequest; only a completed response text reaches the XML parsing below.
            string response = this.PostSoapRequest(url, server.User, server.Password, data);

            System.Xml.XmlDocument document = new System.Xml.XmlDocument();

            document.LoadXml(response);

            // The prefixes s, t and m must match the ones used in the XPath from
            // BuildResponsePath, or SelectSingleNode finds nothing.
            System.Xml.XmlNamespaceManager namespaces = new System.Xml.XmlNamespaceManager(document.NameTable);

            namespaces.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");

            namespaces.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");

            namespaces.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            System.Xml.XmlNode root = document.DocumentElement;

            System.Xml.XmlNode node = root.SelectSingleNode(BuildResponsePath("DeleteFolder", "m:ResponseCode"), namespaces);

            // A response without a ResponseCode element is treated as success.
            string responseCode = "NoError";

            if (node != null)
            {
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Compares only the first seven characters, ignoring case, so "noerror" also counts as
            // success. An empty code counts as a failure.
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("DeleteFolder", "m:MessageText"), namespaces);

                string message = "Server Error";

                if (node != null)
                {
                    message = node.InnerText;
                }

                // The server's MessageText is used as the message when present; otherwise the
                // fixed text "Server Error".
                throw new EAGetMail.MailServerException(responseCode, message);
            }
        }
        #endregion

        /// <summary>
        /// Percent-encodes every byte except digits, letters and the six characters from '[' to
        /// '`'. Each encoded byte becomes '%' plus two uppercase hex digits. Example: the UTF-8
        /// bytes of "a b@" give "a%20b%40", and a two-byte UTF-8 character such as é gives
        /// "%C3%A9".
        /// </summary>
        private string UrlEncodeBytes(byte[] data)
        {
            StringBuilder result = new StringBuilder();

            for (int count = data.Length, i = 0; i < count; i++)
            {
                byte value = data[i];

                bool encode = true;

                // 48 to 122 spans '0' to 'z'. Inside that range, 58 to 64 (':' to '@') is encoded
                // again, while 91 to 96 ('[' to '`') stays unencoded.
                if (value >= 48 && value <= 122)
                {
                    encode = false;

                    if (value >= 58 && value <= 64)
                    {
                        encode = true;
                    }
                    else if (value >= 91 && value <= 96)
                    {
                        encode = false;
                    }
                }

                if (encode)
                {
                    result.Append('%');

                    result.Append(value.ToString("X2"));
                }
                else
                {
                    // Only bytes below 128 reach this branch, so converting the byte straight to a
                    // char gives the matching ASCII character.
                    result.Append(System.Convert.ToChar(value));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Renames a folder by sending an HTTP MOVE of its UID URL to a sibling URL that ends in
        /// the encoded new name. It then updates the folder's name, full path, server path and UID
        /// to match.
        /// </summary>
        private void RenameFolder(Imap4Folder folder, string newName)
        {
            string destination = folder.UID;

            // Trailing slashes are removed first, so the last '/' found is the one before the
            // folder's own name rather than the final slash. Example: "a/Inbox/Old/" becomes
            // "a/Inbox/Old", and the parent prefix is "a/Inbox/".
            destination = destination.TrimEnd("/".ToCharArray());

            int index = destination.LastIndexOf("/");

            if (index != -1)
            {
                destination = destination.Substring(0, index + 1);
            }

            // The new name is percent-encoded because it becomes part of a URL. Example: "New
            // Name" becomes "New%20Name".
            string encodedName = this.UrlEncodeBytes(System.Text.Encoding.UTF8.GetBytes(newName));

            destination += encodedName;

            HeaderCollection headers = new HeaderCollection();

            headers.Add("Destination", destination);

            this.SendRequest(folder.UID, "MOVE", "text/xml",
                this.m_server.User,
                this.m_server.Password,
                null, headers);

            string fullPath = "";

            // m_fullpath may use either '/' or '\' as its separator; everything up to the last one
            // is kept as the parent. Example: "Inbox\Old" renamed to "New" becomes "Inbox\New".
            index = folder.m_fullpath.LastIndexOfAny("/\\".ToCharArray());

            if (index != -1)
            {
                fullPath += folder.m_fullpath.Substring(0, index + 1);
            }

            fullPath += newName;

            folder.m_fullpath = fullPath;

            folder.m_name = newName;

            // The server path is the full path with every '\' turned into '/', so "Inbox\New"
            // becomes "Inbox/New".
            folder.m_serverpath = fullPath.Replace('\\', '/');

            // The new UID keeps exactly one trailing slash. In the example above it becomes
            // "a/Inbox/New%20Name/".
            destination = destination.TrimEnd("/".ToCharArray());

            destination += "/";

            folder.m_uid = destination;
        }

        #region Internal Rename Exchange Folder

        /// <summary>
        /// Renames a folder through an EWS UpdateFolder request that sets folder:DisplayName. It
        /// needs the folder's current EWS id and change key, and on success stores the id and
        /// change key the server returns before updating the local paths.
        /// </summary>
        private void RenameFolderViaEws(Imap4Folder folder, string newName)
        {
            MailServer server = this.m_server.Copy();

            string folderId = string.Format("<t:FolderId Id=\"{0}\" ChangeKey=\"{1}\" />", folder.m_uid, folder.m_changekey);

            // Escapes '&', '<' and '>' so the name cannot break the XML body. A null name is sent
            // as an empty display name.
            string escapedName = newName == null ? "" : newName.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

            string displayName = string.Format("<t:DisplayName>{0}</t:DisplayName>", escapedName);

            string url = GetExchangeWebServiceUrl(server);

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";

            request += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";

            request += "<s:Body><UpdateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><FolderChanges><t:FolderChange>";

            request += folderId;

            request += "<t:Updates><t:SetFolderField><t:FieldURI FieldURI=\"folder:DisplayName\"/><t:Folder>";

            request += displayName;

            request += "</t:Folder></t:SetFolderField></t:Updates></t:FolderChange></FolderChanges></UpdateFolder></s:Body></s:Envelope>";

            byte[] data = System.Text.Encoding.UTF8.GetBytes(request);

            string response = this.PostSoapRequest(url, server.User, server.Password, data);

            System.Xml.XmlDocument document = new System.Xml.XmlDocument();

            document.LoadXml(response);

            System.Xml.XmlNamespaceManager namespaces = new System.Xml.XmlNamespaceManager(document.NameTable);

            namespaces.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");

            namespaces.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");

            namespaces.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            System.Xml.XmlNode root = document.DocumentElement;

            System.Xml.XmlNode node = root.SelectSingleNode(BuildResponsePath("UpdateFolder", "m:ResponseCode"), namespaces);

            string responseCode = "NoError";

            if (node != null)
            {
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Same success test as HardDeleteFolder: the first seven characters must match
            // "NoError", ignoring case, and a missing code counts as success.
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("UpdateFolder", "m:MessageText"), namespaces);

                string message = "Server Error";

                if (node != null)
                {
                    message = node.InnerText;
                }

                throw new EAGetMail.MailServerException(responseCode, message);
            }

            // When the response includes the updated FolderId, its Id and ChangeKey replace the
            // stored ones, so later EWS requests use the current change key. If the element is
            // absent, the old values are kept.
            node = root.SelectSingleNode(BuildResponsePath("UpdateFolder", "m:Folders/t:Folder/t:FolderId"), namespaces);

            if (node != null)
            {
                string id = node.Attributes["Id"].Value;

                string changeKey = node.Attributes["ChangeKey"].Value;

                folder.m_uid = id;

                folder.m_changekey = changeKey;
            }

            // The local path update matches RenameFolder: everything up to the last '/' or '\' is
            // kept and newName is appended.
            string fullPath = "";

            int index = folder.m_fullpath.LastIndexOfAny("/\\".ToCharArray());

            if (index != -1)
            {
                fullPath += folder.m_fullpath.Substring(0, index + 1);
            }

            fullPath += newName;

            folder.m_fullpath = fullPath;

            folder.m_name = newName;

            folder.m_serverpath = fullPath.Replace('\\', '/');
        }
        #endregion

        /// <summary>
        /// Builds the XPath from the envelope root to one element of an EWS single-operation
        /// response. Example: ("DeleteFolder", "m:ResponseCode") gives
        /// "s:Body/m:DeleteFolderResponse/m:ResponseMessages/m:DeleteFolderResponseMessage/m:ResponseCode".
        /// </summary>
        private static string BuildResponsePath(string operation, string path)
        {
            string result;

            result = "s:Body/m:" + operation;

            result += "Response/m:ResponseMessages/m:";

            result += operation;

            result += "ResponseMessage/";

            result += path;

            return result;
        }

        private static string GetExchangeWebServiceUrl(MailServer server)
        {
            string url = server.Server;

            if (url.IndexOf("/") == -1)
            {
                url += "/ews/exchange.asmx";
            }

            // The prefix test is case-sensitive, so a value beginning with "HTTP" would get a
            // second scheme prepended.
            if (string.Compare(url, 0, "http", 0, "http".Length) != 0)
            {
                if (server.SSLConnection)
                {
                    url = "https://" + url;
                }
                else
                {
                    url = "http://" + url;
                }
            }

            return url;
        }

        /// <summary>
        /// Builds the OWA mailbox URL. A bare host gets "/exchange/" appended and a scheme is added
        /// the same way as for EWS. Then the mailbox name is appended: Alias, or User when Alias is
        /// empty, with any "DOMAIN\" prefix removed.
        /// </summary>
        private static string GetExchangeOwaUrl(MailServer server)
        {
            string url = server.Server;

            if (url.IndexOf("/") == -1)
            {
                url += "/exchange/";
            }

            if (string.Compare(url, 0, "http", 0, "http".Length) != 0)
            {
                if (server.SSLConnection)
                {
                    url = "https://" + url;
                }
                else
                {
                    url = "http://" + url;
                }
            }

            string mailbox = server.Alias;

            if (mailbox.Length == 0)
            {
                mailbox = server.User;
            }

            // Only the part after the first backslash is kept. Example: "DOMAIN\name" becomes
            // "name".
            int index = mailbox.IndexOf("\\");

            if (index != -1)
            {
                mailbox = mailbox.Substring(index + 1);
            }

            url += mailbox;

            return url;
        }

        #region Http Client Helper method

        /// <summary>
        /// Response callback. It ends the request, makes sure the buffer holds at least one
        /// 8192-byte read, and starts the chain of OnReadResponseCompleted reads. Any failure is
        /// stored in state.Error and DoneEvent is set, so the polling loop stops.
        /// </summary>
        private static void OnGetResponseCompleted(IAsyncResult result)
        {
            HttpDownloadState state = (HttpDownloadState)result.AsyncState;

            try
            {
                state.Response = (System.Net.HttpWebResponse)state.Request.EndGetResponse(result);

                // A capacity below 8192 is raised to 9216, because the first BeginRead asks for
                // 8192 bytes at offset 0 and would fail on a smaller buffer.
                if (state.BufferCapacity < 8192)
                {
                    state.BufferCapacity = 8192 + 1024;
                }

                state.Buffer = new byte[state.BufferCapacity];

                state.BytesRead = 0;

                state.ResponseStream = state.Response.GetResponseStream();

                state.ResponseStream.BeginRead(state.Buffer, state.BytesRead, 8192, new AsyncCallback(OnReadResponseCompleted), state);
            }
            catch (Exception ex)
            {
                state.Error = ex;

                state.DoneEvent.Set();
            }
        }

        /// <summary>
        /// Each completed read adds its bytes to BytesRead and, while data keeps coming, grows the
        /// buffer and queues the next 8192-byte read. A read of zero bytes means end of stream: the
        /// stream is closed, cleared and DoneEvent is set.
        /// </summary>
        private static void OnReadResponseCompleted(IAsyncResult result)
        {
            HttpDownloadState state = (HttpDownloadState)result.AsyncState;

            try
            {
                Stream stream = state.ResponseStream;

                // ResponseStream is null once the stream has been closed, so a callback arriving
                // after that does nothing.
                if (stream == null)
                {
                    return;
                }

                int read = stream.EndRead(result);

                state.BytesRead += read;

                if (read > 0)
                {
                    // Grows the buffer whenever fewer than 8192 free bytes remain, so the next
                    // read always fits. Example: with 9216 bytes and 8192 read, 1024 are free, so
                    // the buffer becomes 18432.
                    if (state.Buffer.Length - state.BytesRead < 8192)
                    {
                        int size = state.Buffer.Length * 2;

                        // Doubling is capped at 2097152 extra bytes per step. Example: a 4 MiB
                        // buffer grows to 6 MiB rather than 8 MiB.
                        if (size > state.Buffer.Length + 2097152)
                        {
                            size = state.Buffer.Length + 2097152;
                        }

                        byte[] buffer = new byte[size];

                        // Only the BytesRead bytes already received are copied into the new
                        // buffer.
                        System.Buffer.BlockCopy(state.Buffer, 0, buffer, 0, state.BytesRead);

                        state.Buffer = buffer;
                    }

                    stream.BeginRead(state.Buffer, state.BytesRead, 8192, new AsyncCallback(OnReadResponseCompleted), state);
                }
                else
                {
                    stream.Close();

                    state.ResponseStream = null;

                    state.DoneEvent.Set();
                }
            }
            catch (Exception ex)
            {
                state.Error = ex;

                state.DoneEvent.Set();
            }
        }

        /// <summary>
        /// Write callback. It finishes the previous chunk and writes the next one of at most 8192
        /// bytes from startIndex. When nothing remains it closes the request stream and sets
        /// DoneEvent. Example: 20000 bytes go out as 8192, 8192 and 3616, and the fourth callback
        /// finds 0 left and completes.
        /// </summary>
        private static void OnWriteRequestCompleted(IAsyncResult result)
        {
            HttpDownloadState state = (HttpDownloadState)result.AsyncState;

            try
            {
                Stream stream = state.RequestStream;

                // RequestStream is null once the idle-cancel path in HandleTransferEvents has
                // closed it, so a late callback does nothing.
                if (stream == null)
                {
                    return;
                }

                stream.EndWrite(result);

                byte[] data = state.m_data;

                int remaining = data.Length - state.startIndex;

                int blockSize = 8192;

                int count = 0;

                if (remaining > blockSize)
                {
                    count = blockSize;
                }
                else
                {
                    count = remaining;
                }

                if (count > 0)
                {
                    int offset = state.startIndex;
                    // startIndex moves forward before the write is issued. HandleTransferEvents
                    // reads it as the byte count sent, so progress counts queued bytes.
                    state.startIndex += count;
                    stream.BeginWrite(state.m_data, offset, count, new AsyncCallback(OnWriteRequestCompleted), state);
                }
                else
                {
                    stream.Close();
                    state.RequestStream = null;

                    state.DoneEvent.Set();
                }
            }
            catch (Exception ex)
            {
                state.Error = ex;

                state.DoneEvent.Set();
            }
        }

        /// <summary>
        /// Fires when the request stream is available. It sets IsFinished, which the Connected
        /// branch of HandleTransferEvents waits for, then writes the first chunk of at most 8192
        /// bytes. With empty data a zero-length write still runs, and the next callback then closes
        /// the stream.
        /// </summary>
        private static void OnGetRequestStreamCompleted(IAsyncResult result)
        {
            HttpDownloadState state = (HttpDownloadState)result.AsyncState;

            try
            {
                state.IsFinished = true;

                System.IO.Stream stream = state.Request.EndGetRequestStream(result);

                state.RequestStream = stream;

                state.startIndex = 0;

                byte[] data = state.m_data;

                int remaining = data.Length - state.startIndex;

                int blockSize = 8192;

                int count = 0;

                if (remaining > blockSize)
                {
                    count = blockSize;
                }
                else
                {
                    count = remaining;
                }

                state.startIndex += count;

                stream.BeginWrite(state.m_data, 0, count, new AsyncCallback(OnWriteRequestCompleted), state);
            }
            catch (Exception ex)
            {
                state.Error = ex;

                state.DoneEvent.Set();
            }
        }
        #endregion


        /// <summary>
        /// Sends a request with no transfer mode and returns the response body decoded as UTF-8.
        /// </summary>
        private string SendRequest(string url, string method, string contentType, string user, string password, byte[] data, HeaderCollection headers)
        {
            return SendRequest(url, method, contentType, user, password, data, headers, FolderLoadMode.None);
        }

        /// <summary>
        /// Same as the overload above, with a transfer mode passed through to ExecuteHttpRequest.
        /// </summary>
        private string SendRequest(string url, string method, string contentType, string user, string password, byte[] data, HeaderCollection headers, FolderLoadMode mode)
        {
            byte[] response = ExecuteHttpRequest(url, method, contentType, user, password, data, headers, mode, null, null);

            string text = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

            return text;
        }

        /// <summary>
        /// Also copies the response headers into responseHeaders, together with an
        /// "HTTP-Response-Code: ..." entry.
        /// </summary>
        private string SendRequest(string url, string method, string contentType, string user, string password, byte[] data, HeaderCollection headers, FolderLoadMode mode, HeaderCollection responseHeaders)
        {
            byte[] response = ExecuteHttpRequest(url, method, contentType, user, password, data, headers, mode, null, responseHeaders);

            string text = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

            return text;
        }

        /// <summary>
        /// Logs in to OWA by posting destination, username and password as a URL-encoded form to
        /// the owaauth.dll path on the same host. The response is ended but not read, so only
        /// failure matters, and failures are logged before being rethrown.
        /// </summary>
        private void AuthenticateOwa(MailServer server)
        {
            try
            {
                string owaUrl = GetExchangeOwaUrl(server);

                //login to owa
                string authUrl = owaUrl.Substring(0, owaUrl.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";

                System.Net.HttpWebRequest request = System.Net.WebRequest.Create(authUrl) as System.Net.HttpWebRequest;

                request.Method = "POST";

                request.ContentType = "application/x-www-form-urlencoded";

                string user = server.User;

                string password = server.Password;

                // Null user or password is sent as an empty field. Each value goes through
                // UrlEncodeBytes so '&' and '=' in a password cannot split the form.
                byte[] data = Encoding.UTF8.GetBytes(string.Format("destination={0}&username={1}&password={2}",
                    UrlEncodeBytes(Encoding.UTF8.GetBytes(owaUrl)),
                    UrlEncodeBytes(Encoding.UTF8.GetBytes(user ?? "")),
                    UrlEncodeBytes(Encoding.UTF8.GetBytes(password ?? ""))));

                request.ContentLength = data.Length;

                //begin request
                System.IAsyncResult result = request.BeginGetRequestStream(null, null);

                do
                {
                } while (!result.AsyncWaitHandle.WaitOne(100, false));

                System.IO.Stream stream = request.EndGetRequestStream(result);

                stream.Write(data, 0, data.Length);

                stream.Close();

                result = request.BeginGetResponse(null, null);

                // While waiting for the response, mode None means each pass can only raise the
                // idle event. If that handler cancels, the request is aborted and
                // ClientTerminatedException is thrown.
                while (!result.AsyncWaitHandle.WaitOne(100, false))
                {
                    HandleTransferEvents(FolderLoadMode.None, null, null);
                }

                request.EndGetResponse(result);
            }
            catch (Exception ex)
            {
                string error = ex.ToString();

                error += "\r\n";

                this.m_conversation.Append(error);

                WriteLog(error);

                // headerMode is reset on failure, so the next request logs its response text again
                // instead of a size summary.
                this.headerMode = false;

                throw ex;
            }
        }

        /// <summary>
        /// Runs one HTTP request and returns the raw response bytes. It sets credentials, method,
        /// content type and headers, sends the body if there is one, then waits for the response.
        /// Both waits are polled in 100 ms slices through HandleTransferEvents so handlers can
        /// report progress or cancel. Any exception is logged to the conversation and WriteLog,
        /// headerMode is cleared, and the exception is rethrown.
        /// </summary>
        private byte[] ExecuteHttpRequest(string url, string method, string contentType, string user, string password, byte[] data, HeaderCollection headers, FolderLoadMode mode, MailInfo info, HeaderCollection responseHeaders)
        {
            System.Net.HttpWebRequest request = null;

            try
            {
                request = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;

                string userName = user;

                string userPassword = password;

                string domain = "";

                // A user of the form "DOMAIN\name" is split into a domain and a user name for
                // NetworkCredential. Without a backslash, the whole value is the user name and no
                // domain is given.
                int slash = userName.IndexOf("\\");

                if (slash != -1)
                {
                    domain = userName.Substring(0, slash);

                    userName = userName.Substring(slash + 1);
                }

                if (domain.Length == 0)
                {
                    request.Credentials = new System.Net.NetworkCredential(userName, userPassword);
                }
                else
                {
                    request.Credentials = new System.Net.NetworkCredential(userName, userPassword, domain);
                }

                if (domain.Length == 0)
                {
                    request.Credentials = new System.Net.NetworkCredential(userName, userPassword);
                }
                else
                {
                    request.Credentials = new System.Net.NetworkCredential(userName, userPassword, domain);
                }

                request.Method = method;

                // Content type and length are set only when a body is present, so bodiless COPY
                // and MOVE requests carry neither.
                if (contentType.Length > 0 && data != null)
                {
                    request.ContentType = contentType;
                }

                if (data != null)
                {
                    request.ContentLength = data.Length;
                }

                // Every request carries "Translate: f" in addition to any caller headers.
                request.Headers.Add("Translate", "f");

                if (headers != null)
                {
                    int count = headers.Count;

                    for (int i = 0; i < count; i++)
                    {
                        HeaderItem item = headers[i] as HeaderItem;

                        {
                            request.Headers.Add(item.HeaderKey, item.HeaderValue);
                        }
                    }
                }

                HttpDownloadState sendState = new HttpDownloadState(this, request, data);

                #region Log

                if (!this.SuppressLog)
                {
                    this.m_conversation.Append("\r\nSend data\r\n");

                    WriteLog("\r\nSend data\r\n");
                }

                string logText = "";

                if (data != null)
                {
                    logText = "";

                    // In SendingDataStream mode only the body length is logged, not its bytes.
                    if ((mode & FolderLoadMode.SendingDataStream) == FolderLoadMode.SendingDataStream)
                    {
                        logText = string.Format("[Data Stream {0}]\r\n", data.Length);
                    }
                    else
                    {
                        logText = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                        logText += "\r\n";
                    }

                    if (!this.SuppressLog)
                    {
                        this.m_conversation.Append(logText);

                        WriteLog(logText);
                    }

                    #endregion

                    // The body is sent only when data is non-null. The callbacks write it in
                    // chunks, and the loop polls, calling HandleTransferEvents with the caller's
                    // full mode so connected, authorized and send-progress events can fire.
                    request.BeginGetRequestStream(new AsyncCallback(OnGetRequestStreamCompleted), sendState);

                    while (!sendState.AsyncWaitHandle.WaitOne(100, false))
                    {
                        HandleTransferEvents(mode, sendState, request);
                    }

                    // One more call after the wait ends lets the final progress, for example the
                    // last chunk, reach the handler before errors are checked.
                    HandleTransferEvents(mode, sendState, request);

                    if (sendState.Error != null)
                    {
                        throw sendState.Error;
                    }
                }

                // A fresh state is used for the response, so its TotalBytes starts at 0 and
                // receive progress is counted independently of the send phase.
                HttpDownloadState receiveState = new HttpDownloadState(this, request, null);

                receiveState.Info = info;

                #region Log

                if (!this.SuppressLog)
                {
                    this.m_conversation.Append("\r\nReady to get data\r\n");

                    WriteLog("\r\nReady to get data\r\n");
                }

                #endregion

                request.BeginGetResponse(new AsyncCallback(OnGetResponseCompleted), receiveState);

                // Only the ReceivingDataStream bit is kept for the response phase, so connected
                // and send events cannot fire a second time.
                FolderLoadMode receiveMode = FolderLoadMode.None;

                if ((mode & FolderLoadMode.ReceivingDataStream) == FolderLoadMode.ReceivingDataStream)
                {
                    receiveMode = FolderLoadMode.ReceivingDataStream;
                }

                while (!receiveState.AsyncWaitHandle.WaitOne(100, false))
                {
                    HandleTransferEvents(receiveMode, receiveState, request);
                }

                HandleTransferEvents(receiveMode, receiveState, request);

                // Headers are copied and the response closed before the error check, so the
                // response is released even when reading failed.
                if (receiveState.Response != null)
                {
                    if (responseHeaders != null)
                    {
                        for (int i = 0; i < receiveState.Response.Headers.Count; i++)
                        {
                            responseHeaders.Add(receiveState.Response.Headers.GetKey(i), receiveState.Response.Headers.Get(i));
                        }

                        // The status line is added as a single preformatted entry, unlike the key
                        // and value pairs above.
                        responseHeaders.Add(string.Format("HTTP-Response-Code: {0}", receiveState.Response.StatusCode));
                    }

                    receiveState.Response.Close();
                    receiveState.Response = null;
                }


                if (receiveState.Error != null)
                {
                    throw receiveState.Error;
                }

                int received = receiveState.Data.Length;

                // A last progress event reports received of received, so handlers always see a
                // completed transfer even if polling missed the end. Cancelling at this point
                // still throws.
                if ((receiveMode & FolderLoadMode.ReceivingDataStream) == FolderLoadMode.ReceivingDataStream && receivingDataStreamHandler != null && info != null)
                {
                    bool cancel = false;

                    receivingDataStreamHandler(this, info, received, received, ref cancel);

                    if (cancel)
                    {
                        throw new ClientTerminatedException();
                    }
                }

                #region Log
                logText = "";

                if ((receiveMode & FolderLoadMode.ReceivingDataStream) == FolderLoadMode.ReceivingDataStream || this.headerMode)
                {
                    logText = string.Format("[Data Stream {0} Received]\r\n", received);
                }
                else
                {
                    logText = receiveState.ResponseText;

                    logText += "\r\n";
                }

                if (!this.SuppressLog)
                {
                    this.m_conversation.Append(logText);

                    WriteLog(logText);
                }
                #endregion

                // The state's collected response data is returned as is; the SendRequest overloads
                // decode it as UTF-8.
                return receiveState.Data;
            }
            catch (Exception ex)
            {
                string error = ex.ToString();

                error += "\r\n";

                this.m_conversation.Append(error);

                WriteLog(error);

                this.headerMode = false;

                throw ex;
            }
        }

        private string PostSoapRequest(string url, string user, string password, byte[] data)
        {
            return PostSoapRequest(url, user, password, data, FolderLoadMode.None, null, null);
        }

        /// <summary>
        /// Polling hook called on every wait pass. It raises at most the connected and authorized
        /// events once, send or receive progress when the count has grown since the last report, or
        /// the idle event when nothing else fired. No event is raised while SuppressLog is set. A
        /// handler setting cancel throws ClientTerminatedException.
        /// </summary>
        private void HandleTransferEvents(FolderLoadMode mode, HttpDownloadState state, System.Net.HttpWebRequest request)
        {
            bool handled = false;

            // IsCancelled is used here as a fired-once flag: the first pass after IsFinished sets
            // it, so connected and authorized events fire once per state. Cancelling either event
            // marks the EWS session as not connected.
            if ((mode & FolderLoadMode.Connected) == FolderLoadMode.Connected && !state.IsCancelled && state.IsFinished && !this.SuppressLog)
            {
                state.IsCancelled = true;

                if (this.connectedHandler != null)
                {
                    bool cancel = false;

                    connectedHandler(this, ref cancel);

                    handled = true;

                    if (cancel)
                    {
                        this.ewsConnected = false;

                        throw new ClientTerminatedException();
                    }
                }

                if (this.authorizedHandler != null)
                {
                    bool cancel = false;

                    authorizedHandler(this, ref cancel);

                    handled = true;

                    if (cancel)
                    {
                        this.ewsConnected = false;

                        throw new ClientTerminatedException();
                    }
                }
            }

            // TotalBytes holds the last reported count, so progress fires only when startIndex has
            // moved past it. Example: after chunks of 8192 and 16384 bytes, two events report 8192
            // and 16384 of the total length.
            if ((mode & FolderLoadMode.SendingDataStream) == FolderLoadMode.SendingDataStream &&
                 !this.SuppressLog &&
                 this.sendingDataStreamHandler != null && state.startIndex > state.TotalBytes && state.m_data != null)
            {
                int total = state.m_data.Length;

                bool cancel = false;

                this.sendingDataStreamHandler(this, state.startIndex, total, ref cancel);

                handled = true;

                state.TotalBytes = state.startIndex;

                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }

            if ((mode & FolderLoadMode.ReceivingDataStream) == FolderLoadMode.ReceivingDataStream &&
                !this.SuppressLog &&
                this.receivingDataStreamHandler != null && state.Info != null && state.BytesRead > state.TotalBytes)
            {
                bool cancel = false;

                int total = state.Info.Size;

                int received = state.BytesRead;

                // The received count is clamped to the message's Size, so a response larger than
                // expected never reports more than 100 percent.
                if (received > total)
                {
                    received = total;
                }

                this.receivingDataStreamHandler(this, state.Info, received, total, ref cancel);

                handled = true;

                state.TotalBytes = received;

                if (cancel)
                {
                    throw new ClientTerminatedException();
                }
            }

            // Idle fires only on passes where no other event ran. Cancelling it closes the request
            // stream and aborts the request, ignoring errors from that cleanup, before throwing.
            if (this.idleHandler != null && !handled && !this.SuppressLog)
            {
                bool cancel = false;

                this.idleHandler(this, ref cancel);

                if (cancel)
                {
                    try
                    {
                        if (state != null && state.RequestStream != null)
                        {
                            state.RequestStream.Close();

                            state.RequestStream = null;
                        }

                        if (request != null)
                        {
                            request.Abort();
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    this.ewsConnected = false;

                    throw new EAGetMail.ClientTerminatedException();
                }
            }
        }

        /// <summary>
        /// POSTs a SOAP body as text/xml and returns the response text. It follows the same
        /// credential, send, receive and event-polling steps as ExecuteHttpRequest, but always
        /// sends a body, so data must not be null. Errors are logged, headerMode is cleared, and
        /// the exception is rethrown.
        /// </summary>
        private string PostSoapRequest(string url, string user, string password, byte[] data, FolderLoadMode mode, MailInfo info, HeaderCollection responseHeaders)
        {
            try
            {
                System.Net.HttpWebRequest request = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;

                string userName = user;

                string userPassword = password;

                string domain = "";

                int slash = userName.IndexOf("\\");

                if (slash != -1)
                {
                    domain = userName.Substring(0, slash);

                    userName = userName.Substring(slash + 1);
                }

                if (domain.Length == 0)
                {
                    request.Credentials = new System.Net.NetworkCredential(userName, userPassword);
                }
                else
                {
                    request.Credentials = new System.Net.NetworkCredential(userName, userPassword, domain);
                }

                if (domain.Length == 0)
                {
                    request.Credentials = new System.Net.NetworkCredential(userName, userPassword);
                }
                else
                {
                    request.Credentials = new System.Net.NetworkCredential(userName, userPassword, domain);
                }

                request.Method = "POST";

                request.ContentType = "text/xml";

                HttpDownloadState sendState = new HttpDownloadState(this, request, data);

                #region tracking
                if (!this.SuppressLog)
                {
                    this.m_conversation.Append("\r\nSend data\r\n");

                    WriteLog("\r\nSend data data\r\n");
                }

                string logText = "";

                if ((mode & FolderLoadMode.SendingDataStream) == FolderLoadMode.SendingDataStream)
                {
                    logText = string.Format("[Data Stream {0}]\r\n", data.Length);
                }
                else
                {
                    logText = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                    logText += "\r\n";
                }

                if (!this.SuppressLog)
                {
                    this.m_conversation.Append(logText);

                    WriteLog(logText);
                }
                #endregion

                // The body goes out in 8192-byte chunks through OnGetRequestStreamCompleted and
                // OnWriteRequestCompleted. The caller's mode is used here, so connected and
                // send-progress events can fire while it is written.
                request.BeginGetRequestStream(new AsyncCallback(OnGetRequestStreamCompleted), sendState);

                while (!sendState.AsyncWaitHandle.WaitOne(100, false))
                {
                    HandleTransferEvents(mode, sendState, request);
                }

                HandleTransferEvents(mode, sendState, request);

                if (sendState.Error != null)
                {
                    throw sendState.Error;
                }

                HttpDownloadState receiveState = new HttpDownloadState(this, request, null);

                receiveState.Info = info;
                #region Log
                if (!this.SuppressLog)
                {
                    this.m_conversation.Append("\r\nReady to get data\r\n");

                    WriteLog("\r\nReady to get data\r\n");
                }
                #endregion

                request.BeginGetResponse(new AsyncCallback(OnGetResponseCompleted), receiveState);

                // As in ExecuteHttpRequest, only ReceivingDataStream survives into the response
                // phase.
                FolderLoadMode receiveMode = FolderLoadMode.None;

                if ((mode & FolderLoadMode.ReceivingDataStream) == FolderLoadMode.ReceivingDataStream)
                {
                    receiveMode = FolderLoadMode.ReceivingDataStream;
                }

                while (!receiveState.AsyncWaitHandle.WaitOne(100, false))
                {
                    HandleTransferEvents(receiveMode, receiveState, request);
                }

                HandleTransferEvents(receiveMode, receiveState, request);

                // The response is closed before the error check, so it is released even when
                // reading failed.
                if (receiveState.Response != null)
                {
                    if (responseHeaders != null)
                    {
                        for (int i = 0; i < receiveState.Response.Headers.Count; i++)
                        {
                            responseHeaders.Add(receiveState.Response.Headers.GetKey(i), receiveState.Response.Headers.Get(i));
                        }

                        responseHeaders.Add(string.Format("HTTP-Response-Code: {0}", receiveState.Response.StatusCode));
                    }

                    receiveState.Response.Close();
                    receiveState.Response = null;
                }


                if (receiveState.Error != null)
                {
                    throw receiveState.Error;
                }
                #region Log
                logText = "";

                if ((receiveMode & FolderLoadMode.ReceivingDataStream) == FolderLoadMode.ReceivingDataStream || this.headerMode)
                {
                    // In summary mode the logged size is the character length of the response
                    // text, not its byte count.
                    logText = string.Format("[Data Stream {0} Received]\r\n", receiveState.ResponseText.Length);
                }
                else
                {
                    logText = receiveState.ResponseText;

                    logText += "\r\n";
                }

                if (!this.SuppressLog)
                {
                    this.m_conversation.Append(logText);

                    WriteLog(logText);
                }

                #endregion

                // Returns the state's decoded ResponseText; callers such as HardDeleteFolder and
                // RenameFolderViaEws load it as XML.
                return receiveState.ResponseText;
            }
            catch (System.Exception ex)
            {
                this.m_conversation.Append(ex.ToString());

                WriteLog(ex.ToString());

                this.headerMode = false;

                throw ex;
            }
        }
    }
}
