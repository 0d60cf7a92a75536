/*
 * Implements MailClient's Exchange operations by building request bodies as strings, sending them,
 * and reading the XML reply. CopyMail, MoveMail, SaveMessage, DeleteMail and FetchMailItem send
 * SOAP envelopes to the URL from BuildServiceUrl and share one status check: a reply with no
 * ResponseCode counts as success, and any other code raises MailServerException with the server's
 * MessageText. GetMailData and LoadMailList use WebDAV verbs (GET, PROPFIND, SEARCH) instead, and
 * LoadMailList sends its query to the URL from BuildOwaUrl and fills mailInfos. The two fetch
 * methods set the shared headersOnly field before their request and reset it afterwards. MoveMail
 * and DeleteMail mark a MailInfo as Deleted, and DeleteMail returns early for an item already
 * marked.
 */
using System;

namespace EAGetMail
{
    public sealed partial class MailClient
    {
        
        /// <summary>
        /// Asks the server to copy one item, identified by info.UIDL, into the folder whose id is
        /// dest.m_uid. The source item stays where it is, and unlike MoveMail this leaves info
        /// unchanged.
        /// </summary>
        private void CopyMail(MailInfo info, Imap4Folder dest)
        {
            // User, password and service URL are read from the object returned by m_server.Copy(),
            // not from m_server directly.
            MailServer server = m_server.Copy();

            // Items to copy
            string uids = string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);

            // Destination folder
            string id = string.Format("<t:FolderId Id=\"{0}\"/>", dest.m_uid);

            // Exchange 2007 Server Client Access URL
            string confURL = BuildServiceUrl(server);

            // Create the SOAP/XML

            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            // Each SOAP request in this class sends this same RequestServerVersion header.
            xml += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            xml += "<s:Body><CopyItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" + id + "</ToFolderId><ItemIds>" + uids + "</ItemIds></CopyItem></s:Body></s:Envelope>";

            // The envelope declares utf-8, so it is encoded with UTF8 to keep the declaration and
            // the bytes in agreement.
            byte[] soap = System.Text.Encoding.UTF8.GetBytes(xml);

            // SendSoapRequest returns the reply as text. The reply is parsed below even when it
            // carries an error code, because the error code and message are read from it.
            string response = SendSoapRequest(confURL, server.User, server.Password, soap);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(response);

            // These prefixes only need to map to the right namespace URIs. XPath matches by URI,
            // so the server may use other prefixes in its reply.
            System.Xml.XmlNamespaceManager nsMgr
                = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsMgr.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsMgr.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            System.Xml.XmlElement root = doc.DocumentElement;

            // BuildResponsePath gives the XPath to this operation's response element. Only the
            // first match is read, which covers a request with a single item id.
            System.Xml.XmlNode node = root.SelectSingleNode(BuildResponsePath("CopyItem", "m:ResponseCode"), nsMgr);

            // Defaults to success, so a reply without a ResponseCode element is treated as
            // NoError.
            string status = "NoError";

            if (node != null)
            {
                // Line breaks, spaces and tabs around the code are trimmed so the comparison sees
                // only the code text.
                status = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Compares only the first seven characters, ignoring case. For example, "noerror"
            // passes, as does any code that merely starts with NoError. Any other code leads to
            // the exception below.
            if (String.Compare(status, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("CopyItem", "m:MessageText"), nsMgr);

                // Used when the reply has an error code but no MessageText element.
                string description = "Server Error";

                if (node != null)
                {
                    description = node.InnerText;
                }

                // The exception carries both the server's code and its description text.
                throw new MailServerException(status, description);
            }
        }

        /// <summary>
        /// Moves one item into dest, using the same request building and status handling as
        /// CopyMail. On success, info is marked Deleted, so a later DeleteMail call for it returns
        /// without sending anything.
        /// </summary>
        private void MoveMail(MailInfo info, Imap4Folder dest)
        {
            MailServer server = m_server.Copy();

            // Items to move
            string uids = string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);

            // FolderId to move
            string id = string.Format("<t:FolderId Id=\"{0}\"/>", dest.m_uid);

            // Exchange 2007 Server Client Access URL
            string confURL = BuildServiceUrl(server);

            // Create the SOAP/XML

            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            xml += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            xml += "<s:Body><MoveItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" + id + "</ToFolderId><ItemIds>" + uids + "</ItemIds></MoveItem></s:Body></s:Envelope>";

