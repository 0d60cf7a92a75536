/*
 * Models one 16-byte entry of a properties stream. Bytes 0–1 hold the value type and bytes 2–3 the
 * tag. The first 8 bytes are kept as the header and the last 8 as the value, and ToBytes joins
 * them back in the same layout.
 */
using System;
using System.Text;

namespace EAGetMail
{
    // for internal usage
    class PropertyRecord
    {
        private ErrorCode m_type;
        private PropertyTag m_tag;
        private byte[] m_data;
        private byte[] m_header;

        public ErrorCode PropertyType
        {
            get { return m_type; }
        }

        public byte[] Data
        {
            get { return m_data; }
            set
            {
                // Copies exactly 8 bytes into the existing buffer. value must therefore have at
                // least 8 bytes, and any bytes beyond the eighth are ignored.
                Buffer.BlockCopy(value, 0, m_data, 0, m_data.Length);
            }
        } 

        /// <summary>
        /// Overwrites only the first 4 value bytes; bytes 4–7 keep their old contents.
        /// </summary>
        public void SetInt(int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Buffer.BlockCopy(bytes, 0, m_data, 0, bytes.Length);
        }

        /// <summary>
        /// Booleans are read as a 32-bit integer. Any type other than the three listed reads as 0.
        /// </summary>
        public int IntValue
        {
            get
            {
                switch (m_type)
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
        }

        public PropertyTag Tag
        {
            get { return m_tag; }
        }

        public PropertyRecord(byte[] record)
        {
            m_tag = (PropertyTag)BitConverter.ToUInt16(record, 2);
            m_type = (ErrorCode)BitConverter.ToUInt16(record, 0);

            m_header = new byte[8];
            Buffer.BlockCopy(record, 0, m_header, 0, m_header.Length);

            m_data = new byte[8];
            Buffer.BlockCopy(record, 8, m_data, 0, m_data.Length);
        }

        public byte[] ToBytes()
        {
            byte[] bytes = new byte[m_header.Length + m_data.Length];
            Buffer.BlockCopy(m_header, 0, bytes, 0, m_header.Length);
            Buffer.BlockCopy(m_data, 0, bytes, m_header.Length, m_data.Length);
            return bytes;
        }
    }
}
