/*
 * Lets MailClient wait for new mail and manage messages and folders over several protocols,
 * choosing the path from m_server.Protocol. POP3 is refused with MailServerException, ExchangeEWS
 * and ExchangeWebDAV go to protocol-specific helpers, and every other protocol is handled as IMAP
 * with tagged text commands. A wait for mail opens an IMAP IDLE, an EWS pull subscription or a
 * WebDAV SUBSCRIBE, wraps it in an IDLEAsyncResult whose ThreadProc runs on a background thread,
 * and WaitNewEmail keeps that result in idleResult until CancelWaitEmail ends it through AbortIdle
 * and DispatchIdleDone. Each IMAP command follows one pattern: a tag of "A" plus a zero-padded
 * number from NextCommandNumber, the line saved in m_previousCommand, Send, then ReadResponse on
 * that tag and a status check. Folder operations also update the cached allFolders, rootFolders
 * and subFolderList collections after the server accepts the change.
 */
namespace EAGetMail
{
    using System;
    using System.Collections;
    using System.Text;
    using System.Xml;

    public sealed partial class MailClient
    {
        /// <summary>
        /// Ends an IMAP IDLE by sending the bare DONE line. In polling mode it returns at once,
        /// sending nothing and leaving timeout unchanged.
        /// </summary>
        internal void SendIdleDone(string tag, int newTimeout, bool readResponse, bool pollingMode)
        {
            if (pollingMode)
            {
                return;
            }

            // DONE carries no tag of its own. The server answers it with the tagged completion of
            // the earlier IDLE command.
            m_previousCommand = "DONE\r\n";
            this.Send(m_previousCommand);
            // The timeout field is set to newTimeout only after DONE has been written, so the send
            // itself runs under the old value.
            timeout = newTimeout;

            if (readResponse)
            {
                string status = "";
                string message = "";
                // ReadResponse is given the caller's tag and fills status and message from the
                // reply. AbortIdle passes readResponse false, so on that path the reply is left
                // unread here.
                this.ReadResponse(tag, ref status, ref message);

                // Only the first two characters are compared, ignoring case. "OK" or "ok Idle
                // terminated" passes, while "NO" or "BAD" raises MailServerException carrying the
                // server's message.
                if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                {
                    throw new MailServerException("0", message);
                }
            }
        }

        /// <summary>
        /// Routes the end of a wait to the teardown for the active protocol: the EWS and WebDAV
        /// unsubscribe helpers, or the IMAP DONE for every other non-POP3 protocol. AbortIdle calls
        /// it with the id stored in the IDLEAsyncResult.
        /// </summary>
        internal void DispatchIdleDone(string tag, int newTimeout, bool readResponse, bool pollingMode)
        {
            
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0","-ERR POP3 protocol doesn't support the operation!");
            }

            if(m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                this.UnsubscribeEws(tag,newTimeout,pollingMode);
            }
            else if(m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                this.UnsubscribeWebDav(tag,newTimeout,pollingMode);
            }
            else
            {
                this.SendIdleDone(tag,newTimeout,readResponse,pollingMode);
            }
        }

        /// <summary>
        /// The checks run in a fixed order. A requested stop returns silently, even if the worker
        /// has not finished or stored an error. Otherwise an unfinished result raises
        /// InvalidOperationException, and a stored asyncException is rethrown.
        /// </summary>
        private void CheckIdleResult(IDLEAsyncResult result)
        {
            if (result.stopRequested)
            {
                return;
            }
            if (!result.IsCompleted)
            {
                throw new InvalidOperationException();
            }
            if (result.asyncException != null)
            {
                throw result.asyncException;
            }
        }

        /// <summary>
        /// Starts a WebDAV wait by sending an HTTP SUBSCRIBE for new-mail notifications to the URL
        /// in folderName after BuildOwaUrl has run. It then reads the Subscription-ID and the
        /// granted lifetime from the response headers before starting the worker.
        /// </summary>
        private IDLEAsyncResult StartWebDavIdle(AsyncCallback callback, object state)
        {
            MailServer server = m_server.Copy();
            this.BuildOwaUrl(server);
            string url = folderName;
            HeaderCollection headers = new HeaderCollection();
            // The notification type header asks the server for new-mail events on the subscribed
            // URL.
            headers.Add("Notification-type: pragma/<http://schemas.microsoft.com/exchange/newmail>");
            //Set the subscription lifetime for 10 minutes.
            int lifetime=600;
            // Produces the header "Subscription-lifetime: 600", a request for a subscription
            // lasting 600 seconds.
            headers.Add(string.Format("Subscription-lifetime: {0}",lifetime));
            

            HeaderCollection responseHeaders = new HeaderCollection();
            // The empty string and 0 are the request body and its size. responseHeaders is filled
            // by SendRequest so the reply headers can be read on the next lines.
            SendRequest(url, "SUBSCRIBE", "", server.User, server.Password, null, headers, 0, responseHeaders);
            // This id becomes the result's server id, which AbortIdle later passes to
            // DispatchIdleDone to end this subscription.
            string subscriptionId = responseHeaders.GetValueOfKey("Subscription-ID");
            string lifetimeText = responseHeaders.GetValueOfKey("Subscription-lifetime");

            IDLEAsyncResult result = new IDLEAsyncResult(this, callback, state, subscriptionId,0,"");

            // A lifetime returned by the server replaces the requested 600, so a reply of "300"
            // gives maxIdleSeconds 300. A missing header keeps 600, and non-numeric text makes
            // int.Parse throw FormatException.
            if (lifetimeText.Length > 0)
            {
                lifetime = int.Parse(lifetimeText);
            }

            result.maxIdleSeconds = lifetime;
            // ThreadProc runs on a background thread, which does not keep the process alive on
            // exit. The caller gets the result back at once while the worker runs.
            System.Threading.Thread worker = new System.Threading.Thread(
                                    new System.Threading.ThreadStart(result.ThreadProc));
            worker.IsBackground = true;
            worker.Start();
            return result;
        }

