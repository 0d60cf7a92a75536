using System;

namespace EAGetMail {
	// TNEFStream
	internal class StorageNode: IDisposable {

		// Instance members
		private string m_name = "";
		private AttachmentCollection m_oEmbeddedStreams = new AttachmentCollection();
		private StreamElementCollection m_oProperties = new StreamElementCollection();
		/// <summary>
		/// Set only by LoadElements, so it stays null for nodes made by Copy; Dispose checks for
		/// null before releasing.
		/// </summary>
		private SStorage.IStorage m_oStorage;
		private SecurityLevel m_storageType = SecurityLevel.Kind2;

		// Constructor
		public StorageNode(string name, SStorage.IStorage storage, SecurityLevel type) {
			m_name = name;
			m_storageType = type;

			// Loading is eager and recursive: every sub-storage below this one is opened and
			// enumerated here.
			LoadElements(storage);
		}


		// Constructor
		private StorageNode(string name, SecurityLevel type) {
			m_name = name;
			m_storageType = type;
		}


		/// <summary>
		/// Creates and returns a new copy of the TNEFStream with the same properties.
		/// </summary>
		/// <returns></returns>
		public StorageNode Copy() {
			// The private constructor attaches no storage, so the copy holds no COM reference of
			// its own and m_bMessage stays false.
			StorageNode stream = new StorageNode(m_name, m_storageType);

			// Copy properties
			for (int i = 0; i < this.Properties.Count; i++)
				stream.Properties.Add(this.Properties[i].Copy());

			// Copy embedded streams
			for (int i = 0; i < this.Attachments.Count; i++)
				stream.Attachments.Add(this.Attachments[i].Copy());

			return stream;
		}


		/// <summary>
		/// Gets the type of the stream.
		/// </summary>
		public SecurityLevel Kind {
			get {return m_storageType;}
		}


		/// <summary>
		/// Gets or sets the name of the stream.
		/// </summary>
		public string Name {
			get {return m_name;}
			set {m_name = value;}
		}


		/// <summary>
		/// Gets the underlying structured storage object.
		/// </summary>
		public SStorage.IStorage Storage {
			get {return m_oStorage;}
		}


		/// <summary>
		/// Gets a sub-streams in the stream.
		/// </summary>
		public AttachmentCollection Attachments {
			get {return m_oEmbeddedStreams;}
		}


		/// <summary>
		/// Gets a list of properties in the stream.
		/// </summary>
		public StreamElementCollection Properties {
			get {return m_oProperties;}
		}


		/// <summary>
		/// Gets the properties stream.
		/// </summary>
		/// <returns></returns>
		public PropertyEntryCollection GetPropertyStore() {
			for (int i = 0; i < m_oProperties.Count; i++) {
				StreamElement tnefProperty = m_oProperties[i];
				// Case-insensitive prefix match; the first such stream wins. An empty collection
				// is returned instead of null when none exists.
				if (string.Compare(tnefProperty.Name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) == 0) {
					return tnefProperty.Properties;
				}
			}

			// Not found
			return new PropertyEntryCollection();
		}


		/// <summary>
		/// Returns the first data stream.
		/// </summary>
		/// <param name="streamTag"></param>
		/// <returns></returns>
		public StreamElement FindProperty(PropertyTag streamTag) {
			for (int i = 0; i < m_oProperties.Count; i++) {
				StreamElement tnefProperty = m_oProperties[i];
				if (tnefProperty.Tag == streamTag) {
					return tnefProperty;
				}
			}

			// Not found
			return null;
		}


		/// <summary>
		/// Rewrites the property entries of all streams in the properties list.
		/// </summary>
		public void SyncProperties() {
			for (int i = 0; i < m_oProperties.Count; i++) {
				StreamElement tnefProperty = m_oProperties[i];
				tnefProperty.WriteEntries();
			}
		}


		/// <summary>
		/// Removes the a stream with the specified tag from the list of properties.
		/// </summary>
		/// <param name="streamTag"></param>
		public void RemoveProperty(PropertyTag streamTag) {
			// Drops only the first stream with the tag, then strips that tag from the index of
			// every properties stream (the first matching entry in each).
			for (int i = 0; i < m_oProperties.Count; i++) {
				StreamElement tnefProperty = m_oProperties[i];
				if (tnefProperty.Tag == streamTag) {
					m_oProperties.RemoveAt(i);
					break;
				}
			}


			// Cleanup the property index in the properties stream
			for (int i = 0; i < m_oProperties.Count; i++) {
				StreamElement tnefProperty = m_oProperties[i];
				if (string.Compare(tnefProperty.Name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) == 0) {
					tnefProperty.Properties.RemoveByTag(streamTag);
				}
			}
		}


