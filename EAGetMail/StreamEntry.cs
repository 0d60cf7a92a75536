/*
 * Holds one stream of a compound-file storage in memory, read either from the COM storage or from
 * a byte array. The stream name is parsed for a property tag and value type. A stream named as the
 * properties stream is split into 16-byte PropertyRecord entries after a header whose size depends
 * on the entry type: 8 bytes for recipients and attachments, 24 for an embedded message, and 32
 * otherwise. Record edits made through Properties reach the byte data only when
 * SavePropertyRecords runs. Setting Data reparses the bytes and replaces the Properties
 * collection.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace EAGetMail
{
    class StreamEntry
    {

        /// <summary>
        /// Tag and value type parsed from the name by ParseName; both stay at their zero defaults
        /// for names without the tagged prefix.
        /// </summary>
        private PropertyTag m_tag;
        private byte[] m_data;
        private int m_size = 0;
        private PropertyCollection m_properties = new PropertyCollection();
        private ErrorCode m_valueType;
        private MailPriority2 m_entryType = MailPriority2.Root;
        private String m_name = "";

        public PropertyCollection Properties
        {
            get { return m_properties; }
        }

        /// <summary>
        /// Deep copy through the byte-array constructor, which reparses the name and records from
        /// the copied bytes. Record edits not yet saved with SavePropertyRecords are not carried
        /// over.
        /// </summary>
        public StreamEntry Copy()
        {
            StreamEntry copy = new StreamEntry(m_name, m_data, m_entryType);
            return copy;
        }

        public ErrorCode ValueType
        {
            get { return m_valueType; }
        }

        public MailPriority2 EntryType
        {
            get { return m_entryType; }
        }

        public String Name
        {
            get { return m_name; }
            set
            {
                m_name = value;
            }
        }

        public int Size
        {
            get { return m_size; }
        }

        public byte[] Data
        {
            get { return m_data; }
            // Replaces the contents with a copy of value and rebuilds Properties from it,
            // discarding the previous record objects.
            set
            {
                m_size = value.Length;
                m_data = new byte[value.Length];
                Buffer.BlockCopy(value, 0, m_data, 0, value.Length);
                ParseName();
                LoadPropertyRecords();
            }
        }

        public PropertyTag Tag
        {
            get { return m_tag; }
            set
            {
                m_tag = value;
            }

        }

        /// <summary>
        /// Reads from the start of the cached bytes, so PT_I2 needs at least 2 bytes and the other
        /// two types need 4. Any other type reads as 0 and is not written.
        /// </summary>
        public int IntValue
        {
            get
            {
                switch (m_valueType)
                {
                    case ErrorCode.PT_I2:
                        return BitConverter.ToInt16(m_data, 0);
                    case ErrorCode.PT_LONG:
                        return BitConverter.ToInt32(m_data, 0);
                    case ErrorCode.PT_BOOLEAN:
                        return BitConverter.ToInt32(m_data, 0);
                    default:
                        return 0;
                }
            }
            // Writes in place, so Size and the array length stay the same. A PT_I2 value is
            // truncated to 16 bits; for example, 70000 is stored as 4464.
            set
            {
                switch (m_valueType)
                {
                    case ErrorCode.PT_I2:
                        byte[] shortBytes = BitConverter.GetBytes((short)value);
                        Buffer.BlockCopy(shortBytes, 0, m_data, 0, shortBytes.Length);
                        break;
                    case ErrorCode.PT_LONG:
                        byte[] intBytes = BitConverter.GetBytes(value);
                        Buffer.BlockCopy(intBytes, 0, m_data, 0, intBytes.Length);
                        break;
                    case ErrorCode.PT_BOOLEAN:
                        byte[] otherBytes = BitConverter.GetBytes(value);
                        Buffer.BlockCopy(otherBytes, 0, m_data, 0, otherBytes.Length);
                        break;
                }
            }
        }

        public String StringValue
        {
            // The whole buffer is decoded, so any trailing zero bytes in the stream become
            // characters of the string. PT_BINARY data is decoded as UTF-16.
            get
            {
                switch (m_valueType)
                {
                    case ErrorCode.PT_UNICODE:
                        return Encoding.Unicode.GetString(m_data);
                    case ErrorCode.PT_STRING8:
                        return Encoding.UTF8.GetString(m_data);
                    case ErrorCode.PT_BINARY:
                        return Encoding.Unicode.GetString(m_data);
                    default:
                        return "";
                }
            }
            // Only the two text types replace the bytes; for other types the data is kept and
            // m_size is reset to its length. Properties is not rebuilt here.
            set
            {
                switch (m_valueType)
                {
                    case ErrorCode.PT_UNICODE:
                        m_data = Encoding.Unicode.GetBytes(value);
                        break;
                    case ErrorCode.PT_STRING8:
                        m_data = Encoding.UTF8.GetBytes(value);
                        break;
                }

                m_size = m_data.Length;
            }
        }

        /// <summary>
        /// Copies data, so later changes to the caller's array do not reach this entry.
        /// </summary>
        public StreamEntry(String name, byte[] data, MailPriority2 type)
        {
            m_name = name;
            m_size = data.Length;
            m_entryType = type;
            m_data = new byte[data.Length];
            Buffer.BlockCopy(data, 0, m_data, 0, data.Length);
            ParseName();
            LoadPropertyRecords();
        }

        /// <summary>
        /// Reads size bytes from the named stream of storage, opened with only the share-exclusive
        /// flag. The stream is released before returning, even when parsing throws.
        /// </summary>
        public StreamEntry(String name, int size, SStorage.IStorage storage, MailPriority2 type)
        {
            IStream stream = null;
            m_name = name;
            m_size = size;
            m_entryType = type;

            try
            {
                stream = storage.OpenStream(name, IntPtr.Zero, SStorage.STGM.SHARE_EXCLUSIVE,
                    0);
                m_data = new byte[size];
                stream.Read(m_data, m_data.Length, IntPtr.Zero);
                ParseName();
                LoadPropertyRecords();
            }
            finally
            {
                if (stream !=  null)
                {
                    Marshal.ReleaseComObject(stream);
                }
            }
        }

        /// <summary>
        /// For a name such as "__substg1.0_1234ABCD", characters 12–15 give the tag (0x1234) and
        /// characters 16–19 the value type (0xABCD), both read as hex. A part that is not hex falls
        /// back to PT_UNSPECIFIED or tag 0. Names without the prefix, or shorter than 20
        /// characters, leave both unchanged.
        /// </summary>
        private void ParseName()
        {
            if (0 == String.Compare(m_name, 0, "__substg1.0_", 0, ("__substg1.0_").Length, true) && m_name.Length >= 20)
            {
                try
                {
                    m_valueType = (ErrorCode)UInt16.Parse(m_name.Substring(16, 4), System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                    m_valueType = ErrorCode.PT_UNSPECIFIED;
                }

                try
                {
                    m_tag = (PropertyTag)UInt16.Parse(m_name.Substring(12, 4), System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                    m_tag = (PropertyTag)0;
                }
            }
        }

        /// <summary>
        /// Acts only on a properties stream whose header is at least 24 bytes, that is, any entry
        /// type except Recipient and Attachment. It writes count at offsets 8 and 16 in
        /// BitConverter's byte order. Only the cached bytes change; Properties is unaffected.
        /// </summary>
        public void SetRecipientCount(int count)
        {
            if (0 != String.Compare(m_name, 0, "__properties_version1.0", 0, ("__properties_version1.0").Length, true))
            {
                return;
            }

            int headerSize = 32;
            if (m_entryType == MailPriority2.Recipient || m_entryType == MailPriority2.Attachment)
            {
                headerSize = 8;
            }
            else if (m_entryType == MailPriority2.EmbeddedMessage)
            {
                headerSize = 24;
            }

            if (headerSize < 24)
            {
                return;
            }

            byte[] bytes = BitConverter.GetBytes(count);
            Buffer.BlockCopy(bytes, 0, m_data, 8, bytes.Length);
            Buffer.BlockCopy(bytes, 0, m_data, 16, bytes.Length);
        }

        /// <summary>
        /// Follows the same rules as SetRecipientCount but writes count at offsets 12 and 20.
        /// </summary>
        public void SetAttachmentCount(int count)
        {
            if (0 != String.Compare(m_name, 0, "__properties_version1.0", 0, ("__properties_version1.0").Length, true))
            {
                return;
            }

            int headerSize = 32;
            if (m_entryType == MailPriority2.Recipient || m_entryType == MailPriority2.Attachment)
            {
                headerSize = 8;
            }
            else if (m_entryType == MailPriority2.EmbeddedMessage)
            {
                headerSize = 24;
            }

            if (headerSize < 24)
            {
                return;
            }

            byte[] bytes = BitConverter.GetBytes(count);
            Buffer.BlockCopy(bytes, 0, m_data, 12, bytes.Length);
            Buffer.BlockCopy(bytes, 0, m_data, 20, bytes.Length);
        }

        // format data
        private void LoadPropertyRecords()
        {
            // Streams other than the properties stream return here and keep their existing
            // collection, which is empty.
            if (0 != String.Compare(m_name, 0, "__properties_version1.0", 0, ("__properties_version1.0").Length, true))
            {
                return;
            }

            int headerSize = 32;
            if (m_entryType == MailPriority2.Recipient || m_entryType == MailPriority2.Attachment)
            {
                headerSize = 8;
            }
            else if (m_entryType == MailPriority2.EmbeddedMessage)
            {
                headerSize = 24;
            }

            byte[] data = m_data;

            // Integer division drops a trailing partial record, and a stream shorter than its
            // header gives a non-positive count and no records. Example: 80 bytes with a 32-byte
            // header gives 3 records, at offsets 32, 48 and 64.
            int recordCount = (data.Length - headerSize)/16;

            m_properties = new PropertyCollection();

            for (int i = 0; i < recordCount; i++)
            {
                byte[] recordBytes = new byte[16];
                Buffer.BlockCopy(data, headerSize + i*16, recordBytes, 0, recordBytes.Length);
                PropertyRecord record = new PropertyRecord(recordBytes);
                m_properties.Add(record);
            }
        }

        public void SavePropertyRecords()
        {
            if (0 != String.Compare(m_name, 0, "__properties_version1.0", 0, ("__properties_version1.0").Length, true))
            {
                return;
            }

            int headerSize = 32;
            if (m_entryType == MailPriority2.Recipient || m_entryType == MailPriority2.Attachment)
            {
                headerSize = 8;
            }
            else if (m_entryType == MailPriority2.EmbeddedMessage)
            {
                headerSize = 24;
            }
            // Rebuilds the stream as the original header followed by one 16-byte block per current
            // record, so its length follows the record count. m_data must hold at least headerSize
            // bytes for the header copy.
            byte[] buffer = new Byte[headerSize + m_properties.Count * 16];

            Buffer.BlockCopy(m_data, 0, buffer, 0, headerSize);

            for (int i = 0; i < m_properties.Count; i++)
            {
                Buffer.BlockCopy(m_properties[i].ToBytes(), 0, buffer, 16 * i + headerSize, 16);
            }

            m_data = buffer;
        }
    }
}
