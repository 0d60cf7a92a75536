// Part of the Exchange stand-in (see Program.cs): the one mailbox it serves, kept in memory.
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;

namespace ExchangeServer
{
    /// <summary>A folder of the mailbox; its Id and ChangeKey are what EWS and WebDAV clients see.</summary>
    public class Folder
    {
        public string Id = NewId();
        public string ChangeKey = NewId();
        public string Name;
        public Folder Parent;
        public List<Folder> Children = new List<Folder>();
        public List<Item> Items = new List<Item>();

        public Folder(string name, Folder parent)
        {
            Name = name;
            Parent = parent;
            if (parent != null)
                parent.Children.Add(this);
        }

        public static string NewId()
        {
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>The path below the root, such as "Inbox/Projects".</summary>
        public string Path
        {
            get { return Parent == null || Parent.Parent == null ? Name : Parent.Path + "/" + Name; }
        }
    }

    /// <summary>A message: its MIME content, read and draft flags, categories, MAPI integer
    /// properties (such as 0x1090, the flag status), date received and ids.</summary>
    public class Item
    {
        public string Id = Folder.NewId();
        public string ChangeKey = Folder.NewId();
        public string FileName;
        public byte[] Mime;
        public bool IsRead;
        public bool IsDraft;
        public List<string> Categories = new List<string>();
        public Dictionary<int, int> Properties = new Dictionary<int, int>();
        public DateTime Received = DateTime.UtcNow;

        /// <summary>As Exchange does when a mail is put in: Keywords gives its categories,
        /// X-Message-Flag its flag status (2, flagged).</summary>
        public Item(byte[] mime)
        {
            Mime = mime;
            FileName = Id + ".EML";
            foreach (string keyword in Header("Keywords").Split(','))
                if (keyword.Trim().Length > 0)
                    Categories.Add(keyword.Trim());
            if (Header("X-Message-Flag").Length > 0)
                Properties[0x1090] = 2;
        }

        /// <summary>The value of a header of the MIME content, unfolded and decoded; "" when absent.</summary>
        public string Header(string name)
        {
            foreach (KeyValuePair<string, string> h in Headers())
                if (string.Compare(h.Key, name, true) == 0)
                    return Decode(h.Value);
            return "";
        }

        /// <summary>Decodes the RFC 2047 encoded words (=?charset?B|Q?text?=) of a header value.</summary>
        public static string Decode(string value)
        {
            value = Regex.Replace(value, "(\\?=)\\s+(=\\?)", "$1$2");
            return Regex.Replace(value, "=\\?([^?]+)\\?([BbQq])\\?([^?]*)\\?=", m =>
            {
                try
                {
                    string text = m.Groups[3].Value;
                    byte[] bytes = char.ToUpper(m.Groups[2].Value[0]) == 'B' ? Convert.FromBase64String(text)
                        : Encoding.Latin1.GetBytes(Regex.Replace(text.Replace('_', ' '), "=([0-9A-Fa-f]{2})", h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString()));
                    return Encoding.GetEncoding(m.Groups[1].Value).GetString(bytes);
                }
                catch (Exception)
                {
                    return m.Value;
                }
            });
        }

        /// <summary>The headers of the MIME content, unfolded, as they stand; CRLF or LF line ends.</summary>
        public List<KeyValuePair<string, string>> Headers()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            string text = Encoding.UTF8.GetString(Mime).Replace("\r\n", "\n");
            int end = text.IndexOf("\n\n");
            if (end != -1)
                text = text.Substring(0, end);
            foreach (string line in text.Replace("\n ", " ").Replace("\n\t", " ").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    list.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
            return list;
        }

        public MailAddressCollection Addresses(string header)
        {
            MailAddressCollection list = new MailAddressCollection();
            try { if (Header(header).Length > 0) list.Add(Header(header)); } catch (FormatException) { }
            return list;
        }

        public Item Copy()
        {
            Item copy = new Item(Mime);
            copy.IsRead = IsRead;
            copy.IsDraft = IsDraft;
            copy.Received = Received;
            return copy;
        }
    }

    /// <summary>Something that happened in a watched folder, for EWS GetEvents and WebDAV POLL.</summary>
    public class Subscription
    {
        public string Id = Folder.NewId();
        public Folder Folder;
        public int Watermark = 1;
        public List<Item> NewItems = new List<Item>();
    }

    /// <summary>The mailbox: the message folders, the public folders and the subscriptions.</summary>
    public class Mailbox
    {
        public readonly Folder Root = new Folder("Top of Information Store", null);
        public readonly Folder Inbox;
        public readonly Folder PublicRoot = new Folder("Public Folders", null);
        public readonly Dictionary<string, Subscription> Subscriptions = new Dictionary<string, Subscription>();

        public Mailbox()
        {
            Inbox = new Folder("Inbox", Root);
            new Folder("Sent Items", Root);
            new Folder("Deleted Items", Root);
            new Folder("Public Share", PublicRoot);
        }

        public Folder FindFolder(string id)
        {
            return FindFolder(Root, id) ?? FindFolder(PublicRoot, id);
        }

        private static Folder FindFolder(Folder folder, string id)
        {
            if (folder.Id == id)
                return folder;
            foreach (Folder child in folder.Children)
            {
                Folder found = FindFolder(child, id);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>The item with this id and the folder that holds it.</summary>
        public Item FindItem(string id, out Folder holder)
        {
            holder = null;
            return FindItem(Root, id, ref holder) ?? FindItem(PublicRoot, id, ref holder);
        }

        private static Item FindItem(Folder folder, string id, ref Folder holder)
        {
            foreach (Item item in folder.Items)
            {
                if (item.Id == id)
                {
                    holder = folder;
                    return item;
                }
            }
            foreach (Folder child in folder.Children)
            {
                Item found = FindItem(child, id, ref holder);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Puts an item into a folder and tells the subscriptions that watch it.</summary>
        public void Add(Folder folder, Item item)
        {
            folder.Items.Add(item);
            foreach (Subscription s in Subscriptions.Values)
            {
                if (s.Folder == folder)
                    s.NewItems.Add(item);
            }
        }
    }
}
