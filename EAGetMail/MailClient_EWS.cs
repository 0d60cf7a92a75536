/*
 * Lists and manages Exchange mail over two protocols: EWS SOAP calls (FindItem, FindFolder,
 * GetFolder) and older WebDAV requests (SEARCH, PROPFIND, MKCOL) against an OWA URL. Mail listing
 * builds one Restriction/SortOrder fragment from getMailInfosParam, then pages through FindItem
 * results 500 at a time, appending a MailInfo for each message and post item to the shared
 * mailInfos list. Folder loading walks the tree recursively, issuing one request per folder that
 * reports children and building Imap4Folder nodes whose full paths join display names with "/".
 * Several paths reassign m_server and folderName, which later calls read. Every EWS response is
 * checked for a ResponseCode other than NoError and turned into a MailServerException.
 */
using System;
using System.Xml;
using System.Text;
using System.Security;
using System.Globalization;
using System.Collections;

namespace EAGetMail
{
    /// <summary>
    /// The MailClient component lets you read emails from the POP3 or IMAP4 mailbox,
    /// delete emails in the mailbox, etc.
    /// </summary>
    public sealed partial class MailClient
    {
        /// <summary>
        /// Sends one FindItem page request for the given folder and restriction, appends one
        /// MailInfo per returned message and post item to mailInfos, and returns true while the
        /// server says more items remain. The restriction and parentFolder arguments are spliced
        /// into the SOAP body unchanged, so they must already be well-formed EWS XML fragments
        /// using the t: prefix.
        /// </summary>
        bool LoadMailInfoPage(MailServer authServer, string host, string restriction, string parentFolder, int offset, int max)
        {
            // Starts as true and is cleared only when the server reports the last item is in
            // range, or when the page holds no items at all.
            bool hasNext = true;

            string FieldProperty;

            // Offset counts from the start of the result set, so a caller passing offset 500 and
            // max 500 gets items 501 to 1000.
            string ItemShape = string.Format("<IndexedPageItemView  BasePoint=\"Beginning\" Offset=\"{0}\" MaxEntriesReturned=\"{1}\"/>", offset, max);
            // The header pins the request to the Exchange2007_SP1 schema, which limits which
            // elements and properties the body may use.
            string content = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            content += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // IdOnly returns just ItemId; Size and IsRead are requested explicitly because the
            // loops below read both from each item.
            content += "<s:Body><FindItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" Traversal=\"Shallow\"><ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Size\"/><t:FieldURI FieldURI=\"message:IsRead\"/>";

            // The entry ID is only requested when asked for, because its value is base64 binary
            // that enlarges every item in the response.
            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
            {
                content += "<t:ExtendedFieldURI PropertyTag=\"0x0FFF\" PropertyType=\"Binary\"/>";
            }

            // Elements are appended in the order FindItem expects: ItemShape, paging view, then
            // the caller's Restriction and SortOrder, then ParentFolderIds.
            content += "</t:AdditionalProperties></ItemShape>";
            content += ItemShape;
            content += restriction;
            content += parentFolder;

            content += "</FindItem></s:Body></s:Envelope>";

            byte[] content_b = Encoding.UTF8.GetBytes(content);

            // The response is the raw SOAP XML text; it is parsed here rather than by the sender.
            string response = SendSoapRequest(host, authServer.User, authServer.Password, content_b);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);


            // XPath needs the prefixes registered against their namespace URIs, since the server
            // is free to use different prefixes in its own reply.
            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = doc.DocumentElement;

            // A missing ResponseCode element is treated as success, so the default stays NoError.
            XmlNode node = root.SelectSingleNode(BuildResponsePath("FindItem", "m:ResponseCode"), xmlns);
            string code = "NoError";

            if (node != null)
            {
                // the response code may contain unexpected space/\r/\n/\t characters
                code = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Compares only the first seven characters, ignoring case, so "noerror" or "NoErrorX"
            // both count as success.
            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("FindItem", "m:MessageText"), xmlns);

                string message = "Server Error";
                if (node != null)
                {
                    message = node.InnerText;
                }
                throw new MailServerException(code, message);
            }

            // RootFolder carries the paging status for the whole result set, not for this page
            // alone.
            XmlNode rootFolder = root.SelectSingleNode(BuildResponsePath("FindItem", "m:RootFolder"), xmlns);