		private SStorage.IStorage GetSubStorage(string name) {
			// Child storages are opened with exclusive sharing and released when that child is
			// disposed.
			return m_oStorage.OpenStorage(name, IntPtr.Zero, SStorage.STGM.SHARE_EXCLUSIVE, IntPtr.Zero, 0);
		}


		/// <summary>
		/// Loads all of the streams from the file.
		/// </summary>
		/// <param name="storage"></param>
		public void LoadElements(SStorage.IStorage storage) {
			m_oStorage = storage;

			SStorage.IEnumSTATSTG enumStat = null;

			try {
				// Create a stat enumerator
				m_oStorage.EnumElements(0, IntPtr.Zero, 0, out enumStat);

				// Iterate through the stats enumerator
				while (true) {
					uint elementsReturned;
					ComTypes.STATSTG[] stat = new ComTypes.STATSTG[1];

					// Enumerates one element per call; fewer than one returned marks the end.
					enumStat.Next(1, stat, out elementsReturned);

					if (elementsReturned != 1)
						break;

					// A sub-storage inherits this node's type unless its name starts with one of
					// the prefixes below (case-insensitive).
					SecurityLevel storageType = m_storageType;
					ComTypes.STATSTG oSTATSTG = stat[0];
					String name = oSTATSTG.pwcsName;
					if (string.Compare(name, 0, "__attach_version1.0_#", 0, "__attach_version1.0_#".Length, true) == 0) {
						storageType = SecurityLevel.Kind3;
					} else if (string.Compare(name, 0, "__recip_version1.0_#", 0, "__recip_version1.0_#".Length, true) == 0) {
						storageType = SecurityLevel.Kind4;
					} else if (string.Compare(name, 0, "__substg1.0_3701000D", 0, "__substg1.0_3701000D".Length, true) == 0) {
						storageType = SecurityLevel.Kind5;
						// Finding this child marks the node as holding an embedded message, which
						// changes GetFileName, GetData and GetBodyText.
						m_bMessage = true;
					} else if (string.Compare(name, 0, "__nameid_version1.0", 0, "__nameid_version1.0".Length, true) == 0) {
						storageType = SecurityLevel.Kind1;
					}


					// STATSTG type 1 is a storage and 2 is a stream; other element types are
					// skipped.
					switch (oSTATSTG.type) {
						case 1 :
							StorageNode oStream = new StorageNode(name, GetSubStorage(name), storageType);
							m_oEmbeddedStreams.Add(oStream);
							break;
						case 2 :
							// Streams take this node's own type; the name-derived type applies
							// only to sub-storages. The size is narrowed to int.
							StreamElement property = new StreamElement(name, (int)oSTATSTG.cbSize, storage, m_storageType);
							m_oProperties.Add(property);
							break;
					}
				}
			}
			finally {
				// Only the enumerator is released here; m_oStorage stays owned by this node until
				// Dispose.
				if (enumStat != null)
					System.Runtime.InteropServices.Marshal.ReleaseComObject(enumStat);
			}
		}
		/// <summary>
		/// A message node returns its subject, or else the first attachment's Tag55 string, with
		/// ".msg" appended, giving just ".msg" when both are empty. Other nodes try Tag14087, then
		/// Tag14084, then Tag12289, and may return "".
		/// </summary>
		public string GetFileName() {
			if (m_bMessage)
			{
				string subject;
				subject = Properties.GetStringByTag(PropertyTag.Tag12289);
				if(subject.Length == 0)
				{
					if(Attachments.Count > 0)
					{
						subject = Attachments[0].Properties.GetStringByTag(PropertyTag.Tag55);
					}
				}
				subject += ".msg";
				return subject;
			}

			string attachfile;
			attachfile = Properties.GetStringByTag(PropertyTag.Tag14087);
			if(attachfile.Length == 0)
			{
				attachfile = Properties.GetStringByTag(PropertyTag.Tag14084);
			}
			if(attachfile.Length == 0)
			{
				attachfile = Properties.GetStringByTag(PropertyTag.Tag12289);
			}
			return attachfile;
		}
		private bool m_bMessage = false;
		private bool m_bDisposed = false;