        /// <summary>
        /// Ends an EWS subscription by posting a SOAP Unsubscribe for subscriptionId. It raises
        /// MailServerException when the response carries a ResponseCode other than NoError.
        /// </summary>
        private void UnsubscribeEws(string subscriptionId)
        {
            MailServer server = m_server.Copy();
            string url = this.BuildServiceUrl(server);
            // The subscription id is inserted as the text of the SubscriptionId element in the
            // request envelope.
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                            "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">" +
                                            "<soap:Header>" +
                                            "<t:RequestServerVersion Version=\"Exchange2007_SP1\"/>" +
                                            "</soap:Header>" +
                                            "<soap:Body>" +
                                            "<Unsubscribe xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">" +
                                            "<SubscriptionId>" +
                                            subscriptionId +
                                            "</SubscriptionId>" +
                                            "</Unsubscribe>" +
                                            "</soap:Body>" +
                                            "</soap:Envelope>";

            // The request is encoded as UTF-8 to match the encoding declared in its XML prologue.
            byte[] requestData=System.Text.UTF8Encoding.UTF8.GetBytes(request);
            string response = this.SendSoapRequest(url, server.User, server.Password, requestData);
            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, loading the response resolves no external DTDs or
            // entities.
            doc.XmlResolver = null;
            doc.LoadXml(response);
            // The s, t and m prefixes are bound here because the XPath strings from
            // BuildResponsePath use them, and XPath needs every prefix registered.
            XmlNamespaceManager namespaces = new XmlNamespaceManager(doc.NameTable);
            namespaces.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = doc.DocumentElement;
            XmlNode node = root.SelectSingleNode(this.BuildResponsePath("Unsubscribe","m:ResponseCode"), namespaces);
            // A response with no ResponseCode element counts as success, because responseCode
            // starts as "NoError".
            string responseCode = "NoError";
            if (node != null)
            {
                // Surrounding spaces, tabs and line breaks in the element text are trimmed so they
                // cannot break the prefix comparison below.
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }
            
            // Compares the first seven characters, ignoring case. "NoError" passes, while any
            // error code becomes the exception code, with MessageText or "Server Error" as the
            // message.
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(this.BuildResponsePath("Unsubscribe", "m:MessageText"), namespaces);
                string messageText = "Server Error";
                if (node != null)
                {
                    messageText = node.InnerText;
                }
                
                throw new MailServerException(responseCode, messageText);
            }
        }


        /// <summary>
        /// Creates an EWS pull subscription for NewMailEvent on the current folder. It returns the
        /// subscription id and watermark through the ref parameters and throws MailServerException
        /// on an error ResponseCode.
        /// </summary>
        private void SubscribeEwsPull(int timeoutMinutes, ref string subscriptionId, ref string watermark)
        {
            MailServer server = m_server.Copy();
            string url = this.BuildServiceUrl(server);

            string folderIds = "";
            // folderName is compared with "inbox" ignoring case. A match uses the distinguished
            // inbox id, and any other value is sent as a literal FolderId.
            if (string.Compare(folderName, "inbox", true) == 0)
            {
                // m_server is replaced with a copy of the local server object, and only in the
                // inbox branch.
                m_server = server.Copy();
                // A non-empty Alias adds a Mailbox element naming that address inside the
                // distinguished folder id. An empty Alias sends the bare inbox id with no Mailbox
                // element.
                if (server.Alias.Length > 0)
                {
                    folderIds += "<t:FolderIds>" +
                    "<t:DistinguishedFolderId Id=\"inbox\">";
                    folderIds += string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", server.Alias);

                    folderIds += "</t:DistinguishedFolderId></t:FolderIds>";
                }
                else
                {
                    folderIds += "<t:FolderIds><t:DistinguishedFolderId Id=\"inbox\" />";

                    folderIds += "</t:FolderIds>";
                }
            }
            else
            {
                // folderName is inserted as the Id attribute, so outside the inbox case it must
                // hold an EWS folder id rather than a display name.
                folderIds = string.Format("<t:FolderIds><t:FolderId Id=\"{0}\"/></t:FolderIds>", folderName);
            }


            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">" +
                                "<soap:Header>" +
                                "<t:RequestServerVersion Version=\"Exchange2007_SP1\"/>" +
                                "</soap:Header>" +
                                "<soap:Body>" +
                                "<Subscribe xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">" +
                                "<PullSubscriptionRequest>" +
                                folderIds +
                                "<t:EventTypes><t:EventType>NewMailEvent</t:EventType>" +
                                "</t:EventTypes>" +
                                string.Format("<t:Timeout>{0}</t:Timeout>", timeoutMinutes) + //Timeout minutes
                                "</PullSubscriptionRequest>" +
                                "</Subscribe>" +
                                "</soap:Body>" +
                                "</soap:Envelope>";

            byte[] requestData = System.Text.UTF8Encoding.UTF8.GetBytes(request);
            string response = this.SendSoapRequest(url, server.User, server.Password, requestData);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(response);
            XmlNamespaceManager namespaces = new XmlNamespaceManager(doc.NameTable);
            namespaces.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = doc.DocumentElement;
            // Uses the same success rule as UnsubscribeEws: a missing ResponseCode counts as
            // NoError.
            XmlNode node = root.SelectSingleNode(this.BuildResponsePath("Subscribe", "m:ResponseCode"),namespaces);
            string responseCode = "NoError";
            if (node != null)
            {
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // An error code raises MailServerException before the id and watermark are read, so
            // the ref parameters keep the caller's values.
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(this.BuildResponsePath("Subscribe", "m:MessageText"),namespaces);
                string messageText = "Server Error";
                if (node != null)
                {
                    messageText = node.InnerText;
                }

                throw new MailServerException(responseCode, messageText);
            }

            // Both nodes are dereferenced without a null check. A success response missing
            // SubscriptionId or Watermark therefore throws NullReferenceException, and
            // subscriptionId may already have been assigned when Watermark is missing.
            subscriptionId = root.SelectSingleNode(this.BuildResponsePath("Subscribe","m:SubscriptionId"), namespaces).InnerText;
            watermark = root.SelectSingleNode(this.BuildResponsePath("Subscribe","m:Watermark"), namespaces).InnerText;
        }

        /// <summary>
        /// Starts an EWS wait by subscribing for 10 minutes, then wrapping the returned
        /// subscription id and watermark in an IDLEAsyncResult whose ThreadProc runs on a
        /// background thread.
        /// </summary>
        private IDLEAsyncResult StartEwsIdle(AsyncCallback callback, object state)
        {

            string subscriptionId = "";
            string watermark = "";
            int timeoutMinutes = 10;   //10 minutes
            this.SubscribeEwsPull(timeoutMinutes, ref subscriptionId, ref watermark);

            // The mail count argument is 0 here, and the watermark from the subscribe reply goes
            // in the last argument.
            IDLEAsyncResult result = new IDLEAsyncResult(this, callback, state, subscriptionId,0,watermark);
            result.maxIdleSeconds = timeoutMinutes;
            System.Threading.Thread worker = new System.Threading.Thread(
                                    new System.Threading.ThreadStart(result.ThreadProc));
            worker.IsBackground = true;
            worker.Start();
            return result;
        }

        /// <summary>
        /// Polls two events in turn, with a 10 ms wait on each. It returns 0 for the first and 1
        /// for the second, and the first wins when both are set. It returns 258 on timeout. A
        /// milliseconds value of -1 loops until an event is set, 0 makes a single pass, and any
        /// other value ends once that many milliseconds have passed.
        /// </summary>
        private int WaitForIdleEvent(System.Threading.ManualResetEvent firstEvent, System.Threading.ManualResetEvent secondEvent, int milliseconds)
        {
            long startTicks;
            System.DateTime now=System.DateTime.Now;
            // The start time is taken once, before the loop, so the limit covers the whole call
            // and not a single pass.
            startTicks=now.Ticks;

            while (true)
            {
                
                if (firstEvent.WaitOne(10, false))
                {
                    return 0;
                }
                if(secondEvent.WaitOne(10,false))
                {
                    return 1;
                }

                // -1 skips the elapsed-time check entirely, so the loop only ends when an event is
                // signalled.
                if(milliseconds==-1)
                {
                    continue;
                }

                if(milliseconds==0)
                {
                    break;
                }

                // Ticks are 100-nanosecond units, so dividing by 10000 gives milliseconds;
                // 15,000,000 ticks is 1500 ms. Each pass with no event takes about 20 ms, so a
                // 1000 ms limit ends on the first check after 1000 ms. Because DateTime.Now is
                // wall-clock time, a clock change moves the measured elapsed time.
                if(((System.DateTime.Now.Ticks-startTicks)/10000)>milliseconds)
                {
                    break;
                }
            }
            // 258 is the same value as WaitHandle.WaitTimeout, so callers can treat this result
            // like a WaitAny timeout.
            return 258;
        }

        /// <summary>
        /// Block current thread and wait new email come in
        /// </summary>
        /// <param name="timeout">timeout value</param>
        /// <returns>true if new email came in, false if the wait timed out</returns>
        public bool WaitNewEmail(int timeout)
        {
            // POP3 has no push mechanism here, so the request is refused before any state changes.
            if (m_server.Protocol == ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            // limit Profile max length
            if (m_conversation.Length > 4194304)
            {   
                // Memory maybe leak, Must clean buffer
                m_conversation.Remove(0, m_conversation.Length);
                // A StringBuilder Length counts characters, so the limit is 4194304 characters.
                // Everything logged before is discarded and replaced by this single notice line.
                m_conversation.Append("Too many content in Conversation (more than 4MB), clear now.\r\n");
            }
            // An existing idleResult is reused. A call that timed out leaves the IDLE or
            // subscription running, and the next call keeps waiting on it instead of starting
            // another.
            if (idleResult == null)
            {
                idleResult = this.StartIdle(null, null);
            }
            // The order of the array decides the result: index 0, waitSignal, means new mail, and
            // index 1, completeSignal, means the worker has ended.
            System.Threading.ManualResetEvent[] events = new System.Threading.ManualResetEvent[] {
                                idleResult.waitSignal,
                                idleResult.completeSignal
                                };

            // WaitAny returns the lowest index among signalled handles, so new mail takes priority
            // when the worker also finished. timeout is in milliseconds, and -1 waits without
            // limit.
            int signaled = System.Threading.WaitHandle.WaitAny(events, timeout,false);
            // A timeout returns false and leaves idleResult set, so the wait is still active.
            if (signaled == 258)   //waittimeout, The wait timed out.
            {
                return false;
            }

            bool newEmail=false;
            if (signaled == 0)
            {
                newEmail = true;
            }
            // The worker ending without new mail counts as a failure. idleResult is cleared before
            // throwing, so the next call starts a fresh wait. A stored asyncException is rethrown,
            // and otherwise InvalidOperationException is raised.
            if (!newEmail)
            {
                if (idleResult.asyncException != null)
                {
                    Exception error;
                    error = idleResult.asyncException;
                    idleResult = null;
                    throw error;
                }
                idleResult = null;
                throw new InvalidOperationException();
            }

            // Clearing folderSelected makes a later Copy issue SELECT again unless folderSelected2
            // is set. CancelWaitEmail then ends the IDLE or subscription and clears idleResult, so
            // each true return leaves no wait active.
            if(newEmail)
            {
                //Cancel Event
                folderSelected = false;
                CancelWaitEmail();
            }
            return newEmail;
        }

        /// <summary>
        /// Cancel the work of WaitNewEmail
        /// </summary>
        public void CancelWaitEmail()
        {
            if (idleResult != null)
            {
                if (idleResult.stopRequested)
                {
                    return;
                }
                try
                {
                    // Errors from the teardown are swallowed so the loop below still waits for the
                    // worker to finish.
                    this.AbortIdle(false);
                }
                catch (Exception)
                {
                }
            
                // The wait runs in 200 ms steps, and idleHandler is called between steps. If the
                // handler sets cancel, ClientTerminatedException is thrown before the line that
                // clears idleResult, so that result stays stored.
                while (!idleResult.completeSignal.WaitOne(200, false))
                {
                    if (idleHandler != null)
                    {
                        bool cancel = false;
                        idleHandler(this, ref cancel);
                        if (cancel)
                        {
                            throw new ClientTerminatedException();
                        }
                    }
                }
                idleResult = null;

            }
        }

        /// <summary>
        /// Marks the wait as stopping and sends the protocol teardown once. Setting the flag inside
        /// lock(this) means two callers that both take this lock cannot both see stopped as false.
        /// </summary>
        private void AbortIdle(bool force)
        {
            bool polling = false;
            bool stopped = false;
            lock (this)
            {
                // isPolling is copied under the same lock as the flag, so the teardown uses the
                // mode seen when the stop was claimed.
                polling = idleResult.isPolling;
                stopped = idleResult.stopRequested;
                if (!stopped)
                {
                    idleResult.stopRequested = true;
                }
            }
            if (!stopped)
            {
                // The network call runs outside the lock, with readResponse false, so no server
                // reply is awaited here. The current timeout is passed on as the new timeout.
                this.DispatchIdleDone(idleResult.serverId, timeout, false, polling);
            }
        }
        /// <summary>
        /// Starts an IMAP IDLE. It takes the mailbox count with u_GetMailCount, sends a tagged
        /// IDLE, requires the "+" continuation, and hands the tag and count to a background
        /// IDLEAsyncResult.
        /// </summary>
        private IDLEAsyncResult StartImapIdle(AsyncCallback callback, object state)
        {

            string status = "";
            string message = "";
            // The count is taken before IDLE is sent, while the connection can still run other
            // commands.
            int mailCount = this.u_GetMailCount();

            // "d4" pads the command number to four digits, so 7 gives "A0007". Numbers above 9999
            // simply get more digits, as in "A12345".
            string tag=string.Format("A{0}", NextCommandNumber().ToString("d4"));

            m_previousCommand = string.Format("{0} IDLE\r\n", tag);
            this.Send(m_previousCommand);
            status = "";
            message = "";
            // An empty tag is passed because the expected reply is the untagged "+" continuation,
            // not a tagged completion.
            this.ReadResponse("", ref status, ref message);
            // Only the first character is checked, so a "+ idling" reply passes and a tagged NO or
            // BAD raises MailServerException.
            if (string.Compare(status, 0, "+", 0, "+".Length, true) != 0)
            {
                throw new MailServerException("0", message);
            }
            
            IDLEAsyncResult result=new IDLEAsyncResult(this, callback, state, tag,mailCount,"");
            System.Threading.Thread worker = new System.Threading.Thread(
                                new System.Threading.ThreadStart(result.ThreadProc));
            worker.IsBackground = true;
            worker.Start();
            return result;
        }

        /// <summary>
        /// Chooses how to start a wait from the protocol. EWS and WebDAV use their subscriptions,
        /// and every other non-POP3 protocol uses IMAP IDLE. Each path returns a result whose
        /// worker thread is already running.
        /// </summary>
        private IDLEAsyncResult StartIdle(AsyncCallback callback, object state)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            IDLEAsyncResult result=null;
            switch(m_server.Protocol)
            {
            case ServerProtocol.ExchangeEWS:
                result=this.StartEwsIdle(callback,state);
                break;
            case ServerProtocol.ExchangeWebDAV:
                result=this.StartWebDavIdle(callback,state);
                break;
            default:
                result=this.StartImapIdle(callback,state);
                break;
            }
            return result;
        }

        /// <summary>
        /// Add the byte data as new email into IMAP folder
        /// </summary>
        /// <param name="folder">destination folder on IMAP server</param>
        /// <param name="data">email content data</param>
        public void Append(Imap4Folder folder, Byte[] data)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if(m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                this.SaveMessage(folder,data);
                return;
            }
            else if(m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                this.UploadMessage(folder,data);
                return;
            }

            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"
            string fullpath = folder.ServerPath;
            // In a quoted IMAP string a backslash is an escape character, so with
            // escapeBackslashes on each one is doubled and a path like A\B is sent as A\\B.
            if (escapeBackslashes)
            {
                // {n} declares a literal of n bytes. A 1500-byte message gives: A0003 APPEND
                // "INBOX" {1500}. The count must equal data.Length exactly, or the server misreads
                // the stream.
                m_previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, fullpath.Replace("\\", "\\\\"), data.Length);
            }
            else
            {
                m_previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, fullpath, data.Length);
            }

            this.Send(m_previousCommand);
            // Reads a single line; any reply not starting with '+' is a refusal and becomes the
            // exception message, and the message bytes are never sent.
            string response = this.ReadUntil("\n");
            if (response[0] != '+')
            {
                throw new MailServerException("0", response);
            }
            // isAuthenticated is true only while the raw message bytes are written, and
            // bytesReceived and totalBytes are reset to 0 and the message size first. If Send
            // throws, isAuthenticated stays true.
            this.isAuthenticated = true;
            bytesReceived = 0;
            totalBytes = data.Length;

            this.Send(data);

            this.isAuthenticated = false;

            // The optional CRLF ends the APPEND command line after the literal when
            // appendCrlfAfterCommand is set.
            if(this.appendCrlfAfterCommand)
            {
                this.Send("\r\n");
            }

            string status = "";
            string message = "";
            // The tagged reply comes after the literal has been fully received, so a NO here means
            // the server rejected the stored message.
            this.ReadResponse(tag, ref status, ref message);

            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", message);
            }
        }
        /// <summary>
        /// Add the byte data as new email into IMAP folder
        /// </summary>
        /// <param name="folder">destination folder on IMAP server</param>
        /// <param name="data">email content data</param>
        /// <param name="flags">email flags</param>
        /// <param name="dt">time stamp of message email</param>
        public void AppendEx(Imap4Folder folder, Byte[] data, string flags, DateTime dt)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if(m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                this.SaveMessage(folder,data);
                return;
            }
            else if(m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                this.UploadMessage(folder,data);
                return;
            }

            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"
            string fullpath = folder.ServerPath;

            // Trim strips parentheses, spaces and tabs only at the ends, so "(\Seen \Flagged)"
            // becomes "\Seen \Flagged" before being wrapped in parentheses again. Empty flags give
            // "()", because this overload always sends the list.
            string flagList = flags.Trim("() \t".ToCharArray());


            //date-time                =  <"> date-day-fixed "-" date-month "-" date-year SP time SP zone <">
            //date-day-2               =  2DIGIT
            //date-day-fixed           =  (SP DIGIT) / 2date-day-2
            //date-month               =  "Jan" / "Feb" / "Mar" / "Apr" / "May" / "Jun" / "Jul" / "Aug" / "Sep" / "Oct" / "Nov" / "Dec"
            //date-year                =  4DIGIT
            //time                     =  2DIGIT ":" 2DIGIT ":" 2DIGIT
            //zone                     =  ("+" / "-") 4DIGIT
            System.Globalization.CultureInfo culture=new System.Globalization.CultureInfo("en-US");
            // The en-US culture gives English month names such as "Mar". The zzz specifier yields
            // an offset like "+02:00", which the next line reshapes.
            string dateText = dt.ToString("dd-MMM-yyyy HH:mm:ss zzz",culture);
            // Deletes the character three places from the end, which is the colon in the offset,
            // so "+02:00" becomes "+0200" as the zone grammar above requires.
            dateText = dateText.Remove(dateText.Length - 3, 1);

            if (escapeBackslashes)
            {
                // The date is quoted and placed between the flag list and the literal size, the
                // order the APPEND syntax expects.
                m_previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n", tag, fullpath.Replace("\\", "\\\\"), flagList, dateText, data.Length);
            }
            else
            {
                m_previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n", tag, fullpath, flagList, dateText, data.Length);
            }

            this.Send(m_previousCommand);
            string response = this.ReadUntil("\n");
            if (response[0] != '+')
            {
                throw new MailServerException("0", response);
            }
            this.isAuthenticated = true;
            bytesReceived = 0;
            totalBytes = data.Length;

            this.Send(data);

            // Here the optional CRLF is sent before isAuthenticated is reset, the reverse of the
            // order in Append.
            if (this.appendCrlfAfterCommand)
            {
                this.Send("\r\n");
            }
            this.isAuthenticated = false;


            string status = "";
            string message = "";
            this.ReadResponse(tag, ref status, ref message);

            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", message);
            }
        }
        /// <summary>
        /// Add the byte data as new email into IMAP folder
        /// </summary>
        /// <param name="folder">destination folder on IMAP server</param>
        /// <param name="data">email content data</param>
        /// <param name="flags">email flags</param>
        public void AppendEx(Imap4Folder folder, Byte[] data, string flags)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if(m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                this.SaveMessage(folder,data);
                return;
            }
            else if(m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                this.UploadMessage(folder,data);
                return;
            }

            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"
            string fullpath = folder.ServerPath;

            // The same trimming as the dated overload: only leading and trailing parentheses,
            // spaces and tabs are removed.
            string flagList = flags.Trim("() \t".ToCharArray());

            // An empty flag list produces the plain APPEND form, identical to Append.
            if (flagList.Length > 0)
            {
                if (escapeBackslashes)
                {
                    m_previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n", tag, fullpath.Replace("\\", "\\\\"), flagList, data.Length);
                }
                else
                {
                    m_previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n", tag, fullpath, flagList, data.Length);
                }
            }
            else
            {
                if (escapeBackslashes)
                {
                    m_previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, fullpath.Replace("\\", "\\\\"), data.Length);
                }
                else
                {
                    m_previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, fullpath, data.Length);
                }
            }

            this.Send(m_previousCommand);
            string response = this.ReadUntil("\n");
            if (response[0] != '+')
            {
                throw new MailServerException("0", response);
            }
            this.isAuthenticated = true;
            bytesReceived = 0;
            totalBytes = data.Length;

            this.Send(data);
            if (appendCrlfAfterCommand)
            {
                this.Send("\r\n");
            }

            this.isAuthenticated = false;

            string status = "";
            string message = "";
            this.ReadResponse(tag, ref status, ref message);

            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", message);
            }
        }

        /// <summary>
        /// Move specified email from current folder to specified folder
        /// </summary>
        /// <param name="info">mail information which must contains correct UIDL property</param>
        /// <param name="destFolder">destination folder on IMAP server where will move to</param>
        public void Move(MailInfo info, Imap4Folder destFolder)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if(m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                this.MoveMail(info, destFolder);
            }
            else if(m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                this.MoveMessage(info, destFolder);
            }
            else
            {
                this.Copy(info, destFolder);
                this.Delete(info);
            }
        }

        /// <summary>
        /// Copy specified email from current folder to specified folder
        /// </summary>
        /// <param name="info">mail information which must contains correct UIDL property</param>
        /// <param name="destFolder">destination folder on IMAP server where will be copied to</param>
        public void Copy(MailInfo info, Imap4Folder destFolder)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if(m_server.Protocol == ServerProtocol.ExchangeEWS )
            {
                this.CopyMail(info, destFolder);
                return;
            }
            if(m_server.Protocol == ServerProtocol.ExchangeWebDAV )
            {
                this.CopyMessage(info,destFolder);
                return;
            }
            string status = "";
            string message = "";
            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"

            //query UIDL or @ID must after SELECTED state
            string selectFolder;
            // SELECT is sent only when neither folderSelected nor folderSelected2 is set. Setting
            // folderSelected2 afterwards lets later copies skip it, even though WaitNewEmail
            // clears folderSelected.
            if (!folderSelected)
            {
                if (!folderSelected2)
                {
                    // must SELECTED state before execute UIDL copy or UIDL query
                    selectFolder = folderName; //"INBOX"
                    if (escapeBackslashes)
                    {
                        m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, selectFolder.Replace("\\", "\\\\"));
                    }
                    else
                    {
                        m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, selectFolder);
                    }
                    this.Send(m_previousCommand);

                    status = "";
                    message = "";
                    this.ReadResponse(tag, ref status, ref message);

                    if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
                    {
                        throw new MailServerException("0", message);
                    }
                    // The flag is set only after an OK, so a failed SELECT is retried on the next
                    // Copy.
                    this.folderSelected2 = true;
                }
            }

            tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"

            string destPath = destFolder.ServerPath;
            if (escapeBackslashes)
            {
                // info.UIDL is inserted unchanged as the UID set, so it must hold the numeric IMAP
                // UID, for example "A0005 UID COPY 42 \"Archive\"".
                m_previousCommand = string.Format("{0} UID COPY {1} \"{2}\"\r\n", tag, info.UIDL, destPath.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = string.Format("{0} UID COPY {1} \"{2}\"\r\n", tag, info.UIDL, destPath);
            }

            this.Send(m_previousCommand);
            status = "";
            message = "";
            this.ReadResponse(tag, ref status, ref message);

            // Only BAD and NO raise MailServerException. Any other status, including an empty one,
            // counts as success, unlike the OK check used elsewhere in this class.
            if (string.Compare(status, 0, "BAD", 0, "BAD".Length, true) == 0)
            {
                throw new MailServerException("0", message);
            }
            if (string.Compare(status, 0, "NO", 0, "NO".Length, true) == 0)
            {
                throw new MailServerException("0", message);
            }
            return;
        }

        /// <summary>
        /// Rename IMAP folder
        /// </summary>
        /// <param name="folder">IMAP folder which to be renamed</param>
        /// <param name="newName">new folder name</param>
        public void RenameFolder(Imap4Folder folder, string newName)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if(m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                this.RenameEwsFolder(folder,newName);
                return;
            }
            if(m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                this.MoveFolder(folder,newName);
                return;
            }

            string oldpath = folder.ServerPath;
            string newpath = "";
            // The parent prefix is kept up to and including the last delimiter. "Work/Old" with
            // "/" and newName "New" gives "Work/" plus the encoded "New". A path with no delimiter
            // becomes just the encoded name.
            int index = oldpath.LastIndexOf(m_delimiter);
            if (index != -1)
            {
                newpath += oldpath.Substring(0, index + 1);
            }
            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"

            // EncodeFolderPath is applied only to the new leaf name; the kept prefix is already in
            // server form.
            newpath+=EncodeFolderPath(newName,m_delimiter);

            if (escapeBackslashes)
            {
                m_previousCommand = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", tag, oldpath.Replace("\\", "\\\\"), newpath.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", tag, oldpath, newpath);
            }

            this.Send(m_previousCommand);

            string status = "";
            string message = "";
            this.ReadResponse(tag, ref status, ref message);

            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", message);
            }
            // The display path is rebuilt from m_fullpath with the raw newName, while m_serverpath
            // gets the encoded form.
            string fullPath = "";
            index = folder.m_fullpath.LastIndexOf(m_delimiter);
            if (index != -1)
            {
                fullPath += folder.m_fullpath.Substring(0, index + 1);
            }
            fullPath += newName;

            folder.m_fullpath = fullPath;
            folder.m_name = newName;
            folder.m_serverpath= newpath;
            // foldersLoaded is set to false after the rename; the cached lists are not edited
            // here.
            this.foldersLoaded = false;
        }

        /// <summary>
        /// Create new IMAP folder from specifed root folder
        /// </summary>
        /// <param name="root">root folder of new creating folder</param>
        /// <param name="folderName">new folder name</param>
        /// <returns>new IMAP folder</returns>
        public Imap4Folder CreateFolder(Imap4Folder root, string folderName)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if(m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                return this.CreateEwsFolder(root, folderName);
            }
            else if(m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                return this.CreateWebDavFolder(root, folderName);
            }


            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"

            string foldername = "";
            string fullname = "";
            // With a root, the server path joins root.ServerPath, the delimiter and the encoded
            // name, while the display path uses the raw name. Root "Work" with "/" and "Reports"
            // gives full path "Work/Reports".
            if (root != null)
            {
                foldername = root.ServerPath;
                fullname = root.FullPath;

                foldername += m_delimiter;
                fullname += m_delimiter;

                foldername += EncodeFolderPath(folderName, m_delimiter);
                fullname += folderName;
            }
            else
            {
                foldername = EncodeFolderPath(folderName, m_delimiter);
                fullname = folderName;
            }

            string serverPath = foldername;

            if (escapeBackslashes)
            {
                m_previousCommand = string.Format("{0} CREATE \"{1}\"\r\n", tag, serverPath.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = string.Format("{0} CREATE \"{1}\"\r\n", tag, serverPath);
            }

            this.Send(m_previousCommand);

            string status = "";
            string message = "";
            this.ReadResponse(tag, ref status, ref message);

            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", message);
            }

            // The new object is built locally instead of reloading the folder list. Only its
            // server path, delimiter, full path and name are set.
            Imap4Folder newFolder = new Imap4Folder();
            newFolder.m_serverpath = foldername;
            newFolder.m_delimiter = m_delimiter;
            newFolder.m_fullpath = fullname;
            newFolder.m_name = folderName;

            // The folder goes into the parent's subFolderList or into rootFolders, and always into
            // allFolders, so both views stay in step.
            if (root != null)
            {
                root.subFolderList.Add(newFolder);
            }
            else
            {
                rootFolders.Add(newFolder);
            }

            allFolders.Add(newFolder);

            return newFolder;
        }

        /// <summary>
        /// Delete specified IMAP folder
        /// </summary>
        /// <param name="folder">IMAP folder which to be deleted</param>
        public void DeleteFolder(Imap4Folder folder)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if(m_server.Protocol == ServerProtocol.ExchangeEWS )
            {
                this.DeleteFolderPermanently(folder);
                return;
            }
            if(m_server.Protocol == ServerProtocol.ExchangeWebDAV )
            {
                this.DeleteWebDavFolder(folder);
                return;
            }

            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"

            string serverPath = folder.ServerPath;

            if (escapeBackslashes)
            {
                m_previousCommand = string.Format("{0} DELETE \"{1}\"\r\n", tag, serverPath.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = string.Format("{0} DELETE \"{1}\"\r\n", tag, serverPath);
            }

            this.Send(m_previousCommand);

            string status = "";
            string message = "";
            this.ReadResponse(tag, ref status, ref message);

            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", message);
            }

            // remove child
            int count = allFolders.Count;

            // FullPath is compared ignoring case, and only the first match is removed.
            for (int i = 0; i < count; i++)
            {
                Imap4Folder item = allFolders[i] as Imap4Folder;
                if (string.Compare(item.FullPath, folder.FullPath, true) == 0)
                {
                    allFolders.RemoveAt(i);
                    break;
                }
            }

            // The parent is found from the text before the last delimiter, so "Work/Reports" looks
            // for "Work". A top-level folder, or a parent not in allFolders, falls back to
            // rootFolders.
            int index = folder.FullPath.LastIndexOf(m_delimiter);
            ArrayList parent = rootFolders;
            if (index != -1)
            {
                string parentName = folder.FullPath.Substring(0, index);

                count = allFolders.Count;

                for (int i = 0; i < count; i++)
                {
                    Imap4Folder candidate = allFolders[i] as Imap4Folder;
                    if (string.Compare(candidate.FullPath, parentName, true) == 0)
                    {
                        //find parent folder
                        parent = candidate.subFolderList;
                        break;
                    }
                }
            }

            count = parent.Count;

            // The folder is removed from the parent list using the same case-insensitive FullPath
            // match.
            for (int i = 0; i < count; i++)
            {
                Imap4Folder item = parent[i] as Imap4Folder;
                if (string.Compare(item.FullPath, folder.FullPath, true) == 0)
                {
                    parent.RemoveAt(i);
                    break;
                }
            }

            return;
        }

        /// <summary>
        /// Subscribe specified IMAP folder
        /// </summary>
        /// <param name="folder">IMAP folder which to be subscribed</param>
        public void SubscribeFolder(Imap4Folder folder)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if(m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                throw new MailServerException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            if(m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                throw new MailServerException("0","-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }

            if (folder.Subscribed)
            {
                return;
            }

            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"

            string serverPath = folder.ServerPath;

            if (escapeBackslashes)
            {
                m_previousCommand = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", tag, serverPath.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", tag, serverPath);
            }

            this.Send(m_previousCommand);
            string status = "";
            string message = "";
            this.ReadResponse(tag, ref status, ref message);

            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", message);
            }

            // The cached flag changes only after the server answers OK.
            folder.m_subscribed = true;

            return;


        }

        /// <summary>
        /// Unsubscribe specified IMAP folder
        /// </summary>
        /// <param name="folder">IMAP folder which to be unsubscribe</param>
        public void UnsubscribeFolder(Imap4Folder folder)
        {
            if(m_server.Protocol==ServerProtocol.POP3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if(m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                throw new MailServerException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            
            if(m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                throw new MailServerException("0","-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }

            if (!folder.Subscribed)
            {
                return;
            }

            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4")); //"A0002"

            string serverPath = folder.ServerPath;

            if (escapeBackslashes)
            {
                m_previousCommand = string.Format("{0} UNSUBSCRIBE \"{1}\"\r\n", tag, serverPath.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = string.Format("{0} UNSUBSCRIBE \"{1}\"\r\n", tag, serverPath);
            }

            this.Send(m_previousCommand);
            string status = "";
            string message = "";
            this.ReadResponse(tag, ref status, ref message);

            if (string.Compare(status, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", message);
            }

            folder.m_subscribed = false;
            return;


        }

    }
}
