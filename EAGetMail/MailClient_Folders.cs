/*
 * Loads the server's folder hierarchy into memory and lets callers query, test and select folders.
 * For IMAP, LoadFolders sends LIST to collect every folder into the flat allFolders list, then
 * sends LSUB to mark the subscribed ones. It then creates placeholder parents for paths whose
 * ancestors were not listed, and recursively links allFolders into the rootFolders tree by
 * delimiter. EWS and WebDAV hand the work to their own loaders, and POP3 has no folders. The
 * foldersLoaded flag caches the result until RefreshFolders or Close clears it, and the
 * Imap4Folders property triggers the load on first read.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections;

namespace EAGetMail
{
    public sealed partial class MailClient
    {
        /// <summary>
        /// Refresh all IMAP folders on IMAP server
        /// </summary>
        public void RefreshFolders()
        {
            // Clearing the cache flag first is what makes LoadFolders query the server again
            // instead of returning at its first check. LoadFolders ignores both of its arguments,
            // so passing null is harmless.
            foldersLoaded = false;
            LoadFolders(null, null);
        }

        /// <summary>
        /// Detects an IMAP literal marker at the end of a line, such as `* LIST () "/" {11}`. It
        /// passes only when the line ends with '}' and every character after the last '{' is a
        /// digit. On success, pos receives the index of '{' so the caller can cut the marker off
        /// and join the next line, which holds the literal text.
        /// </summary>
        bool TryParseLiteralLength(string line, ref int pos)
        {
            int last = line.LastIndexOf('{');
            if (last == -1)
                return false;
            // Rejects a brace pair with nothing between it, or a '{' that is the last character.
            // For example, with "...{}" the '{' sits at Length-2, so last+1 equals Length-1 and
            // the check returns false.
            if (last + 1 >= line.Length - 1)
                return false;
                
            if ( line[line.Length - 1] != '}' )
                return false;

            // isnumber stays true only if every character scanned is a digit. The first non-digit,
            // as in "{1a}", resets it and ends the scan. pos is set either way, but callers read
            // it only when the result is true.
            bool isnumber = false;
            for (int i = last + 1; i < line.Length - 1; i++)
            {
                char c = line[i];
                if (c >= '0' && c <= '9')
                {
                    isnumber = true;
                    continue;
                }

                isnumber = false;
                break;
            }

            pos = last;
            return isnumber;
        }

        /// <summary>
        /// Both parameters are unused. When the cache flag is set this returns at once, so repeated
        /// reads of Imap4Folders cost nothing after the first load.
        /// </summary>
        private void LoadFolders(object sender, Exception e)
        {
            if (foldersLoaded)
            {
                return;
            }

            // POP3 has no folder commands, so the lists are left as they are and only the flag is
            // set.
            if (m_server.Protocol == ServerProtocol.POP3)
            {
                foldersLoaded = true;
                return;
            }

            // Both lists are emptied before the protocol branches. EWS and WebDAV then replace
            // rootFolders by assignment, so allFolders stays empty for those protocols.
            allFolders.Clear();
            rootFolders.Clear();   

            if (m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                // RequestKind.Login is chosen when connectionActive is false, and Normal
                // otherwise.
                rootFolders = LoadMessageFolders(m_server, "", null, connectionActive ? RequestKind.Normal : RequestKind.Login);
                foldersLoaded = true;
                return;
            }

            if (m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                rootFolders = LoadDavFolders(m_server, "", null, connectionActive ? RequestKind.Normal : RequestKind.Login);
                foldersLoaded = true;
                return;
            }

            // The tag is "A" plus the command number padded to four digits, for example 7 gives
            // "A0007". ReadResponse is given the same tag so it can find the tagged completion
            // line.
            int tag = NextCommandNumber();
            string sequence = string.Format("A{0}", tag.ToString("d4"));
            m_previousCommand = string.Format("{0} LIST \"\" \"*\"\r\n", sequence);
            Send(m_previousCommand);

            string flag = "";
            string untag = "";
            ReadResponse(sequence, ref flag, ref untag);
            // Only the first two characters of the status are compared, ignoring case. Any status
            // other than OK, such as NO or BAD, raises MailServerException with the untagged text.
            if (string.Compare(flag, 0, "OK", 0, "OK".Length, true) != 0)
                throw new MailServerException("0", untag);

            // The loop below stops at len - 1, so the last piece of the split, the text after the
            // final '\n', is never parsed.
            string[] responses = untag.Split('\n');

            int len = responses.Length;
            // add gathers one logical LIST line across several physical lines when a folder name
            // arrives as a literal. It is reset after each complete or rejected line.
            string add = "";
            for (int i = 0; i < len - 1; i++)
            {
                string line = responses[i].TrimEnd("\r\n".ToCharArray());
                int pos = -1;
                // When a line ends in a literal marker, such as `* LIST (\HasNoChildren) "/"
                // {11}`, the marker is cut off and the text kept. The following line, holding the
                // 11-character name, is appended before the fields are split.
                if (TryParseLiteralLength(line, ref pos))
                {
                    line = line.Substring(0, pos);
                    add += line;
                    continue;
                }

                add += line;

                // fields[2] is read as the flag list and fields[4] as the folder name, as in the
                // shapes shown below, so fewer than five fields cannot be a usable entry.
                string[] fields = SplitArguments(add);

                /*
                 Folder name can be one of:
                    * (\HasChildren) "/" INBOX
                    * (\HasChildren) "/" Sent
                    * (\HasChildren) "/" Deleted
                    * (\HasChildren) "/" Drafts 
                    * (\HasChildren) "/" "INBOX/Deleted Items"
                */
                if (fields.Length < 5)
                {
                    // Resetting the accumulator here keeps a rejected line from being prefixed to
                    // the next one.
                    add = "";
                    continue;
                }

                // make folder path more exact when using literal string
                string serverpath = fields[4].Trim('\"');
                // With more than five fields, the name itself was split. For example, if fields[4]
                // is "INBOX/Deleted", the name becomes everything from its last occurrence in add
                // to the end, "INBOX/Deleted Items", with quotes trimmed.
                if (fields.Length > 5)
                {
                    int x = add.LastIndexOf(serverpath);
                    if (x != -1)
                        serverpath = add.Substring(x).Trim('\"');
                }

                add = "";
                // Doubled backslashes in the received name are collapsed to single ones.
                // ExistFolder, GetImap4FolderUID and SelectFolder double them again when the path
                // is sent back in a quoted command.
                if (escapeBackslashes)
                {
                    serverpath = serverpath.Replace("\\\\", "\\");
                }

                // fullpath is the decoded name used for display, tree building and all path
                // comparisons. serverpath is kept raw in m_serverpath for commands sent to the
                // server.
                string fullpath = DecodeFolderName(serverpath, IntPtr.Zero, null);

                // Ignore the empty folder - For some IMAP server support folder shared.
                // We use always login the users' own mailbox, we donnot list shared folder.
                if (fullpath.Length == 0)
                    continue;
                
                // remedy for Panda IMAP Server non-standard server path response like:
                // ("HasNoChildren") """ INBOX"
                string serverpath2 = serverpath;

                if (serverpath2.Length > 0 && serverpath2[0] == '\"')
                {
                    serverpath2 = serverpath2.Trim('\"');
                }

                // name is the segment after the last delimiter, so "INBOX/Sent" with '/' gives
                // "Sent". A trailing delimiter, as in "INBOX/", makes the whole path the name.
                int index = fullpath.LastIndexOf(m_delimiter);
                string name = fullpath;
                if (index != -1 && index != fullpath.Length - 1)
                    name = fullpath.Substring(index + 1);

                Imap4Folder folder = new Imap4Folder();

                folder.m_serverpath = serverpath2;
                folder.m_delimiter = m_delimiter;
                // The raw flag text is kept. The NOSELECT test is a case-insensitive substring
                // match, so "\Noselect" and "\NoSelect" both set m_noselect.
                folder.m_imap4flags = fields[2];
                folder.m_fullpath = fullpath;
                folder.m_name = name;

                string uppersubfolderflag = folder.m_imap4flags.ToUpper();
                if (uppersubfolderflag.IndexOf("NOSELECT") != -1)
                    folder.m_noselect = true;

                allFolders.Add(folder);
            }

            // refresh the status of folder if it is subscribed by other clients
            sequence = string.Format("A{0}", NextCommandNumber().ToString("d4"));
            // This second pass only sets m_subscribed on folders already found by LIST. A
            // subscribed name that LIST did not return is ignored. Its parsing mirrors the LIST
            // loop line for line.
            m_previousCommand = string.Format("{0} LSUB \"\" \"*\"\r\n", sequence);
            Send(m_previousCommand);

            flag = "";
            untag = "";
            ReadResponse(sequence, ref flag, ref untag);
            if (string.Compare(flag, 0, "OK", 0, "OK".Length, true) != 0)
                throw new MailServerException("0", untag);

            responses = untag.Split('\n');

            len = responses.Length;
            // Only the folders collected by the LIST pass are searched for each LSUB name.
            int folder_count = allFolders.Count;
            add = "";

            for (int i = 0; i < len - 1; i++)
            {
                string line = responses[i].TrimEnd("\r\n".ToCharArray());
                int pos = -1;
                if (TryParseLiteralLength(line, ref pos))
                {
                    line = line.Substring(0, pos);
                    add += line;
                    continue;
                }

                add += line;

                string[] fields = SplitArguments(add);
                /* 
                 Folder name can be one of:
                    * (\HasChildren) "/" INBOX
                    * (\HasChildren) "/" Sent
                    * (\HasChildren) "/" Deleted
                    * (\HasChildren) "/" Drafts 
                    * (\HasChildren) "/" "INBOX/Deleted Items"
                */
                if (fields.Length < 5)
                {
                    add = "";
                    continue;
                }

                // make folder path more exact when using literal string
                string serverpath = fields[4].Trim('\"');
                if (fields.Length > 5)
                {
                    int x = add.LastIndexOf(serverpath);
                    if (x != -1)
                        serverpath = add.Substring(x).Trim('\"');
                }

                add = "";

                if (escapeBackslashes)
                {
                    serverpath = serverpath.Replace("\\\\", "\\");
                }
                string fullpath = DecodeFolderName(serverpath, IntPtr.Zero, null);
                for (int j = 0; j < folder_count; j++)
                {
                    Imap4Folder folder = allFolders[j] as Imap4Folder;
                    // Full paths are compared ignoring case, and the first match is marked.
                    if (string.Compare(folder.FullPath, fullpath, true) == 0)
                    {
                        folder.m_subscribed = true;
                        break;
                    }
                }
            }

            // Placeholder parents must be in allFolders before the tree is built. The recursive
            // pass only descends one delimiter level at a time, so "A/B/C" would never be attached
            // if "A/B" were missing.
            BuildFolderTree();

            // An empty root fills rootFolders with the top-level folders and recurses into each
            // folder's subFolderList.
            BuildFolderTree(
                allFolders,
                rootFolders,
                ""
                );

            foldersLoaded = true;
        }

        /// <summary>
        /// Adds to dest every folder in src that is a direct child of root, then recurses with that
        /// folder's path as the new root. A direct child starts with root followed by the delimiter
        /// (ignoring case) and has no further delimiter except possibly a trailing one. With '/'
        /// and root "INBOX", it accepts "INBOX/Sent" and "INBOX/Sent/" but not "INBOX/Sent/Old" or
        /// "INBOXES". dest is cleared first, so rebuilding does not duplicate children. Each level
        /// scans all of src.
        /// </summary>
        private void BuildFolderTree(
            ArrayList src,
            ArrayList dest,
            string root
            )
        {
            dest.Clear();

            int len = src.Count;

            for (int i = 0; i < len; i++)
            {
                Imap4Folder folder = src[i] as Imap4Folder;
                string path = folder.FullPath;
                // A path no longer than root cannot be its child. This also skips the root itself
                // and empty paths.
                if (path.Length <= root.Length)
                    continue;

                if (root.Length > 0)
                {
                    if (string.Compare(path, 0, root, 0, root.Length, true) != 0)
                        continue;

                    if (path.Length > root.Length && path[root.Length] != m_delimiter)
                        continue;
                }

                // The search starts just past root's delimiter; for the empty root it starts at
                // index 1. For root "", "INBOX" has no delimiter and is accepted, while
                // "INBOX/Sent" finds one at 5 and is skipped.
                int pos = path.IndexOf(m_delimiter, root.Length + 1);

                if (pos != -1 && pos != (path.Length - 1))
                    continue;

                dest.Add(folder);

                // The trailing delimiter is dropped so the children of "INBOX/Sent/" are matched
                // against "INBOX/Sent".
                if (pos == (path.Length - 1))
                    path = path.Substring(0, path.Length - 1);

                BuildFolderTree(src, folder.subFolderList, path);
            }
        }

        /// <summary>
        /// allFolders is copied into an array first because AddMissingParentFolders appends to it.
        /// Placeholders added during the loop are not visited, which is fine: each folder already
        /// walks all of its own prefixes.
        /// </summary>
        private void BuildFolderTree()
        {
            Imap4Folder[] folders = new Imap4Folder[allFolders.Count];
            for (int i = 0; i < allFolders.Count; i++)
            {
                folders[i] = allFolders[i] as Imap4Folder;
            }

            for (int i = 0; i < folders.Length; i++)
            {
                AddMissingParentFolders(folders[i]);
            }
        }

        /// <summary>
        /// For "A/B/C" this checks "A" and "A/B", but not the folder itself. Any prefix not yet in
        /// allFolders is added as a placeholder marked \NoSelect, named after its last segment. An
        /// empty path splits into no parts and returns at once.
        /// </summary>
        private void AddMissingParentFolders(Imap4Folder folder)
        {
            string[] parts = SplitFolderPath(folder.FullPath);

            if (parts.Length == 0)
            {
                return;
            }

            for (int i = 0; i < parts.Length - 1; i++)
            {
                // The first i + 1 parts are rejoined with the delimiter, so i = 1 gives "A/B".
                string parentPath = string.Join(m_delimiter.ToString(), parts, 0, i + 1);
                Imap4Folder parent = FindFolderByPath(parentPath);

                if (parent == null)
                {
                    parent = new Imap4Folder(parentPath);
                    parent.m_delimiter = m_delimiter;
                    parent.m_imap4flags = "\\NoSelect";
                    parent.NoSelect = true;

                    int pos = parentPath.LastIndexOf(m_delimiter);

                    string name = parentPath;

                    if (pos != -1 && pos != parentPath.Length - 1)
                    {
                        name = parentPath.Substring(pos + 1);
                    }

                    parent.m_name = name;

                    allFolders.Add(parent);
                }
            }
        }

        /// <summary>
        /// Linear search ignoring case; returns the first match or null.
        /// </summary>
        private Imap4Folder FindFolderByPath(string path)
        {
            for (int i = 0; i < allFolders.Count; i++)
            {
                Imap4Folder folder = allFolders[i] as Imap4Folder;
                if (string.Compare(path, folder.FullPath, true) == 0)
                {
                    return folder;
                }
            }

            return null;
        }

        /// <summary>
        /// Splits on m_delimiter and keeps empty segments between repeated delimiters, but gives no
        /// empty last part for a trailing one. For example, "A//B/" gives "A", "", "B".
        /// </summary>
        private string[] SplitFolderPath(string path)
        {
            ArrayList parts = new ArrayList();
            int start = 0;

            int pos = -1;
            string part;

            while ((pos = path.IndexOf(m_delimiter, start)) != -1)
            {
                part = path.Substring(start, pos - start);
                parts.Add(part);
                start = pos + 1;
            }

            string last;
            if (start < path.Length)
            {
                last = path.Substring(start);
                parts.Add(last);
            }

            string[] result = new string[parts.Count];

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = parts[i] as string;
            }

            return result;
        }

        /// <summary>
        ///  Top level folders; sub folders are held by each folder.
        /// </summary>
        public Imap4Folder[] Imap4Folders
        {
            // Each read calls LoadFolders, which does nothing once the cache is set. It returns a
            // new array holding the same Imap4Folder objects as rootFolders.
            get
            {
                LoadFolders(null, null);

                int len = rootFolders.Count;
                Imap4Folder[] folders = new Imap4Folder[len];
                for (int i = 0; i < len; i++)
                {
                    folders[i] = rootFolders[i] as Imap4Folder;
                }
                return folders;
            }
        }

        /// <summary>
        /// Depth-first search for a folder whose FullPath equals root (ignoring case), returning
        /// that folder's SubFolders. A subtree that does not contain it signals failure by
        /// throwing, which is caught so the search moves on to the next sibling. For example, root
        /// "INBOX/Sent" in [INBOX[Sent]] misses INBOX, recurses into [Sent] and returns Sent's
        /// subfolders. If the folder is in no subtree, or folders is empty, this throws.
        /// </summary>
        public Imap4Folder[] GetImap4FoldersByRoot(string root, Imap4Folder[] folders)
        {
            int len = folders.Length;
            for (int i = 0; i < len; i++)
            {
                Imap4Folder folder = folders[i];
                if (string.Compare(folder.FullPath, root, true) == 0)
                    return folder.SubFolders;

                if (folder.SubFolders.Length > 0)
                {
                    try
                    {
                        return GetImap4FoldersByRoot(root, folder.SubFolders);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }

            throw new Exception("No folders found!");
        }

        /// <summary>
        /// EWS existence means RefreshFolder succeeds, and WebDAV existence means ProbeFolder
        /// succeeds; any exception yields false. For IMAP, a LIST is sent for the exact server
        /// path, and the result is true when the untagged text starts with '*', meaning at least
        /// one LIST line came back.
        /// </summary>
        public bool ExistFolder(Imap4Folder folder) 
        {
            if (m_server.Protocol == ServerProtocol.POP3)
                throw new MailServerException("0",
                    "-ERR POP3 protocol doesn't support the operation!");

            if (m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                try 
                {
                    RefreshFolder(folder);
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }

            if (m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                try
                {
                    ProbeFolder(folder);
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }

            int tag = NextCommandNumber();
            string sequence = string.Format("A{0}", tag.ToString("d4"));
            string serverpath = folder.ServerPath;

            // Backslashes are doubled for the quoted string, which reverses the collapse done
            // while loading.
            if (escapeBackslashes)
                m_previousCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", sequence, serverpath.Replace("\\", "\\\\"));
            else
                m_previousCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", sequence, serverpath);
            
            Send(m_previousCommand);

            string flag = "";
            string untag = "";
            ReadResponse(sequence, ref flag, ref untag);
            return (untag[0] == '*');
        }

        /// <summary>
        /// SELECTs the folder and pulls the UIDVALIDITY value from the untagged response. Returns
        /// "" when the keyword is absent or nothing ends the number. Both folderSelected flags are
        /// cleared after the SELECT, so no earlier selection is treated as still current.
        /// </summary>
        public string GetImap4FolderUID( Imap4Folder folder )
        {
            int tag = NextCommandNumber();
            string sequence = string.Format("A{0}", tag.ToString("d4"));
            if (escapeBackslashes)
                m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", sequence, folder.ServerPath.Replace("\\", "\\\\"));
            else
                m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", sequence, folder.ServerPath);
            
            Send(m_previousCommand);

            string flag = "";
            string untag = "";
            ReadResponse(sequence, ref flag, ref untag);
            if (string.Compare(flag, 0, "OK", 0, "OK".Length, true) != 0)
                throw new MailServerException("0", untag);

            string uid = "";
            folderSelected = false;
            folderSelected2 = false;
            int pos = untag.IndexOf("UIDVALIDITY");
            if (pos == -1)
                return uid;

            // Trace: from "* OK [UIDVALIDITY 42] UIDs valid", the text after the keyword is
            // trimmed to "42] UIDs valid". It is then cut at the first of "])", CR, LF, tab or
            // space, giving "42".
            uid = untag.Substring(pos + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());
            pos = uid.IndexOfAny("])\r\n\t ".ToCharArray());
            if (pos == -1)
                uid = "";
            else
                uid = uid.Substring(0, pos).Trim(" \t\r\n])".ToCharArray());

            return uid;
        }

        /// <summary>
        /// For EWS and WebDAV no request is made; the folder's FullPath, its UID as folderName, and
        /// its public-folder flag are recorded. For IMAP, a LIST (not SELECT) confirms the path
        /// before currentFolderPath and folderName are set.
        /// </summary>
        public void SelectFolder( Imap4Folder folder )
        {
            if (m_server.Protocol == ServerProtocol.POP3)
                throw new MailServerException("0",
                    "-ERR POP3 protocol doesn't support the operation!");

            // The flags are reset before any check that can throw, so even a failed call leaves no
            // folder marked as selected.
            folderSelected = false;
            folderSelected2 = false;
            ewsPublicFolder = false;

            if (m_server.Protocol == ServerProtocol.ExchangeEWS || m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                currentFolderPath = folder.FullPath;
                folderName = folder.UID;
                ewsPublicFolder = folder.EWSPublicFolder;
                return;
            }

            int tag = NextCommandNumber();
            string sequence = string.Format("A{0}", tag.ToString("d4"));
            string serverpath = folder.ServerPath;

            // Same backslash doubling as in ExistFolder. The unescaped ServerPath is what gets
            // stored in folderName.
            if (escapeBackslashes)
                m_previousCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", sequence, serverpath.Replace("\\", "\\\\"));
            else
                m_previousCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", sequence, serverpath);
            
            Send(m_previousCommand);

            string flag = "";
            string untag = "";
            ReadResponse(sequence, ref flag, ref untag);
            if (string.Compare(flag, 0, "OK", 0, "OK".Length, true) != 0)
                throw new MailServerException("0", untag);

            currentFolderPath = folder.FullPath;
            folderName = folder.ServerPath;
        }
    }
}