            if (rootFolder != null)
            {
                XmlAttribute attr = rootFolder.Attributes["IncludesLastItemInRange"];

                if (attr != null)
                {
                    // The compare is case-sensitive, so only the exact text "true" ends paging
                    // here.
                    if (String.Compare(attr.Value, "true") == 0)
                    {
                        hasNext = false;
                    }
                }
            }

            // Regular messages and post items come back as different element names, so each is
            // selected and processed separately.
            XmlNodeList nodes = root.SelectNodes(BuildResponsePath("FindItem", "m:RootFolder/t:Items/t:Message"), xmlns);

            int count = nodes.Count;
            // The message count is kept so the empty-page check below can combine it with the post
            // item count.
            int count1 = count;

            for (int i = 0; i < count; i++)
            {
                node = nodes[i];
                XmlNode node1 = node.SelectSingleNode("t:ItemId", xmlns);

                // Id becomes the UIDL; the ChangeKey is stored alongside it for later operations
                // that need the current item version.
                string uidl = node1.Attributes["Id"].Value;
                string changekey = node1.Attributes["ChangeKey"].Value;

                node1 = node.SelectSingleNode("t:Size", xmlns);
                int Size = 0;
                try
                {
                    // If t:Size is missing or not a number the exception is swallowed and the size
                    // stays 0.
                    Size = Int32.Parse(node1.InnerText);
                    // Scales the reported size by 1.4 and truncates, so a reported 1000 becomes
                    // 1400 and 3 becomes 4.
                    Size = (int)(Size * 1.4);

                    // Why need to time 1.4? base64: 3 --> 4
                }
                catch (Exception)
                {
                }

                node1 = node.SelectSingleNode("t:IsRead", xmlns);


                MailInfo info = new MailInfo();
                info.UIDL = uidl;
                info.m_changeKey = changekey;
                info.Size = Size;
                // Index is the item's 1-based position within this response's Message list, so it
                // restarts at 1 on every page.
                info.Index = i + 1;

                if (String.Compare(node1.InnerText, "true", true) == 0)
                {
                    // IsRead is compared ignoring case; any other text, including "false", leaves
                    // Read at its default.
                    info.Read = true;
                }

                info.PostItem = false;
                // Copies the client's current public-folder flag so each MailInfo records which
                // folder kind it came from.
                info.EWSPublicFolder = this.ewsPublicFolder;

                // Get Extended Properties

                if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
                {
                    // set PR_ENTRYID
                    // PropertyTag="0x0FFF"
                    XmlNodeList nodesExt = node.SelectNodes("t:ExtendedProperty", xmlns);

                    // Walks every returned extended property, skipping any without a field URI or
                    // PropertyTag, and keeps only the one whose tag is 0x0FFF.
                    for (int j = 0; j < nodesExt.Count; j++)
                    {
                        node1 = nodesExt[j];
                        XmlNode node2 = node1.SelectSingleNode("t:ExtendedFieldURI", xmlns);
                        if (node2 == null)
                        {
                            continue;
                        }

                        XmlAttribute attr = node2.Attributes["PropertyTag"];

                        if (attr == null)
                        {
                            continue;
                        }

                        FieldProperty = attr.Value;

                        // 0x0FFF - PR_ENTRYID

                        if (FieldProperty.Length > 2)
                        {
                            // Drops the first two characters, normally "0x", so "0x0FFF" becomes
                            // "0FFF", which parses as hex 4095, equal to 0x0FFF.
                            FieldProperty = FieldProperty.Substring(2);
                        }

                        try
                        {
                            // A tag that is not valid hex or a value that is not valid base64
                            // throws into the empty catch, leaving PR_ENTRYID unset for that item.
                            if (Int32.Parse(FieldProperty, NumberStyles.HexNumber) == 0x0FFF)
                            {
                                XmlNode nodeVal = node1.SelectSingleNode("t:Value", xmlns);
                                if (nodeVal != null)
                                {
                                    info.PR_ENTRYID = Convert.FromBase64String(nodeVal.InnerText);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Items are appended to the shared list, so mailInfos grows across pages instead
                // of being replaced.
                mailInfos.Add(info);
            }

            // Find Post Items

            nodes = root.SelectNodes(BuildResponsePath("FindItem", "m:RootFolder/t:Items/t:PostItem"), xmlns);

            // Post items sit in the same RootFolder/Items parent as messages, under a different
            // element name.
            int countPostItem = nodes.Count;

            // An empty page ends paging even if the server never sent IncludesLastItemInRange.
            if ((count1 == 0) && (countPostItem == 0))
            {
                hasNext = false;
            }

            // Handles post items exactly as messages, except that PostItem is set to true.
            for (int i = 0; i < countPostItem; i++)
            {
                node = nodes[i];
                XmlNode node1 = node.SelectSingleNode("t:ItemId", xmlns);

                string uidl = node1.Attributes["Id"].Value;
                string changekey = node1.Attributes["ChangeKey"].Value;

                node1 = node.SelectSingleNode("t:Size", xmlns);
                int Size = 0;
                try
                {
                    Size = Int32.Parse(node1.InnerText);
                    Size = (int)(Size * 1.4);

                    // Why need to time 1.4? base64: 3 --> 4
                }
                catch (Exception)
                {
                }

                node1 = node.SelectSingleNode("t:IsRead", xmlns);

                MailInfo info = new MailInfo();
                info.UIDL = uidl;
                info.m_changeKey = changekey;
                info.Size = Size;
                // Index counts from 1 among the post items, independently of the message indexes
                // above.
                info.Index = i + 1;

                if (String.Compare(node1.InnerText, "true", true) == 0)
                {
                    info.Read = true;
                }

                info.PostItem = true;
                info.EWSPublicFolder = this.ewsPublicFolder;

                XmlNodeList nodesExt;

                // Get Extended Properties
                if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
                {
                    // set PR_ENTRYID
                    // PropertyTag="0x0FFF"
                    nodesExt = node.SelectNodes("t:ExtendedProperty", xmlns);

                    for (int j = 0; j < nodesExt.Count; j++)
                    {
                        node1 = nodesExt[j];
                        XmlNode node2 = node1.SelectSingleNode("t:ExtendedFieldURI", xmlns);
                        if (node2 == null)
                        {
                            continue;
                        }

                        XmlAttribute attr = node2.Attributes["PropertyTag"];

                        if (attr == null)
                        {
                            continue;
                        }

                        FieldProperty = attr.Value;

                        if (FieldProperty.Length > 2)
                        {
                            FieldProperty = FieldProperty.Substring(2);
                        }

                        try
                        {
                            if (Int32.Parse(FieldProperty, NumberStyles.HexNumber) == 0x0FFF)
                            {
                                XmlNode nodeVal = node1.SelectSingleNode("t:Value", xmlns);
                                if (nodeVal != null)
                                {
                                    info.PR_ENTRYID = Convert.FromBase64String(nodeVal.InnerText);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                mailInfos.Add(info);
            }

            // True tells the caller to request another page starting past the items already
            // collected.
            return hasNext;
        }

        /// <summary>
        /// Builds the parent folder and restriction XML from folderName and getMailInfosParam, then
        /// repeats page requests until one reports no further items, with results collecting in
        /// mailInfos.
        /// </summary>
        void LoadMailInfos()
        {
            // A copy is used so the credentials and alias read below are not disturbed by the
            // reassignment of m_server.
            MailServer authServer = m_server.Copy();

            string parentFolder = "";

            // Only the name "inbox" (any case) is mapped to the well-known folder; any other
            // folderName is used verbatim as an EWS folder ID.
            if (String.Compare(folderName, "inbox", true) == 0)
            {
                m_server = authServer.Copy();

                parentFolder = "<ParentFolderIds>";

                // A non-empty Alias targets another mailbox's inbox by email address instead of
                // the signed-in user's own.
                if (authServer.Alias.Length > 0)
                {
                    parentFolder += "<t:DistinguishedFolderId Id=\"inbox\">";
                    parentFolder += String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", authServer.Alias);
                    parentFolder += "</t:DistinguishedFolderId></ParentFolderIds>";
                }
                else
                {
                    parentFolder += "<t:DistinguishedFolderId Id=\"inbox\" />";
                    parentFolder += "</ParentFolderIds>";
                }
            }
            else
            {
                // folderName is inserted without escaping, so it must be an ID string that is safe
                // inside an XML attribute.
                parentFolder = String.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", folderName);
            }

            string host = BuildServiceUrl(authServer);

            // Collects each condition as a separate XML fragment so they can be wrapped together
            // in one And later.
            ArrayList AQNodes = new ArrayList();
            string restriction;

            // NewOnly takes precedence: when both NewOnly and ReadOnly are set, only the IsRead =
            // false condition is added.
            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
            {
                restriction = "<t:IsEqualTo><t:FieldURI FieldURI=\"message:IsRead\" /><t:FieldURIOrConstant><t:Constant Value=\"false\" /></t:FieldURIOrConstant></t:IsEqualTo>";
                AQNodes.Add(restriction);
            }
            else if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
            {
                restriction = "<t:IsEqualTo><t:FieldURI FieldURI=\"message:IsRead\" /><t:FieldURIOrConstant><t:Constant Value=\"true\" /></t:FieldURIOrConstant></t:IsEqualTo>";
                AQNodes.Add(restriction);
            }

            // The DateRange flag alone adds nothing; each bound is added only when it differs from
            // its DateTime extreme.
            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange)
            {
                // DateTime.MinValue means no lower bound.
                if (getMailInfosParam.DateRange.SINCE > DateTime.MinValue)
                {
                    DateTime SINCE = getMailInfosParam.DateRange.SINCE;
                    // The bound is converted to UTC so the trailing Z in the formatted value is
                    // correct.
                    DateTime localTime = SINCE.ToUniversalTime();

                    // Produces a zero-padded year-month-day T hour:minute:second Z value;
                    // fractions of a second are dropped.
                    string strSINCE = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                            localTime.Year.ToString("d4"),
                            localTime.Month.ToString("d2"),
                            localTime.Day.ToString("d2"),
                            localTime.Hour.ToString("d2"),
                            localTime.Minute.ToString("d2"),
                            localTime.Second.ToString("d2")
                            );

                    // The lower bound is inclusive: items received exactly at SINCE match.
                    restriction = "<t:IsGreaterThanOrEqualTo><t:FieldURI FieldURI=\"item:DateTimeReceived\" />";
                    restriction += String.Format("<t:FieldURIOrConstant><t:Constant Value=\"{0}\" /></t:FieldURIOrConstant></t:IsGreaterThanOrEqualTo>", strSINCE);
                    AQNodes.Add(restriction);
                }

                // DateTime.MaxValue means no upper bound; the bound is exclusive, so items
                // received exactly at BEFORE do not match.
                if (getMailInfosParam.DateRange.BEFORE < DateTime.MaxValue)
                {
                    DateTime BEFORE = getMailInfosParam.DateRange.BEFORE;
                    DateTime localTime = BEFORE.ToUniversalTime();

                    string strBEFORE = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                            localTime.Year.ToString("d4"),
                            localTime.Month.ToString("d2"),
                            localTime.Day.ToString("d2"),
                            localTime.Hour.ToString("d2"),
                            localTime.Minute.ToString("d2"),
                            localTime.Second.ToString("d2"));

                    restriction = "<t:IsLessThan><t:FieldURI FieldURI=\"item:DateTimeReceived\" />";
                    restriction += String.Format("<t:FieldURIOrConstant><t:Constant Value=\"{0}\" /></t:FieldURIOrConstant></t:IsLessThan>", strBEFORE);
                    AQNodes.Add(restriction);
                }
            }

            // Sender text is XML-escaped, so characters such as quotes or ampersands cannot break
            // the Constant attribute.
            if (getMailInfosParam.SenderContains.Length > 0)
            {
                restriction = "<t:Contains ContainmentMode=\"Substring\" ContainmentComparison=\"IgnoreCase\"><t:FieldURI FieldURI=\"message:From\" />";
                restriction += String.Format("<t:Constant Value=\"{0}\" /></t:Contains>", SecurityElement.Escape(getMailInfosParam.SenderContains));
                AQNodes.Add(restriction);
            }

            // Matches the subject as a case-insensitive substring, escaped the same way as the
            // sender text.
            if (getMailInfosParam.SubjectContains.Length > 0)
            {
                restriction = "<t:Contains ContainmentMode=\"Substring\" ContainmentComparison=\"IgnoreCase\"><t:FieldURI FieldURI=\"item:Subject\" />";
                restriction += String.Format("<t:Constant Value=\"{0}\" /></t:Contains>", SecurityElement.Escape(getMailInfosParam.SubjectContains));
                AQNodes.Add(restriction);
            }

            string strRestriction = "";

            // With no conditions the Restriction element is omitted entirely; with one, that
            // condition stands alone; with two or more, they are wrapped in And.
            if (AQNodes.Count > 0)
            {
                strRestriction = "<Restriction>";
                if (AQNodes.Count > 1)
                {
                    strRestriction += "<t:And>";
                }

                for (int i = 0; i < AQNodes.Count; i++)
                {
                    strRestriction += AQNodes[i];
                }

                if (AQNodes.Count > 1)
                {
                    strRestriction += "</t:And>";
                }

                strRestriction += "</Restriction>";
            }

            // Sorting is appended after the Restriction, so it also applies when no filter is set.
            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.OrderByDateTime) == GetMailInfosOptionType.OrderByDateTime)
            {
                strRestriction += "<SortOrder>";
                strRestriction += "<t:FieldOrder Order=\"Ascending\"><t:FieldURI FieldURI=\"item:DateTimeReceived\" /></t:FieldOrder>";
                strRestriction += "</SortOrder>";
            }

            int offset = 0;
            // Page size: each request asks for at most 500 items.
            int max = 500;

            // After each page the next offset is the number of items collected so far, counting
            // messages and post items together.
            while (FetchMessageListPage(authServer, host, strRestriction, parentFolder, offset, max))
            {
                offset = mailInfos.Count;
            }
        }

        /// <summary>
        /// Queries a WebDAV folder scope with a SEARCH request, builds an Imap4Folder for each
        /// returned folder, and recurses into any folder that reports subfolders. Side effect: when
        /// a folder matches the inbox URL, currentFolderPath and folderName are set to it.
        /// </summary>
        ArrayList LoadDavFolders(MailServer authServer, string parentPath, string folderUrl, RequestKind kind)
        {
            string host = BuildOwaUrl(authServer);

            // Without a folder URL the search covers the OWA root; with one, it covers only that
            // folder.
            string scope = host;
            if (folderUrl != null)
            {
                scope = folderUrl;
            }

            // The scope URL is placed inside single quotes in the SQL text without escaping, so it
            // must not contain a quote.
            string search = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT \"urn:schemas:httpmail:inbox\", \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" FROM SCOPE('hierarchical traversal of \"" + scope + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR  \"DAV:contentclass\" = 'urn:content-classes:folder'</D:sql></D:searchrequest>";

            WriteLog(search);

            byte[] content = Encoding.UTF8.GetBytes(search);

            // Only the top-level call uses the caller's RequestKind; recursive calls pass the
            // default.
            string response = SendRequest(host, "SEARCH", "text/xml", authServer.User, authServer.Password, content, null, kind);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            // Prefixes for the DAV namespace and the httpmail schema used by the property paths
            // below; the server's own prefixes may differ.
            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("a", "DAV:");
            xmlns.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            xmlns.AddNamespace("d", "urn:schemas:httpmail:");

            XmlNode root = doc.DocumentElement;

            // Each DAV response element describes one folder in the search result.
            XmlNodeList nodes = root.SelectNodes("a:response", xmlns);

            int count = nodes.Count;

            ArrayList arfolder = new ArrayList();

            for (int n = 0; n < count; n++)
            {
                XmlNode node = nodes[n];

                // Missing displayname, href or hassubs elements make SelectSingleNode return null
                // and the access throws; hassubs must parse as an integer.
                string fname = node.SelectSingleNode("a:propstat/a:prop/a:displayname", xmlns).InnerText;
                string uid = node.SelectSingleNode("a:propstat/a:prop/a:href", xmlns).InnerText;
                int hasSubs = Int32.Parse(node.SelectSingleNode("a:propstat/a:prop/a:hassubs", xmlns).InnerText);
                XmlNode inboxNode = node.SelectSingleNode("a:propstat/a:prop/d:inbox", xmlns);

                Imap4Folder ipf = new Imap4Folder();

                // Full path is the parent path plus "/" plus the display name; a top-level folder
                // has no leading separator.
                string fullpath = parentPath;

                if (fullpath.Length > 0)
                {
                    fullpath += "/";
                }

                fullpath += fname;

                ipf.m_fullpath = fullpath;
                // Server path and full path are the same "/"-joined string for WebDAV folders.
                ipf.m_serverpath = fullpath;

                ipf.m_name = fname;
                ipf.m_uid = uid;

                // The inbox property holds the URL of the mailbox inbox, so comparing it with each
                // folder's href identifies which folder is the inbox.
                if (inboxNode != null)
                {
                    // the folder whose href equals the inbox url is the inbox
                    string href = uid.TrimEnd("/".ToCharArray());
                    // Trailing slashes are trimmed from the href and the compare ignores case, so
                    // "…/Inbox/" matches an inbox value of "…/inbox".
                    if (String.Compare(inboxNode.InnerText, href, true) == 0)
                    {
                        currentFolderPath = ipf.FullPath;
                        // folderName holds the inbox href, so later listing calls use that URL
                        // instead of the name "inbox".
                        folderName = uid;
                    }
                }

                // A positive hassubs count triggers a new SEARCH scoped to this folder's href, one
                // request per folder that has children.
                if (hasSubs > 0)
                {
                    ipf.subFolderList = LoadDavFolders(authServer, fullpath, uid, default(RequestKind));
                }

                arfolder.Add(ipf);
            }

            return arfolder;
        }

        /// <summary>
        /// Lists public folders with EWS FindFolder one level at a time, starting at the public
        /// folders root when foldername is null, and recurses into each folder whose
        /// ChildFolderCount is positive.
        /// </summary>
        ArrayList LoadPublicFolders(MailServer authServer, string parentPath, string foldername)
        {
            string parentFolder = "";

            // Only the top-level call, with a null foldername, reassigns m_server; recursive calls
            // pass a folder ID.
            if (foldername == null)
            {
                m_server = authServer.Copy();

                parentFolder = "<ParentFolderIds><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderIds>";
            }
            else
            {
                // The folder ID is inserted unescaped and must be valid inside an XML attribute.
                parentFolder = String.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", foldername);
            }

            string host = BuildServiceUrl(authServer);

            // Shallow traversal returns only direct children, which is why subfolders are loaded
            // by recursion below.
            string content = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><soap:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></soap:Header><soap:Body><FindFolder Traversal=\"Shallow\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>" + parentFolder + "</FindFolder></soap:Body></soap:Envelope>";


            byte[] content_b = Encoding.UTF8.GetBytes(content);

            string response = PostRequest(host, authServer.User, authServer.Password, content_b, default(RequestKind), null, null);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = doc.DocumentElement;

            XmlNode node = root.SelectSingleNode(BuildResponsePath("FindFolder", "m:ResponseCode"), xmlns);
            string code = "NoError";

            if (node != null)
            {
                // the response code may contain unexpected space/\r/\n/\t characters
                code = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Same success rule as the other EWS calls: a missing code counts as success, and the
            // first seven characters are compared to NoError ignoring case.
            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("FindFolder", "m:MessageText"), xmlns);
                string message = "Server Error";

                if (node != null)
                {
                    message = node.InnerText;
                }

                throw new MailServerException(code, message);
            }

            XmlNodeList nodes = root.SelectNodes(BuildResponsePath("FindFolder", "m:RootFolder/t:Folders/t:Folder"), xmlns);

            int count = nodes.Count;

            // add the folder name into the list

            ArrayList arfolder = new ArrayList();

            for (int n = 0; n < count; n++)
            {
                node = nodes[n];

                XmlNode node1;
                // DisplayName, FolderId and ChildFolderCount are read without null checks; a
                // missing element throws, and ChildFolderCount must parse as an integer.
                node1 = node.SelectSingleNode("t:DisplayName", xmlns);
                string fname = node1.InnerText;
                node1 = node.SelectSingleNode("t:FolderId",xmlns);
                string uid = node1.Attributes["Id"].Value;
                // The change key records the folder version returned by the server.
                string cKey = node1.Attributes["ChangeKey"].Value;

                int childFolderCount = Int32.Parse(node.SelectSingleNode("t:ChildFolderCount", xmlns).InnerText);

                Imap4Folder ipf = new Imap4Folder();

                string fullpath = parentPath;

                if (fullpath.Length > 0)
                {
                    fullpath += "/";
                }

                fullpath += fname;
                
                ipf.m_fullpath = fullpath;
                ipf.m_serverpath = fullpath;

                ipf.m_name = fname;
                ipf.m_uid = uid;
                ipf.m_changekey = cKey;
                // Marks the folder as public so later operations can pick the public-folder
                // variant.
                ipf.m_ewspublicfolder = true;

                if (childFolderCount > 0)
                {
                    // Recursion is depth-first: a folder's whole subtree is loaded before its next
                    // sibling.
                    ipf.subFolderList = LoadPublicFolders(authServer, fullpath, uid);
                }

                arfolder.Add(ipf);
            }

            return arfolder;
        }

        /// <summary>
        /// Lists the user's mailbox folders with EWS FindFolder, starting at the message folder
        /// root when foldername is null, and builds the same recursive Imap4Folder tree as the
        /// public-folder loader.
        /// </summary>
        ArrayList LoadMessageFolders(MailServer authServer, string parentPath, string foldername, RequestKind kind)
        {
            string parentFolder="";

            if (foldername == null)
            {
                m_server = authServer.Copy();

                parentFolder = "<ParentFolderIds>";
                // A non-empty Alias targets another mailbox's folder root by email address.
                if (authServer.Alias.Length > 0)
                {
                    parentFolder += String.Format("<t:DistinguishedFolderId Id=\"msgfolderroot\">");
                    parentFolder += String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", authServer.Alias);
                    parentFolder += "</t:DistinguishedFolderId></ParentFolderIds>";
                }
                else
                {
                    parentFolder += String.Format("<t:DistinguishedFolderId Id=\"msgfolderroot\" />");
                    parentFolder += "</ParentFolderIds>";
                }
            }
            else
            {
                parentFolder = String.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", foldername);
            }

            string host = BuildServiceUrl(authServer);

            string content = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><soap:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></soap:Header><soap:Body><FindFolder Traversal=\"Shallow\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>" + parentFolder + "</FindFolder></soap:Body></soap:Envelope>";

            byte[] content_b = Encoding.UTF8.GetBytes(content);

            // Only this top-level request uses the caller's RequestKind; recursive calls pass the
            // default value.
            string response = PostRequest(host, authServer.User, authServer.Password, content_b, kind, null, null);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = doc.DocumentElement;

            XmlNode node = root.SelectSingleNode(BuildResponsePath("FindFolder", "m:ResponseCode"), xmlns);

            string code = "NoError";

            if (node != null)
            {
                // the response code may contain unexpected space/\r/\n/\t characters
                code = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // A missing ResponseCode counts as success; otherwise its first seven characters must
            // equal NoError, ignoring case, or an exception carrying the server message is thrown.
            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("FindFolder", "m:MessageText"), xmlns);
                string message = "Server Error";
                if (node != null)
                {
                    message = node.InnerText;
                }
                throw new MailServerException(code, message);
            }

            XmlNodeList nodes = root.SelectNodes(BuildResponsePath("FindFolder", "m:RootFolder/t:Folders/t:Folder"), xmlns);

            int count = nodes.Count;

            ArrayList arfolder = new ArrayList();

            for (int n = 0; n < count; n++)
            {
                node = nodes[n];

                XmlNode node1;

                node1 = node.SelectSingleNode("t:DisplayName", xmlns);
                string fname = node1.InnerText;

                node1 = node.SelectSingleNode("t:FolderId", xmlns);
                string uid = node1.Attributes["Id"].Value;
                string cKey = node1.Attributes["ChangeKey"].Value;

                // ChildFolderCount decides whether to recurse; a missing element throws instead of
                // being treated as zero.
                int childFolderCount = Int32.Parse(node.SelectSingleNode("t:ChildFolderCount", xmlns).InnerText);

                Imap4Folder ipf = new Imap4Folder();

                string fullpath = parentPath;

                if (fullpath.Length > 0)
                {
                    fullpath += "/";
                }

                fullpath += fname;
                
                ipf.m_fullpath = fullpath;
                ipf.m_serverpath = fullpath;

                ipf.m_name = fname;
                ipf.m_uid = uid;
                ipf.m_changekey = cKey;
                // Mailbox folders are marked as not public, the opposite of the public-folder
                // loader.
                ipf.m_ewspublicfolder = false;

                if (childFolderCount > 0)
                {
                    ipf.subFolderList = LoadMessageFolders(authServer, fullpath, uid, default(RequestKind));
                }

                arfolder.Add(ipf);
            }

            return arfolder;
        }

        /// <summary>
        /// Sends a PROPFIND for href and displayname to the folder's URL and discards the response.
        /// </summary>
        void ProbeFolder(Imap4Folder imap)
        {
            string pathPropFind = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\"><a:prop><a:href/></a:prop><a:prop><a:displayname/></a:prop></a:propfind>";

            WriteLog(pathPropFind);

            byte[] content = Encoding.UTF8.GetBytes(pathPropFind);

            SendRequest(imap.m_uid, "PROPFIND", "text/xml", m_server.User, m_server.Password, content, null);
        }

        /// <summary>
        /// Reads a folder again with EWS GetFolder by its ID and stores the ID and change key the
        /// server returns, so later operations use the current change key.
        /// </summary>
        void RefreshFolder(Imap4Folder folder)
        {
            MailServer authServer = m_server.Copy();

            string host = BuildServiceUrl(authServer);

            // The stored folder ID is inserted unescaped into the FolderIds element.
            string parentFolder = String.Format("<t:FolderId Id=\"{0}\"/>", folder.m_uid);

            string content = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><soap:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></soap:Header><soap:Body><GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape><FolderIds>" + parentFolder + "</FolderIds></GetFolder></soap:Body></soap:Envelope>";


            byte[] content_b = Encoding.UTF8.GetBytes(content);

            string response = SendSoapRequest(host, authServer.User, authServer.Password, content_b);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = doc.DocumentElement;

            XmlNode node = root.SelectSingleNode(BuildResponsePath("GetFolder", "m:ResponseCode"), xmlns);
            string code = "NoError";

            if (node != null)
            {
                // the response code may contain unexpected space/\r/\n/\t characters
                code = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("GetFolder", "m:MessageText"), xmlns);

                string message = "Server Error";
                if (node != null)
                {
                    message = node.InnerText;
                }
                throw new MailServerException(code, message);
            }

            // The first returned Folder element is used; if it is absent, node is null and reading
            // FolderId throws.
            node = root.SelectSingleNode(BuildResponsePath("GetFolder", "m:Folders/t:Folder"), xmlns);

            XmlNode node1 = node.SelectSingleNode("t:FolderId", xmlns);

            string uid = node1.Attributes["Id"].Value;
            string changekey = node1.Attributes["ChangeKey"].Value;

            folder.m_changekey = changekey;
            // The ID is overwritten as well as the change key, taking whatever value the server
            // now reports.
            folder.m_uid = uid;
        }

        /// <summary>
        /// Creates a WebDAV folder with MKCOL, reads back its display name and href with PROPFIND,
        /// and attaches the new Imap4Folder to either rootFolders or the parent's subfolder list.
        /// </summary>
        Imap4Folder CreateWebDavFolder(Imap4Folder parent, string foldername)
        {

            string host = BuildOwaUrl(m_server);

            string path = "";

            if (parent != null)
            {
                // The parent href is joined directly to the new name, so the result is only a
                // proper child URL when the parent href ends with "/".
                path = parent.m_uid;
                path += foldername;
                path += "/";
            }
            else
            {
                // Without a parent, the folder is created directly under the OWA root URL.
                path = host;
                path += "/";
                path += foldername;
                path += "/";
            }

            byte[] content = null;

            // MKCOL sends no body; its response is overwritten by the PROPFIND result below.
            string response = SendRequest(path, "MKCOL", "text/xml", m_server.User, m_server.Password, content, null);

            string pathPropFind = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\"><a:prop><a:href/></a:prop><a:prop><a:displayname/></a:prop></a:propfind>";

            WriteLog(pathPropFind);

            content = Encoding.UTF8.GetBytes(pathPropFind);

            // PROPFIND on the new URL returns the display name and canonical href the server
            // assigned.
            response = SendRequest(path, "PROPFIND", "text/xml", m_server.User, m_server.Password, content, null);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("a", "DAV:");

            XmlNode root = doc.DocumentElement;
            // Only the first DAV response is read, which describes the folder itself.
            XmlNode node = root.SelectSingleNode("a:response", xmlns);
            string fname = node.SelectSingleNode("a:propstat/a:prop/a:displayname", xmlns).InnerText;

            string uid = node.SelectSingleNode("a:propstat/a:prop/a:href", xmlns).InnerText;

            Imap4Folder mfolder = new Imap4Folder();

            string fp = "";

            if (parent != null)
            {
                fp = parent.FullPath;
            }

            if (fp.Length > 0)
            {
                // Unlike the folder loaders, this full path uses a backslash: parent "Inbox" and
                // new folder "Work" give "Inbox\Work".
                fp += "\\";
            }

            fp += fname;
            mfolder.m_fullpath = fp;
            // The server path swaps backslashes for "/", so the example becomes "Inbox/Work".
            mfolder.m_serverpath = fp.Replace('\\', '/');

            mfolder.m_name = fname;
            mfolder.m_uid = uid;

            // A null parent means the folder is top-level and joins rootFolders; otherwise it is
            // appended to the parent's existing subFolderList.
            if (parent == null)
            {
                rootFolders.Add(mfolder);
            }
            else
            {
                parent.subFolderList.Add(mfolder);
            }

            return mfolder;
        }
    }
}
