/*
 * Downloads, uploads and deletes mailbox items through SOAP requests to an EWS endpoint, with one
 * WebDAV PROPFIND path for fetching headers alone. SaveMailToFolder, DeleteMail and GetMailItems
 * each build a SOAP envelope as a string, post it to the URL from GetExchangeWebServiceUrl and
 * check the ResponseCode in the reply before using the rest of it. GetMailItems fetches items in
 * batches and passes each returned item to FindMatchingMailInfo and ExtractMailContent, which turn
 * it into raw MIME bytes for Mail.Load. The shared headerMode field is set to the header-only flag
 * before a download starts and set back to false when the header path or the batch loop finishes.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using EAGetMail;
using System.Xml;
using System.Xml.Serialization;


namespace EAGetMail
{
    /// <summary>
    /// Specify the mail client.
    /// </summary>
    public sealed partial class MailClient
    {

        /// <summary>
        /// Append Mail
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="rawMail"></param>
        private void SaveMailToFolder(Imap4Folder folder, byte[] rawMail)
        {
            // Credentials and the endpoint URL both come from the copy taken from m_server, so one
            // call posts to one endpoint with one set of credentials.
            MailServer server = m_server.Copy();
            // The folder's m_uid is placed directly into the Id attribute, so it must already be a
            // valid folder id for the server.
            string SavedItemFolderId = String.Format("<t:FolderId Id=\"{0}\"/>", folder.m_uid);
            String location = GetExchangeWebServiceUrl(server);

            string strAppendItemRequest = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            strAppendItemRequest += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // MessageDisposition SaveOnly stores the item in the target folder without sending it,
            // and SavedItemFolderId picks that folder.
            strAppendItemRequest += "<s:Body><CreateItem MessageDisposition=\"SaveOnly\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" ><SavedItemFolderId>" + SavedItemFolderId + "</SavedItemFolderId><Items><t:Message><t:MimeContent CharacterSet=\"utf-8\" >";
            // The whole raw message is inlined as base64, which grows it by about a third; a
            // 300-byte message becomes 400 characters of request body.
            strAppendItemRequest += System.Convert.ToBase64String(rawMail);
            strAppendItemRequest += "</t:MimeContent></t:Message></Items></CreateItem></s:Body></s:Envelope>";
            byte[] data = System.Text.Encoding.UTF8.GetBytes(strAppendItemRequest);
            string response = PostSoapRequest(location, server.User, server.Password, data, FolderLoadMode.Imap4, null, null);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            XmlNamespaceManager nm = new XmlNamespaceManager(doc.NameTable);
            nm.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nm.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nm.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = doc.DocumentElement;
            // Only the CreateItem ResponseCode is read here; the new item's id in the reply is not
            // used.
            XmlNode node = root.SelectSingleNode(BuildResponsePath("CreateItem", "m:ResponseCode"), nm);
            // Defaults to success, so a reply that has no ResponseCode element is treated as
            // NoError.
            string sCode = "NoError";

            if (node != null)
            {
                sCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Compares only the first seven characters and ignores case, so "noerror" passes,
            // while "ErrorFolderNotFound" fails and leads to the throw below.
            if (String.Compare(sCode, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("CreateItem", "m:MessageText"), nm);
                string sMessage = "Server Error";
                if (node != null)
                {
                    sMessage = node.InnerText;
                }

                // The server's MessageText becomes the exception text, or "Server Error" when the
                // reply has none.
                throw new MailServerException(sCode, sMessage);
            }
        }


        /// <summary>
        /// Remove Mail
        /// </summary>
        /// <param name="info"></param>
        private void DeleteMail(MailInfo info)
        {
            // An item already marked deleted is skipped without a request, so calling this twice
            // on the same info sends only one DeleteItem.
            if (info.Deleted)
            {
                return;
            }
            MailServer server = m_server.Copy();
            String ItemIds = String.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            String location = GetExchangeWebServiceUrl(server);

            string strDeleteItemRequest = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            strDeleteItemRequest += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // HardDelete removes the item outright instead of moving it to a deleted-items folder;
            // the item is named by its UIDL, which holds the item id here.
            strDeleteItemRequest += "<s:Body><DeleteItem DeleteType=\"HardDelete\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ItemIds>" + ItemIds + "</ItemIds></DeleteItem></s:Body></s:Envelope>";
            byte[] data = System.Text.Encoding.UTF8.GetBytes(strDeleteItemRequest);
            // Uses the shorter PostSoapRequest overload, unlike the create and get calls, which
            // also pass a FolderLoadMode.
            string response = PostSoapRequest(location, server.User, server.Password, data);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            XmlNamespaceManager nm = new XmlNamespaceManager(doc.NameTable);
            nm.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nm.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nm.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = doc.DocumentElement;
            XmlNode node = root.SelectSingleNode(BuildResponsePath("DeleteItem", "m:ResponseCode"), nm);
            string sCode = "NoError";

            if (node != null)
            {
                sCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(sCode, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("DeleteItem", "m:MessageText"), nm);
                string sMessage = "Server Error";
                if (node != null)
                {
                    sMessage = node.InnerText;
                }

                throw new MailServerException(sCode, sMessage);
            }

            // The flag is set only after the server reports success, so a failed delete throws and
            // leaves the info unmarked for a later retry.
            info.Deleted = true;
        }


        /// <summary>
        /// Get a mail in raw format.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="headerOnly"></param>
        /// <returns></returns>
        private byte[] DownloadMailData(MailInfo info, bool headerOnly)
        {
            // headerMode is set before any request is made so it holds the requested mode while
            // the download runs.
            headerMode = headerOnly;

            // MimeContent request
            if (!headerOnly)
            {
                // A full download skips all XML handling: the UIDL is used as the request target
                // of an HTTP GET, and the returned bytes are the message.
                return ExecuteHttpRequest(info.UIDL, "GET", "", m_server.User, m_server.Password, null, null, FolderLoadMode.Ews, info, null);
            }

            // PR_TRANSPORT_MESSAGE_HEADERS
            string ews = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\" xmlns:h=\"urn:schemas:mailheader:\" xmlns:m=\"urn:schemas:httpmail:\" xmlns:p=\"http://schemas.microsoft.com/mapi/proptag/\"><a:prop><p:x007d001e/></a:prop><a:prop><p:x0040001e/></a:prop><a:prop><p:x1035001f/></a:prop><a:prop><m:from/></a:prop><a:prop><m:to/></a:prop><a:prop><m:cc/></a:prop><a:prop><m:subject/></a:prop><a:prop><m:priority/></a:prop><a:prop><m:importance/></a:prop><a:prop><m:content-media-type/></a:prop><a:prop><m:date/></a:prop><a:prop><m:hasattachment/></a:prop><a:prop><m:thread-topic/></a:prop></a:propfind>";
            // The request body is written to the log before it is sent.
            WriteLog(ews);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(ews);
            string response = SendRequest(info.UIDL, "PROPFIND", "text/xml", m_server.User, m_server.Password, data, (HeaderCollection)null);
            // headerMode is cleared as soon as the PROPFIND reply is in hand, before it is parsed.
            headerMode = false;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            XmlNamespaceManager nm = new XmlNamespaceManager(doc.NameTable);
            // These prefixes apply only to the XPath queries below; matching depends on the
            // namespace URIs, not on the prefixes the server uses in its reply.
            nm.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            nm.AddNamespace("e", "urn:schemas:httpmail:");
            nm.AddNamespace("d", "http://schemas.microsoft.com/mapi/proptag/");
            nm.AddNamespace("a", "DAV:");

            XmlNode root = doc.DocumentElement;
            XmlNode response1 = root.SelectSingleNode("a:response", nm);

            // When the stored transport headers are present and non-empty, they are returned as
            // they are and nothing is rebuilt from the single fields.
            XmlNode node = response1.SelectSingleNode("a:propstat/a:prop/d:x007d001e", nm);
            if (node != null)
            {
                string szTransportHeaders = node.InnerText;
                if (szTransportHeaders.Length > 0)
                {
                    return System.Text.Encoding.UTF8.GetBytes(szTransportHeaders);
                }
            }

            // Fallback path: builds a minimal header block from individual properties, each one
            // added only when present and non-empty after trimming.
            HeaderCollection headers = new HeaderCollection();
            headers.Add("MIME-Version", "1.0");

            // This property tag is read as the message id value for the Message-ID header.
            node = response1.SelectSingleNode("a:propstat/a:prop/d:x1035001f", nm);
            if (node != null)
            {
                string szMessageID = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (szMessageID.Length > 0)
                {
                    headers.Add("Message-ID", szMessageID);
                }
            }

            node = response1.SelectSingleNode("a:propstat/a:prop/e:from", nm);
            if (node != null)
            {
                string szFrom = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (szFrom.Length > 0)
                {
                    // The From text is parsed into one address and written back encoded as UTF-8
                    // where needed, so non-ASCII display names survive in the header.
                    MailAddress add = new MailAddress(szFrom);
                    headers.Add("From", add.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            node = response1.SelectSingleNode("a:propstat/a:prop/e:to", nm);
            if (node != null)
            {
                string szTo = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (szTo.Length > 0)
                {
                    // To and Cc may hold several recipients, so they are parsed as address lists
                    // instead of a single address.
                    AddressCollection to = new AddressCollection(szTo);
                    headers.Add("To", to.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            node = response1.SelectSingleNode("a:propstat/a:prop/e:cc", nm);
            if (node != null)
            {
                string szCc = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (szCc.Length > 0)
                {
                    AddressCollection cc = new AddressCollection(szCc);
                    headers.Add("Cc", cc.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            node = response1.SelectSingleNode("a:propstat/a:prop/e:subject", nm);
            if (node != null)
            {
                string szSubject = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (szSubject.Length > 0)
                {
                    // The subject is encoded as UTF-8 when needed, the same way ExtractMailContent
                    // encodes it.
                    headers.Add("Subject", MimeEncoder.EncodeFileName(szSubject, "utf-8", HeaderEncodingType.EncodingAuto));
                }
            }

            node = response1.SelectSingleNode("a:propstat/a:prop/e:date", nm);
            if (node != null)
            {
                // DateTime.Parse throws a FormatException on text it cannot read, which aborts the
                // whole header download.
                DateTime dt = System.DateTime.Parse(node.InnerText);
                System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
                // The en-US culture keeps day and month names in English; "zzz" yields an offset
                // such as "+08:00".
                string szRfc822 = dt.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", provider);
                // Removes the colon in the offset, so "Mon, 05 Feb 2024 10:00:00 +08:00" becomes
                // "Mon, 05 Feb 2024 10:00:00 +0800".
                szRfc822 = szRfc822.Remove(szRfc822.Length - 3, 1);
                headers.Add("Date", szRfc822);
            }

            // This value is used when the attachment property is missing or does not parse to a
            // positive number.
            string strContentType = "Multiple/Alternative";

            node = response1.SelectSingleNode("a:propstat/a:prop/e:hasattachment", nm);
            if (node != null)
            {
                string szHasAttachment = node.InnerText.Trim("\r\n \t".ToCharArray());
                int value = 0;

                try
                {
                    // A value that does not parse leaves value at 0, so "1" selects the mixed type
                    // and "0", "", or "true" keep the default.
                    value = int.Parse(szHasAttachment);
                }
                catch (Exception)
                {
                }

                if (value > 0)
                {
                    strContentType = "Multiple/Mixed";
                }
            }

            headers.Add("Content-Type", strContentType);

            // The result is a header block with no body, which is the form callers get from
            // header-only downloads.
            return System.Text.Encoding.UTF8.GetBytes(headers.ToString());
        }

        /// <summary>
        /// Facility function to get mails in array.
        /// </summary>
        /// <param name="mailInfos"></param>
        /// <param name="headerOnly"></param>
        /// <returns></returns>
        private Mail[] GetMailItems(MailInfo[] mailInfos, bool headerOnly)
        {
            // headerMode stays set for every batch and is cleared once after the loop.
            headerMode = headerOnly;
            MailServer server = m_server.Copy();
            String location = GetExchangeWebServiceUrl(server);
            string strGetItemRequest = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            strGetItemRequest += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            strGetItemRequest += "<s:Body><GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";

            if (headerOnly)
            {
                // Header-only requests ask for the id plus the listed properties and turn off MIME
                // content, and ExtractMailContent reads exactly these properties.
                strGetItemRequest += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:DateTimeCreated\" /><t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:Subject\" /><t:FieldURI FieldURI=\"item:HasAttachments\" />";
                strGetItemRequest += "<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:DisplayCc\" /><t:FieldURI FieldURI=\"item:DisplayTo\" /><t:FieldURI FieldURI=\"message:From\" /><t:FieldURI FieldURI=\"message:InternetMessageId\" /><t:FieldURI FieldURI=\"message:ToRecipients\" /><t:FieldURI FieldURI=\"message:CcRecipients\" /></t:AdditionalProperties></ItemShape>";
            }
            else
            {
                // Full requests ask for the id and the base64 MIME content, and nothing else.
                strGetItemRequest += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>";
            }

            // The common request prefix is kept so each batch can start again from it.
            string strTemp = strGetItemRequest;
            ArrayList allMails = new ArrayList();

            int index = 0;
            // Items are sent 20 per request; 45 infos give requests of 20, 20 and 5 items. An
            // empty array sends no request and returns an empty array.
            while (index < mailInfos.Length)
            {
                // Process 20 items per one call.
                int i = 0;
                StringBuilder sb = new StringBuilder();
                ArrayList keys = new ArrayList();
                for (; index < mailInfos.Length && i < 20; index++, i++)
                {
                    MailInfo info = mailInfos[index];
                    keys.Add(info);
                    // Each item is named by its UIDL and its EWS change key.
                    sb.Append(String.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />\r\n", info.UIDL, info.EWSChangeKey));
                }

                // Resets the request to the shared prefix so this batch's ItemIds do not follow
                // the previous batch's ids.
                strGetItemRequest = strTemp;
                strGetItemRequest += "<ItemIds>" + sb.ToString() + "</ItemIds></GetItem></s:Body></s:Envelope>";
                byte[] data = System.Text.Encoding.UTF8.GetBytes(strGetItemRequest);
                string response = PostSoapRequest(location, server.User, server.Password, data, FolderLoadMode.None, null, null);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                XmlNamespaceManager nm = new XmlNamespaceManager(doc.NameTable);
                nm.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
                nm.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
                nm.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

                XmlNode root = doc.DocumentElement;
                // SelectSingleNode returns the first matching ResponseCode, so this check is
                // decided by the batch's first response message.
                XmlNode node = root.SelectSingleNode(BuildResponsePath("GetItem", "m:ResponseCode"), nm);
                string sCode = "NoError";

                if (node != null)
                {
                    sCode = node.InnerText.Trim("\r\n \t".ToCharArray());
                }

                if (String.Compare(sCode, 0, "NoError", 0, "NoError".Length, true) != 0)
                {
                    node = root.SelectSingleNode(BuildResponsePath("GetItem", "m:MessageText"), nm);
                    string sMessage = "Server Error";
                    if (node != null)
                    {
                        sMessage = node.InnerText;
                    }

                    throw new MailServerException(sCode, sMessage);
                }

                // Message items are handled first and PostItem items second, so within a batch the
                // returned mails are grouped by item type, not kept in input order.
                XmlNodeList nlMessages = root.SelectNodes(BuildResponsePath("GetItem", "m:Items/t:Message"), nm);
                for (int j = 0; j < nlMessages.Count; j++)
                {
                    Mail oMail = new Mail(defaultCharset);
                    // The returned item is tied back to its request entry by Id, so the size
                    // update and progress event go to the right MailInfo.
                    MailInfo info = FindMatchingMailInfo(keys, nlMessages[j], nm);
                    byte[] rawMessages = ExtractMailContent(nlMessages[j], nm, headerOnly, info);
                    
                    if (!headerOnly)
                    {
                        // On a full download the info's size becomes the decoded MIME length, the
                        // same value ExtractMailContent already stores when a progress handler is
                        // set.
                        info.Size = rawMessages.Length;
                    }

                    oMail.Load(rawMessages);
                    allMails.Add(oMail);
                }

                nlMessages = root.SelectNodes(BuildResponsePath("GetItem", "m:Items/t:PostItem"), nm);
                for (int j = 0; j < nlMessages.Count; j++)
                {
                    Mail oMail = new Mail(defaultCharset);
                    MailInfo info = FindMatchingMailInfo(keys, nlMessages[j], nm);
                    byte[] rawMessages = ExtractMailContent(nlMessages[j], nm, headerOnly, info);

                    if (!headerOnly)
                    {
                        info.Size = rawMessages.Length;
                    }
                    oMail.Load(rawMessages);
                    allMails.Add(oMail);
                }
            }

            // headerMode is cleared only after every batch has been processed.
            headerMode = false;

            // The untyped list is copied into a typed array in collection order.
            Mail[] mails = new Mail[allMails.Count];
            for (int i = 0; i < allMails.Count; i++)
            {
                mails[i] = allMails[i] as Mail;
            }

            return mails;
        }

        /// <summary>
        /// Get EWS keyInfo from EWS response.
        /// </summary>
        /// <param name="keys"></param>
        /// <param name="root"></param>
        /// <param name="nm"></param>
        /// <returns></returns>
        private MailInfo FindMatchingMailInfo(ArrayList keys, XmlNode root, XmlNamespaceManager nm)
        {
            // The returned item's ItemId element gives the Id that is compared with each UIDL
            // below.
            XmlNode node = root.SelectSingleNode("t:ItemId", nm);
            string szUID = node.Attributes["Id"].Value;
            string szEWSChangeKey = node.Attributes["ChangeKey"].Value;
            for (int i = 0; i < keys.Count; i++)
            {
                MailInfo info = keys[i] as MailInfo;
                // The comparison is ordinal and case-sensitive, so the Id has to match the UIDL
                // exactly.
                if (String.Compare(info.UIDL, szUID) == 0)
                {
                    return info;
                }
            }

            // When no UIDL matches, the batch's first info is returned.
            return keys[0] as MailInfo;
        }

        /// <summary>
        /// Get the rviced message from server in eml format.
        /// </summary>
        /// <param name="root"></param>
        /// <param name="nm"></param>
        /// <param name="headerOnly"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        private byte[] ExtractMailContent(XmlNode root, XmlNamespaceManager nm, bool headerOnly, MailInfo info)
        {
            if (!headerOnly)
            {
                // MimeContent holds the whole message as base64, and decoding it gives the raw
                // message bytes.
                XmlNode node = root.SelectSingleNode("t:MimeContent", nm);
                string szEncodedMime = node.InnerText;
                byte[] buffer = System.Convert.FromBase64String(szEncodedMime);

                // The progress handler runs at most once per item, because the message arrives
                // whole in the XML reply and not as a stream.
                if (receivingDataStreamHandler != null)
                {
                    bool cancel = false;
                    int iCurSize = buffer.Length;
                    // The current size and the total size are both the full buffer length, so the
                    // event always reports the item as complete.
                    receivingDataStreamHandler(this, info, iCurSize, iCurSize, ref cancel);
                    info.Size = iCurSize;

                    if (cancel)
                    {
                        // Setting cancel in the handler aborts the download with
                        // ClientTerminatedException, and the decoded buffer is dropped.
                        throw new ClientTerminatedException();
                    }
                }

                return buffer;
            }

            // Header-only path: headers are rebuilt from the properties asked for in the
            // header-only item shape.
            HeaderCollection headers = new HeaderCollection();
            XmlNodeList nodes = root.SelectNodes("t:InternetMessageHeaders/t:InternetMessageHeader", nm);
            int count = nodes.Count;
            // The extra headers below, such as Subject, Date and Content-Type, are added only when
            // the server returned no raw internet headers at all.
            bool bNeedAssembleToHeader = (nodes.Count == 0);

            for (int i = 0; i < count; i++)
            {
                XmlNode node = nodes[i];
                string szName = node.Attributes["HeaderName"].Value;
                string szValue = node.InnerText;

                // The raw header list is copied name by name, and only Subject is re-encoded as
                // UTF-8 where needed.
                if (String.Compare(szName, "Subject", true) == 0)
                {
                    szValue = MimeEncoder.EncodeFileName(szValue, "utf-8", HeaderEncodingType.EncodingAuto);
                }

                headers.Add(szName, szValue);
            }


            // From, To and Cc are added from the structured recipient fields whether or not raw
            // headers were present.
            XmlNode mainNode = root.SelectSingleNode("t:From", nm);
            if (mainNode != null)
            {
                string szName = "From";
                string szAddressName = "";
                string szAddressAdd = "";
                XmlNode tempNode = mainNode.SelectSingleNode("t:Mailbox/t:Name", nm);

                if (tempNode != null)
                {
                    szAddressName = tempNode.InnerText;
                }

                tempNode = mainNode.SelectSingleNode("t:Mailbox/t:EmailAddress", nm);
                if (tempNode != null)
                {
                    szAddressAdd = tempNode.InnerText;
                }

                // A mailbox with no email address is skipped, so a display name alone never
                // produces a header.
                if (szAddressAdd.Length > 0)
                {
                    MailAddress add = new MailAddress(szAddressName, szAddressAdd);
                    headers.Add(szName, add.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            mainNode = root.SelectSingleNode("t:ToRecipients", nm);
            if (mainNode != null)
            {
                string szName = "To";
                string szAddressName = "";
                string szAddressAdd = "";

                // Each Mailbox child becomes one address, and the name and address variables are
                // declared outside the loop.
                XmlNodeList listNode = mainNode.SelectNodes("t:Mailbox", nm);
                count = listNode.Count;
                AddressCollection to = new AddressCollection();

                for (int i = 0; i < count; i++)
                {
                    mainNode = listNode[i];
                    XmlNode tempNode = mainNode.SelectSingleNode("t:Name", nm);

                    if (tempNode != null)
                    {
                        szAddressName = tempNode.InnerText;
                    }

                    tempNode = mainNode.SelectSingleNode("t:EmailAddress", nm);
                    if (tempNode != null)
                    {
                        szAddressAdd = tempNode.InnerText;
                    }

                    if (szAddressAdd.Length > 0)
                    {
                        MailAddress add = new MailAddress(szAddressName, szAddressAdd);
                        to.Add(add);
                    }
                }

                // The To header is added only when at least one address was collected.
                if (to.Count > 0)
                {
                    headers.Add(szName, to.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            // Cc follows the same steps as To, with its own collection and header name.
            mainNode = root.SelectSingleNode("t:CcRecipients", nm);
            if (mainNode != null)
            {
                string szName = "Cc";
                string szAddressName = "";
                string szAddressAdd = "";

                XmlNodeList listNode = mainNode.SelectNodes("t:Mailbox", nm);
                count = listNode.Count;
                AddressCollection to = new AddressCollection();

                for (int i = 0; i < count; i++)
                {
                    mainNode = listNode[i];
                    XmlNode tempNode = mainNode.SelectSingleNode("t:Name", nm);

                    if (tempNode != null)
                    {
                        szAddressName = tempNode.InnerText;
                    }

                    tempNode = mainNode.SelectSingleNode("t:EmailAddress", nm);
                    if (tempNode != null)
                    {
                        szAddressAdd = tempNode.InnerText;
                    }

                    if (szAddressAdd.Length > 0)
                    {
                        MailAddress add = new MailAddress(szAddressName, szAddressAdd);
                        to.Add(add);
                    }
                }

                if (to.Count > 0)
                {
                    headers.Add(szName, to.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            if (bNeedAssembleToHeader)
            {
                // MIME-Version is written first so the rebuilt block starts like a normal message
                // header.
                headers.Add("MIME-Version", "1.0");

                mainNode = root.SelectSingleNode("t:Subject", nm);
                if (mainNode != null)
                {
                    string szName = "Subject";
                    string szValue = mainNode.InnerText;
                    szValue = MimeEncoder.EncodeFileName(szValue, "utf-8", HeaderEncodingType.EncodingAuto);
                    headers.Add(szName, szValue);
                }

                mainNode = root.SelectSingleNode("t:InternetMessageId", nm);
                if (mainNode != null)
                {
                    string szName = "Message-ID";
                    string szValue = mainNode.InnerText;
                    headers.Add(szName, szValue);
                }

                mainNode = root.SelectSingleNode("t:HasAttachments", nm);
                if (mainNode != null)
                {
                    string szName = "Content-Type";
                    string szValue = mainNode.InnerText;
                    // Only the text "false" (in any case) selects the alternative type; any other
                    // value, including an empty one, selects mixed.
                    if (String.Compare(szValue, "false", true) == 0)
                    {
                        szValue = "multiple/alternative";
                    }
                    else
                    {
                        szValue = "multiple/mixed";
                    }

                    headers.Add(szName, szValue);
                }

                mainNode = root.SelectSingleNode("t:DateTimeCreated", nm);
                if (mainNode != null)
                {
                    string szName = "Date";
                    string szValue = mainNode.InnerText;
                    // DateTimeCreated is parsed and then formatted and trimmed the same way as the
                    // PROPFIND date path, giving an offset without a colon such as "+0000".
                    DateTime dt = System.DateTime.Parse(szValue);
                    System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
                    string szRfc822 = dt.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", provider);
                    szRfc822 = szRfc822.Remove(szRfc822.Length - 3, 1);
                    headers.Add(szName, szRfc822);
                }
            }

            // The header collection is serialized and returned as UTF-8 bytes for Mail.Load.
            return System.Text.Encoding.UTF8.GetBytes(headers.ToString());
        }
    }
}
