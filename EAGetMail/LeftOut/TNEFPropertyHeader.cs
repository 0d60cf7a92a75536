using System;

namespace EAGetMail {

	/// <summary>
	/// Represents a strongly-typed structure that contains information about streams within TNEF objects.
	/// </summary>
		internal class PropertyEntry {

		/// <summary>
		/// Gets the data type of the data in the stream.
		/// </summary>
		public ResponseCode PropertyType {
			get {return m_type;}
		}


		/// <summary>
		/// Gets or sets the binary data of the stream.
		/// </summary>
		public byte[] Data {
			get {return m_data;}
			// Copies into the existing 8-byte buffer instead of replacing it. The value must hold
			// at least 8 bytes or BlockCopy throws, and bytes past the eighth are ignored.
			set {Buffer.BlockCopy(value, 0, m_data, 0, m_data.Length);}
		}
	

		/// <summary>
		/// Writes a 32-bit value to the start of the data.
		/// </summary>
		/// <param name="attachSize"></param>
		public void SetInt32(int attachSize) {
			// Writes only bytes 0-3 in BitConverter's byte order; bytes 4-7 keep their previous
			// content.
			byte[] pad = BitConverter.GetBytes(attachSize);

			Buffer.BlockCopy(pad, 0, m_data, 0, pad.Length);
		}


		/// <summary>
		/// Writes a 64-bit value to the start of the data.
		/// </summary>
		/// <param name="attachSize"></param>
		public void SetInt64(long attachSize) {
			byte[] pad = BitConverter.GetBytes(attachSize);

			Buffer.BlockCopy(pad, 0, m_data, 0, pad.Length);
		}


		/// <summary>
		/// Gets the integer value of the attachment stream.
		/// </summary>
		public int IntValue {
			get {
				// Code2 reads 2 bytes and sign-extends them. Any type not listed yields 0.
				switch(m_type) 
				{
					case ResponseCode.Code2:
						return (int)BitConverter.ToInt16(m_data, 0);
					case ResponseCode.Code3:
						return (int)BitConverter.ToInt32(m_data, 0);
					case ResponseCode.Code11:
						return (int)BitConverter.ToInt32(m_data, 0);
					default:
						return 0;
				}
			}
		}


		/// <summary>
		/// Gets the creation date of a property.
		/// </summary>
		public DateTime FileTimeValue {
			get {
				// Returns the current local time when the type is not Code64, when the value is
				// zero, or when FromFileTimeUtc rejects it as out of range.
				if (m_type == ResponseCode.Code64) {
					Int64 iTicks = BitConverter.ToInt64(m_data, 0);
					if (iTicks != 0) {
						try {
							DateTime dateFromFile = DateTime.FromFileTimeUtc(iTicks);
						
							return dateFromFile;
						}
						catch (Exception) {}
					}
				}
			
				// Return default
				return DateTime.Now;
			}
		}


		/// <summary>
		/// Gets the tag of the stream.
		/// </summary>
		public PropertyTag Tag {
			get {return m_tag;}
		}


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="buff"></param>
		public PropertyEntry(byte[] buff) {
			// Expects at least 16 bytes. Bytes 0-1 are the type, bytes 2-3 are the tag, bytes 0-7
			// are kept as the header and bytes 8-15 as the data.
			m_tag = (PropertyTag)BitConverter.ToUInt16(buff, 2);
			m_type = (ResponseCode)BitConverter.ToUInt16(buff, 0);

			m_header = new byte[8];

			Buffer.BlockCopy(buff, 0, m_header, 0, m_header.Length);

			m_data = new byte[8];

			Buffer.BlockCopy(buff, 8, m_data, 0, m_data.Length);
		}


		/// <summary>
		/// Copies the header and the data into a new byte array.
		/// </summary>
		public byte[] ToBytes() {
			// Always 16 bytes, because both the header and the data are fixed at 8.
			byte[] buffer = new byte[m_header.Length + m_data.Length];
			Buffer.BlockCopy(m_header, 0,  buffer, 0, m_header.Length);
			Buffer.BlockCopy(m_data, 0, buffer, m_header.Length, m_data.Length);

			return buffer;
		}

		private PropertyTag m_tag;
		private byte[] m_data;
		private byte[] m_header;
		private ResponseCode m_type;

	}

}
