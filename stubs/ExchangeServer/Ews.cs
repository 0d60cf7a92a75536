// Part of the Exchange stand-in (see Program.cs): the EWS SOAP operations at /ews/exchange.asmx,
// each acting on the mailbox.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Mail;
using System.Security;
using System.Text;
using System.Xml;

namespace ExchangeServer
{
    public class Ews
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string MNs = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private const string TNs = "http://schemas.microsoft.com/exchange/services/2006/types";
        private readonly Mailbox box;
        private XmlNamespaceManager ns;

        public Ews(Mailbox box)
        {
            this.box = box;
        }

        /// <summary>Answers one SOAP request.</summary>
        public string Handle(string request)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(request);
            ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("s", SoapNs);
            ns.AddNamespace("m", MNs);
            ns.AddNamespace("t", TNs);
            XmlElement op = (XmlElement)doc.SelectSingleNode("/s:Envelope/s:Body/*", ns);
            string inner;
            try
            {
                switch (op.LocalName)
                {
                    case "FindFolder": inner = FindFolder(op); break;
                    case "GetFolder": inner = GetFolder(op); break;
                    case "CreateFolder": inner = CreateFolder(op); break;
                    case "UpdateFolder": inner = UpdateFolder(op); break;
                    case "DeleteFolder": inner = DeleteFolder(op); break;
                    case "FindItem": inner = FindItem(op); break;
                    case "GetItem": inner = GetItem(op); break;
                    case "CreateItem": inner = CreateItem(op); break;
                    case "UpdateItem": inner = UpdateItem(op); break;
                    case "DeleteItem": inner = DeleteItem(op); break;
                    case "MoveItem": inner = MoveOrCopyItem(op, true); break;
                    case "CopyItem": inner = MoveOrCopyItem(op, false); break;
                    case "Subscribe": inner = Subscribe(op); break;
                    case "GetEvents": inner = GetEvents(op); break;
                    case "Unsubscribe": inner = Unsubscribe(op); break;
                    default: throw new EwsError("ErrorInvalidRequest", "Operation not supported: " + op.LocalName);
                }
                // Every operation here answers with a single ResponseMessage, and an EwsError from
                // any one id fails the whole request; EWS sends one ResponseMessage per requested
                // id, each with its own ResponseClass.
                return Envelope(op.LocalName, "Success", "NoError", inner);
            }
            catch (EwsError e)
            {
                return Envelope(op.LocalName, "Error", e.Code, "<m:MessageText>" + SecurityElement.Escape(e.Message) + "</m:MessageText>");
            }
        }

        private static string Envelope(string op, string cls, string code, string inner)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"" + SoapNs + "\"><s:Body>" +
                "<m:" + op + "Response xmlns:m=\"" + MNs + "\" xmlns:t=\"" + TNs + "\"><m:ResponseMessages>" +
                "<m:" + op + "ResponseMessage ResponseClass=\"" + cls + "\"><m:ResponseCode>" + code + "</m:ResponseCode>" + inner +
                "</m:" + op + "ResponseMessage></m:ResponseMessages></m:" + op + "Response></s:Body></s:Envelope>";
        }

        private class EwsError : Exception
        {
            public readonly string Code;
            public EwsError(string code, string message) : base(message) { Code = code; }
        }

        // <t:FolderId Id=".."/> or <t:DistinguishedFolderId Id="inbox|msgfolderroot|publicfoldersroot"/>
        private Folder ResolveFolder(XmlNode parent)
        {
            XmlElement id = (XmlElement)parent.SelectSingleNode("t:FolderId|t:DistinguishedFolderId", ns);
            Folder folder = null;
            if (id != null && id.LocalName == "FolderId")
                folder = box.FindFolder(id.GetAttribute("Id"));
            else if (id != null)
            {
                // Only msgfolderroot, inbox and publicfoldersroot resolve in this stub; any other
                // distinguished id, such as sentitems or deleteditems, ends in
                // ErrorFolderNotFound, while EWS accepts them.
                switch (id.GetAttribute("Id"))
                {
                    case "msgfolderroot": folder = box.Root; break;
                    case "inbox": folder = box.Inbox; break;
                    case "publicfoldersroot": folder = box.PublicRoot; break;
                }
            }
            if (folder == null)
                throw new EwsError("ErrorFolderNotFound", "The specified folder could not be found in the store.");
            return folder;
        }

        private Item ResolveItem(XmlElement itemId, out Folder holder)
        {
            Item item = box.FindItem(itemId.GetAttribute("Id"), out holder);
            if (item == null)
                throw new EwsError("ErrorItemNotFound", "The specified object was not found in the store.");
            return item;
        }

        private static string FolderIdXml(Folder f)
        {
            return string.Format("<t:FolderId Id=\"{0}\" ChangeKey=\"{1}\"/>", f.Id, f.ChangeKey);
        }

        private static string ItemIdXml(Item i)
        {
            return string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\"/>", i.Id, i.ChangeKey);
        }

        private static string FolderXml(Folder f)
        {
            int unread = f.Items.FindAll(i => !i.IsRead).Count;
            return "<t:Folder>" + FolderIdXml(f) + "<t:DisplayName>" + SecurityElement.Escape(f.Name) + "</t:DisplayName>" +
                "<t:TotalCount>" + f.Items.Count + "</t:TotalCount><t:ChildFolderCount>" + f.Children.Count + "</t:ChildFolderCount>" +
                "<t:UnreadCount>" + unread + "</t:UnreadCount></t:Folder>";
        }

        /// <summary>
        /// This stub lists only the direct children and ignores the Traversal attribute and any
        /// paging view; EWS with Traversal="Deep" returns every folder below the parent.
        /// </summary>
        private string FindFolder(XmlElement op)
        {
            Folder parent = ResolveFolder(op.SelectSingleNode("m:ParentFolderIds", ns));
            StringBuilder sb = new StringBuilder();
            foreach (Folder child in parent.Children)
                sb.Append(FolderXml(child));
            return "<m:RootFolder TotalItemsInView=\"" + parent.Children.Count + "\" IncludesLastItemInRange=\"true\"><t:Folders>" + sb + "</t:Folders></m:RootFolder>";
        }

        private string GetFolder(XmlElement op)
        {
            return "<m:Folders>" + FolderXml(ResolveFolder(op.SelectSingleNode("m:FolderIds", ns))) + "</m:Folders>";
        }

        private string CreateFolder(XmlElement op)
        {
            Folder parent = ResolveFolder(op.SelectSingleNode("m:ParentFolderId", ns));
            string name = op.SelectSingleNode("m:Folders/t:Folder/t:DisplayName", ns).InnerText;
            if (parent.Children.Exists(c => string.Compare(c.Name, name, true) == 0))
                throw new EwsError("ErrorFolderExists", "A folder with the specified name already exists.");
            return "<m:Folders><t:Folder>" + FolderIdXml(new Folder(name, parent)) + "</t:Folder></m:Folders>";
        }

        private string UpdateFolder(XmlElement op)
        {
            XmlNode change = op.SelectSingleNode("m:FolderChanges/t:FolderChange", ns);
            Folder folder = ResolveFolder(change);
            XmlNode name = change.SelectSingleNode("t:Updates/t:SetFolderField/t:Folder/t:DisplayName", ns);
            if (name != null)
                folder.Name = name.InnerText;
            folder.ChangeKey = Folder.NewId();
            return "<m:Folders><t:Folder>" + FolderIdXml(folder) + "</t:Folder></m:Folders>";
        }

        private string DeleteFolder(XmlElement op)
        {
            Folder folder = ResolveFolder(op.SelectSingleNode("m:FolderIds", ns));
            // Only the two roots and the inbox are refused here, so Sent Items and Deleted Items
            // can be deleted; EWS refuses every distinguished folder with this code.
            if (folder.Parent == null || folder == box.Inbox)
                throw new EwsError("ErrorDeleteDistinguishedFolder", "Distinguished folders cannot be deleted.");
            folder.Parent.Children.Remove(folder);
            return "";
        }

        private string FindItem(XmlElement op)
        {
            Folder folder = ResolveFolder(op.SelectSingleNode("m:ParentFolderIds", ns));
            List<Item> items = folder.Items.FindAll(i =>
            {
                XmlNode r = op.SelectSingleNode("m:Restriction/*", ns);
                return r == null || Matches(r, i);
            });
            // Only an ascending FieldOrder has an effect, and it always sorts by received time
            // whatever FieldURI it names; EWS sorts by the named field in either direction.
            if (op.SelectSingleNode("m:SortOrder/t:FieldOrder[@Order='Ascending']", ns) != null)
                items.Sort((a, b) => a.Received.CompareTo(b.Received));

            bool categories = op.SelectSingleNode("m:ItemShape/t:AdditionalProperties/t:FieldURI[@FieldURI='item:Categories']", ns) != null;
            XmlNodeList extended = op.SelectNodes("m:ItemShape/t:AdditionalProperties/t:ExtendedFieldURI[@PropertyType='Integer']", ns);
            XmlElement page = (XmlElement)op.SelectSingleNode("m:IndexedPageItemView", ns);
            int offset = page == null ? 0 : int.Parse(page.GetAttribute("Offset"));
            int max = page == null ? items.Count : int.Parse(page.GetAttribute("MaxEntriesReturned"));
            StringBuilder sb = new StringBuilder();
            int end = Math.Min(items.Count, offset + max);
            for (int i = offset; i < end; i++)
            {
                Item item = items[i];
                sb.Append("<t:Message>" + ItemIdXml(item) + "<t:Size>" + item.Mime.Length + "</t:Size><t:IsRead>" +
                    (item.IsRead ? "true" : "false") + "</t:IsRead><t:IsDraft>" + (item.IsDraft ? "true" : "false") + "</t:IsDraft>");
                if (categories && item.Categories.Count > 0)
                    sb.Append("<t:Categories><t:String>" + string.Join("</t:String><t:String>", item.Categories.ConvertAll(SecurityElement.Escape)) + "</t:String></t:Categories>");
                foreach (XmlElement uri in extended)
                {
                    int value;
                    if (item.Properties.TryGetValue(Convert.ToInt32(uri.GetAttribute("PropertyTag"), 16), out value))
                        sb.Append("<t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"" + uri.GetAttribute("PropertyTag") +
                            "\" PropertyType=\"Integer\"/><t:Value>" + value + "</t:Value></t:ExtendedProperty>");
                }
                sb.Append("</t:Message>");
            }
            return string.Format("<m:RootFolder IndexedPagingOffset=\"{0}\" TotalItemsInView=\"{1}\" IncludesLastItemInRange=\"{2}\"><t:Items>{3}</t:Items></m:RootFolder>",
                end, items.Count, end >= items.Count ? "true" : "false", sb);
        }

        // The restrictions the client builds: And, IsEqualTo, IsGreaterThanOrEqualTo, IsLessThan, Contains.
        private bool Matches(XmlNode r, Item item)
        {
            if (r.LocalName == "And")
            {
                foreach (XmlNode child in r.SelectNodes("*"))
                    if (!Matches(child, item))
                        return false;
                return true;
            }

            string field = ((XmlElement)r.SelectSingleNode("t:FieldURI", ns)).GetAttribute("FieldURI");
            string constant = ((XmlElement)r.SelectSingleNode(".//t:Constant", ns)).GetAttribute("Value");
            string value;
            switch (field)
            {
                case "message:IsRead": value = item.IsRead ? "true" : "false"; break;
                case "message:From": value = item.Header("From"); break;
                case "item:Subject": value = item.Header("Subject"); break;
                case "item:DateTimeReceived": value = item.Received.ToString("s") + "Z"; break;
                default: throw new EwsError("ErrorInvalidRestriction", "Field not supported: " + field);
            }

            int order = field == "item:DateTimeReceived"
                ? item.Received.CompareTo(DateTime.Parse(constant, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal))
                : string.Compare(value, constant, StringComparison.OrdinalIgnoreCase);
            switch (r.LocalName)
            {
                case "IsEqualTo": return order == 0;
                case "IsGreaterThanOrEqualTo": return order >= 0;
                case "IsLessThan": return order < 0;
                // ContainmentMode and ContainmentComparison are ignored, so Contains is always a
                // case-insensitive substring test here; EWS honours those attributes, such as a
                // prefix or full-string match.
                case "Contains": return value.IndexOf(constant, StringComparison.OrdinalIgnoreCase) != -1;
                default: throw new EwsError("ErrorInvalidRestriction", "Restriction not supported: " + r.LocalName);
            }
        }

        private static string MailboxXml(MailAddress a)
        {
            return "<t:Mailbox><t:Name>" + SecurityElement.Escape(a.DisplayName) + "</t:Name><t:EmailAddress>" + SecurityElement.Escape(a.Address) + "</t:EmailAddress></t:Mailbox>";
        }

        private string GetItem(XmlElement op)
        {
            bool mime = op.SelectSingleNode("m:ItemShape/t:IncludeMimeContent", ns).InnerText == "true";
            StringBuilder sb = new StringBuilder("<m:Items>");
            foreach (XmlElement id in op.SelectNodes("m:ItemIds/t:ItemId", ns))
            {
                Folder holder;
                Item item = ResolveItem(id, out holder);
                sb.Append("<t:Message>" + ItemIdXml(item));
                if (mime)
                {
                    sb.Append("<t:MimeContent CharacterSet=\"UTF-8\">" + Convert.ToBase64String(item.Mime) + "</t:MimeContent>");
                }
                else
                {
                    sb.Append("<t:Subject>" + SecurityElement.Escape(item.Header("Subject")) + "</t:Subject>");
                    sb.Append("<t:DateTimeCreated>" + item.Received.ToString("s") + "Z</t:DateTimeCreated>");
                    sb.Append("<t:InternetMessageHeaders>");
                    foreach (KeyValuePair<string, string> h in item.Headers())
                    {
                        if (h.Key != "From" && h.Key != "To" && h.Key != "Cc")
                            sb.Append("<t:InternetMessageHeader HeaderName=\"" + SecurityElement.Escape(h.Key) + "\">" + SecurityElement.Escape(Item.Decode(h.Value)) + "</t:InternetMessageHeader>");
                    }
                    sb.Append("</t:InternetMessageHeaders>");
                    foreach (MailAddress a in item.Addresses("From"))
                        sb.Append("<t:From>" + MailboxXml(a) + "</t:From>");
                    foreach (string field in new string[] { "To", "Cc" })
                    {
                        sb.Append("<t:" + field + "Recipients>");
                        foreach (MailAddress a in item.Addresses(field))
                            sb.Append(MailboxXml(a));
                        sb.Append("</t:" + field + "Recipients>");
                    }
                }
                sb.Append("</t:Message>");
            }
            return sb + "</m:Items>";
        }

        private string CreateItem(XmlElement op)
        {
            Folder folder = ResolveFolder(op.SelectSingleNode("m:SavedItemFolderId", ns));
            Item item = new Item(Convert.FromBase64String(op.SelectSingleNode("m:Items/t:Message/t:MimeContent", ns).InnerText));
            item.IsDraft = true;
            box.Add(folder, item);
            return "<m:Items><t:Message>" + ItemIdXml(item) + "</t:Message></m:Items>";
        }

        private string UpdateItem(XmlElement op)
        {
            StringBuilder sb = new StringBuilder("<m:Items>");
            foreach (XmlNode change in op.SelectNodes("m:ItemChanges/t:ItemChange", ns))
            {
                Folder holder;
                Item item = ResolveItem((XmlElement)change.SelectSingleNode("t:ItemId", ns), out holder);
                // Only IsRead is applied; any other update in the ItemChange is ignored here yet
                // still gets a new ChangeKey and no conflict, while EWS applies each update.
                XmlNode read = change.SelectSingleNode("t:Updates/t:SetItemField/t:Message/t:IsRead", ns);
                if (read != null)
                    item.IsRead = read.InnerText == "true";
                item.ChangeKey = Folder.NewId();
                sb.Append("<t:Message>" + ItemIdXml(item) + "</t:Message>");
            }
            return sb + "</m:Items><m:ConflictResults><t:Count>0</t:Count></m:ConflictResults>";
        }

        private string DeleteItem(XmlElement op)
        {
            // The DeleteType attribute is ignored and every item is removed outright; EWS with
            // MoveToDeletedItems moves it to Deleted Items instead.
            foreach (XmlElement id in op.SelectNodes("m:ItemIds/t:ItemId", ns))
            {
                Folder holder;
                Item item = ResolveItem(id, out holder);
                holder.Items.Remove(item);
            }
            return "";
        }

        private string MoveOrCopyItem(XmlElement op, bool move)
        {
            Folder dest = ResolveFolder(op.SelectSingleNode("m:ToFolderId", ns));
            StringBuilder sb = new StringBuilder("<m:Items>");
            foreach (XmlElement id in op.SelectNodes("m:ItemIds/t:ItemId", ns))
            {
                Folder holder;
                Item item = ResolveItem(id, out holder);
                if (move)
                    holder.Items.Remove(item);
                Item copy = item.Copy();
                box.Add(dest, copy);
                sb.Append("<t:Message>" + ItemIdXml(copy) + "</t:Message>");
            }
            return sb + "</m:Items>";
        }

        private string Subscribe(XmlElement op)
        {
            Subscription s = new Subscription();
            s.Folder = ResolveFolder(op.SelectSingleNode("m:PullSubscriptionRequest/t:FolderIds", ns));
            box.Subscriptions[s.Id] = s;
            return "<m:SubscriptionId>" + s.Id + "</m:SubscriptionId><m:Watermark>" + s.Watermark + "</m:Watermark>";
        }

        private Subscription FindSubscription(XmlElement op)
        {
            Subscription s;
            if (!box.Subscriptions.TryGetValue(op.SelectSingleNode("m:SubscriptionId", ns).InnerText, out s))
                throw new EwsError("ErrorSubscriptionNotFound", "The specified subscription was not found.");
            return s;
        }

        private string GetEvents(XmlElement op)
        {
            Subscription s = FindSubscription(op);
            int previous = s.Watermark;
            StringBuilder sb = new StringBuilder();
            // This stub reports only a NewMailEvent for each item that Add put into the watched
            // folder since the last call, whatever EventTypes were subscribed, and its watermark
            // is an integer counter; EWS reports each requested event type and uses opaque
            // watermark strings.
            foreach (Item item in s.NewItems)
            {
                s.Watermark++;
                sb.Append("<t:NewMailEvent><t:Watermark>" + s.Watermark + "</t:Watermark><t:TimeStamp>" + item.Received.ToString("s") +
                    "Z</t:TimeStamp>" + ItemIdXml(item) + "<t:ParentFolderId Id=\"" + s.Folder.Id + "\" ChangeKey=\"" + s.Folder.ChangeKey + "\"/></t:NewMailEvent>");
            }
            s.NewItems.Clear();
            if (sb.Length == 0)
                sb.Append("<t:StatusEvent><t:Watermark>" + s.Watermark + "</t:Watermark></t:StatusEvent>");
            return "<m:Notification><t:SubscriptionId>" + s.Id + "</t:SubscriptionId><t:PreviousWatermark>" + previous +
                "</t:PreviousWatermark><t:MoreEvents>false</t:MoreEvents>" + sb + "</m:Notification>";
        }

        private string Unsubscribe(XmlElement op)
        {
            box.Subscriptions.Remove(FindSubscription(op).Id);
            return "";
        }
    }
}