		/// <summary>
		/// Builds an in-memory compound file from the first embedded storage. Only the nameid
		/// storage is taken from the passed stream.
		/// </summary>
		private byte[] _DumpMessage(StorageNode stream) {
			byte[] messageData = new byte[0];

			// Cannot dump message when no substream
			if (m_oEmbeddedStreams.Count == 0)
				return messageData;

			bool bSuccessful = true;
			byte[] buffData;
			SStorage.IStorage oDocfileMsg = null;
			SStorage.IStorage oDocfileMsgNameid = null;
			SStorage.IStorage oDocfileProperty = null;
			SStorage.ILockBytes oByteArray = null;

			try {
				// true frees the HGLOBAL when oByteArray is released in the finally block.
				SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out oByteArray);
				SStorage.StgCreateDocfileOnILockBytes(oByteArray, SStorage.STGM.CREATE | SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, out oDocfileMsg);

				// Copy the message stream
				m_oEmbeddedStreams[0].m_oStorage.CopyTo(0, null, IntPtr.Zero, oDocfileMsg);

				// The copied content is committed before the nameid storage is added to it.
				oByteArray.Flush();
				oDocfileMsg.Commit(0);

				// Create a new structured storage
				oDocfileMsgNameid = oDocfileMsg.CreateStorage("__nameid_version1.0", 
					SStorage.STGM.CREATE | SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, 0);

				// Copy the messages nameid stream
				StorageNode nameStorage = stream.Attachments.FindAttachmentByName("__nameid_version1.0");
				// The exception propagates after the finally block has released the COM objects
				// created so far.
				if (nameStorage == null)
					throw new Exception("No nameid storage found!");

				oDocfileProperty = nameStorage.m_oStorage;
				oDocfileProperty.CopyTo(0, null, IntPtr.Zero, oDocfileMsgNameid);

				// Copy and pad the property header
				StreamElement oldTNEFProperty = m_oEmbeddedStreams[0].m_oProperties.FindByName("__properties_version1.0");
				if (oldTNEFProperty == null)
					bSuccessful = false;

				if (oldTNEFProperty != null) {
					byte[] oldBuff = m_oEmbeddedStreams[0].m_oProperties.FindByName("__properties_version1.0").Data;
					// Inserts 8 zero bytes at offset 24 and needs at least 24 bytes of input. A
					// 100-byte stream becomes 108 bytes: bytes 0-23 unchanged, 24-31 zero, and old
					// 24-99 moved to 32-107.
					byte[] newBuff = new byte[oldBuff.Length + 8];
					Buffer.BlockCopy(oldBuff, 0, newBuff, 0, 24);
					Buffer.BlockCopy(oldBuff, 24, newBuff, 32, oldBuff.Length - 24);

					// The copy already contains a stream of this name, so it is destroyed before
					// the padded one is created.
					oDocfileMsg.DestroyElement("__properties_version1.0");
					ComTypes.IStream pStream = oDocfileMsg.CreateStream("__properties_version1.0", 
						SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, 0);
					pStream.Write(newBuff, (int)newBuff.Length, IntPtr.Zero);

					System.Runtime.InteropServices.Marshal.ReleaseComObject(pStream);
				}

				oDocfileMsg.Commit(0);
				oByteArray.Flush();

				ComTypes.STATSTG oSTATSTG;
				oByteArray.Stat(out oSTATSTG, 1);

				// cbSize is the full size of the in-memory file after the final commit and flush.
				buffData = new byte[oSTATSTG.cbSize];
				oByteArray.ReadAt(0, buffData, (int)buffData.Length, null);

				messageData = buffData;
			}
			finally {
				if (oDocfileMsgNameid != null)
					System.Runtime.InteropServices.Marshal.ReleaseComObject(oDocfileMsgNameid);

				if (oDocfileMsg != null)
					System.Runtime.InteropServices.Marshal.ReleaseComObject(oDocfileMsg);

				if (oByteArray != null)
					System.Runtime.InteropServices.Marshal.ReleaseComObject(oByteArray);
			}

			// A missing properties stream yields an empty array even though the file was built.
			if (!bSuccessful)
				messageData = new byte[0];

			return messageData;
		}
		/// <summary>
		/// A message node returns the whole rebuilt message; otherwise the Tag14081 data is
		/// returned, or null if absent.
		/// </summary>
		public byte[] GetData(StorageNode stream) {
			byte[] buffData = new byte[0];

			if (m_bMessage)
				return _DumpMessage(stream);

			buffData = Properties.GetDataByTag(PropertyTag.Tag14081);

			return buffData;
			
		}
		public string GetBodyText() {
			if(m_bMessage)
				return "";

			return Properties.GetStringByTag(PropertyTag.Tag14098);
		}

		/// <summary>
		/// Children are disposed only when disposing is true, while this node's own storage is
		/// always released. m_bDisposed makes repeat calls do nothing.
		/// </summary>
		private void Dispose(bool disposing) {
			if (!this.m_bDisposed) {
				// Clean up any child storages that are open
				if (disposing)
					m_oEmbeddedStreams.Dispose();

				// Clear the storage
				if (m_oStorage != null) {
					System.Runtime.InteropServices.Marshal.ReleaseComObject(m_oStorage);
					m_oStorage = null;
				}

				// Mark as disposed
				this.m_bDisposed = true;
			}
		}

		public void Dispose() {
			// Dispose of resources
			this.Dispose(true);

			// Prevent the finalize on this object from having to run
			GC.SuppressFinalize(this);
		}

	}

}