            byte[] soap = System.Text.Encoding.UTF8.GetBytes(xml);

            string response = SendSoapRequest(confURL, server.User, server.Password, soap);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(response);

            System.Xml.XmlNamespaceManager nsMgr
                = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsMgr.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsMgr.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            System.Xml.XmlElement root = doc.DocumentElement;

            System.Xml.XmlNode node = root.SelectSingleNode(BuildResponsePath("MoveItem", "m:ResponseCode"), nsMgr);

            string status = "NoError";

            if (node != null)
            {
                status = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(status, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("MoveItem", "m:MessageText"), nsMgr);

                string description = "Server Error";

                if (node != null)
                {
                    description = node.InnerText;
                }

                throw new MailServerException(status, description);
            }

            // Set only after the status check passes. If an exception was thrown above, info keeps
            // its previous state.
            info.Deleted = true;
        }

        /// <summary>
        /// Stores a complete MIME message as a new item in folder without sending it. message must
        /// hold the raw message bytes, which are Base64-encoded into MimeContent.
        /// </summary>
        private void SaveMessage(Imap4Folder folder, byte[] message)
        {
            MailServer server = m_server.Copy();

            // Destination folder
            string desturl = string.Format("<t:FolderId Id=\"{0}\"/>", folder.m_uid);

            // Exchange 2007 Server Client Access URL
            string confURL = BuildServiceUrl(server);

            // Create the SOAP/XML

            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            xml += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // MessageDisposition SaveOnly stores the item in SavedItemFolderId rather than sending
            // it.
            xml += "<s:Body><CreateItem MessageDisposition=\"SaveOnly\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" ><SavedItemFolderId>" + desturl + "</SavedItemFolderId><Items><t:Message><t:MimeContent CharacterSet=\"utf-8\" >";
            // Base64 carries any bytes of the message intact inside XML text. Every 3 input bytes
            // become 4 characters, so a 300-byte message adds 400 characters to the body.
            xml += System.Convert.ToBase64String(message);
            xml += "</t:MimeContent></t:Message></Items></CreateItem></s:Body></s:Envelope>";

            byte[] soap = System.Text.Encoding.UTF8.GetBytes(xml);

            // Unlike the other SOAP calls in this class, this one goes through PostRequest with
            // RequestKind.ms_exchange_2007_upload.
            string response = PostRequest(confURL, server.User, server.Password, soap, RequestKind.ms_exchange_2007_upload, null, null);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(response);

            System.Xml.XmlNamespaceManager nsMgr
                = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsMgr.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsMgr.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            System.Xml.XmlElement root = doc.DocumentElement;

            // The reply is checked the same way as in CopyMail, under the CreateItem response
            // element.
            System.Xml.XmlNode node = root.SelectSingleNode(BuildResponsePath("CreateItem", "m:ResponseCode"), nsMgr);

            string status = "NoError";

            if (node != null)
            {
                status = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(status, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("CreateItem", "m:MessageText"), nsMgr);

                String description = "Server Error";

                if (node != null)
                {
                    description = node.InnerText;
                }

                throw new MailServerException(status, description);
            }
        }

        /// <summary>
        /// Deletes one item with DeleteType HardDelete, then marks info Deleted.
        /// </summary>
        private void DeleteMail(MailInfo info)
        {
            // Items already moved or deleted by MoveMail or an earlier DeleteMail are skipped, so
            // a second call sends no request.
            if (info.Deleted)
            {
                return;
            }

            MailServer server = m_server.Copy();

            // Items to delete
            string uids = string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);

            // Prepare url of exchange 2007 server
            string confURL = BuildServiceUrl(server);

            // Create the SOAP/XML
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            xml += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // The delete request names only the item ids; no folder is involved.
            xml += "<s:Body><DeleteItem DeleteType=\"HardDelete\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ItemIds>" + uids + "</ItemIds></DeleteItem></s:Body></s:Envelope>";

            byte[] soap = System.Text.Encoding.UTF8.GetBytes(xml);

            string response = SendSoapRequest(confURL, server.User, server.Password, soap);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(response);

            System.Xml.XmlNamespaceManager nsMgr
                = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsMgr.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsMgr.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            System.Xml.XmlElement root = doc.DocumentElement;

