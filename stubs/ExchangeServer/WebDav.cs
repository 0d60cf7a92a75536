// Part of the Exchange stand-in (see Program.cs): WebDAV at /exchange/<alias or user>/..., the
// methods and the SQL that the client sends, each acting on the mailbox. Folder URLs end in '/',
// message URLs in their file name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ExchangeServer
{
    public class WebDav
    {
        private const string Multistatus = "<?xml version=\"1.0\"?><a:multistatus xmlns:a=\"DAV:\" xmlns:b=\"http://schemas.microsoft.com/Exchange/\" xmlns:d=\"urn:schemas:httpmail:\" xmlns:e=\"http://schemas.microsoft.com/mapi/proptag/\">";
        private readonly Mailbox box;
        private readonly string user;
        private string baseUrl;

        public WebDav(Mailbox box, string user)
        {
            this.box = box;
            this.user = user;
        }

        public void Handle(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            baseUrl = "http://" + request.UserHostName + "/exchange/" + user;
            Folder folder;
            Item item;
            if (!Resolve(request.Url.AbsolutePath, out folder, out item))
            {
                if (request.HttpMethod == "MKCOL" && folder != null)
                {
                    string path = Uri.UnescapeDataString(request.Url.AbsolutePath.TrimEnd('/'));
                    new Folder(path.Substring(path.LastIndexOf('/') + 1), folder);
                    Program.Reply(response, 201, "text/plain", "Created");
                }
                else if (request.HttpMethod == "PUT" && folder != null)
                {
                    Item put = new Item(body);
                    put.FileName = Uri.UnescapeDataString(request.Url.Segments[request.Url.Segments.Length - 1]);
                    box.Add(folder, put);
                    Program.Reply(response, 201, "text/plain", "Created");
                }
                else
                    Program.Reply(response, 404, "text/plain", "Not Found");
                return;
            }

            switch (request.HttpMethod)
            {
                case "SEARCH":
                    string found = Search(ReadSql(body), request.Headers["Range"], response);
                    Program.Reply(response, response.Headers["Content-Range"] != null ? 206 : 207, "text/xml", found);
                    break;
                // PROPFIND here ignores the Depth header and the requested properties: a folder
                // answers only for itself with a fixed property set, and a message only with its
                // headers, subject and from; under WebDAV a Depth of 1 also lists the members.
                case "PROPFIND": Program.Reply(response, 207, "text/xml", item != null ? ItemProps(item) : Multistatus + FolderResponse(folder) + "</a:multistatus>"); break;
                case "PROPPATCH":
                    // Only the read flag is looked at, and a body that does not set it to 1 marks
                    // the message unread; every other property in the PROPPATCH is ignored, where
                    // WebDAV sets or removes each one named.
                    item.IsRead = Regex.IsMatch(Encoding.UTF8.GetString(body), "<[a-z]+:read>1<");
                    Program.Reply(response, 207, "text/xml", Multistatus + "<a:response><a:href>" + ItemUrl(folder, item) + "</a:href><a:status>HTTP/1.1 200 OK</a:status></a:response></a:multistatus>");
                    break;
                case "GET": Program.Reply(response, 200, "message/rfc822", item.Mime); break;
                case "DELETE":
                    if (item == null && (folder.Parent == null || folder == box.Inbox))
                    {
                        Program.Reply(response, 403, "text/plain", "Forbidden");
                        break;
                    }
                    if (item != null)
                        folder.Items.Remove(item);
                    else
                        folder.Parent.Children.Remove(folder);
                    Program.Reply(response, 200, "text/plain", "OK");
                    break;
                case "MOVE":
                case "COPY": MoveOrCopy(request, folder, item, response); break;
                case "SUBSCRIBE": Subscribe(request, folder, response); break;
                case "POLL": Poll(request, response); break;
                case "UNSUBSCRIBE":
                    box.Subscriptions.Remove(request.Headers["Subscription-id"] ?? "");
                    Program.Reply(response, 200, "text/plain", "OK");
                    break;
                default: Program.Reply(response, 405, "text/plain", "Method Not Allowed"); break;
            }
        }

        // Maps a request path to a folder and, for a message URL, the message. When it fails,
        // folder is the parent folder of the last segment if that exists (for MKCOL and PUT).
        private bool Resolve(string path, out Folder folder, out Item item)
        {
            item = null;
            folder = null;
            string prefix = "/exchange/" + user;
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;
            string[] segments = path.Substring(prefix.Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
            Folder current = box.Root;
            for (int i = 0; i < segments.Length; i++)
            {
                string name = Uri.UnescapeDataString(segments[i]);
                Folder child = current.Children.Find(c => string.Compare(c.Name, name, true) == 0);
                if (child != null)
                {
                    current = child;
                    continue;
                }
                folder = i == segments.Length - 1 ? current : null;
                if (i == segments.Length - 1)
                    item = current.Items.Find(m => string.Compare(m.FileName, name, true) == 0);
                return item != null;
            }
            folder = current;
            return true;
        }

        private string FolderUrl(Folder f)
        {
            if (f.Parent == null)
                return baseUrl + "/";
            return FolderUrl(f.Parent) + Uri.EscapeDataString(f.Name) + "/";
        }

        private string ItemUrl(Folder f, Item i)
        {
            return FolderUrl(f) + Uri.EscapeDataString(i.FileName);
        }

        private static string ReadSql(byte[] body)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(body));
            return doc.DocumentElement.InnerText;
        }

        private string FolderResponse(Folder f)
        {
            return "<a:response><a:href>" + SecurityElement.Escape(FolderUrl(f)) + "</a:href><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop>" +
                "<a:href>" + SecurityElement.Escape(FolderUrl(f)) + "</a:href><a:displayname>" + SecurityElement.Escape(f.Name) + "</a:displayname>" +
                "<a:hassubs>" + (f.Children.Count > 0 ? 1 : 0) + "</a:hassubs><d:inbox>" + SecurityElement.Escape(FolderUrl(box.Inbox).TrimEnd('/')) + "</d:inbox>" +
                "</a:prop></a:propstat></a:response>";
        }

        // SELECT ... FROM SCOPE('hierarchical traversal of "url"') lists the folders below url;
        // SELECT "DAV:visiblecount" FROM "url" GROUP BY "DAV:isfolder" counts the messages of url;
        // SELECT ... FROM "url" WHERE a AND b ... [ORDER BY ...] lists the messages of url, and with
        // "Range: rows=first-[last]" (0-based) only those rows, answered 206 with Content-Range.
        private string Search(string sql, string range, HttpListenerResponse response)
        {
            StringBuilder sb = new StringBuilder(Multistatus);
            Match scope = Regex.Match(sql, "hierarchical traversal of \"([^\"]*)\"");
            Folder folder;
            Item none;
            if (scope.Success)
            {
                if (Resolve(new Uri(scope.Groups[1].Value).AbsolutePath, out folder, out none))
                    foreach (Folder child in folder.Children)
                        sb.Append(FolderResponse(child));
                return sb + "</a:multistatus>";
            }

            Match from = Regex.Match(sql, "FROM \"([^\"]*)\"");
            if (!Resolve(new Uri(from.Groups[1].Value).AbsolutePath, out folder, out none) || none != null)
                return sb + "</a:multistatus>";
            if (sql.Contains("GROUP BY \"DAV:isfolder\""))
                return sb + "<a:response><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop><a:visiblecount>" + folder.Items.Count +
                    "</a:visiblecount></a:prop></a:propstat></a:response></a:multistatus>";
            List<Item> items = folder.Items.FindAll(i => Matches(sql, i));
            // Only an ascending ORDER BY datereceived sorts; any other ORDER BY leaves the
            // folder's insertion order, where Exchange sorts by the named column.
            if (sql.Contains("ORDER BY \"urn:schemas:httpmail:datereceived\" ASC"))
                items.Sort((a, b) => a.Received.CompareTo(b.Received));
            Match rows = Regex.Match(range ?? "", "^rows=(\\d+)-(\\d*)$");
            if (rows.Success)
            {
                int total = items.Count;
                int first = Math.Min(int.Parse(rows.Groups[1].Value), total);
                int last = rows.Groups[2].Value.Length > 0 ? Math.Min(int.Parse(rows.Groups[2].Value), total - 1) : total - 1;
                items = items.GetRange(first, Math.Max(0, last - first + 1));
                response.AddHeader("Content-Range", "rows " + first + "-" + last + "; total=" + total);
            }
            foreach (Item item in items)
            {
                sb.Append("<a:response><a:href>" + SecurityElement.Escape(ItemUrl(folder, item)) + "</a:href><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop>" +
                    "<a:href>" + SecurityElement.Escape(ItemUrl(folder, item)) + "</a:href><a:displayname>" + SecurityElement.Escape(item.FileName) + "</a:displayname>" +
                    "<d:read>" + (item.IsRead ? 1 : 0) + "</d:read><e:x0e080003>" + item.Mime.Length + "</e:x0e080003></a:prop></a:propstat></a:response>");
            }
            return sb + "</a:multistatus>";
        }

        // The WHERE conditions the client builds, joined by AND; a LIKE condition may be a group of ORs.
        private static bool Matches(string sql, Item item)
        {
            int where = sql.IndexOf(" WHERE ");
            if (where == -1)
                return true;
            string conditions = sql.Substring(where + 7);
            int order = conditions.IndexOf("ORDER BY");
            if (order != -1)
                conditions = conditions.Substring(0, order);
            foreach (string raw in Regex.Split(conditions, "\\s+AND\\s+"))
            {
                string c = raw.Trim();
                Match m;
                // Conditions on DAV:ishidden and DAV:isfolder are passed over in this stub, so
                // every message meets them, rather than being evaluated as Exchange does.
                if (c.Length == 0 || c.StartsWith("\"DAV:ishidden\"") || c.StartsWith("\"DAV:isfolder\""))
                    continue;
                if ((m = Regex.Match(c, "^\"urn:schemas:httpmail:read\" = (true|false)$")).Success)
                {
                    if (item.IsRead != (m.Groups[1].Value == "true"))
                        return false;
                }
                else if (Regex.IsMatch(c, "^\\(?\"urn:schemas:httpmail:(from|subject|to|cc)\" LIKE "))
                {
                    bool any = false;
                    foreach (string like in Regex.Split(c.Trim('(', ')'), "\\s+OR\\s+"))
                    {
                        m = Regex.Match(like, "^\"urn:schemas:httpmail:(from|subject|to|cc)\" LIKE '%(.*)%'$");
                        any |= m.Success && item.Header(m.Groups[1].Value).IndexOf(m.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase) != -1;
                    }
                    if (!any)
                        return false;
                }
                else if ((m = Regex.Match(c, "^\"urn:schemas:httpmail:datereceived\" (>=|<) CAST\\(\"([^\"]+)\" as \"dateTime.tz\"\\)$")).Success)
                {
                    DateTime limit = DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                    if ((m.Groups[1].Value == ">=") != (item.Received >= limit))
                        return false;
                }
                else
                    throw new Exception("condition not supported: " + c);
            }
            return true;
        }

        private string ItemProps(Item item)
        {
            string headers = Encoding.UTF8.GetString(item.Mime);
            int end = headers.IndexOf("\r\n\r\n");
            if (end != -1)
                headers = headers.Substring(0, end + 4);
            return Multistatus + "<a:response><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop>" +
                "<e:x007d001e>" + SecurityElement.Escape(headers) + "</e:x007d001e>" +
                "<d:subject>" + SecurityElement.Escape(item.Header("Subject")) + "</d:subject><d:from>" + SecurityElement.Escape(item.Header("From")) + "</d:from>" +
                "</a:prop></a:propstat></a:response></a:multistatus>";
        }

        // Destination: a message URL in another folder, or for a folder its new URL (a rename).
        private void MoveOrCopy(HttpListenerRequest request, Folder folder, Item item, HttpListenerResponse response)
        {
            Uri destination = new Uri(request.Headers["Destination"]);
            Folder target;
            Item existing;
            Resolve(destination.AbsolutePath, out target, out existing);
            // An existing destination always gets 409 here, whatever the Overwrite header says;
            // under WebDAV the destination is replaced unless Overwrite is F, which answers 412.
            if (target == null || existing != null)
            {
                Program.Reply(response, 409, "text/plain", "Conflict");
                return;
            }
            string name = Uri.UnescapeDataString(destination.Segments[destination.Segments.Length - 1]).TrimEnd('/');
            // For a folder this stub only renames it in place, taking the last segment of the
            // Destination as the new name even when that URL lies under another folder, and COPY
            // renames rather than copies; WebDAV moves or duplicates the folder under the
            // destination.
            if (item == null)
            {
                folder.Name = name;
                folder.ChangeKey = Folder.NewId();
            }
            else
            {
                if (request.HttpMethod == "MOVE")
                    folder.Items.Remove(item);
                Item copy = item.Copy();
                copy.FileName = name;
                box.Add(target, copy);
            }
            Program.Reply(response, 201, "text/plain", "Created");
        }

        private void Subscribe(HttpListenerRequest request, Folder folder, HttpListenerResponse response)
        {
            Subscription s;
            if (!box.Subscriptions.TryGetValue(request.Headers["Subscription-id"] ?? "", out s))
            {
                s = new Subscription();
                s.Folder = folder;
                box.Subscriptions[s.Id] = s;
            }
            response.AddHeader("Subscription-ID", s.Id);
            response.AddHeader("Subscription-lifetime", request.Headers["Subscription-lifetime"] ?? "600");
            Program.Reply(response, 200, "text/plain", "");
        }

        // 207 with 200 for a subscription that saw new mail, 204 for one that did not.
        private void Poll(HttpListenerRequest request, HttpListenerResponse response)
        {
            Subscription s;
            string id = request.Headers["Subscription-id"] ?? "";
            string status = "412 Precondition Failed";
            if (box.Subscriptions.TryGetValue(id, out s))
            {
                status = s.NewItems.Count > 0 ? "200 OK" : "204 No Content";
                s.NewItems.Clear();
            }
            Program.Reply(response, 207, "text/xml", Multistatus + "<a:response><a:href>" + SecurityElement.Escape(baseUrl) + "</a:href><a:status>HTTP/1.1 " +
                status + "</a:status><b:subscriptionID>" + SecurityElement.Escape(id) + "</b:subscriptionID></a:response></a:multistatus>");
        }
    }
}
