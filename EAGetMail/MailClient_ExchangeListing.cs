/*
 * Reads mailbox contents from an Exchange server in two ways: EWS SOAP calls that page through a
 * folder and fetch single items, and a WebDAV SEARCH that lists a folder. FetchMessageListPage
 * posts one FindItem page and appends a MailInfo to mailInfos for each Message or PostItem it
 * finds, recording the item Id and ChangeKey, a scaled size, the read state and flags. It returns
 * whether further pages may remain. FetchMessageContent later sends a GetItem for one such
 * MailInfo, using the same Id and ChangeKey, and returns either the decoded MIME source or a
 * header block rebuilt from item properties. LoadMessageList builds a SQL-like query from
 * getMailInfosParam, passes every user text value through EscapeSearchValue, and appends its rows
 * to the same mailInfos list.
 */
using System;
using System.Text;
using System.Xml;

namespace EAGetMail
{
    public sealed partial class MailClient
    {
        //Retrieves a MIME mail or MIME header with EWS
        private byte[] FetchMessageContent(MailInfo oInfo, bool headerOnly)
        {
            // headersOnly is instance state shared with the request code: it is set before the
            // PostRequest call below and cleared once that call returns.
            this.headersOnly = headerOnly;
            MailServer server = m_server.Copy();

            //retrieves email source via EWS
            string item = String.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", oInfo.UIDL, oInfo.m_changeKey);
            // The item is addressed by the Id held in UIDL and the ChangeKey held in m_changeKey,
            // which FetchMessageListPage fills when it lists the folder. The request goes to the
            // EWS URL built from the server settings.
            string url = BuildServiceUrl(server);
            // The SOAP envelope is built by plain string concatenation in a fixed order: prolog
            // and envelope, header, body with GetItem, item shape, item ids, then the closing
            // tags. Every appended fragment must keep the elements balanced in that order.
            string soapMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";

            // The SOAP header declares the EWS schema version that this request is written
            // against.
            soapMessage += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";

            // GetItem makes the messages namespace its default and declares the t prefix again for
            // the type elements nested inside it.
            soapMessage += "<s:Body><GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";

            // Header mode asks for no MIME content, only selected properties. Full mode asks for
            // the whole MIME source, which the server returns base64 encoded in t:MimeContent.
            if (headerOnly == true)
            {
                // BaseShape IdOnly returns just the ItemId, so every field used later to rebuild
                // headers must be listed here as an additional property: creation time, raw
                // Internet headers, subject and the attachment flag. The AdditionalProperties
                // element is left open so the branch below can finish it.
                soapMessage += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:DateTimeCreated\" /><t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:Subject\" /><t:FieldURI FieldURI=\"item:HasAttachments\" />";

                // Post items request display strings and the sender. Messages request the
                // Message-ID, the sender and the structured To and Cc recipients. Only the message
                // branch asks for the t:ToRecipients and t:CcRecipients nodes that are parsed
                // further down. Each branch closes AdditionalProperties and ItemShape itself.
                if (oInfo.PostItem)
                {
                    soapMessage += "<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:DisplayCc\" /><t:FieldURI FieldURI=\"item:DisplayTo\" /><t:FieldURI FieldURI=\"message:From\" /></t:AdditionalProperties></ItemShape>";
                }
                else
                {
                    soapMessage += "<t:FieldURI FieldURI=\"message:InternetMessageId\" /><t:FieldURI FieldURI=\"message:From\" /><t:FieldURI FieldURI=\"message:ToRecipients\" /><t:FieldURI FieldURI=\"message:CcRecipients\" /></t:AdditionalProperties></ItemShape>";
                }
            }
            else
            {
                // Full mode needs only the MIME content on top of the id.
                soapMessage += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>";
            }

            // The single item id is placed in ItemIds, and the body and envelope are closed.
            soapMessage += "<ItemIds>" + item + "</ItemIds></GetItem></s:Body></s:Envelope>";
            // The envelope is sent as UTF-8, which matches the encoding declared in its XML
            // prolog. PostRequest is given RequestKind.ms_exchange_2007 for header fetches and
            // RequestKind.ms_webdav_dasl for full fetches, together with oInfo.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(soapMessage);
            
            //send soap command and returns soapsource
            string soapsource = PostRequest(url, server.User, server.Password, data, ((headerOnly == true) ? RequestKind.ms_exchange_2007 : RequestKind.ms_webdav_dasl), oInfo, null);
            // Clearing the flag straight after the request returns means later calls on this
            // client do not start with the header-only flag set.
            this.headersOnly = false;

            XmlDocument xdoc = new XmlDocument();
            // LoadXml throws an XmlException if the response is not well-formed XML, and that
            // exception leaves this method.
            xdoc.LoadXml(soapsource);

            // The prefixes s, t and m are bound to the SOAP envelope, EWS types and EWS messages
            // namespaces. Every XPath below, including the paths from BuildResponsePath, relies on
            // these bindings.
            XmlNamespaceManager ns = new XmlNamespaceManager(xdoc.NameTable);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = xdoc.DocumentElement;

            XmlNode item_message = null;
            // The code defaults to NoError, so a response that has no ResponseCode node is treated
            // as a success.
            string responseCode = "NoError";

            item_message = root.SelectSingleNode(this.BuildResponsePath("GetItem", "m:ResponseCode"), ns);

            if (item_message != null)
            {
                // Surrounding CR, LF, space and tab characters are trimmed before the code is
                // compared.
                responseCode = item_message.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Only the first seven characters are compared, the length of NoError, and case is
            // ignored, so "noerror" also passes. Any other code raises MailServerException
            // carrying the code and the MessageText, or "Server Error" when MessageText is
            // missing.
            if (String.Compare(responseCode, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                item_message = root.SelectSingleNode(this.BuildResponsePath("GetItem", "m:MessageText"), ns);
                string message = "Server Error";
                if (item_message != null)
                    message = item_message.InnerText;
                throw new MailServerException(responseCode, message);
            }

            // The item can come back as t:Message or as t:PostItem. The PostItem path is tried
            // only when no Message node is found.
            item_message = root.SelectSingleNode(this.BuildResponsePath("GetItem", "m:Items/t:Message"), ns);

            if (item_message == null)
                item_message = root.SelectSingleNode(this.BuildResponsePath("GetItem", "m:Items/t:PostItem"), ns);

            // In full mode, MimeContent holds the whole message as base64 text, and it is decoded
            // into the raw bytes returned to the caller.
            if (headerOnly == false)
            {
                //Get Message MIME source
                XmlNode MimeContentNode = item_message.SelectSingleNode("t:MimeContent", ns);
                string base64MIME = MimeContentNode.InnerText;

                byte[] MIMEBytes = Convert.FromBase64String(base64MIME);

                // The progress handler is called once, with the decoded length passed twice,
                // because the whole message is already in memory. oInfo.Size is then overwritten
                // with that exact length, replacing the scaled estimate from listing. If the
                // handler sets bCancel, ClientTerminatedException is thrown instead of returning
                // the bytes.
                if (dataStreamHandler != null)
                {
                    bool bCancel = false;
                    int nMailSize = MIMEBytes.Length;
                    dataStreamHandler(this, oInfo, nMailSize, nMailSize, ref bCancel);
                    oInfo.Size = nMailSize;
                    if (bCancel)
                    {
                        throw new ClientTerminatedException();
                    }
                }

                return MIMEBytes;
            }
            else
            {
                //get message header
                HeaderCollection headers = new HeaderCollection();

                // In header mode, each InternetMessageHeader element carries its name in the
                // HeaderName attribute and its value as element text. The headers are copied in
                // the order the server sent them.
                XmlNodeList nodeHeaders = item_message.SelectNodes("t:InternetMessageHeaders/t:InternetMessageHeader", ns);

                int count = nodeHeaders.Count;
                // This is recorded before the loop so that the fallback block further down can
                // build basic headers when the server returned no raw header list at all.
                bool header_not_found = (nodeHeaders.Count == 0);

                for (int i = 0; i < count; i++)
                {
                    XmlNode nodeHeader = nodeHeaders[i];
                    string name = ((XmlNode)nodeHeader.Attributes["HeaderName"]).Value;
                    string value = nodeHeader.InnerText;

                    // The Subject name is matched without regard to case. Its value is re-encoded
                    // through MimeCodec.EncodeFileName with UTF-8 in auto mode, so non-ASCII
                    // subject text is not written raw into the header block. All other header
                    // values are added exactly as received.
                    if (String.Compare(name, "Subject", true) == 0)
                    {
                        value = MimeCodec.EncodeFileName(value, "utf-8", HeaderEncodingType.EncodingAuto);
                    }

                    headers.Add(name, value);
                }

                //From
                XmlNode nodeFrom = item_message.SelectSingleNode("t:From", ns);

                // A From header is built from the structured Mailbox Name and EmailAddress and is
                // added in addition to any From already copied from the raw headers. A missing
                // name stays empty, and nothing is added when the address is empty.
                if (nodeFrom != null)
                {
                    string strHeader = "From";
                    string strName = "";
                    string strEmail = "";

                    XmlNode node = nodeFrom.SelectSingleNode("t:Mailbox/t:Name", ns);

                    if (node != null)
                    {
                        strName = node.InnerText;
                    }

                    node = nodeFrom.SelectSingleNode("t:Mailbox/t:EmailAddress", ns);

                    if (node != null)
                    {
                        strEmail = node.InnerText;
                    }

                    if (strEmail.Length > 0)
                    {
                        MailAddress oAddress = new MailAddress(strName, strEmail);
                        headers.Add(strHeader, oAddress.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                    }
                }

                //To
                nodeFrom = item_message.SelectSingleNode("t:ToRecipients", ns);

                // Each Mailbox under ToRecipients that has a non-empty address becomes a
                // MailAddress. The collected list is written as one encoded To header. Nothing is
                // added when the list ends up empty, for example when ToRecipients is present but
                // contains no Mailbox elements.
                if (nodeFrom != null)
                {
                    string strHeader = "To";
                    string strName = "";
                    string strEmail = "";

                    XmlNodeList nodeList = (XmlNodeList)nodeFrom.SelectNodes("t:Mailbox", ns);

                    // The count variable from the raw header loop is reused here for the mailbox
                    // count.
                    count = nodeList.Count;

                    MailAddressList oTo = new MailAddressList();

                    int j = 0;

                    for (j = 0; j < count; j++)
                    {
                        nodeFrom = nodeList[j];
                        XmlNode node = nodeFrom.SelectSingleNode("t:Name", ns);

                        if (node != null)
                        {
                            strName = node.InnerText;
                        }

                        node = nodeFrom.SelectSingleNode("t:EmailAddress", ns);

                        if (node != null)
                        {
                            strEmail = node.InnerText;
                        }

                        if (strEmail.Length > 0)
                        {
                            MailAddress oAddress = new MailAddress(strName, strEmail);
                            oTo.Add(oAddress);
                        }
                    }

                    // The whole list is encoded as one header value in UTF-8 auto mode, the same
                    // encoding the From header uses.
                    if (oTo.Count > 0)
                    {
                        headers.Add(strHeader, oTo.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                    }
                }

                //Cc
                nodeFrom = item_message.SelectSingleNode("t:CcRecipients", ns);

                // The Cc header follows the same steps as To: mailboxes with an address are
                // collected, and the list is added only when it is not empty.
                if (nodeFrom != null)
                {
                    string strHeader = "Cc";
                    string strName = "";
                    string strEmail = "";

                    XmlNodeList nodeList = (XmlNodeList)nodeFrom.SelectNodes("t:Mailbox", ns);

                    count = nodeList.Count;

                    MailAddressList oCc = new MailAddressList();

                    int j = 0;

                    for (j = 0; j < count; j++)
                    {
                        nodeFrom = nodeList[j];

                        XmlNode node = nodeFrom.SelectSingleNode("t:Name", ns);

                        if (node != null)
                        {
                            strName = node.InnerText;
                        }

                        node = nodeFrom.SelectSingleNode("t:EmailAddress", ns);

                        if (node != null)
                        {
                            strEmail = node.InnerText;
                        }

                        if (strEmail.Length > 0)
                        {
                            MailAddress oAddress = new MailAddress(strName, strEmail);
                            oCc.Add(oAddress);
                        }
                    }

                    if (oCc.Count > 0)
                    {
                        headers.Add(strHeader, oCc.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                    }
                }

                string mime_header = null;
                string mime_name = null;
                string value2 = null;

                XmlNode nodeChild;

                // This fallback runs only when no InternetMessageHeader came back. It builds a
                // minimal header set from single properties: MIME-Version 1.0 first, then Subject,
                // Message-ID, Content-Type and Date, each one only if its node is present.
                if (header_not_found)
                {
                    headers.Add("MIME-Version", "1.0");

                    //Subject
                    nodeChild = item_message.SelectSingleNode("t:Subject", ns);
                    if (nodeChild != null)
                    {
                        mime_header = "Subject";
                        mime_name = nodeChild.InnerText;
                        // The subject is encoded the same way as a Subject taken from the raw
                        // header list.
                        mime_name = MimeCodec.EncodeFileName(mime_name, "utf-8", HeaderEncodingType.EncodingAuto);
                        headers.Add(mime_header, mime_name);
                    }

                    //Message-ID
                    nodeChild = item_message.SelectSingleNode("t:InternetMessageId", ns);

                    if (nodeChild != null)
                    {
                        // The Message-ID text is copied unchanged.
                        mime_header = "Message-ID";
                        mime_name = nodeChild.InnerText;
                        headers.Add(mime_header, mime_name);
                    }

                    //Content-Type
                    nodeChild = item_message.SelectSingleNode("t:HasAttachments", ns);

                    // Content-Type is chosen from HasAttachments. The text "false", in any case,
                    // selects the alternative value. Any other text, "true" included, selects the
                    // mixed value.
                    if (nodeChild != null)
                    {
                        mime_header = "Content-Type";
                        mime_name = nodeChild.InnerText;

                        if (String.Compare(mime_name, "false", true) == 0)
                        {
                            mime_name = "multiple/alternative";
                        }
                        else
                        {
                            mime_name = "multiple/mixed";
                        }

                        headers.Add(mime_header, mime_name);
                    }

                    //Date
                    nodeChild = item_message.SelectSingleNode("t:DateTimeCreated", ns);

                    if (nodeChild != null)
                    {
                        mime_header = "Date";
                        value2 = nodeChild.InnerText;

                        // DateTime.Parse reads the server's timestamp using the current culture's
                        // rules. Formatting with the en-US culture always gives English day and
                        // month abbreviations, whatever the machine's culture is.
                        DateTime dt = DateTime.Parse(value2);
                        System.Globalization.CultureInfo cl = new System.Globalization.CultureInfo("en-US");
                        string format_date = dt.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", cl);
                        // The zzz specifier writes the offset with a colon, such as +08:00.
                        // Removing the single character three places from the end turns it into
                        // +0800, the offset form used in mail Date headers.
                        format_date = format_date.Remove(format_date.Length - 3, 1);

                        headers.Add(mime_header, format_date);
                    }
                }



                // Header mode returns the collection's text form as UTF-8 bytes, the same return
                // type as the MIME path.
                byte[] headerBytes = System.Text.Encoding.UTF8.GetBytes(headers.ToString());

                return headerBytes;
            }
        }

        //Gets the message list of a folder with a WebDAV SEARCH request
        private void LoadMessageList()
        {
            // This method lists the folder over WebDAV. It sends a SEARCH request, whose body
            // carries a SQL-like query built from getMailInfosParam, to the OWA URL. Each DAV
            // response row becomes a MailInfo appended to mailInfos.
            MailServer server = m_server.Copy();

            string url = this.BuildOwaUrl(server);
            // folderName goes between double quotes in the FROM clause exactly as given; it is not
            // passed through EscapeSearchValue.
            string folderHref = this.folderName;

            //WebDav data
            string mailbox = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT \"DAV:href\", \"DAV:displayname\", \"urn:schemas:httpmail:read\", \"http://schemas.microsoft.com/mapi/proptag/x0e080003\" ";

            // The SELECT always asks for the href, the display name, the read flag and the
            // property that is parsed as the size further down. The binary property used for the
            // entry id is added only when PR_ENTRYID is requested, and the response parsing checks
            // the same flag.
            if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
            {
                mailbox += ", \"http://schemas.microsoft.com/mapi/proptag/x0fff0102\" ";
            }

            // Hidden items and folders are excluded. Every later condition starts with AND and
            // ends with a space, so the clauses join into valid text.
            mailbox += "FROM \"" + folderHref + "\" WHERE \"DAV:ishidden\" = false AND \"DAV:isfolder\" = false ";

            // NewOnly takes precedence: when both NewOnly and ReadOnly are set, only unread items
            // are asked for.
            if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
            {
                mailbox += "AND \"urn:schemas:httpmail:read\" = false ";
            }
            else if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
            {
                mailbox += "AND \"urn:schemas:httpmail:read\" = true ";
            }

            // Each non-empty text filter becomes a LIKE '%value%' substring match on one httpmail
            // field. The value is escaped first because it sits inside a single-quoted literal
            // within an XML body. An empty string adds no condition.
            if (getMailInfosParam.SenderContains.Length > 0)
            {
                mailbox += string.Format("AND \"urn:schemas:httpmail:from\" LIKE '%{0}%' ", EscapeSearchValue(getMailInfosParam.SenderContains));
            }

            if (getMailInfosParam.ToContains.Length > 0)
            {
                mailbox += string.Format("AND \"urn:schemas:httpmail:to\" LIKE '%{0}%' ", EscapeSearchValue(getMailInfosParam.ToContains));
            }

            if (getMailInfosParam.CcContains.Length > 0)
            {
                mailbox += string.Format("AND \"urn:schemas:httpmail:cc\" LIKE '%{0}%' ", EscapeSearchValue(getMailInfosParam.CcContains));
            }

            if (getMailInfosParam.ToOrCcContains.Length > 0)
            {
                // The parentheses keep the OR between the To and Cc matches from combining with
                // the surrounding AND conditions. The same escaped value is used on both sides.
                mailbox += string.Format("AND (\"urn:schemas:httpmail:to\" LIKE '%{0}%' OR \"urn:schemas:httpmail:cc\" LIKE '%{1}%') ", EscapeSearchValue(getMailInfosParam.ToOrCcContains), EscapeSearchValue(getMailInfosParam.ToOrCcContains));
            }

            if (getMailInfosParam.SubjectContains.Length > 0)
            {
                mailbox += string.Format("AND \"urn:schemas:httpmail:subject\" LIKE '%{0}%' ", EscapeSearchValue(getMailInfosParam.SubjectContains));
            }

            //Search mail by date range
            if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange)
            {
                // DateTime.MinValue for SINCE and DateTime.MaxValue for BEFORE mean "no bound", so
                // a condition is added only for a bound that was moved off these extremes.
                if (getMailInfosParam.DateRange.SINCE > DateTime.MinValue)
                {
                    // The bound is converted to UTC and written as an ISO-style timestamp with a Z
                    // suffix. The d4 and d2 formats zero-pad the parts, so hour 9, minute 5,
                    // second 0 becomes 09:05:00.
                    DateTime dtUtc = getMailInfosParam.DateRange.SINCE.ToUniversalTime();
                    string date = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", dtUtc.Year.ToString("d4"), dtUtc.Month.ToString("d2"), dtUtc.Day.ToString("d2"), dtUtc.Hour.ToString("d2"), dtUtc.Minute.ToString("d2"), dtUtc.Second.ToString("d2"));
                    // The operators are written as &gt;= and &lt; because the query sits inside
                    // the XML body. Together the two bounds give an inclusive start and an
                    // exclusive end.
                    mailbox += string.Format("AND \"urn:schemas:httpmail:datereceived\" &gt;= CAST(\"{0}\" as \"dateTime.tz\") ", date);
                }

                if (getMailInfosParam.DateRange.BEFORE < DateTime.MaxValue)
                {
                    DateTime dtUtc = getMailInfosParam.DateRange.BEFORE.ToUniversalTime();
                    string date = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", dtUtc.Year.ToString("d4"), dtUtc.Month.ToString("d2"), dtUtc.Day.ToString("d2"), dtUtc.Hour.ToString("d2"), dtUtc.Minute.ToString("d2"), dtUtc.Second.ToString("d2"));
                    mailbox += string.Format("AND \"urn:schemas:httpmail:datereceived\" &lt; CAST(\"{0}\" as \"dateTime.tz\") ", date);
                }
            }

            //Sort date
            if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.OrderByDateTime) == GetMailInfosOptionType.OrderByDateTime)
            {
                // This ORDER BY clause goes after all the WHERE conditions and sorts by received
                // time, oldest first.
                mailbox += "ORDER BY \"urn:schemas:httpmail:datereceived\" ASC ";
            }

            mailbox += "</D:sql></D:searchrequest>";

            // The full query text is written to the log before it is encoded and sent.
            WriteLog(mailbox);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(mailbox);

            string source = null;

            HeaderCollection extraHeaders = null;

            // add range header to specify range of messages        
            if (this.getMailInfosParam.SeqRange.Length > 0)
            {
                // A Range header is added when SeqRange is non-empty and contains a colon. The
                // header value sent is the fixed text 1:*, not the numbers in SeqRange. Otherwise
                // extraHeaders stays null.
                string range = this.getMailInfosParam.SeqRange;
                int pos = range.IndexOf(':');

                if (pos != -1)
                {
                    extraHeaders = new HeaderCollection();
                    extraHeaders.Add("Range", "1:*");
                }
            }

            // send request
            source = SendRequest(url, "SEARCH", "text/xml", server.User, server.Password, data, extraHeaders);

            // The SEARCH response is parsed as XML, and a malformed response throws from LoadXml.
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(source);

            // Prefix a is bound to DAV:, d to the httpmail schema and e to the MAPI proptag
            // namespace, so the properties named in the SELECT can be found in each response row.
            XmlNamespaceManager ns = new XmlNamespaceManager(xdoc.NameTable);
            ns.AddNamespace("a", "DAV:");
            ns.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            ns.AddNamespace("d", "urn:schemas:httpmail:");
            ns.AddNamespace("e", "http://schemas.microsoft.com/mapi/proptag/");

            XmlNode root = xdoc.DocumentElement;
            // Each a:response element is one item. The href, read and size properties must be
            // present: a missing one makes SelectSingleNode return null and the access throws, and
            // non-numeric text makes int.Parse throw.
            XmlNodeList nodes = root.SelectNodes("a:response", ns);

            int count = nodes.Count;

            for (int i = 0; i < count; i++)
            {
                XmlNode node = nodes[i];

                string href = node.SelectSingleNode("a:propstat/a:prop/a:href", ns).InnerText;
                // The read property is parsed as an integer, and any value above zero marks the
                // item as read.
                int read = int.Parse(node.SelectSingleNode("a:propstat/a:prop/d:read", ns).InnerText);
                int size = int.Parse(node.SelectSingleNode("a:propstat/a:prop/e:x0e080003", ns).InnerText);

                MailInfo oInfo = new MailInfo();

                oInfo.UIDL = href;
                // The stored size is the reported size scaled by 1.4 and truncated, so 1000
                // becomes 1400. Index counts from 1 in the order the server returned the rows.
                oInfo.Size = (int)(size * 1.4);
                oInfo.Index = (i + 1);

                if (read > 0)
                {
                    oInfo.Read = true;
                }

                // Exchange item entryid
                if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
                {
                    // Entry ids come back base64 encoded. A missing node or bad base64 throws
                    // inside the try, the exception is swallowed, and PR_ENTRYID stays unset for
                    // that item.
                    try
                    {
                        string entryid = node.SelectSingleNode("a:propstat/a:prop/e:x0fff0102", ns).InnerText;
                        oInfo.PR_ENTRYID = Convert.FromBase64String(entryid);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Items are appended to mailInfos, which is not cleared here, so any earlier
                // entries stay ahead of these.
                this.mailInfos.Add(oInfo);
            }

        }

        //Makes a value safe inside a quoted literal of the WebDAV search query
        private static string EscapeSearchValue(string value)
        {
            // Single quotes are doubled first so a value stays inside its quoted literal. Then &,
            // < and > become XML entities because the whole query travels inside XML. For example,
            // a'b<c becomes a''b&lt;c. The & must be replaced before < and >, otherwise the & in a
            // newly added &lt; would be escaped again into &amp;lt;.
            value = value.Replace("'", "''");
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        //Lists one page of items with EWS FindItem
        private bool FetchMessageListPage(MailServer server, string url, string folderID, string searchCondition, int Offset, int MaxEntriesReturned)
        {

            //whether continue further query
            bool bMore = true;

            // This fetches one page of the folder, starting Offset items from the beginning and
            // returning at most MaxEntriesReturned items. It appends a MailInfo for each item to
            // mailInfos. It returns false when the server marks the last item as included or when
            // the page is empty, and true otherwise. For example, offset 0 and max 100, with 100
            // items returned and IncludesLastItemInRange false, gives true.
            string pagedic = string.Format("<IndexedPageItemView  BasePoint=\"Beginning\" Offset=\"{0}\" MaxEntriesReturned=\"{1}\"/>", Offset, MaxEntriesReturned);

            //EWS command soap data
            string soapMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            // Shallow traversal lists only the folder's direct items. IdOnly plus the listed
            // additional properties returns exactly the fields parsed below: size, draft and read
            // state.
            soapMessage += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            soapMessage += "<s:Body><FindItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" Traversal=\"Shallow\"><ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Size\"/><t:FieldURI FieldURI=\"item:IsDraft\"/><t:FieldURI FieldURI=\"message:IsRead\"/>";

            // The entry id is requested as a binary extended property, but only when the
            // PR_ENTRYID option is set.
            if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
            {
                soapMessage += "<t:ExtendedFieldURI PropertyTag=\"0x0FFF\" PropertyType=\"Binary\"/>";
            }

            //message flags properties
            soapMessage += "<t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/>";
            // Both integer extended properties are always requested. The parsing loop further down
            // turns them into the Answered, Forwarded and Flagged flags.
            soapMessage += "<t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/>";

            // Categories are requested only when the caller asked for them, and the same option
            // flag controls whether they are read back.
            if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.GetCategories) == GetMailInfosOptionType.GetCategories)
            {
                soapMessage += "<t:FieldURI FieldURI=\"item:Categories\"/>";
            }

            soapMessage += "</t:AdditionalProperties></ItemShape>";

            // The element order is fixed: ItemShape, then the paging view, then the caller's
            // folderID fragment, then searchCondition. Both fragments are inserted verbatim, so
            // they must already be well-formed EWS XML.
            soapMessage += pagedic;

            //ParentFolderId
            soapMessage += folderID;

            //Search Condition
            soapMessage += searchCondition;

            soapMessage += "</FindItem></s:Body></s:Envelope>";

            //Get UTF-8 encoded bytes from soap message.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(soapMessage);

            //Send EWS command
            string soapsource = SendSoapRequest(url, server.User, server.Password, data);

            XmlDocument xdoc = new XmlDocument();
            // The FindItem response is parsed as XML, and a malformed response throws from
            // LoadXml.
            xdoc.LoadXml(soapsource);

            XmlNamespaceManager ns = new XmlNamespaceManager(xdoc.NameTable);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = xdoc.DocumentElement;

            //check response code
            XmlNode nodeCode;

            nodeCode = root.SelectSingleNode(this.BuildResponsePath("FindItem", "m:ResponseCode"), ns);
            // A response without a ResponseCode node counts as NoError, the same rule
            // FetchMessageContent applies.
            string responseCode = "NoError";

            if (nodeCode != null)
            {
                responseCode = nodeCode.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // The same seven-character, case-insensitive check as in GetItem applies. Any other
            // code throws MailServerException with the server's MessageText, or "Server Error"
            // when MessageText is missing.
            if (String.Compare(responseCode, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                nodeCode = root.SelectSingleNode(this.BuildResponsePath("FindItem", "m:MessageText"), ns);
                string message = "Server Error";
                if (nodeCode != null)
                    message = nodeCode.InnerText;
                throw new MailServerException(responseCode, message);
            }



            // IncludesLastItemInRange on RootFolder tells whether this page reached the end of the
            // folder. It is compared with "true" case-sensitively. A missing RootFolder or a
            // missing attribute leaves bMore true.
            XmlNode RootFolder = root.SelectSingleNode(this.BuildResponsePath("FindItem", "m:RootFolder"), ns);
            XmlAttribute lastPage;

            //determine whether get more messages
            if (RootFolder != null)
            {
                lastPage = RootFolder.Attributes["IncludesLastItemInRange"];

                if (lastPage != null)
                {
                    if (String.Compare(((XmlNode)lastPage).Value, "true") == 0)
                    {
                        bMore = false;
                    }

                }
            }

            //fetch messages in current folder

            //normal messages
            XmlNodeList eMessages = root.SelectNodes(this.BuildResponsePath("FindItem", "m:RootFolder/t:Items/t:Message"), ns);

            // nNormalMessageCount keeps the message count for the empty-page test, because
            // eMessages is reused later for post items.
            int messageCount = eMessages.Count;

            int nNormalMessageCount = messageCount;

            for (int i = 0; i < messageCount; i++)
            {
                nodeCode = eMessages[i];

                //get message identifier

                XmlNode itemIdNode = nodeCode.SelectSingleNode("t:ItemId", ns);
                // Id and ChangeKey are read straight from the ItemId attributes, and a missing
                // attribute throws here. The ChangeKey is kept so that FetchMessageContent can
                // send it in its GetItem request.
                string id = ((XmlNode)itemIdNode.Attributes["Id"]).Value;
                string changeKey = ((XmlNode)itemIdNode.Attributes["ChangeKey"]).Value;

                //get message size
                itemIdNode = nodeCode.SelectSingleNode("t:Size", ns);
                // A missing Size node or non-numeric text throws inside the try and leaves size at
                // 0. Otherwise the size is scaled by 1.4 and truncated, so 2500 becomes 3500.
                int size = 0;
                try
                {
                    size = int.Parse(itemIdNode.InnerText);
                    size = (int)(size * 1.4);
                }
                catch (Exception)
                {
                }

                //add a new MailInfo 
                MailInfo oInfo = new MailInfo();

                oInfo.UIDL = id;
                oInfo.m_changeKey = changeKey;
                oInfo.Size = size;
                // Index is i + 1 within this page, so it starts again at 1 on every page instead
                // of continuing from Offset.
                oInfo.Index = i + 1;

                //get read status
                itemIdNode = nodeCode.SelectSingleNode("t:IsRead", ns);

                // IsRead is compared with "true" without regard to case. A missing node leaves the
                // item unread.
                bool isRead = false;

                if (itemIdNode != null)
                {
                    if (String.Compare(itemIdNode.InnerText, "true", true) == 0)
                    {
                        isRead = true;
                    }
                }

                if (isRead)
                {
                    // add read flag
                    oInfo.Read = true;
                    // A read message gets both the Read property and the Seen flag.
                    oInfo.Flags |= MailFlagsType.Seen;
                }

                //get draft status
                itemIdNode = nodeCode.SelectSingleNode("t:IsDraft", ns);

                bool isDraft = false;

                if (itemIdNode != null)
                {
                    if (String.Compare(itemIdNode.InnerText, "true", true) == 0)
                    {
                        isDraft = true;
                    }
                }

                if (isDraft)
                {
                    // Draft is the only flag taken from IsDraft. An unread, non-draft message with
                    // no extended properties ends up with no flags set.
                    oInfo.Flags |= MailFlagsType.Draft;
                }

                //normal message, not a post item
                oInfo.PostItem = false;
                // PostItem false and the client's current ewsPublicFolder value are stored on the
                // item. FetchMessageContent reads PostItem to choose which header properties to
                // request.
                oInfo.EWSPublicFolder = this.ewsPublicFolder;

                if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.GetCategories) == GetMailInfosOptionType.GetCategories)
                {
                    // Each t:String under Categories becomes one Category, in the order the server
                    // lists them.
                    XmlNodeList nodeCategoryList = nodeCode.SelectNodes("t:Categories/t:String", ns);

                    for (int j = 0; j < nodeCategoryList.Count; j++)
                    {
                        oInfo.Categories.Add(new Category(nodeCategoryList[j].InnerText));
                    }
                }

                //get message flags
                XmlNodeList nodeProperties = nodeCode.SelectNodes("t:ExtendedProperty", ns);

                // Each ExtendedProperty names its property through the PropertyTag attribute of
                // ExtendedFieldURI, for example 0x1081. The first two characters are dropped and
                // the rest is parsed as hex, giving 0x1081 for the comparisons below.
                for (int j = 0; j < nodeProperties.Count; j++)
                {
                    itemIdNode = nodeProperties[j];

                    XmlNode uriNode = itemIdNode.SelectSingleNode("t:ExtendedFieldURI", ns);

                    if (uriNode != null)
                    {
                        XmlAttribute tagNode = uriNode.Attributes["PropertyTag"];

                        if (tagNode != null)
                        {
                            string propertyTag = ((XmlNode)tagNode).Value;

                            if (propertyTag.Length > 2)
                            {
                                propertyTag = propertyTag.Substring(2);
                            }

                            //PR_ENTRYID: http://schemas.microsoft.com/mapi/proptag/0x0FFF0102
                            try
                            {
                                // Each tag check sits in its own try, so a malformed tag or value
                                // skips only that check and the other checks still run on the same
                                // property.
                                if ((int)int.Parse(propertyTag, System.Globalization.NumberStyles.HexNumber) == (int)0x0FFF)
                                {
                                    XmlNode valueNode = itemIdNode.SelectSingleNode("t:Value", ns);

                                    if (valueNode != null)
                                    {
                                        // The binary value arrives as base64 text and is stored as
                                        // decoded bytes.
                                        oInfo.PR_ENTRYID = Convert.FromBase64String(valueNode.InnerText);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                            //check answerd, forwarded flags
                            try
                            {
                                if ((int)int.Parse(propertyTag, System.Globalization.NumberStyles.HexNumber) == (int)0x1081) // PR_LAST_VERB_EXECUTED
                                {
                                    XmlNode valueNode = itemIdNode.SelectSingleNode("t:Value", ns);

                                    if (valueNode != null)
                                    {
                                        // Verb values 102 and 103 set Answered, and 104 sets
                                        // Forwarded. Any other value adds no flag.
                                        int nAction = int.Parse(valueNode.InnerText);

                                        //REPLY_TO_SENDER = 102;
                                        //REPLY_TO_ALL = 103;
                                        //FORWARD = 104;
                                        if (nAction == 102 || nAction == 103)
                                        {
                                            oInfo.Flags |= MailFlagsType.Answered;
                                        }
                                        else if (nAction == 104)
                                        {
                                            oInfo.Flags |= MailFlagsType.Forwarded;
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                            //PR_FOLLOWUP_ICON
                            try
                            {
                                if ((int)int.Parse(propertyTag, System.Globalization.NumberStyles.HexNumber) == (int)0x1090)
                                {
                                    XmlNode valueNode = itemIdNode.SelectSingleNode("t:Value", ns);

                                    if (valueNode != null)
                                    {
                                        // Values 1 and 2 both set Flagged, so a completed
                                        // follow-up is also reported as flagged. Other values add
                                        // nothing.
                                        int nFollowup = int.Parse(valueNode.InnerText);

                                        //FOLLOWUP_RED = 1;
                                        //FOLLOWUP_COMPLETED = 2;

                                        if (nFollowup == 1 || nFollowup == 2)
                                        {
                                            oInfo.Flags |= MailFlagsType.Flagged;
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                        }

                    }

                }

                //add message info
                mailInfos.Add(oInfo);

            }

            //Post Items
            eMessages = root.SelectNodes(this.BuildResponsePath("FindItem", "m:RootFolder/t:Items/t:PostItem"), ns);

            // When the page holds neither messages nor post items, bMore becomes false even if
            // IncludesLastItemInRange was missing, so an empty page always returns false.
            int postItemCount = eMessages.Count;

            //no item returned, stop further query
            if (nNormalMessageCount == 0 && postItemCount == 0)
            {
                bMore = false;
            }

            for (int i = 0; i < postItemCount; i++)
            {
                nodeCode = eMessages[i];

                //get message identifier

                XmlNode itemIdNode = nodeCode.SelectSingleNode("t:ItemId", ns);
                // Post items are read the same way as messages, but their Index also starts at 1,
                // so a message and a post item on the same page can have the same Index.
                string id = ((XmlNode)itemIdNode.Attributes["Id"]).Value;
                string changeKey = ((XmlNode)itemIdNode.Attributes["ChangeKey"]).Value;

                //get message size
                itemIdNode = nodeCode.SelectSingleNode("t:Size", ns);
                // The size rule for post items is the same as for messages: scaled by 1.4 and
                // truncated, or 0 when it cannot be parsed.
                int size = 0;
                try
                {
                    size = int.Parse(itemIdNode.InnerText);
                    size = (int)(size * 1.4);
                }
                catch (Exception)
                {
                }

                // Read state comes from t:IsRead. Post items get the Read property but no Seen
                // flag, and no draft, verb, follow-up or category data is read for them.
                itemIdNode = nodeCode.SelectSingleNode("t:IsRead", ns);

                MailInfo oInfo = new MailInfo();

                oInfo.UIDL = id;
                oInfo.m_changeKey = changeKey;
                oInfo.Size = size;
                oInfo.Index = i + 1;

                if (String.Compare(itemIdNode.InnerText, "true", true) == 0)
                {
                    oInfo.Read = true;
                }

                //post item
                oInfo.PostItem = true;
                // PostItem true makes FetchMessageContent request the post-item header properties
                // for this entry.
                oInfo.EWSPublicFolder = this.ewsPublicFolder;

                // For post items the extended properties are checked only for the entry id, and
                // only when PR_ENTRYID was requested; the other tags are ignored.
                if ((this.getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
                {
                    //get entry id
                    XmlNodeList nodeProperties = nodeCode.SelectNodes("t:ExtendedProperty", ns);

                    for (int j = 0; j < nodeProperties.Count; j++)
                    {
                        itemIdNode = nodeProperties[j];

                        XmlNode uriNode = itemIdNode.SelectSingleNode("t:ExtendedFieldURI", ns);
                        if (uriNode != null)
                        {
                            XmlAttribute tagNode = uriNode.Attributes["PropertyTag"];

                            if (tagNode != null)
                            {
                                string propertyTag = ((XmlNode)tagNode).Value;

                                if (propertyTag.Length > 2)
                                {
                                    propertyTag = propertyTag.Substring(2);
                                }

                                //PR_ENTRYID: http://schemas.microsoft.com/mapi/proptag/0x0FFF0102
                                try
                                {
                                    if ((int)int.Parse(propertyTag, System.Globalization.NumberStyles.HexNumber) == (int)0x0FFF)
                                    {
                                        XmlNode valueNode = itemIdNode.SelectSingleNode("t:Value", ns);

                                        if (valueNode != null)
                                        {
                                            oInfo.PR_ENTRYID = Convert.FromBase64String(valueNode.InnerText);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }

                            }

                        }

                    }
                }

                // Post items are appended after all the messages of this page.
                mailInfos.Add(oInfo);

            }

            // True means more items may remain. False means the last item was included or the page
            // came back empty.
            return bMore;

        }
    }
}
