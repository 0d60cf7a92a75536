/*
 * Runs one polling step of the wait for new mail for each protocol. RunIdle picks the step, and an
 * IDLEAsyncResult carries the shared state between steps: serverId (subscription id or IMAP tag),
 * tag (EWS watermark), the known mail count, the last activity time, the stop flag and waitSignal,
 * which is set when new mail is seen. WebDAV uses SUBSCRIBE, POLL and UNSUBSCRIBE requests on the
 * folder in folderName. EWS sends GetEvents SOAP calls and renews its pull subscription, and IMAP
 * reads one line of an IDLE command already in progress. A step returns true to keep polling and
 * false once the idle ends or the subscription is no longer valid.
 */
using System;
using System.Xml;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace EAGetMail
{   
    public sealed partial class MailClient
    {
        #region Idle Support
        /// <summary>
        /// Sends SUBSCRIBE with the given Subscription-id to the folder recorded in folderName,
        /// which SelectFolder sets. BuildOwaUrl is applied to a copy from m_server.Copy() rather
        /// than to m_server.
        /// </summary>
        internal void SubscribeWebDav(string subscription_id)
        {
            MailServer copy_server = m_server.Copy();

            BuildOwaUrl(copy_server);

            string exchUri = folderName;

            HeaderCollection headers = new HeaderCollection();
            headers.Add("Subscription-id", subscription_id);

            HeaderCollection resp_headers = new HeaderCollection();

            SendRequest(
                exchUri,
                "SUBSCRIBE",
                "",
                copy_server.User,
                copy_server.Password,
                null,
                headers,
                RequestKind.Normal,
                resp_headers);
        }

        /// <summary>
        /// Throws NotConnected if the session is down. A 412 status means the subscription id is
        /// not valid and ends polling. A 200 signals new mail, and a 207 multistatus is searched
        /// per response. A renewal happens when the subscription nears its limit.
        /// </summary>
        internal bool PollWebDavIdle(IDLEAsyncResult asyResult)
        {
            if (!connectionActive)
            {
                throw new SocketException((int)SocketError.NotConnected);
            }

            MailServer copy_server = m_server.Copy();

            BuildOwaUrl(copy_server);

            string exchUri = folderName;

            HeaderCollection headers = new HeaderCollection();
            headers.Add("Subscription-id", asyResult.serverId);

            HeaderCollection resp_headers = new HeaderCollection();

            string data = SendRequest(
                exchUri,
                "POLL",
                "",
                copy_server.User,
                copy_server.Password,
                null,
                headers,
                RequestKind.Normal,
                resp_headers);

            // The status code is read from the response headers that SendRequest filled.
            string codestr = resp_headers.GetValueOfKey("HTTP-Response-Code");

            if (string.Compare(codestr, "412") == 0)
            {
                // Subscription ID is invalid.
                return false;
            }

            if (string.Compare(codestr, "200") == 0)
            {
                asyResult.waitSignal.Set();
            }
            else if (string.Compare(codestr, "207") == 0)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(data);
                XmlNamespaceManager xmlnsmgr = new XmlNamespaceManager(doc.NameTable);
                xmlnsmgr.AddNamespace("a", "DAV:");
                xmlnsmgr.AddNamespace("b", "http://schemas.microsoft.com/Exchange/");
                xmlnsmgr.AddNamespace("d", "urn:schemas:httpmail:");
                xmlnsmgr.AddNamespace("e", "http://schemas.microsoft.com/mapi/proptag/");

                XmlNode rootnode = doc.DocumentElement;
                XmlNodeList respList = rootnode.SelectNodes("a:response", xmlnsmgr);
                int respcount = respList.Count;

                for (int i = 0; i < respcount; i++)
                {
                    XmlNode respNode = respList[i];
                    string statusNode = respNode.SelectSingleNode("a:status", xmlnsmgr).InnerText;
                    string msgsubscription = respNode.SelectSingleNode("b:subscriptionID", xmlnsmgr).InnerText;

                    // A 412 on any single response in the multistatus ends polling, even if other
                    // responses would have signalled mail.
                    if (statusNode.IndexOf(" 412") != -1)
                    {
                        // Subscription ID is invalid.
                        return false;
                    }

                    // Mail is signalled only for a 200 response whose subscriptionID matches ours;
                    // the scan stops at the first such match.
                    if (statusNode.IndexOf(" 200") != -1 && string.Compare(msgsubscription, asyResult.serverId) == 0)
                    {
                        asyResult.waitSignal.Set();
                        break;
                    }
                }
            }

            if (asyResult.stopRequested)
            {
                // terminated the idle mode
                return false;
            }

            // period is whole seconds since the last renewal. With maxIdleSeconds 1800, the
            // subscription is renewed once more than 1680 seconds have passed, and lastActivity
            // restarts the count.
            int period = (int)DateTime.Now.Subtract(asyResult.lastActivity).TotalSeconds;
            if (period > asyResult.maxIdleSeconds - 120)
            {
                // renew the subscription before timeout
                SubscribeWebDav(asyResult.serverId);
                asyResult.lastActivity = DateTime.Now;
            }

            return true;
        }

        /// <summary>
        /// Calls GetEvents with the current subscription id and watermark. tag is advanced on every
        /// call, so the next call continues after the events already seen.
        /// </summary>
        internal bool PollEwsIdle(IDLEAsyncResult asyResult)
        {
            if (!connectionActive)
            {
                throw new SocketException((int)SocketError.NotConnected);
            }

            MailServer copy_server = m_server.Copy();

            string exchUri = BuildServiceUrl(copy_server);

            // The request asks for the Exchange2007_SP1 schema, and the subscription id and
            // watermark are placed directly into the XML.
            string body =
@"<?xml version=""1.0"" encoding=""utf-8""?><soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types""><soap:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></soap:Header><soap:Body><GetEvents xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages""><SubscriptionId>" + asyResult.serverId + @"</SubscriptionId><Watermark>" + asyResult.tag + @"</Watermark></GetEvents></soap:Body></soap:Envelope>";

            byte[] postBytes = Encoding.UTF8.GetBytes(body);

            string sdata = SendSoapRequest(
                exchUri,
                copy_server.User,
                copy_server.Password,
                postBytes);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sdata);
            XmlNamespaceManager xmlnsmgr = new XmlNamespaceManager(doc.NameTable);
            xmlnsmgr.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsmgr.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsmgr.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode rootnode = doc.DocumentElement;
            XmlNode messageResponseCodeNode = rootnode.SelectSingleNode(BuildResponsePath("GetEvents", "m:ResponseCode"), xmlnsmgr);

            // A missing ResponseCode is treated as NoError. Any other code, compared by prefix and
            // ignoring case, ends polling with false.
            string descrp = "NoError";
            if (messageResponseCodeNode != null)
                descrp = messageResponseCodeNode.InnerText.Trim("\r\n \t".ToCharArray());

            if (string.Compare(descrp, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                messageResponseCodeNode = rootnode.SelectSingleNode(BuildResponsePath("GetEvents", "m:MessageText"), xmlnsmgr);

                if (messageResponseCodeNode != null)
                    descrp = messageResponseCodeNode.InnerText;

                return false;
            }

            XmlNodeList newmailcheck = rootnode.SelectNodes(
                BuildResponsePath("GetEvents", "m:Notification/t:NewMailEvent"), xmlnsmgr);
            int newmailevtcount = newmailcheck.Count;
            bool newmail = false;
            for (int i = 0; i < newmailevtcount; i++)
            {
                messageResponseCodeNode = newmailcheck[i];
                // With several NewMailEvent entries, the last one's watermark is kept. A
                // StatusEvent watermark, if present, then replaces it.
                asyResult.tag = messageResponseCodeNode.SelectSingleNode(
                    "t:Watermark", xmlnsmgr).InnerText;
                newmail = true;
            }

            messageResponseCodeNode = rootnode.SelectSingleNode(
                BuildResponsePath("GetEvents", "m:Notification/t:StatusEvent/t:Watermark"), xmlnsmgr);
            if (messageResponseCodeNode != null)
                asyResult.tag = messageResponseCodeNode.InnerText;

            if (newmail)
            {
                asyResult.waitSignal.Set();
                newmail = false;
            }

            if (asyResult.stopRequested)
            {
                // terminated the idle mode
                return false;
            }

            int period = (int)DateTime.Now.Subtract(asyResult.lastActivity).TotalSeconds;
            // Here maxIdleSeconds is multiplied by 60, so a value of 30 triggers renewal after
            // 1680 seconds. The old subscription is removed and the stop flag checked again before
            // subscribing anew, so a stop that arrives in between creates no new subscription.
            if (period > asyResult.maxIdleSeconds * 60 - 120)
            {
                // renew the subscription before timeout
                UnsubscribeEws(asyResult.serverId);

                string subscription_id = "";
                string watermark = "";

                if (asyResult.stopRequested)
                {
                    // terminated the idle mode
                    return false;
                }
                    
                SubscribeEwsPull(asyResult.maxIdleSeconds,
                    ref subscription_id, ref watermark);
                
                // The new subscription's id and watermark replace the old ones for the next
                // GetEvents.
                asyResult.serverId = subscription_id;
                asyResult.tag = watermark;
                asyResult.lastActivity = DateTime.Now;
            }

            return true;
        }

        /// <summary>
        /// Reads one line with timeout raised to 600 seconds, restoring the saved value on both
        /// success and failure. If the read fails and ignoreIdleErrors is set, the IDLE is ended
        /// and sent again under a new tag; otherwise the error is rethrown.
        /// </summary>
        internal bool PollImapIdle(IDLEAsyncResult asyResult)
        {
            StringBuilder strbuilder = new StringBuilder();
            string tag = "";

            int savedTimeout = timeout;
            timeout = 600;
            bool bDisconnect = false;

            try
            {
                strbuilder.Append(ReadUntil("\n"));
                timeout = savedTimeout;
            }
            catch (Exception ep)
            {
                timeout = savedTimeout;
                bDisconnect = ignoreIdleErrors;

                if (!bDisconnect)
                {
                    throw ep;
                }
            }

            if (bDisconnect)
            {
                bool stop = false;
                // The stop flag and isPolling are read and set together under lock(this).
                // isPolling stays true while the IDLE is being reissued.
                lock (this)
                {
                    stop = asyResult.stopRequested;
                    asyResult.isPolling = (!stop);
                }

                if (stop)
                {
                    return true;
                }

                // reissue the idle command.
                DispatchIdleDone(asyResult.serverId, timeout, true, false);
                string flag = "";
                string untag = "";
                // The mail count is taken before the new IDLE is sent, so later EXISTS lines are
                // compared against this baseline.
                int mailCount = u_GetMailCount();
                string newTag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
                m_previousCommand = string.Format("{0} IDLE\r\n", newTag);
                Send(m_previousCommand);

                flag = "";
                untag = "";
                // ReadResponse runs with an empty tag, and only a continuation starting with '+'
                // is accepted. Anything else throws with the returned text.
                ReadResponse("", ref flag, ref untag);
                if (string.Compare(flag, 0, "+", 0, 1, true) != 0)
                    throw new MailServerException("0", untag);

                asyResult.serverId = newTag;
                asyResult.mailCount = mailCount;

                lock (this)
                {
                    stop = asyResult.stopRequested;
                    asyResult.isPolling = false;
                }

                // If a stop came in while reissuing, the new IDLE is ended at once and polling
                // stops.
                if (stop)
                {
                    DispatchIdleDone(asyResult.serverId, timeout, true, false);
                    return false;
                }

                return true;
            }

            // Check the mail status change response message
            string[] responses = strbuilder.ToString().Split("\n".ToCharArray());
            int count2 = responses.Length;
            bool newmail = false;

            // Each line is checked for its first token. A line tagged with serverId is the
            // completion of our own IDLE, so waiting is over.
            for (int i = 0; i < count2; i++)
            {
                string response = responses[i];
                int val = response.IndexOfAny(" \t".ToCharArray());

                if (val != -1)
                {
                    tag = response.Substring(0, val);
                    if (string.Compare(tag, asyResult.serverId, true) == 0)
                    {
                        // OK, the idle command is cancelled in previous step.
                        return false;
                    }

                    string upperStr = response.ToUpper();

                    // There are some messages that have been deleted
                    if (upperStr.IndexOf("EXPUNG") != -1)
                    {
                        // Matching "EXPUNG" covers EXPUNGE. Each one lowers the count, so with
                        // mailCount 10, "* 3 EXPUNGE" makes it 9 and a later "* 10 EXISTS" signals
                        // new mail.
                        asyResult.mailCount--;
                    }

                    // For "* 12 EXISTS", the text after the first space is "12 EXISTS", which is
                    // then cut at the next space to give "12". A number that fails to parse
                    // becomes 0, which does not signal and resets mailCount to 0.
                    if (upperStr.IndexOf("EXISTS") != -1
                        && !newmail)
                    {
                        // Some new messages are received.                        
                        int pos = upperStr.IndexOfAny(" \t".ToCharArray());

                        if (pos != -1)
                        {
                            string countStr = upperStr.Substring(pos + 1).Trim("\t\r\n ".ToCharArray());
                            pos = countStr.IndexOfAny(" \t".ToCharArray());

                            if (pos != -1)
                            {
                                countStr = countStr.Substring(0, pos).Trim("\t\r\n ".ToCharArray());
                                int count = 0;

                                try
                                {
                                    count = int.Parse(countStr);
                                }
                                catch (Exception)
                                {
                                }

                                if (count > asyResult.mailCount)
                                {
                                    asyResult.waitSignal.Set();
                                }

                                asyResult.mailCount = count;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// WebDAV and EWS check the stop flag before making a network call. IMAP handles the stop
        /// flag inside PollImapIdle.
        /// </summary>
        internal bool RunIdle(IDLEAsyncResult asyResult)
        {
            if (m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                if (asyResult.stopRequested)
                {
                    return false;
                }
                return PollWebDavIdle(asyResult);
            }

            if (m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                if (asyResult.stopRequested)
                {
                    return false;
                }
                return PollEwsIdle(asyResult);
            }

            return PollImapIdle(asyResult);
        }

        /// <summary>
        /// Sends UNSUBSCRIBE for the id on the folderName URL, then restores timeout to
        /// savedTimeout; waitResponse is not used.
        /// </summary>
        internal void UnsubscribeWebDav(
            string subscription_id,
            int savedTimeout,
            bool waitResponse)
        {
            MailServer copy_server = m_server.Copy();

            BuildOwaUrl(copy_server);

            string exchUri = folderName;

            HeaderCollection headers = new HeaderCollection();
            headers.Add("Subscription-id", subscription_id);

            HeaderCollection resp_headers = new HeaderCollection();

            SendRequest(
                exchUri,
                "UNSUBSCRIBE",
                "",
                copy_server.User,
                copy_server.Password,
                null,
                headers,
                RequestKind.Normal,
                resp_headers);

            timeout = savedTimeout;
        }

        /// <summary>
        /// Delegates to the single-argument UnsubscribeEws, then restores timeout; waitResponse is
        /// not used.
        /// </summary>
        internal void UnsubscribeEws(
            string subscription_id,
            int savedTimeout,
            bool waitResponse)
        {
            UnsubscribeEws(subscription_id);
            timeout = savedTimeout;
        }

        #endregion
    }
}