            System.Xml.XmlNode node = root.SelectSingleNode(BuildResponsePath("DeleteItem", "m:ResponseCode"), nsMgr);

            string status = "NoError";

            if (node != null)
            {
                status = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(status, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("DeleteItem", "m:MessageText"), nsMgr);

                String reason = "Server Error";

                if (node != null)
                {
                    reason = node.InnerText;
                }

                throw new MailServerException(status, reason);
            }

            // Marked only after the server reports success.
            info.Deleted = true;
        }

        /// <summary>
        /// Fetches one message over WebDAV, using info.UIDL as the item URL. With pecial false, it
        /// returns the full message from a GET. With pecial true, it asks for a fixed set of
        /// properties and returns either the stored header text or a header block rebuilt from
        /// those properties.
        /// </summary>
        private byte[] GetMailData(MailInfo info, bool pecial)
        {
            // headersOnly is set before either request. In the full-message path it is set to
            // false, so no reset is needed there.
            headersOnly = pecial;
            if (!pecial)
            {
                // In the full-message path, ExecuteRequest returns the body bytes directly and no
                // XML is parsed here.
                return ExecuteRequest(info.UIDL, "GET", "", m_server.User, m_server.Password, null, null, RequestKind.ms_webdav_dasl, info, null);
            }

            // PROPFIND body that lists, each in its own prop element, the properties read back
            // below.
            string content =
                "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\" xmlns:h=\"urn:schemas:mailheader:\" xmlns:m=\"urn:schemas:httpmail:\" xmlns:p=\"http://schemas.microsoft.com/mapi/proptag/\"><a:prop><p:x007d001e/></a:prop><a:prop><p:x0040001e/></a:prop><a:prop><p:x1035001f/></a:prop><a:prop><m:from/></a:prop><a:prop><m:to/></a:prop><a:prop><m:cc/></a:prop><a:prop><m:subject/></a:prop><a:prop><m:priority/></a:prop><a:prop><m:importance/></a:prop><a:prop><m:content-media-type/></a:prop><a:prop><m:date/></a:prop><a:prop><m:hasattachment/></a:prop><a:prop><m:thread-topic/></a:prop></a:propfind>";            
            // The request body is logged before it is sent.
            WriteLog(content);
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(content);

            string response = SendRequest(info.UIDL, "PROPFIND", "text/xml", m_server.User, m_server.Password, buffer, null);
            // Reset after SendRequest returns, so headersOnly is true while the PROPFIND is in
            // flight.
            headersOnly = false;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(response);

            System.Xml.XmlNamespaceManager nsMgr
                = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            nsMgr.AddNamespace("e", "urn:schemas:httpmail:");
            nsMgr.AddNamespace("d", "http://schemas.microsoft.com/mapi/proptag/");
            // The prefixes here differ from the ones in the request body (e is httpmail, d is the
            // proptag namespace). The XPath expressions below must use this mapping.
            nsMgr.AddNamespace("a", "DAV:");

            System.Xml.XmlElement root = doc.DocumentElement;

            // Only the first response element of the PROPFIND reply is read.
            System.Xml.XmlNode node = root.SelectSingleNode("a:response", nsMgr);
            System.Xml.XmlNode tpn = null;

            // If the server returns stored header text and it is non-empty, that text is returned
            // as UTF-8 bytes and none of the rebuilt headers below are produced.
            tpn = node.SelectSingleNode("a:propstat/a:prop/d:x007d001e", nsMgr);
            if (tpn != null)
            {
                string header = tpn.InnerText;
                if (header.Length > 0)
                {
                    byte[] header_buffer = System.Text.Encoding.UTF8.GetBytes(header);
                    return header_buffer;
                }
            }

            // Fallback when there is no stored header text: the header block is rebuilt from the
            // individual properties. MIME-Version and Content-Type are always added. The other
            // headers are added only when their property is present, and for most of them only
            // when it is also non-empty.
            HeaderCollection headers = new HeaderCollection();
            headers.Add("MIME-Version", "1.0");

            tpn = node.SelectSingleNode("a:propstat/a:prop/d:x1035001f", nsMgr);
            if (tpn != null)
            {
                // The message id is taken from a property, trimmed, and added only when something
                // remains.
                string msg_Id = tpn.InnerText.Trim("\r\n \t".ToCharArray());
                if (msg_Id.Length > 0)
                {
                    headers.Add("Message-ID", msg_Id);
                }
            }

            tpn = node.SelectSingleNode("a:propstat/a:prop/e:from", nsMgr);
            if (tpn != null)
            {
                string from = tpn.InnerText.Trim("\r\n \t".ToCharArray());
                if (from.Length > 0)
                {
                    // The sender is parsed as a single address and re-encoded with automatic
                    // header encoding and the utf-8 charset.
                    MailAddress fromAddr = new MailAddress(from);
                    headers.Add("From", fromAddr.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            tpn = node.SelectSingleNode("a:propstat/a:prop/e:to", nsMgr);
            if (tpn != null)
            {
                string to = tpn.InnerText.Trim("\r\n \t".ToCharArray());
                if (to.Length > 0)
                {
                    // To may hold several recipients, so it is parsed as an address list and
                    // encoded as one header.
                    MailAddressList toAddrs = new MailAddressList(to);
                    headers.Add("To", toAddrs.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            tpn = node.SelectSingleNode("a:propstat/a:prop/e:cc", nsMgr);
            if (tpn != null)
            {
                string cc = tpn.InnerText.Trim("\r\n \t".ToCharArray());
                if (cc.Length > 0)
                {
                    // Cc is handled exactly like To.
                    MailAddressList ccAddrs = new MailAddressList(cc);
                    headers.Add("Cc", ccAddrs.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            tpn = node.SelectSingleNode("a:propstat/a:prop/e:subject", nsMgr);
            if (tpn != null)
            {
                string subject = tpn.InnerText.Trim("\r\n \t".ToCharArray());
                if (subject.Length > 0)
                {
                    // The subject is encoded with MimeCodec.EncodeFileName in automatic mode, the
                    // same call FetchMailItem uses for subjects.
                    headers.Add("Subject", MimeCodec.EncodeFileName(subject, "utf-8", HeaderEncodingType.EncodingAuto));
                }
            }

            tpn = node.SelectSingleNode("a:propstat/a:prop/e:date", nsMgr);
            if (tpn != null)
            {
                // The date text is parsed with DateTime.Parse and then rewritten in header form.
                DateTime date = DateTime.Parse(tpn.InnerText);
                System.Globalization.CultureInfo myCI = new System.Globalization.CultureInfo("en-US");
                // The en-US culture fixes English day and month names. The zzz specifier writes
                // the offset with a colon, so the next line removes the character three places
                // from the end: "... 10:15:00 +02:00" becomes "... 10:15:00 +0200".
                string sDate = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", myCI);
                sDate = sDate.Remove(sDate.Length - 3, 1);
                headers.Add("Date", sDate);
            }

            // The default type is kept when hasattachment is missing, is not a number, or is zero.
            string type = "Multiple/Alternative";
            tpn = node.SelectSingleNode("a:propstat/a:prop/e:hasattachment", nsMgr);
            if (tpn != null)
            {
                string bAttachment = tpn.InnerText.Trim("\r\n \t".ToCharArray());
                int iAttachment = 0;
                // Int32.Parse throws on non-numeric text such as "true". The exception is
                // swallowed, so iAttachment stays 0 and the default type is kept.
                try
                {
                    iAttachment = Int32.Parse(bAttachment);
                }
                catch (Exception)
                {
                }

                // Any positive value, for example 1, switches the type to Multiple/Mixed.
                if (iAttachment > 0)
                {
                    type = "Multiple/Mixed";
                }
            }
            headers.Add("Content-Type", type);

            // Only the header block is returned, as UTF-8 bytes. No message body is included.
            byte[] mime = System.Text.Encoding.UTF8.GetBytes(headers.ToString());

            return mime;

        }

        /// <summary>
        /// Fetches one item with a SOAP GetItem using info.UIDL and info.m_changeKey. With pecial
        /// false, the server returns MimeContent, which is decoded and returned as the full
        /// message. With pecial true, selected properties are requested and a header block built
        /// from them is returned.
        /// </summary>
        private byte[] FetchMailItem(MailInfo info, bool pecial)
        {
            headersOnly = pecial;
            
            MailServer server = m_server.Copy();

            // Set the item id
            string uids = string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.m_changeKey);

            // Exchange 2007 Server Client Access URL
            string confURL = BuildServiceUrl(server);

            // Items to fetch
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            xml += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            xml += "<s:Body><GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";


            // The header-only shape asks for the header list plus the fields needed to rebuild
            // headers when that list is missing. Post items get display and From fields; other
            // items get the message id and recipient fields.
            if (pecial)
            {
                xml += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape>" +
                    "<t:IncludeMimeContent>false</t:IncludeMimeContent>" +
                    "<t:AdditionalProperties>" +
                    "<t:FieldURI FieldURI=\"item:DateTimeCreated\" />" +
                    "<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" />" +
                    "<t:FieldURI FieldURI=\"item:Subject\" />" +
                    "<t:FieldURI FieldURI=\"item:HasAttachments\" />";
                if (info.PostItem)
                {
                    xml +=
                    "<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" />" +
                    "<t:FieldURI FieldURI=\"item:DisplayCc\" />" +
                    "<t:FieldURI FieldURI=\"item:DisplayTo\" />" +
                    "<t:FieldURI FieldURI=\"message:From\" /></t:AdditionalProperties></ItemShape>";
                }
                else
                {                             
                    xml +=
                    "<t:FieldURI FieldURI=\"message:InternetMessageId\" />" +
                    "<t:FieldURI FieldURI=\"message:From\" />" +
                    "<t:FieldURI FieldURI=\"message:ToRecipients\" />" +
                    "<t:FieldURI FieldURI=\"message:CcRecipients\" /></t:AdditionalProperties></ItemShape>";
                }

            }
            else
            {
                // The full-message shape is IdOnly plus MimeContent, which carries the whole
                // message as Base64.
                xml += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape>" +
                       "<t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>";
            }

            xml += "<ItemIds>" + uids + "</ItemIds></GetItem></s:Body></s:Envelope>";

            byte[] soap = System.Text.Encoding.UTF8.GetBytes(xml);

            // The request kind follows pecial: ms_exchange_2007 for headers only, ms_webdav_dasl
            // for full content. info is passed on to PostRequest.
            string response = PostRequest(confURL, server.User, server.Password, soap, (pecial == true) ? RequestKind.ms_exchange_2007 : RequestKind.ms_webdav_dasl, info, null);            
            // headersOnly is true only while this request runs.
            headersOnly = false;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(response);

            System.Xml.XmlNamespaceManager nsMgr
                = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsMgr.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsMgr.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            System.Xml.XmlElement root = doc.DocumentElement;

            // Same status handling as the other SOAP methods, under the GetItem response element.
            System.Xml.XmlNode node = root.SelectSingleNode(BuildResponsePath("GetItem", "m:ResponseCode"), nsMgr);

            string status = "NoError";

            if (node != null)
            {
                status = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(status, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("GetItem", "m:MessageText"), nsMgr);

                string reason = "Server Error";

                if (node != null)
                {
                    reason = node.InnerText;
                }

                throw new MailServerException(status, reason);

            }

            // Ordinary messages appear under t:Message. If none is found, the item is looked up as
            // t:PostItem instead.
            node = root.SelectSingleNode(BuildResponsePath("GetItem", "m:Items/t:Message"), nsMgr);

            // Check if it is a post item
            if (node == null)
            {
                node = root.SelectSingleNode(BuildResponsePath("GetItem", "m:Items/t:PostItem"), nsMgr);
            }

            if (!pecial)
            {
                // MimeContent holds Base64 text, so every 4 characters decode to 3 bytes of the
                // raw message.
                System.Xml.XmlNode mimeContent = node.SelectSingleNode("t:MimeContent", nsMgr);
                string content = mimeContent.InnerText;
                byte[] mime = System.Convert.FromBase64String(content);

                // Notify outside via event handler
                if (dataStreamHandler != null)
                {
                    // The handler gets the decoded length as both the current and the total size,
                    // because the message has already been received whole. info.Size is updated
                    // only when a handler is set.
                    bool loop = false;
                    int size = mime.Length;

                    dataStreamHandler(this, info, size, size, ref loop);
                    info.Size = size;

                    // If the handler sets the ref flag to true, the fetch ends with
                    // ClientTerminatedException and no data is returned.
                    if (loop == true)
                    {
                        throw new ClientTerminatedException();
                    }
                }
                return mime;
                
            }
            else
            {
                HeaderCollection headers = new HeaderCollection();

                // Each InternetMessageHeader gives its name in the HeaderName attribute and its
                // value as element text.
                System.Xml.XmlNodeList mheaders = node.SelectNodes("t:InternetMessageHeaders/t:InternetMessageHeader", nsMgr);
                int mcount = mheaders.Count;
                // An empty header list marks the item as needing the rebuilt headers added in the
                // block at the end.
                bool invalid = (mheaders.Count == 0);

                for (int i = 0; i < mcount; i++)
                {
                    System.Xml.XmlNode mheader = mheaders[i];
                    string name = mheader.Attributes["HeaderName"].Value;
                    string val = mheader.InnerText;
                    // Subject values are re-encoded with MimeCodec.EncodeFileName. All other
                    // headers are copied unchanged.
                    if (String.Compare(name, "Subject", true) == 0)
                    {
                        val = MimeCodec.EncodeFileName(val, "utf-8", HeaderEncodingType.EncodingAuto);
                    }
                    headers.Add(name, val);
                }

                System.Xml.XmlNode tp;

                // From, To and Cc are added from the structured fields whenever those fields are
                // present, whether or not the header list was filled.
                tp = node.SelectSingleNode("t:From", nsMgr);

                if (tp != null)
                {
                    string field = "From";
                    string name = "";
                    string email = "";

                    System.Xml.XmlNode tnode = tp.SelectSingleNode("t:Mailbox/t:Name", nsMgr);
                    if (tnode != null)
                    {
                        name = tnode.InnerText;
                    }

                    tnode = tp.SelectSingleNode("t:Mailbox/t:EmailAddress", nsMgr);
                    if (tnode != null)
                    {
                        email = tnode.InnerText;
                    }

                    // A sender without an email address is left out. A missing name stays empty.
                    if (email.Length > 0)
                    {
                        MailAddress emlFrom = new MailAddress(name, email);
                        headers.Add(field, emlFrom.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                    }

                }

                tp = node.SelectSingleNode("t:ToRecipients", nsMgr);

                if (tp != null)
                {
                    string field = "To";
                    string name = "";
                    string email = "";
                    // Each Mailbox child becomes one address, and entries without an email address
                    // are skipped. The To header is written only if at least one address is left.
                    System.Xml.XmlNodeList nodes = tp.SelectNodes("t:Mailbox", nsMgr);
                    mcount = nodes.Count;

                    MailAddressList clsEmls = new MailAddressList();
                    for (int i = 0; i < mcount; i++)
                    {
                        tp = nodes[i];

                        System.Xml.XmlNode tnode = tp.SelectSingleNode("t:Name", nsMgr);
                        if (tnode != null)
                        {
                            name = tnode.InnerText;
                        }

                        tnode = tp.SelectSingleNode("t:EmailAddress", nsMgr);
                        if (tnode != null)
                        {
                            email = tnode.InnerText;
                        }

                        if (email.Length > 0)
                        {
                            MailAddress emlTo = new MailAddress(name, email);
                            clsEmls.Add(emlTo);
                        }
                    }

                    if (clsEmls.Count > 0)
                    {
                        headers.Add(field, clsEmls.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                    }
                }

                tp = node.SelectSingleNode("t:CcRecipients", nsMgr);

                if (tp != null)
                {
                    string field = "Cc";
                    string name = "";
                    string email = "";

                    // Cc recipients follow the same collection rules as To.
                    System.Xml.XmlNodeList nodes = tp.SelectNodes("t:Mailbox", nsMgr);
                    mcount = nodes.Count;

                    MailAddressList clsEmls = new MailAddressList();

                    for (int i = 0; i < mcount; i++)
                    {
                        tp = nodes[i];

                        System.Xml.XmlNode tnode = tp.SelectSingleNode("t:Name", nsMgr);

                        if (tnode != null)
                        {
                            name = tnode.InnerText;
                        }

                        tnode = tp.SelectSingleNode("t:EmailAddress", nsMgr);
                        if (tnode != null)
                        {
                            email = tnode.InnerText;
                        }

                        if (email.Length > 0)
                        {
                            MailAddress emlcc = new MailAddress(name, email);
                            clsEmls.Add(emlcc);
                        }
                    }

                    if (clsEmls.Count > 0)
                    {
                        headers.Add(field, clsEmls.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                    }
                }

                // These headers are added only when the server returned no header list.
                if (invalid == true)
                {
                    headers.Add("MIME-Version", "1.0");

                    System.Xml.XmlNode tnode = node.SelectSingleNode("t:Subject", nsMgr);

                    if (tnode != null)
                    {
                        string field = "Subject";
                        string val = tnode.InnerText;
                        val = MimeCodec.EncodeFileName(val, "utf-8", HeaderEncodingType.EncodingAuto);
                        headers.Add(field, val);
                    }

                    tnode = node.SelectSingleNode("t:InternetMessageId", nsMgr);

                    if (tnode != null)
                    {
                        string field = "Message-ID";
                        string val = tnode.InnerText;
                        headers.Add(field, val);
                    }

                    tnode = node.SelectSingleNode("t:HasAttachments", nsMgr);

                    if (tnode != null)
                    {
                        string field = "Content-Type";
                        string val = tnode.InnerText;
                        // HasAttachments "false", in any case, gives multiple/alternative. Every
                        // other value, including "true", gives multiple/mixed.
                        if (String.Compare(val, "false", true) == 0)
                        {
                            val = "multiple/alternative";
                        }
                        else
                        {
                            val = "multiple/mixed";
                        }
                        headers.Add(field, val);
                    }

                    tnode = node.SelectSingleNode("t:DateTimeCreated", nsMgr);

                    if (tnode != null)
                    {
                        string field = "Date";
                        string sDate = tnode.InnerText;
                        DateTime tm = DateTime.Parse(sDate);
                        System.Globalization.CultureInfo myCI = new System.Globalization.CultureInfo("en-US");
                        // Same date formatting as in GetMailData: English names, then the colon is
                        // removed from the offset, so +02:00 becomes +0200.
                        String val = tm.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", myCI);
                        val = val.Remove(val.Length - 3, 1);
                        headers.Add(field, val);
                    }

                }
                
                // As in GetMailData, only the header block is returned, as UTF-8 bytes.
                byte[] mimeheader = System.Text.Encoding.UTF8.GetBytes(headers.ToString());
                return mimeheader;
                               
            }

        }

        /// <summary>
        /// Lists the messages in folderName with a WebDAV SEARCH. The SQL query is built from
        /// getMailInfosParam, and one MailInfo per returned row is appended to mailInfos.
        /// </summary>
        private void LoadMailList()
        {
            MailServer server = m_server.Copy();

            string confURL = BuildOwaUrl(server);
            // folderName is used as the FROM target, wrapped in double quotes.
            string rooturl = folderName;

            // The query always selects href (later used as the UIDL), display name, read flag and
            // a size property. The entry-id property is added only when PR_ENTRYID is requested.
            string criteria =
                "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT  \"DAV:href\", \"DAV:displayname\", \"urn:schemas:httpmail:read\", \"http://schemas.microsoft.com/mapi/proptag/x0e080003\" ";

            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
            {
                criteria += ", \"http://schemas.microsoft.com/mapi/proptag/x0fff0102\" ";
            }

            // Hidden items and folders are excluded, so only visible non-folder items are listed.
            criteria += "FROM \"" + rooturl + "\" WHERE \"DAV:ishidden\" = false AND \"DAV:isfolder\" = false ";

            // NewOnly is tested first, so if both NewOnly and ReadOnly are set, only unread
            // messages are requested.
            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
            {
                criteria += "AND \"urn:schemas:httpmail:read\" = false ";
            }
            else if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
            {
                criteria += "AND \"urn:schemas:httpmail:read\" = true ";
            }

            if (getMailInfosParam.SenderContains.Length > 0)
            {
                // Single quotes are doubled for the SQL string literal, then
                // SecurityElement.Escape makes the result legal XML. For example, it's becomes
                // it''s and then it&apos;&apos;s, which the XML parser reads back as it''s.
                criteria += string.Format("AND \"urn:schemas:httpmail:from\" LIKE '%{0}%' ",
                    System.Security.SecurityElement.Escape(getMailInfosParam.SenderContains.Replace("'", "''")));
            }

            if (getMailInfosParam.SubjectContains.Length > 0)
            {
                criteria += string.Format("AND \"urn:schemas:httpmail:subject\" LIKE '%{0}%' ",
                    System.Security.SecurityElement.Escape(getMailInfosParam.SubjectContains.Replace("'", "''")));
            }

            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange)
            {
                // DateTime.MinValue for SINCE and DateTime.MaxValue for BEFORE mean no bound. Only
                // the ends that are set are added to the query.
                if (getMailInfosParam.DateRange.SINCE > DateTime.MinValue)
                {
                    DateTime tm = getMailInfosParam.DateRange.SINCE;
                    tm = tm.ToUniversalTime();

                    // The time is converted to UTC and written with fixed zero padding in
                    // yyyy-MM-ddTHH:mm:ssZ form. For example, 9:05:07 UTC becomes T09:05:07Z.
                    string sDate = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        tm.Year.ToString("d4"),
                        tm.Month.ToString("d2"),
                        tm.Day.ToString("d2"), tm.Hour.ToString("d2"), tm.Minute.ToString("d2"), tm.Second.ToString("d2"));

                    // The >= and < operators are written as entity references because the query
                    // text sits inside an XML element.
                    criteria +=
                        String.Format("AND \"urn:schemas:httpmail:datereceived\" &gt;= CAST(\"{0}\" as \"dateTime.tz\") ", sDate);
                }

                if (getMailInfosParam.DateRange.BEFORE < DateTime.MaxValue)
                {
                    DateTime tm = getMailInfosParam.DateRange.BEFORE;
                    tm = tm.ToUniversalTime();
                    string sDate = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        tm.Year.ToString("d4"),
                        tm.Month.ToString("d2"),
                        tm.Day.ToString("d2"), tm.Hour.ToString("d2"), tm.Minute.ToString("d2"), tm.Second.ToString("d2"));
                    criteria +=
                        String.Format("AND \"urn:schemas:httpmail:datereceived\" &lt; CAST(\"{0}\" as \"dateTime.tz\") ", sDate);
                }
            }

            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.OrderByDateTime) == GetMailInfosOptionType.OrderByDateTime)
            {
                // Sorts by received time, ascending. Without this flag the server's order is kept,
                // and Index follows whichever order applies.
                criteria += "ORDER BY \"urn:schemas:httpmail:datereceived\" ASC ";
            }

            criteria += "</D:sql></D:searchrequest>";

            WriteLog(criteria);

            byte[] soap = System.Text.Encoding.UTF8.GetBytes(criteria);

            // SEARCH is sent to the OWA URL, not to the SOAP service URL used by the other
            // methods.
            string response = SendRequest(confURL, "SEARCH", "text/xml", server.User, server.Password, soap, null);           

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(response);

            System.Xml.XmlNamespaceManager nsMgr
                = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("a", "DAV:");
            nsMgr.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            nsMgr.AddNamespace("d", "urn:schemas:httpmail:");
            nsMgr.AddNamespace("e", "http://schemas.microsoft.com/mapi/proptag/");

            System.Xml.XmlElement root = doc.DocumentElement;

            // Each a:response element is one message row.
            System.Xml.XmlNodeList nodes = root.SelectNodes("a:response", nsMgr);


            int count = nodes.Count;

            for (int i = 0; i < count; i++)
            {
                System.Xml.XmlNode node = nodes[i];
                
                // The href becomes the UIDL that GetMailData later uses as the item URL.
                string uid = node.SelectSingleNode("a:propstat/a:prop/a:href", nsMgr).InnerText;
                // The read flag comes back as a number. Any value above zero marks the mail as
                // read.
                int read = Int32.Parse(node.SelectSingleNode("a:propstat/a:prop/d:read", nsMgr).InnerText);
                int size = Int32.Parse(node.SelectSingleNode("a:propstat/a:prop/e:x0e080003", nsMgr).InnerText);

                MailInfo info = new MailInfo();
                info.UIDL = uid;
                // The reported size is scaled by 1.4 and truncated by the cast, so 1000 becomes
                // 1400 and 7 becomes 9 (from 9.8).
                info.Size = (int)(size * 1.4);
                // Index is 1-based and follows the order of the response rows.
                info.Index = i + 1;

                if (read > 0)
                {
                    info.Read = true;
                }

                if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
                {
                    // A missing or non-Base64 entry id is ignored, leaving PR_ENTRYID at its
                    // default. The mail is still listed.
                    try
                    {
                        string entryid = node.SelectSingleNode("a:propstat/a:prop/e:x0fff0102", nsMgr).InnerText;
                        info.PR_ENTRYID = System.Convert.FromBase64String(entryid);
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // Each row is appended to mailInfos; this method does not clear the list first.
                mailInfos.Add(info);
            }
        }

    }
}
