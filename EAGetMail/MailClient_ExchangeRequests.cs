/*
 * Runs Exchange folder and message operations over HTTP in two styles: EWS SOAP envelopes for
 * creating, renaming and hard-deleting folders, and WebDAV-style verbs (DELETE, PUT, COPY, MOVE)
 * sent to URLs kept as folder and message UIDs. Each SOAP operation builds an envelope string,
 * posts it through SendSoapRequest, loads the reply into an XmlDocument and checks the
 * ResponseCode found with BuildResponsePath, throwing MailServerException on anything but NoError.
 * The verb-based calls go through SendRequest into ExecuteRequest, which attaches credentials and
 * any OWA login cookies, logs the traffic and drives the asynchronous HttpWebRequest through the
 * static callbacks in 8 KB chunks. While a transfer runs, the calling thread polls the
 * TransferState wait handle every 100 ms and calls RaiseEvents, which fires the connect, progress
 * and idle handlers and can end the transfer with ClientTerminatedException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Mail;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Net.Security;

namespace EAGetMail
{
    public sealed partial class MailClient
    {
        /// <summary>
        /// Creates a folder through EWS CreateFolder and links the result into the local tree. The
        /// parent is picked this way: with no folder, it is the public folders root when the
        /// ewsPublicFolder field is set, otherwise msgfolderroot of the Alias mailbox or of the
        /// logged-in mailbox. A folder whose FullPath equals "ews_publicfoldersroot" (in any case)
        /// also means the public root, and any other folder is addressed by its m_uid. The new
        /// folder's Id comes from the reply, and its paths are built from the parent's FullPath.
        /// </summary>
        private Imap4Folder CreateEwsFolder(Imap4Folder folder, string displayName)
        {
            MailServer oServer = m_server.Copy();
            string strUrl = BuildServiceUrl(oServer);
            string strParentFolderId = "";
            // Local flag, separate from the ewsPublicFolder field, that records whether the new
            // folder counts as public; it is set here by the parent choice and again below by
            // inheritance.
            bool ewspublicfolder = false;
            if (folder == null)
            {
                m_server = oServer.Copy();
                if (ewsPublicFolder == true)
                {
                    strParentFolderId = @"<ParentFolderId><t:DistinguishedFolderId Id=""publicfoldersroot""/></ParentFolderId>";
                    ewspublicfolder = true;
                }
                else if (oServer.Alias.Length > 0)
                    strParentFolderId = @"<ParentFolderId><t:DistinguishedFolderId Id=""msgfolderroot""><t:Mailbox><t:EmailAddress>" + oServer.Alias + @"</t:EmailAddress></t:Mailbox></t:DistinguishedFolderId></ParentFolderId>";
                else
                    strParentFolderId = @"<ParentFolderId><t:DistinguishedFolderId Id=""msgfolderroot""/></ParentFolderId>";
            }
            else if (string.Compare(folder.FullPath, "ews_publicfoldersroot", true) == 0)
            {
                strParentFolderId = @"<ParentFolderId><t:DistinguishedFolderId Id=""publicfoldersroot""/></ParentFolderId>";
                ewspublicfolder = true;
            }
            else
            {
                strParentFolderId = String.Format(@"<ParentFolderId><t:FolderId Id=""{0}""/></ParentFolderId>", folder.m_uid);
            }

            // SecurityElement.Escape turns XML special characters into entities, so a name such as
            // "A&B" is sent as "A&amp;B" and cannot break the envelope.
            string strFolderXml = String.Format(@"<t:DisplayName>{0}</t:DisplayName>", System.Security.SecurityElement.Escape(displayName));

            string strCreateFolderXml = @"<?xml version=""1.0"" encoding=""utf-8""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">";
            strCreateFolderXml += @"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></s:Header>";

            // A folder created under a folder already marked EWSPublicFolder is marked public too,
            // so the flag carries down the whole public subtree.
            if (folder != null)
            {
                if (folder.EWSPublicFolder == true)
                    ewspublicfolder = true;
            }
            else if (ewsPublicFolder == true)
                ewspublicfolder = true;

            strCreateFolderXml = strCreateFolderXml + @"<s:Body><CreateFolder xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages"">" 
            + strParentFolderId + @"<Folders><t:Folder>"
            + strFolderXml
            + @"</t:Folder></Folders></CreateFolder></s:Body></s:Envelope>";

            byte[] arrCreateFolderBytes = System.Text.Encoding.UTF8.GetBytes(strCreateFolderXml);

            string strResponse = SendSoapRequest(strUrl, oServer.User, oServer.Password, arrCreateFolderBytes);

            XmlDocument oXml = new XmlDocument();
            oXml.LoadXml(strResponse);

            XmlNamespaceManager ns = new XmlNamespaceManager(oXml.NameTable);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlNode root = oXml.DocumentElement;
            XmlNode node = null;

            // With these arguments the XPath is
            // s:Body/m:CreateFolderResponse/m:ResponseMessages/m:CreateFolderResponseMessage/m:ResponseCode,
            // taken relative to the Envelope element and resolved through the prefixes registered
            // above.
            node = root.SelectSingleNode(BuildResponsePath("CreateFolder", "m:ResponseCode"), ns);

            // If the reply has no ResponseCode element, the status stays NoError and the call is
            // treated as a success.
            string strStatus = "NoError";

            if (node != null)
            {
                strStatus = node.InnerText.Trim(("\r\n \t").ToCharArray());
            }

            // Compares at most the first seven characters and ignores case, so "noerror" passes,
            // while a shorter or different code such as "ErrorFolderExists" goes on to the
            // MessageText lookup and the throw.
            if (String.Compare(strStatus, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("CreateFolder", "m:MessageText"), ns);

                string strMsg = "Server Error";
                if (node != null)
                {
                    strMsg = node.InnerText;
                }
                throw new MailServerException(strStatus, strMsg);
            }

            // The server-assigned Id on t:FolderId becomes the new folder's m_uid; later EWS calls
            // such as RenameEwsFolder and DeleteFolderPermanently address the folder by it.
            node = root.SelectSingleNode(BuildResponsePath("CreateFolder", "m:Folders/t:Folder"), ns);
            string new_folder_name = displayName;
            XmlNode oldnode = node.SelectSingleNode("t:FolderId", ns);
            string new_folder_id = oldnode.Attributes["Id"].Value;

            Imap4Folder new_folder = new Imap4Folder();

            // Example: parent FullPath "Inbox" and name "Work" give m_fullpath "Inbox\Work" and
            // m_serverpath "Inbox/Work"; with no parent both are just "Work".
            string strFullPath = "";
            if (folder != null)
                strFullPath = folder.FullPath;
            if (strFullPath.Length > 0)
                strFullPath+="\\";
            strFullPath += new_folder_name;

            new_folder.m_fullpath = strFullPath;
            new_folder.m_serverpath = strFullPath.Replace('\\', '/');
            new_folder.m_name = new_folder_name;
            new_folder.m_uid = new_folder_id;
            new_folder.m_ewspublicfolder = ewspublicfolder;

            // A new folder with no parent is added to rootFolders only when it is not public, so a
            // folder created at the public root is returned to the caller but not listed among the
            // root folders.
            if (folder != null)
                folder.subFolderList.Add(new_folder);
            else if (ewspublicfolder == false)
                rootFolders.Add(new_folder);

            return new_folder;
        }

        /// <summary>
        /// The folder's m_uid holds its URL, and an HTTP DELETE on it removes the folder; the
        /// response text is not examined, so failures show up only as exceptions from
        /// ExecuteRequest.
        /// </summary>
        private void DeleteWebDavFolder(Imap4Folder folder)
        {
            string strUrl = folder.m_uid;

            string resp = SendRequest(strUrl, "DELETE", "text/xml", m_server.User, m_server.Password, null, null);
        }

        /// <summary>
        /// Deletes a message by sending DELETE to its UIDL, which holds the message URL. A message
        /// already flagged Deleted is skipped, and the flag is set only after the request returns
        /// without throwing.
        /// </summary>
        private void DeleteMessage(MailInfo mailinfo)
        {
            if (mailinfo.Deleted == true)
                return;
            string strUrl = mailinfo.UIDL;
            string resp = SendRequest(strUrl, "DELETE", "text/xml", m_server.User, m_server.Password, null, null);
            mailinfo.Deleted = true;
        }

        /// <summary>
        /// Stores raw message bytes as a new item in the folder by PUT to the folder URL plus a
        /// generated name ending in ".EML". Using RequestKind.Upload makes RaiseEvents report send
        /// progress through sendingDataHandler, and makes the log show "[Data Stream n]" instead of
        /// the message text.
        /// </summary>
        private void UploadMessage(Imap4Folder folder, byte[] data)
        {
            string strUrl = folder.UID;

            string sTick = "";
            ContentKind contentKind = default(ContentKind);
            DateTime oNow = System.DateTime.Now;
            long lTick = oNow.Ticks;

            // The counter passed on is the value before the increment; once the stored counter
            // passes 0x5a (90) it restarts at 0, so values from 0 to 90 are handed to
            // MakeMessageId in turn.
            int counter = requestCounter++;
            string desc = MimeCodec.MakeMessageId(sTick, contentKind, lTick, counter);
            if (requestCounter > 0x5a)
            {
                requestCounter = 0;
            }
            // Trims the generated id into a file name: the first character is dropped, and then,
            // if there is an '@', everything from the character just before the last '@' onward is
            // cut; example "Xab12@h" becomes "ab12@h", l is 4, leaving "ab1". Without an '@' only
            // the last character is removed.
            desc = desc.Substring(1);
            int l = desc.LastIndexOf('@');
            if (l != -1)
            {
                desc = desc.Substring(0, l - 1);
            }
            else
            {
                desc = desc.Substring(0, desc.Length - 1);
            }
            strUrl += desc;
            strUrl += ".EML";

            string resp = SendRequest(strUrl, "PUT", "message/rfc822", m_server.User, m_server.Password, data, null, RequestKind.Upload);
        }

        /// <summary>
        /// Copies a message into another folder with the WebDAV COPY verb sent to the message's own
        /// URL, with a Destination header naming a new ".EML" URL in the target folder built the
        /// same way as in UploadMessage. The source message keeps its Deleted flag unchanged; no
        /// body is sent, so only the receive phase of ExecuteRequest runs.
        /// </summary>
        private void CopyMessage(MailInfo mailinfo, Imap4Folder folder)
        {
            string strUrl = folder.UID;

            string sTick = "";
            ContentKind contentKind = default(ContentKind);
            DateTime oNow = System.DateTime.Now;
            long lTick = oNow.Ticks;

            int counter = requestCounter++;
            string desc = MimeCodec.MakeMessageId(sTick, contentKind, lTick, counter);
            if (requestCounter > 0x5a)
            {
                requestCounter = 0;
            }
            desc = desc.Substring(1);
            int l = desc.LastIndexOf('@');
            if (l != -1)
            {
                desc = desc.Substring(0, l - 1);
            }
            else
            {
                desc = desc.Substring(0, desc.Length - 1);
            }
            strUrl += desc;
            strUrl += ".EML";

            HeaderCollection headers = new HeaderCollection();
            headers.Add("Destination", strUrl);

            // Upload is passed, but since content is null there is no send phase and, in the
            // receive phase, the flag only selects Connect-kind events.
            string resp = SendRequest(mailinfo.UIDL, "COPY", "text/xml", m_server.User, m_server.Password, null, headers, RequestKind.Upload);

        }

        /// <summary>
        /// Moves a message with the MOVE verb to a generated ".EML" URL in the target folder, using
        /// the same naming steps as UploadMessage. The source item no longer exists at its UIDL
        /// afterwards, so it is flagged Deleted once the request returns.
        /// </summary>
        private void MoveMessage(MailInfo mailinfo, Imap4Folder folder)
        {
            string strUrl = folder.UID;

            string sTick = "";
            ContentKind contentKind = default(ContentKind);
            DateTime oNow = System.DateTime.Now;
            long lTick = oNow.Ticks;

            int counter = requestCounter++;
            string desc = MimeCodec.MakeMessageId(sTick, contentKind, lTick, counter);
            if (requestCounter > 0x5a)
            {
                requestCounter = 0;
            }
            desc = desc.Substring(1);
            int l = desc.LastIndexOf('@');
            if (l != -1)
            {
                desc = desc.Substring(0, l - 1);
            }
            else
            {
                desc = desc.Substring(0, desc.Length - 1);
            }
            strUrl += desc;
            strUrl += ".EML";

            HeaderCollection headers = new HeaderCollection();
            headers.Add("Destination", strUrl);

            string resp = SendRequest(mailinfo.UIDL, "MOVE", "text/xml", m_server.User, m_server.Password, null, headers);
            mailinfo.Deleted = true;
        }

        /// <summary>
        /// Removes a folder through EWS DeleteFolder with DeleteType HardDelete, addressing it by
        /// m_uid. Only the ResponseCode is checked; the local folder tree is not changed here.
        /// </summary>
        private void DeleteFolderPermanently(Imap4Folder folder)
        {
            MailServer oServer = m_server.Copy();

            string strFolderId = String.Format(@"<t:FolderId Id=""{0}"" />", folder.m_uid);

            string strUrl = BuildServiceUrl(oServer);

            string strDeleteFolderXml = @"<?xml version=""1.0"" encoding=""utf-8""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">";
            strDeleteFolderXml += @"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></s:Header>";

            strDeleteFolderXml = strDeleteFolderXml + @"<s:Body><DeleteFolder xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages""  xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types""  DeleteType=""HardDelete"" ><FolderIds>" + strFolderId + @"</FolderIds></DeleteFolder></s:Body></s:Envelope>";

            byte[] arrDeleteFolderBytes = System.Text.Encoding.UTF8.GetBytes(strDeleteFolderXml);

            string strResponse = SendSoapRequest(strUrl, oServer.User, oServer.Password, arrDeleteFolderBytes);

            XmlDocument oXml = new XmlDocument();
            oXml.LoadXml(strResponse);

            XmlNamespaceManager ns = new XmlNamespaceManager(oXml.NameTable);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");


            XmlNode root = oXml.DocumentElement;
            XmlNode node = null;

            node = root.SelectSingleNode(BuildResponsePath("DeleteFolder", "m:ResponseCode"), ns);
            
            string strStatus = "NoError";
            
            if (node != null)
            {
                strStatus = node.InnerText.Trim(("\r\n \t").ToCharArray());
            }
            
            if (String.Compare(strStatus, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("DeleteFolder", "m:MessageText"), ns);

                string strMsg = "Server Error";
                if (node != null)
                {
                    strMsg = node.InnerText;
                }
                throw new MailServerException(strStatus, strMsg);
            }
        }

        /// <summary>
        /// Percent-encodes a UTF-8 byte array for use as a URL path segment. Bytes 48 to 122 are
        /// copied as characters except 58 to 64 (":;&lt;=&gt;?@"), which are encoded; 91 to 96
        /// ("[\]^_`") stay literal. Every other byte, including space, '-', '.' and all bytes from
        /// 123 upward, becomes '%' plus two uppercase hex digits. Example: "My Box" gives
        /// "My%20Box", and "é" (bytes C3 A9) gives "%C3%A9".
        /// </summary>
        private string EncodeFolderName(byte[] code)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < code.Length; i++)
            {
                byte c = code[i];
                bool requirUrl = true;
                if (c >= 48 && c <= 122)
                {
                    requirUrl = false;
                    if (c >= 58 && c <= 64)
                    {
                        requirUrl = true;
                    }
                    else if (c >= 91 && c <= 96)
                    {
                        requirUrl = false;
                    }
                }
                if (requirUrl)
                {
                    sb.Append('%');
                    sb.Append(c.ToString("X2"));
                }
                else
                {
                    sb.Append(Convert.ToChar(c));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Renames a WebDAV folder by MOVE to a sibling URL carrying the new name, then updates the
        /// local path fields and m_uid to match. The Destination keeps the parent part of the
        /// current URL, so the folder stays under the same parent.
        /// </summary>
        private void MoveFolder(Imap4Folder folder, string displayName)
        {
            string strUrl = folder.UID;

            // Trailing slashes are removed first so the last '/' found is the one before the
            // folder's own segment; example ".../Inbox/Old/" becomes ".../Inbox/Old" and then
            // ".../Inbox/".
            strUrl = strUrl.TrimEnd(("/").ToCharArray());
            int n = strUrl.LastIndexOf("/");
            if (n != -1)
                strUrl = strUrl.Substring(0, n + 1);

            string strNewFolderName = EncodeFolderName(System.Text.Encoding.UTF8.GetBytes(displayName));

            strUrl += strNewFolderName;

            HeaderCollection headers = new HeaderCollection();
            headers.Add("Destination", strUrl);

            string resp = SendRequest(folder.UID, "MOVE", "text/xml", m_server.User, m_server.Password, null, headers);

            string strNewFullPath = "";
            // Only the last segment after the final '/' or '\' is replaced; example "Inbox\Old"
            // renamed to "New" becomes "Inbox\New", and a top-level "Old" becomes "New".
            n = folder.m_fullpath.LastIndexOfAny(("/\\").ToCharArray());

            if (n != -1)
            {
                strNewFullPath += folder.m_fullpath.Substring(0, n + 1);
            }

            strNewFullPath += displayName;

            folder.m_fullpath = strNewFullPath;
            folder.m_name = displayName;
            folder.m_serverpath = strNewFullPath.Replace('\\', '/');

            // The stored UID always ends with exactly one '/', matching the folder-URL form that
            // UploadMessage and the copy and move calls append a file name to.
            strUrl = strUrl.TrimEnd(("/").ToCharArray());
            strUrl += "/";
            folder.m_uid = strUrl;
        }

        /// <summary>
        /// Renames an EWS folder with UpdateFolder, setting folder:DisplayName on the item named by
        /// m_uid and m_changekey. After a NoError reply the Id and ChangeKey the server returns
        /// replace the stored ones, so a later update uses the current ChangeKey; if the reply
        /// holds no FolderId the old values are kept. The path fields are rewritten the same way as
        /// in MoveFolder.
        /// </summary>
        private void RenameEwsFolder(Imap4Folder folder, string displayName)
        {
            MailServer oServer = m_server.Copy();

            string strFolderId = String.Format(@"<t:FolderId Id=""{0}"" ChangeKey=""{1}"" />", folder.m_uid, folder.m_changekey);
            string strFolderDisplayName = String.Format(@"<t:DisplayName>{0}</t:DisplayName>", System.Security.SecurityElement.Escape(displayName));

            string strUrl = BuildServiceUrl(oServer);

            string strUpdateFolderXml = @"<?xml version=""1.0"" encoding=""utf-8""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">";
            strUpdateFolderXml += @"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></s:Header>";

            strUpdateFolderXml = strUpdateFolderXml + @"<s:Body><UpdateFolder xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages""  xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types""><FolderChanges><t:FolderChange>"
                + strFolderId + @"<t:Updates><t:SetFolderField><t:FieldURI FieldURI=""folder:DisplayName""/><t:Folder>"
                + strFolderDisplayName 
                + @"</t:Folder></t:SetFolderField></t:Updates></t:FolderChange></FolderChanges></UpdateFolder></s:Body></s:Envelope>";

            byte[] arrUpdateFolderBytes = System.Text.Encoding.UTF8.GetBytes(strUpdateFolderXml);

            string strResponse = SendSoapRequest(strUrl, oServer.User, oServer.Password, arrUpdateFolderBytes);

            XmlDocument oXml = new XmlDocument();
            oXml.LoadXml(strResponse);

            XmlNamespaceManager ns = new XmlNamespaceManager(oXml.NameTable);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");


            XmlNode root = oXml.DocumentElement;
            XmlNode node = null;

            node = root.SelectSingleNode(BuildResponsePath("UpdateFolder","m:ResponseCode"), ns);

            string strStatus = "NoError";

            if (node != null)
            {
                strStatus = node.InnerText.Trim(("\r\n \t").ToCharArray());
            }

            if (String.Compare(strStatus, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                node = root.SelectSingleNode(BuildResponsePath("UpdateFolder", "m:MessageText"), ns);

                string strMsg = "Server Error";
                if (node != null)
                {
                    strMsg = node.InnerText;
                }
                throw new MailServerException(strStatus, strMsg);
            }

            node = root.SelectSingleNode(BuildResponsePath("UpdateFolder", "m:Folders/t:Folder/t:FolderId"), ns);

            if (node != null)
            {
                string new_folder_id = node.Attributes["Id"].Value;
                string new_folder_changeid = node.Attributes["ChangeKey"].Value;
                folder.m_uid = new_folder_id;
                folder.m_changekey = new_folder_changeid;
            }

            string strNewFullPath = "";
            int n = folder.m_fullpath.LastIndexOfAny(("/\\").ToCharArray());
            if (n != -1)
            {
                strNewFullPath += folder.m_fullpath.Substring(0, n + 1);
            }
            strNewFullPath += displayName;

            folder.m_fullpath = strNewFullPath;
            folder.m_name = displayName;
            folder.m_serverpath = strNewFullPath.Replace('\\', '/');
        }

        /// <summary>
        /// Builds the XPath to a field of a single-operation EWS reply; example ("UpdateFolder",
        /// "m:ResponseCode") gives
        /// "s:Body/m:UpdateFolderResponse/m:ResponseMessages/m:UpdateFolderResponseMessage/m:ResponseCode".
        /// The caller must register the s and m prefixes and evaluate it from the Envelope element.
        /// </summary>
        private string BuildResponsePath(string strOp, string fieldName)
        {
            string s = "s:Body/m:" + strOp + @"Response/m:ResponseMessages/m:" + strOp + @"ResponseMessage/" + fieldName;
            return s;
        }

        private string BuildServiceUrl(MailServer oServer)
        {
            string strUrl = oServer.Server;
            if (strUrl.IndexOf("/") == -1)
                strUrl += "/ews/exchange.asmx";

            if (String.Compare(strUrl, 0, "http", 0, "http".Length) != 0)
            {
                if (oServer.SSLConnection == true)
                    strUrl = "https://" + strUrl;
                else
                    strUrl = "http://" + strUrl;
            }

            return strUrl;
        }

        private string BuildOwaUrl(MailServer oServer)
        {
            string strUrl = oServer.Server;
            if (strUrl.IndexOf("/") == -1)
                strUrl += "/exchange/";

            if (String.Compare(strUrl, 0, "http", 0, "http".Length) != 0)
            {
                if (oServer.SSLConnection == true)
                    strUrl = "https://" + strUrl;
                else
                    strUrl = "http://" + strUrl;
            }

            string strAlias = oServer.Alias;
            if (strAlias.Length == 0)
                strAlias = oServer.User;

            int n = strAlias.IndexOf("\\");
            if (n != -1)
                strAlias = strAlias.Substring(n + 1);
            strUrl += strAlias;

            return strUrl;
        }

        /// <summary>
        /// Runs when BeginGetResponse completes and starts the chunked read of the body. A
        /// maxBufferSize below 0x2000 (8192) is raised to 0x2400 (9216) so the first 8 KB read
        /// fits. On failure the error is stored and the wait event set, which ends the polling loop
        /// in ExecuteRequest; on success the event is set later by OnReadResponse.
        /// </summary>
        private static void OnGetResponse(IAsyncResult ar)
        {
            TransferState state = (TransferState)ar.AsyncState;

            try
            {
                state.response = (HttpWebResponse)state.request.EndGetResponse(ar);

                if (state.maxBufferSize < 0x2000)
                    state.maxBufferSize = 0x2400;

                state.responseBuffer = new byte[state.maxBufferSize];
                state.bytesRead = 0;

                state.requestStream = state.response.GetResponseStream();
                // The response body stream is kept in the requestStream field, which
                // OnReadResponse reads from.
                state.requestStream.BeginRead(state.responseBuffer, state.bytesRead, 0x2000, OnReadResponse, state);
            }
            catch (Exception e)
            {
                state.error = e;
                state.asyncWaitEvent.Set();
            }
        }

        /// <summary>
        /// Appends each finished read to responseBuffer and starts the next 8 KB read, until a read
        /// returns 0, which closes the stream and sets the wait event. Any exception is stored in
        /// state.error for ExecuteRequest to rethrow. If requestStream is already null it returns
        /// without setting the event.
        /// </summary>
        private static void OnReadResponse(IAsyncResult ar)
        {
            TransferState state = (TransferState)ar.AsyncState;
            try
            {
                Stream
                    stream = state.requestStream;
                if (stream == null)
                    return;

                int readcount = stream.EndRead(ar);

                state.bytesRead += readcount;

                if (readcount > 0)
                {

                    // Keeps at least 8192 free bytes after bytesRead, since every read asks for
                    // 0x2000 bytes. The buffer doubles, but grows by at most 2 MB per step: 9216
                    // bytes holding 8192 becomes 18432, while a 4 MB buffer becomes 6 MB rather
                    // than 8 MB.
                    if (state.responseBuffer.Length - state.bytesRead < 0x2000)
                    {
                        int buffsize = state.responseBuffer.Length * 2;
                        if (buffsize > state.responseBuffer.Length + 2 * 1024 * 1024)
                        {
                            buffsize = state.responseBuffer.Length + 2 * 1024 * 1024;
                        }
                        byte[] buffer = new byte[buffsize];
                        Buffer.BlockCopy(state.responseBuffer, 0, buffer, 0, state.bytesRead);
                        state.responseBuffer = buffer;
                    }

                    stream.BeginRead(state.responseBuffer, state.bytesRead, 0x2000, OnReadResponse, state);
                    return;
                }

                stream.Close();
                state.requestStream = null;
                
            }
            catch (Exception
                e)
            {
                state.error = e;
            }

            state.asyncWaitEvent.Set();
        }

        /// <summary>
        /// Runs after each write of the request body and writes the next chunk of at most 8192
        /// bytes from startIndex. When no bytes remain it closes the request stream, which is held
        /// in the field named responseStream, and sets the wait event. Example: 20000 bytes go out
        /// as 8192, 8192 and 3616, then a call with nothing left closes the stream.
        /// </summary>
        private static void OnWriteRequest(IAsyncResult ar)
        {
            TransferState state = (TransferState)ar.AsyncState;
            try
            {
                Stream stream = state.responseStream;
                if (stream == null)
                    return;

                stream.EndWrite(ar);

                byte[] buffer = state.m_data;
                int count = buffer.Length - state.startIndex;
                int maxCount = 0x2000;
                int iBytes = 0;
                if (count > maxCount)
                {
                    iBytes = maxCount;
                }
                else
                {
                    iBytes = count;
                }

                if (iBytes > 0)
                {
                    int offset = state.startIndex;
                    // startIndex is moved past the chunk before it is written, so it counts bytes
                    // handed to the stream; RaiseEvents reports it as upload progress.
                    state.startIndex += iBytes;
                    stream.BeginWrite(state.m_data, offset, iBytes, OnWriteRequest, state);
                    return;
                }

                stream.Close();
                state.responseStream = null;
                
            }
            catch (Exception e)
            {
                state.error = e;
            }

            state.asyncWaitEvent.Set();
        }

        /// <summary>
        /// Runs when the request stream is available and writes the first chunk; OnWriteRequest
        /// continues from there. Setting isReceiving marks that the connection is up, which lets
        /// RaiseEvents fire the connected and authorized handlers. Empty content leads to a
        /// zero-byte write, after which OnWriteRequest closes the stream.
        /// </summary>
        private static void OnGetRequestStream(IAsyncResult ar)
        {
            TransferState state = (TransferState)ar.AsyncState;
            try
            {
                state.isReceiving = true;
                Stream stream = state.request.EndGetRequestStream(ar);

                state.responseStream = stream;
                state.startIndex = 0;

                byte[] buffer = state.m_data;
                int count = buffer.Length - state.startIndex;
                int maxCount = 0x2000;
                int iBytes = 0;
                if (count > maxCount)
                {
                    iBytes = maxCount;
                }
                else
                {
                    iBytes = count;
                }
                state.startIndex += iBytes;
                stream.BeginWrite(state.m_data, 0, iBytes, OnWriteRequest, state);

            }
            catch (Exception e)
            {
                state.error = e;
                state.asyncWaitEvent.Set();
            }
        }

        /// <summary>
        /// Same as the fuller overload, with RequestKind.Connect, so only connect and idle events
        /// fire while waiting.
        /// </summary>
        private string SendRequest(string strUrl, string strMethod, string strContentType, string strUserName, string strPassword, byte[] content, HeaderCollection headers)
        {
            return SendRequest(strUrl, strMethod, strContentType, strUserName, strPassword, content, headers, RequestKind.Connect);
        }

        /// <summary>
        /// Runs the request and decodes the whole response body as UTF-8 text.
        /// </summary>
        private string SendRequest(string strUrl, string strMethod, string strContentType, string strUserName, string strPassword, byte[] content, HeaderCollection headers, RequestKind dataFlag)
        {
            byte[] rcvBytes = ExecuteRequest(strUrl, strMethod, strContentType, strUserName, strPassword, content, headers, dataFlag, null, null);
            string strRet = System.Text.Encoding.UTF8.GetString(rcvBytes, 0, rcvBytes.Length);
            return strRet;
        }

        /// <summary>
        /// Like the overload above, but also fills respheaders with the response headers and the
        /// numeric status code.
        /// </summary>
        private string SendRequest(string strUrl, string strMethod, string strContentType, string strUserName, string strPassword, byte[] content, HeaderCollection headers, RequestKind dataFlag, HeaderCollection respheaders)
        {
            byte[] rcvBytes = ExecuteRequest(strUrl, strMethod, strContentType, strUserName, strPassword, content, headers, dataFlag, null, respheaders);
            string strRet = System.Text.Encoding.UTF8.GetString(rcvBytes, 0, rcvBytes.Length);
            return strRet;
        }

        /// <summary>
        /// Logs in to OWA with forms-based authentication by posting destination, username and
        /// password, URL-escaped, to owaauth.dll on the same host as the mailbox URL. The reply
        /// cookies are stored in authCookies, which ExecuteRequest adds to every later request. Any
        /// exception is logged, headersOnly is reset and the exception is thrown again.
        /// </summary>
        private void LoginOwa(MailServer oServer)
        {
            try
            {
                string strBaseUrl = BuildOwaUrl(oServer);
                string strLoginUrl = strBaseUrl.Substring(0, strBaseUrl.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";

                HttpWebRequest request = System.Net.WebRequest.Create(strLoginUrl) as System.Net.HttpWebRequest;

                request.Method = "POST";
                request.CookieContainer = new CookieContainer();
                request.ContentType = "application/x-www-form-urlencoded";

                string strUserName = oServer.User;
                string strPassword = oServer.Password;

                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(String.Format("destination={0}&username={1}&password={2}", Uri.EscapeDataString(strBaseUrl), Uri.EscapeDataString(strUserName ?? ""), Uri.EscapeDataString(strPassword ?? "")));

                request.ContentLength = byteArray.Length;

                // The wait for the request stream polls every 100 ms without raising events; the
                // wait for the response below calls RaiseEvents on each timeout.
                IAsyncResult oLoginResponse = request.BeginGetRequestStream(null, null);
                do
                {
                } while (oLoginResponse.AsyncWaitHandle.WaitOne(100, false) == false);

                System.IO.Stream oLoginStream = request.EndGetRequestStream(oLoginResponse);
                oLoginStream.Write(byteArray, 0, byteArray.Length);
                oLoginStream.Close();

                oLoginResponse = request.BeginGetResponse(null, null);
                while (oLoginResponse.AsyncWaitHandle.WaitOne(100, false) == false)
                {
                    RaiseEvents(RequestKind.Connect, null, null);
                }

                System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.EndGetResponse(oLoginResponse);
                // A successful forms login is judged by the cookie count: fewer than two cookies
                // in the reply is treated as a failed login.
                if (response.Cookies.Count < 2)
                    throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
                authCookies = response.Cookies;

            }
            catch (Exception ep)
            {
                string strcode = ep.ToString();
                strcode += "\r\n";
                m_conversation.Append(strcode);
                WriteLog(strcode);

                headersOnly = false;
                throw ep;
            }
        }

        /// <summary>
        /// Sends one HTTP request and returns the raw response bytes. When content is given, the
        /// body is written first by OnGetRequestStream and OnWriteRequest under one TransferState;
        /// then a second TransferState collects the response through OnGetResponse and
        /// OnReadResponse. For each phase the thread polls the wait handle every 100 ms, calls
        /// RaiseEvents on each timeout and once more at the end, then rethrows any error the
        /// callbacks stored. Traffic goes to m_conversation and the log unless InIdle is set;
        /// errors are always logged.
        /// </summary>
        private byte[] ExecuteRequest(string strUrl, string strMethod, string strContentType, string strUserName, string strPassword, byte[] content, HeaderCollection headers, RequestKind dataFlag, MailInfo mailinfo, HeaderCollection respheaders)
        {
            try
            {
                System.Net.HttpWebRequest request = System.Net.WebRequest.Create(strUrl) as System.Net.HttpWebRequest;

                // Each request gets a new CookieContainer filled from the cookies saved by
                // LoginOwa, so forms-authenticated sessions reach every call.
                if (authCookies != null)
                {
                    request.CookieContainer = new CookieContainer();
                    foreach (Cookie c in authCookies)
                    {
                        request.CookieContainer.Add(c);
                    }
                }

                string strServerUsername = strUserName;
                string strServerPassword = strPassword;

                string strDomain = "";
                int n = strServerUsername.IndexOf("\\");
                if (n != -1)
                {
                    strDomain = strServerUsername.Substring(0, n);
                    strServerUsername = strServerUsername.Substring(n + 1);
                }

                if (strDomain.Length == 0)
                    request.Credentials = new System.Net.NetworkCredential(strServerUsername, strServerPassword);
                else
                    request.Credentials = new System.Net.NetworkCredential(strServerUsername, strServerPassword, strDomain);

                if (strDomain.Length == 0)
                    request.Credentials = new System.Net.NetworkCredential(strServerUsername, strServerPassword);
                else
                    request.Credentials = new System.Net.NetworkCredential(strServerUsername, strServerPassword, strDomain);

                request.Method = strMethod;
                if (strContentType.Length > 0 && content != null)
                    request.ContentType = strContentType;
                if (content != null)
                    request.ContentLength = content.Length;
                // The "Translate: f" header asks the server for the untranslated source of a
                // resource rather than a rendered page.
                request.Headers.Add("Translate", "f");

                if (headers != null)
                {
                    int count = headers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        HeaderItem key = (headers[i] as HeaderItem);
                        // A header named "range" in any case is not sent as given; its value is
                        // ignored and a "rows" range is built from getMailInfosParam.SeqRange, a
                        // one-based "start:end" text that becomes zero-based rows. Examples:
                        // "1:10" gives rows 0 to 9; "5:*" has a non-numeric end, so rows from 4
                        // onward; "3:2" ends before it starts, so rows from 2 onward. "1:*" and
                        // "1:1" both yield start 0 with no positive end, so no range is added, and
                        // a range without ':' adds nothing.
                        if (string.Compare(key.HeaderKey, "range", true) == 0)
                        {
                            string range = getMailInfosParam.SeqRange;

                            int colon = range.IndexOf(':');

                            if (colon != -1)
                            {
                                int value = 0;

                                string startText = range.Substring(0, colon);

                                try
                                {
                                    value = int.Parse(startText);
                                }
                                catch (System.Exception)
                                {
                                    value = 1;
                                }

                                int start = value;

                                if (start > 0)
                                {
                                    start--;
                                }

                                int end = start;

                                value = 0;

                                string endText = range.Substring(colon + 1);

                                try
                                {
                                    value = int.Parse(endText);

                                    value--;

                                    if (value >= start)
                                    {
                                        end = value;
                                    }
                                    else
                                    {
                                        end = -1;
                                    }
                                }
                                catch (System.Exception)
                                {
                                    end = -1;
                                }

                                if (end > 0)
                                {
                                    request.AddRange("rows", start, end);
                                }
                                else if (start > 0)
                                {
                                    request.AddRange("rows", start);
                                }
                            }
                        }
                        else
                        {
                            request.Headers.Add(key.HeaderKey, key.HeaderValue);
                        }
                    }
                }

                TransferState oState = new TransferState(this, request, content);

                if (InIdle == false)
                {
                    m_conversation.Append("\r\nSend data\r\n");
                    WriteLog("\r\nSend data\r\n");
                }

                // Upload bodies are logged only as "[Data Stream n]" with their length; other
                // bodies are logged as UTF-8 text.
                string strSendBody = "";
                if (content != null)
                {
                    strSendBody = "";
                    if ((dataFlag & (RequestKind.Upload)) == (RequestKind.Upload))
                    {
                        strSendBody = String.Format("[Data Stream {0}]\r\n", content.Length);
                    }
                    else
                    {
                        strSendBody = System.Text.Encoding.UTF8.GetString(content, 0, content.Length);
                        strSendBody += "\r\n";
                    }

                    if (InIdle == false)
                    {
                        m_conversation.Append(strSendBody);
                        WriteLog(strSendBody);
                    }

                    // The send phase runs only when there is a body. The extra RaiseEvents after
                    // the wait ends lets the final progress be reported before any stored error is
                    // rethrown on this thread.
                    request.BeginGetRequestStream(OnGetRequestStream, oState);

                    while (oState.AsyncWaitHandle.WaitOne(100, false) == false)
                    {
                        RaiseEvents(dataFlag, oState, request);
                    }

                    RaiseEvents(dataFlag, oState, request);

                    if (oState.error != null)
                        throw oState.error;
                }

                // The receive phase uses its own state so bytesRead and chunkSize start at zero;
                // mailInfo lets RaiseEvents report download progress against the message size.
                TransferState oRecvState = new TransferState(this, request, null);
                oRecvState.mailInfo = mailinfo;

                if (InIdle == false)
                {
                    m_conversation.Append("\r\nReady to get data\r\n");
                    WriteLog("\r\nReady to get data\r\n");
                }

                request.BeginGetResponse(OnGetResponse, oRecvState);

                // During the receive phase only the Download flag is kept; any other kind, Upload
                // included, is reduced to Connect, so upload progress is not reported while the
                // response arrives.
                RequestKind eDataFlag = RequestKind.Connect;

                if ((dataFlag & (RequestKind.Download)) == (RequestKind.Download))
                {
                    eDataFlag = RequestKind.Download;
                }

                while (oRecvState.AsyncWaitHandle.WaitOne(100, false) == false)
                {
                    RaiseEvents(eDataFlag, oRecvState, request);
                }

                RaiseEvents(eDataFlag, oRecvState, request);

                // Response headers are copied before the response is closed, and the status code
                // is added as one extra header item; closing here frees the connection even when
                // an error is rethrown next.
                if (oRecvState.response != null)
                {
                    if (respheaders != null)
                    {
                        for (int i = 0; i < oRecvState.response.Headers.Count; i++)
                        {
                            respheaders.Add(oRecvState.response.Headers.GetKey(i), oRecvState.response.Headers.Get(i));
                        }
                        respheaders.Add(String.Format("HTTP-Response-Code: {0}", (int)oRecvState.response.StatusCode));
                    }
                    oRecvState.response.Close();
                    oRecvState.response = null;
                }

                if (oRecvState.error != null)
                    throw oRecvState.error;

                int bytesDownload = oRecvState.ResponseBytes.Length;

                // For downloads a last progress call reports the received byte count as both done
                // and total, and a cancel from that handler ends with ClientTerminatedException.
                if ((dataFlag & (RequestKind.Download)) == (RequestKind.Download))
                {
                    if (dataStreamHandler != null && mailinfo != null)
                    {
                        bool cancel = false;
                        dataStreamHandler(this, mailinfo, bytesDownload, bytesDownload, ref cancel);

                        if (cancel)
                            throw new ClientTerminatedException();
                    }

                }


                strSendBody = "";

                // Downloads and headers-only requests are logged as "[Data Stream n Received]";
                // other responses are logged as text.
                if ((dataFlag & (RequestKind.Download)) == (RequestKind.Download) || headersOnly == true)
                {
                    strSendBody = String.Format("[Data Stream {0} Received]\r\n", bytesDownload);
                }
                else
                {
                    strSendBody = oRecvState.ResponseText;
                    strSendBody += "\r\n";
                }

                if (InIdle == false)
                {
                    m_conversation.Append(strSendBody);
                    WriteLog(strSendBody);
                }

                return oRecvState.ResponseBytes;
            }
            catch (Exception ep)
            {
                string strcode = ep.ToString();
                strcode += "\r\n";
                m_conversation.Append(strcode);
                WriteLog(strcode);

                headersOnly = false;
                throw ep;
            }
        }

        /// <summary>
        /// All three EWS operations post their envelopes through this with RequestKind.Connect and
        /// no extra headers.
        /// </summary>
        private string SendSoapRequest(string strUrl, string strUserName, string strPassword, byte[] content)
        {
            return PostRequest(strUrl, strUserName, strPassword, content, RequestKind.Connect, null, null);
        }

        /// <summary>
        /// Called on each 100 ms poll and once after each transfer ends; fires the handlers that
        /// match the dataFlag bits. The connected and authorized handlers fire once per
        /// TransferState, after OnGetRequestStream has set isReceiving; isComplete keeps them from
        /// firing again. A cancel from any handler sets connectionActive false, except for the
        /// progress handlers, and ends with ClientTerminatedException.
        /// </summary>
        private void RaiseEvents(RequestKind dataFlag, TransferState oState, HttpWebRequest oRequest)
        {
            bool statuschanged = false;
            
            if ((dataFlag & (RequestKind.Connected)) == (RequestKind.Connected))
            {
                
                if (oState.isComplete == false && oState.isReceiving == true && InIdle == false)
                {
                    oState.isComplete = true;

                    if (onConnected != null)
                    {
                        bool cancelled = false;
                        onConnected(this, ref cancelled);
                        statuschanged = true;

                        if (cancelled)
                        {
                            connectionActive = false;
                            throw new ClientTerminatedException();
                        }
                    }

                    if (authorizedHandler != null)
                    {
                        bool bCancel = false;
                        authorizedHandler(this, ref bCancel);
                        statuschanged = true;

                        if (bCancel)
                        {
                            connectionActive = false;
                            throw new ClientTerminatedException();
                        }
                    }



                }
            }

            if ((dataFlag & (RequestKind.Upload)) == (RequestKind.Upload))
            {
                // Upload progress is reported only when startIndex has moved past the last
                // reported position in chunkSize, so each written chunk is reported once against
                // the full body length.
                if (InIdle == false && sendingDataHandler != null && oState.startIndex > oState.chunkSize && oState.m_data != null)
                {
                    int num = oState.m_data.Length;
                    bool cancel = false;
                    sendingDataHandler(this, oState.startIndex, num, ref cancel);
                    statuschanged = true;
                    oState.chunkSize = oState.startIndex;
                    if (cancel)
                        throw new ClientTerminatedException();
                }
            }

            if ((dataFlag & (RequestKind.Download)) == (RequestKind.Download))
            {
                // Download progress is capped at the message size; example: Size 5000 with 5200
                // bytes read is reported as 5000 of 5000, and chunkSize then keeps an unchanged
                // count from being reported again.
                if (InIdle == false && dataStreamHandler != null && oState.mailInfo != null && oState.bytesRead > oState.chunkSize)
                {
                    bool cancel = false;
                    int totalBytes = oState.mailInfo.Size;
                    int bytesDownload = oState.bytesRead;
                    if (bytesDownload > totalBytes)
                        bytesDownload = totalBytes;
                    dataStreamHandler(this, oState.mailInfo, bytesDownload, totalBytes, ref cancel);
                    statuschanged = true;
                    oState.chunkSize = bytesDownload;
                    if (cancel)
                        throw new ClientTerminatedException();

                }
            }

            // The idle handler runs only on polls where no other handler fired. On cancel the
            // request stream is closed and the request aborted, any error from that cleanup is
            // ignored, and the client is marked inactive before ClientTerminatedException is
            // thrown.
            if (idleHandler != null && statuschanged == false && InIdle == false)
            {
                bool cancel = false;
                idleHandler(this,ref cancel);
                if (cancel)
                {
                    try
                    {
                        if (oState != null && oState.responseStream != null)
                        {
                            oState.responseStream.Close();
                            oState.responseStream = null;
                        }
                        if (oRequest != null)
                            oRequest.Abort();
                    }
                    catch (Exception)
                    {
                    }
                    connectionActive = false;
                    throw new ClientTerminatedException();
                }
            }
        }
    }
}
