using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EAGetMail {

	/// <summary>
	/// Represents a property within the TNEF file stream.
	/// </summary>
		internal class StreamElement {
		
		/// <summary>
		/// Creates a new copy of the TNEFProperty.
		/// </summary>
		/// <returns></returns>
		public StreamElement Copy() {
			// The copy re-parses entries from m_data and re-derives the tag from the name. Unsaved
			// Properties changes and a Tag set through the setter are therefore not carried over;
			// call WriteEntries first.
			StreamElement property = new StreamElement(m_name, m_data, m_storageType);
			
			return property;
		}
		
		
		/// <summary>
		/// Gets the data type of the property.
		/// </summary>
		public ResponseCode PropertyType {
			get {return m_objectType;}
		}
		
		
		/// <summary>
		/// Gets the storage type of the property.
		/// </summary>
		public SecurityLevel Kind {
			get {return m_storageType;}
		}
		
		/// <summary>
		/// Gets the name of the property.
		/// </summary>
		public string Name {
			get {return m_name;}
			// Changing the name does not re-derive PropertyType or Tag. That only happens in a
			// constructor or when Data is assigned.
			set {m_name = value;}
		}
		
		/// <summary>
		/// Gets the size of the property data stream.
		/// </summary>
		public int Size {
			get {return m_size;}
		}
		
		
		/// <summary>
		/// Gets or sets the data of the property.
		/// </summary>
		public byte[] Data {
			get {return m_data;}
			set {
				m_size = value.Length;
				m_data = new byte[value.Length];
				Buffer.BlockCopy(value, 0, m_data, 0, value.Length);
				
				OnSetTag();
				// Replacing the data discards the previous entry list and parses a new one from
				// the copied bytes.
				m_oProperties = new PropertyEntryCollection();
				OnCreatePropertiesEntries();
			}
		}
		
		
		/// <summary>
		/// Gets or sets the TNEFUniqueTag of the property.
		/// </summary>
		public PropertyTag Tag {
			get {return m_tnefUniqueTag;}
			set {m_tnefUniqueTag = value;}
		}
		
		
		/// <summary>
		/// Gets or sets the Int32 value of the stream.
		/// </summary>
		public int IntValue {
			get {
				// Reads from offset 0. m_data must hold at least 2 bytes for Code2 and 4 for Code3
				// and Code11, or BitConverter throws. Any other type reads as 0.
				switch (m_objectType) {
					case ResponseCode.Code2 :
						return (int)BitConverter.ToInt16(m_data, 0);
					case ResponseCode.Code3 :
						return (int)BitConverter.ToInt32(m_data, 0);
					case ResponseCode.Code11 :
						return (int)BitConverter.ToInt32(m_data, 0);
					default :
						return 0;
				}
			}
			set {
				// Writes in place without resizing. Code2 truncates the value to 16 bits, and
				// other types leave the data untouched.
				switch (m_objectType) {
					case ResponseCode.Code2 :
						byte[] buffx = BitConverter.GetBytes((Int16)value);
						
						Buffer.BlockCopy(buffx, 0, m_data, 0, buffx.Length);
						break;
					case ResponseCode.Code3 :
						byte[] buffg = BitConverter.GetBytes(value);
						
						Buffer.BlockCopy(buffg, 0, m_data, 0, buffg.Length);
						break;
					case ResponseCode.Code11 :
						byte[] buffk = BitConverter.GetBytes(value);
						
						Buffer.BlockCopy(buffk, 0, m_data, 0, buffk.Length);
						break;
				}
			}
		}
		
		
		/// <summary>
		/// Gets or sets the string value of the stream.
		/// </summary>
		public string StringValue {
			get {
				switch (m_objectType) {
					case ResponseCode.Code31 :
						return UnicodeEncoding.Unicode.GetString(m_data, 0, m_data.Length);
					case ResponseCode.Code30 :
						return UnicodeEncoding.UTF8.GetString(m_data, 0, m_data.Length);
					case ResponseCode.Code258 :
						return UnicodeEncoding.Unicode.GetString(m_data, 0, m_data.Length);
					default :
						return "";
				}
			}
			set {
				// Only Code31 (UTF-16) and Code30 (UTF-8) are written; for any other type m_data
				// keeps its bytes. Entries are not re-parsed after this.
				switch (m_objectType) {
					case ResponseCode.Code31 :
						m_data = UnicodeEncoding.Unicode.GetBytes(value);
						break;
					case ResponseCode.Code30 :
						m_data = UnicodeEncoding.UTF8.GetBytes(value);
						break;
				}

				m_size = m_data.Length;
			}
		}

		private PropertyTag m_tnefUniqueTag;
		private byte[] m_data;
		private int m_size;
		private ResponseCode m_objectType;
		private SecurityLevel m_storageType = SecurityLevel.Kind2;
		private string m_name = "";
		private PropertyEntryCollection m_oProperties = new PropertyEntryCollection();
		
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name of the property.</param>
		/// <param name="buffer">The data of the property.</param>
		/// <param name="type">The type of property.</param>
		public StreamElement(string name, byte[] buffer, SecurityLevel type) {
			m_name = name;
			m_size = buffer.Length;
			m_storageType = type;

			m_data = new byte[buffer.Length];
			Buffer.BlockCopy(buffer, 0, m_data, 0, buffer.Length);
		
			OnSetTag();
			OnCreatePropertiesEntries();
		}
		
		
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name of the property.</param>
		/// <param name="size">The size of the property.</param>
		/// <param name="storage">The storage of the property.</param>
		/// <param name="type">The type of property.</param>
		public StreamElement(string name, int size, SStorage.IStorage storage, SecurityLevel type) {
			ComTypes.IStream propertyStream = null;

			m_name = name;
			m_size = size;
			m_storageType = type;

			// Read the stream from the storage
			try {
				// The stream is opened exclusively and released in the finally block even when
				// reading fails.
				propertyStream = storage.OpenStream(name, IntPtr.Zero, (SStorage.STGM)SStorage.STGM.SHARE_EXCLUSIVE, 0);

				m_data = new byte[size];
				propertyStream.Read(m_data, m_data.Length, IntPtr.Zero);

				OnSetTag();
				OnCreatePropertiesEntries();
			}
			finally {
				if (propertyStream != null)
					System.Runtime.InteropServices.Marshal.ReleaseComObject(propertyStream);
			}
		}


		/// <summary>
		/// Sets the property tag from the stream name.
		/// </summary>
		private void OnSetTag() {
			// The length check guards both Substring calls. A name that fails it keeps whatever
			// type and tag were held before.
			if ((string.Compare(m_name, 0, "__substg1.0_", 0, "__substg1.0_".Length, true) == 0) && (m_name.Length >= 20)) {
				try {
					// Stream names have the form "__substg1.0_TTTTYYYY", with four hex digits of
					// tag at 12 to 15 and four of type at 16 to 19. "__substg1.0_1234ABCD" yields
					// tag 0x1234 and type 0xABCD. Unparsable digits fall back to Code0 and tag 0.
					m_objectType = (ResponseCode)ushort.Parse(m_name.Substring(16, 4), System.Globalization.NumberStyles.HexNumber);
				} catch (Exception) {
					m_objectType = ResponseCode.Code0;
				}
				try {                                                                           
					m_tnefUniqueTag = (PropertyTag)ushort.Parse(m_name.Substring(12, 4), System.Globalization.NumberStyles.HexNumber);
				} catch (Exception) {
					m_tnefUniqueTag = 0;
				}

			}
		}


		/// <summary>
		/// Sets the attachment data property.
		/// </summary>
		/// <param name="attachSize"></param>
		public void SetEntryCountAt8(int attachSize) {
			if (string.Compare(m_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0)
				return;

			int startPos = 32;

			if ((m_storageType == SecurityLevel.Kind4) || (m_storageType == SecurityLevel.Kind3)) {
				startPos = 8;
			}
			else if (m_storageType == SecurityLevel.Kind5) {
				startPos = 24;
			}

			// Only the 24- and 32-byte headers carry these count slots. The 8-byte header has no
			// room for offsets 8 to 19.
			if (startPos < 24)
				return;

			byte[] buffer = BitConverter.GetBytes(attachSize);

			// The same value goes into two slots, at 8 and 16, so m_data must be at least 20 bytes
			// long.
			Buffer.BlockCopy(buffer, 0, m_data, 8, buffer.Length);
			Buffer.BlockCopy(buffer, 0, m_data, 16, buffer.Length);
		}


		/// <summary>
		/// Sets the attachment data property.
		/// </summary>
		/// <param name="attachSize"></param>
		public void SetEntryCountAt12(int attachSize) {
			if (string.Compare(m_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0)
				return;

			int startPos = 32;

			if ((m_storageType == SecurityLevel.Kind4) || (m_storageType == SecurityLevel.Kind3)) {
				startPos = 8;
			}
			else if (m_storageType == SecurityLevel.Kind5) {
				startPos = 24;
			}

			if (startPos < 24)
				return;

			byte[] buffer = BitConverter.GetBytes(attachSize);

			// Same as SetEntryCountAt8 but with slots at 12 and 20, so m_data needs 24 bytes.
			Buffer.BlockCopy(buffer, 0, m_data, 12, buffer.Length);
			Buffer.BlockCopy(buffer, 0, m_data, 20, buffer.Length);
		}


		/// <summary>
		/// Creates the properties entries.
		/// </summary>
		private void OnCreatePropertiesEntries() {
			if (string.Compare(m_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0)
				return;

			// The header size depends on the storage kind: 8 for Kind3 and Kind4, 24 for Kind5, 32
			// otherwise. SetEntryCountAt8, SetEntryCountAt12 and WriteEntries repeat this table
			// and must stay in step with it.
			int startPos = 32;

			if ((m_storageType == SecurityLevel.Kind4) || (m_storageType == SecurityLevel.Kind3)) {
				startPos = 8;
			}
			else if (m_storageType == SecurityLevel.Kind5) {
				startPos = 24;
			}

			byte[] propertyStream = m_data;
			// Entries are fixed 16-byte records after a header of startPos bytes, so 32 + 3 * 16 =
			// 80 bytes gives three entries. A trailing remainder under 16 bytes is ignored, and
			// data shorter than the header yields no entries.
			int entries = (propertyStream.Length - startPos) / 16;
			for (int i = 0; i < entries; i++) {
				byte[] buffer = new byte[16];
				Buffer.BlockCopy(propertyStream, startPos + (i * 16), buffer, 0, buffer.Length);
				PropertyEntry tnefProperty = new PropertyEntry(buffer);
				m_oProperties.Add(tnefProperty);
			}
		}


		/// <summary>
		/// Prepares the properties stream to be saved.
		/// </summary>
		public void WriteEntries() {
			if (string.Compare(m_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0)
				return;

			int startPos = 32;

			if ((m_storageType == SecurityLevel.Kind4) || (m_storageType == SecurityLevel.Kind3)) {
				startPos = 8;
			}
			else if (m_storageType == SecurityLevel.Kind5) {
				startPos = 24;
			}

			// Rebuilds m_data as the original header plus the current entry list. Entries added or
			// removed through Properties reach Data only after this call. m_size is not updated
			// here.
			byte[] finalBuffer = new byte[startPos + (m_oProperties.Count * 16)];
			Buffer.BlockCopy(m_data, 0,  finalBuffer, 0, startPos);

			for (int i = 0; i < m_oProperties.Count; i++) {
				Buffer.BlockCopy(m_oProperties[i].ToBytes(), 0, finalBuffer, startPos + (16 * i), 16);
			}
			m_data = finalBuffer;
		}


		/// <summary>
		/// Gets the TNEFProperties from the data in the property.
		/// </summary>
		public PropertyEntryCollection Properties {
			get {return m_oProperties;}
		}
	}

}
