/*
 * Loads a COM compound-file storage into an in-memory tree. LoadElements walks the storage: each
 * child storage becomes a nested OleStorage, classed by its name prefix, and each stream becomes a
 * StreamEntry whose bytes are read at once. The attachment helpers read values from those streams
 * by property tag. GetFileName and GetDisplayName pick names. GetContent returns the attachment's
 * binary data, or for an embedded message builds a standalone compound file in memory from the
 * first child storage plus the root's named-property storage, which is why callers pass the root
 * node. The COM storage handle is held until Dispose, which also disposes child storages; nodes
 * made by Copy hold no handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace EAGetMail
{
    // for internal usage
    class OleStorage: IDisposable
    {
        /// <summary>
        /// Name as enumerated from the parent storage; FindStorage and RemoveByPrefix match against
        /// it ignoring case.
        /// </summary>
        String m_name = "";
        StorageCollection m_storages = new StorageCollection();
        StreamCollection m_streams = new StreamCollection();
        /// <summary>
        /// COM storage this node reads from and owns. It is null for nodes built by Copy and is
        /// released in Dispose.
        /// </summary>
        private SStorage.IStorage m_storage = null;
        /// <summary>
        /// Set by LoadElements when a child element's name starts with the embedded-message prefix.
        /// It switches GetFileName, GetContent and GetDisplayName to their embedded-message paths.
        /// </summary>
        private bool m_isEmbeddedMessage = false;
        private bool m_disposed = false;
        /// <summary>
        /// Kind of this node. Every stream loaded directly under it is given this type, and the
        /// type picks the header size StreamEntry uses when parsing a properties stream.
        /// </summary>
        private MailPriority2 m_type = MailPriority2.Root;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Tries the tags in fallback order and returns the first non-empty string. Only whole
        /// streams are consulted, through GetStringByTag, so an empty result means none of the tags
        /// has a string stream here.
        /// </summary>
        public String GetFileName()
        {
            // attachment
            String name = "";
            if (m_isEmbeddedMessage)
            {
                /* 0x3001 -> PR_DISPLAY_NAME */
                name = m_streams.GetStringByTag(PropertyTag.DisplayName);
                // For an embedded message, falls back to the subject held by the first child
                // storage. With neither value present the result is just ".msg".
                if (name.Length == 0 && m_storages.Count > 0)
                {
                    name = m_storages[0].m_streams.GetStringByTag(PropertyTag.Subject);
                }

                name = name + ".msg";
            }
            else
            {
                /* 0x3707 PR_ATTACH_LONG_FILENAME, 0x3704 PR_ATTACH_FILENAME, 0x3001 PR_DISPLAY_NAME */
                name = m_streams.GetStringByTag(PropertyTag.AttachLongFilename);
                if (name.Length == 0)
                {
                    name = m_streams.GetStringByTag(PropertyTag.AttachFilename);
                }

                if (name.Length == 0)
                {
                    name = m_streams.GetStringByTag(PropertyTag.DisplayName);
                }
            }

            return name;
        }

        /// <summary>
        /// Serialises the first child storage as a standalone compound file in a memory-backed
        /// ILockBytes and returns its bytes; with no child storage it returns an empty array. root
        /// must contain the named-property storage, otherwise an exception is thrown after the COM
        /// objects created so far are released in the finally block.
        /// </summary>
        byte[] BuildEmbeddedMessage( OleStorage root)
        {
            byte[] content = new byte[0];
            if (m_storages.Count == 0)
            {
                return content;
            }

            OleStorage embedded = m_storages[0];

            byte[] result;

            SStorage.IStorage target = null;
            SStorage.IStorage nameIdTarget = null;
            SStorage.IStorage nameIdSource = null;
            SStorage.ILockBytes lockBytes = null;
            try
            {
                // Passing true lets the HGLOBAL be freed when lockBytes is released, so the bytes
                // must be read out with ReadAt before the finally block runs.
                int hr = SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out lockBytes);
                hr = SStorage.StgCreateDocfileOnILockBytes(lockBytes, (SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.CREATE), 0, out target);
                // Copies the whole embedded storage first, then commits, so the copy is in the
                // docfile before further elements are added to it.
                embedded.m_storage.CopyTo(0, null, IntPtr.Zero, target);
                lockBytes.Flush();
                target.Commit(0);

                // The named-property mapping is taken from the root node rather than from the
                // embedded storage. A copy of the root's mapping storage is therefore placed in
                // the new file.
                nameIdTarget = target.CreateStorage("__nameid_version1.0", (SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.CREATE), 0, 0);
                OleStorage nameIdStorage = root.Storages.FindStorage("__nameid_version1.0");
                if (nameIdStorage ==  null)
                {
                    throw new Exception("No nameid storage found!");
                }

                nameIdSource = nameIdStorage.m_storage;
                nameIdSource.CopyTo(0, null, IntPtr.Zero, nameIdTarget);

                // Widens the properties stream header from the 24 bytes StreamEntry uses for an
                // embedded message to the 32 it uses for a root node. Bytes 0–23 are kept, 8 zero
                // bytes are inserted, and the records follow from offset 32. Example: 24 + 3×16 =
                // 72 bytes becomes 80, with records at 32, 48 and 64. The source is the stream
                // cached at load time, not the copy in target.
                byte[] properties = m_storages[0].m_streams.FindStream("__properties_version1.0").Data;
                byte[] newProperties = new byte[properties.Length + 8];
                Buffer.BlockCopy(properties, 0, newProperties, 0, 24);
                Buffer.BlockCopy(properties, 24, newProperties, 32, properties.Length - 24);

                // The copied stream is destroyed and recreated so the new stream holds exactly the
                // widened bytes and nothing of the old length.
                target.DestroyElement("__properties_version1.0");
                IStream stream = target.CreateStream("__properties_version1.0", SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, 0);
                stream.Write(newProperties, newProperties.Length, IntPtr.Zero);

                Marshal.ReleaseComObject(stream);
                // Commit and flush before Stat so that cbSize covers every write made above.
                target.Commit(0);
                lockBytes.Flush();

                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                // Flag 1 skips returning the element name; only the size is needed to allocate the
                // result buffer.
                lockBytes.Stat(out stat, 1);
                byte[] byResult = new byte[stat.cbSize];
                lockBytes.ReadAt(0, byResult, byResult.Length, null);
                result = byResult;
                content = result;
            }
            finally
            {
                if (nameIdTarget !=  null)
                {
                    Marshal.ReleaseComObject(nameIdTarget);
                }
                if (target !=  null)
                {
                    Marshal.ReleaseComObject(target);
                }
                if (lockBytes !=  null)
                {
                    Marshal.ReleaseComObject(lockBytes);
                }
            }

            return content;
        }

        /// <summary>
        /// Returns the attachment payload. For an embedded message this is a built .msg file;
        /// otherwise it is the binary data found by GetDataByTag, which is null rather than empty
        /// when no stream or record has the tag. root is used only on the embedded path.
        /// </summary>
        public byte[] GetContent(OleStorage root)
        {
            byte[] content = new byte[0];
            if (m_isEmbeddedMessage)
            {
                return BuildEmbeddedMessage(root);
            }

            content = m_streams.GetDataByTag(PropertyTag.AttachDataBinary); /* PR_ATTACH_DATA_OBJ */

            return content;
        }

        /// <summary>
        /// Returns the content id for ordinary attachments and an empty string for embedded
        /// messages.
        /// </summary>
        public String GetDisplayName()
        {
            if (!m_isEmbeddedMessage)
            {
                /* PR_ATTACH_CONTENT_ID */
                return m_streams.GetStringByTag(PropertyTag.AttachContentId);
            }

            return "";
        }

        /// <summary>
        /// Takes ownership of storage: the handle is kept, released on Dispose, and all children
        /// are loaded immediately.
        /// </summary>
        public OleStorage(String name, SStorage.IStorage storage, MailPriority2 type)
        {
            m_name = name;
            m_type = type;
            LoadElements(storage);
        }

        /// <summary>
        /// Builds a node with no COM storage and empty collections; used by Copy.
        /// </summary>
        OleStorage(String name, MailPriority2 type)
        {
            m_name = name;
            m_type = type;
        }

        /// <summary>
        /// Child storages are disposed only when called through Dispose(). This node's own COM
        /// handle is released in either case, and m_disposed makes repeat calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_storages.Dispose();
                }

                if (m_storage !=  null)
                {
                    Marshal.ReleaseComObject(m_storage);
                    m_storage = null;
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// Deep-copies the tree in memory. Each stream goes through StreamEntry.Copy and each child
        /// storage is copied recursively, but neither the copy nor any of its children holds a COM
        /// storage handle.
        /// </summary>
        public OleStorage Copy()
        {
            OleStorage copy = new OleStorage(m_name, m_type);

            for (int i = 0; i < Streams.Count; i++)
            {
                copy.Streams.Add(Streams[i].Copy());
            }

            for (int j = 0; j < Storages.Count; j++)
            {
                copy.Storages.Add(Storages[j].Copy());
            }

            return copy;
        }

        public MailPriority2 StorageType
        {
            get { return m_type; }
        }

        public String Name
        {
            get { return m_name; }
            set
            {
                m_name = value;
            }
        }

        public SStorage.IStorage Storage
        {
            get { return m_storage; }
        }

        public StorageCollection Storages
        {
            get { return m_storages; }
        }

        public StreamCollection Streams
        {
            get { return m_streams; }
        }

        /// <summary>
        /// Returns the live record collection of the first properties stream, so edits made through
        /// it are picked up by SaveProperties. When there is no such stream, a new empty collection
        /// attached to nothing is returned.
        /// </summary>
        public PropertyCollection GetProperties()
        {
            for (int i = 0; i < m_streams.Count; i++)
            {
                StreamEntry entry = m_streams[i];
                if (String.Compare(entry.Name, 0, "__properties_version1.0", 0, ("__properties_version1.0").Length, true) == 0)
                {
                    return entry.Properties;
                }
            }

            return new PropertyCollection();
        }

        /// <summary>
        /// Finds the first stream whose tag, parsed from its name, equals tag. Records inside the
        /// properties stream are not searched.
        /// </summary>
        public StreamEntry FindByTag(PropertyTag tag)
        {
            for (int i = 0; i < m_streams.Count; i++)
            {
                StreamEntry entry = m_streams[i];
                if (entry.Tag == tag)
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Re-serialises each properties stream's records into that stream's cached bytes; other
        /// streams return early inside SavePropertyRecords. Nothing is written back to the COM
        /// storage here.
        /// </summary>
        public void SaveProperties()
        {
            for (int i = 0; i < m_streams.Count; i++)
            {
                StreamEntry entry = m_streams[i];
                entry.SavePropertyRecords();
            }
        }

        /// <summary>
        /// Removes the property in both forms it can take: first the first stream with that tag,
        /// then the matching record in each properties stream.
        /// </summary>
        public void RemoveProperty(PropertyTag tag)
        {
            for (int i = 0; i < m_streams.Count; i++)
            {
                StreamEntry entry = m_streams[i];
                if (entry.Tag == tag)
                {
                    m_streams.RemoveAt(i);
                    break;
                }
            }

            for (int j = 0; j < m_streams.Count; j++)
            {
                StreamEntry entry = m_streams[j];
                if (String.Compare(entry.Name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) ==
                    0)
                {
                    entry.Properties.RemoveByTag(tag);
                }
            }
        }

        /// <summary>
        /// Opens the named child of this node's storage. The returned handle is owned by the child
        /// OleStorage that receives it.
        /// </summary>
        private SStorage.IStorage OpenSubStorage(String name)
        {

            SStorage.IStorage storage = m_storage.OpenStorage(name, IntPtr.Zero,
                                                  SStorage.STGM.SHARE_EXCLUSIVE,
                                                  IntPtr.Zero, 0);

            return storage;
        }

        /// <summary>
        /// Enumerates the direct children one at a time. Storage elements become nested OleStorage
        /// nodes, loaded recursively through the constructor, and stream elements become
        /// StreamEntry objects read in full.
        /// </summary>
        public void LoadElements(SStorage.IStorage storage)
        {
            m_storage = storage;

            SStorage.IEnumSTATSTG enumerator = null;
            try
            {
                m_storage.EnumElements(0, IntPtr.Zero, 0, out enumerator);

                while (true)
                {
                    uint fetched = 0;
                    System.Runtime.InteropServices.ComTypes.STATSTG[] stats = new System.Runtime.InteropServices.ComTypes.STATSTG[1] { new System.Runtime.InteropServices.ComTypes.STATSTG() };
                    enumerator.Next(1, stats, out fetched);
                    if (fetched != 1)
                    {
                        break;
                    }

                    // A child storage keeps this node's type unless its name prefix names a more
                    // specific kind; the prefixes are compared ignoring case.
                    MailPriority2 type = m_type;
                    String name = stats[0].pwcsName;

                    if (String.Compare(name, 0, "__attach_version1.0_#", 0, ("__attach_version1.0_#").Length, true) == 0)
                    {
                        type = MailPriority2.Attachment;
                    }
                    else if (String.Compare(name, 0, "__recip_version1.0_#", 0, ("__recip_version1.0_#").Length, true) == 0)
                    {
                        type = MailPriority2.Recipient;
                    }
                    else if (String.Compare(name, 0, "__substg1.0_3701000D", 0, ("__substg1.0_3701000D").Length, true) == 0)
                    {
                        type = MailPriority2.EmbeddedMessage;
                        m_isEmbeddedMessage = true;
                    }
                    else if (String.Compare(name, 0, "__nameid_version1.0", 0, ("__nameid_version1.0").Length, true) == 0)
                    {
                        type = MailPriority2.NameId;
                    }

                    // Under the STGTY values, element type 1 is a storage and 2 is a stream; any
                    // other kind is skipped.
                    switch (stats[0].type)
                    {
                        case 1:
                            {
                                OleStorage child =
                                    new OleStorage(name, OpenSubStorage(name), type);
                                m_storages.Add(child);
                                break;
                            }
                        case 2:
                            {
                                // The stream gets this node's type rather than the name-derived
                                // one, and StreamEntry uses that type to choose the header size of
                                // a properties stream.
                                StreamEntry entry = new StreamEntry(name, (int)stats[0].cbSize, storage, m_type);
                                m_streams.Add(entry);
                                break;
                            }
                    }
                }
            }
            finally
            {
                // The enumerator is released even when loading a child throws.
                if (enumerator !=  null)
                {
                    Marshal.ReleaseComObject(enumerator);
                }
            }
        }
    }
}
