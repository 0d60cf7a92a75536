using System;
using System.Collections;

namespace EAGetMail {

	/// <summary>
	/// Represents a collection of TNEFStream objects.
	/// </summary>
		internal class AttachmentCollection: IDisposable {

		/// <summary>
		/// Adds a TNEFStream to the collection.
		/// </summary>
		/// <param name="stream">The TNEFStream to add.</param>
		public void Add(StorageNode stream) {
			m_ar.Add(stream);
		}


		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		public void Clear() {
			m_ar.Clear();
		}


		/// <summary>
		/// Gets the number of items in the collection.
		/// </summary>
		public int Count {
			get {return m_ar.Count;}
		}


		/// <summary>
		/// Returns the TNEFStream at a given index.
		/// </summary>
		public StorageNode this[int index] {
			get {return m_ar[index] as StorageNode;}
		}


		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting 
		/// unmanaged resources.
		/// </summary>
		public void Dispose() {
			// Dispose of resources
			Dispose(true);

			// Prevent the finalize on this object from having to run
			GC.SuppressFinalize(this);
		}
		private bool m_disposed = false;


		/// <summary>
		/// After disposing each child the list is cleared, so a disposed collection is empty; a
		/// second call does nothing.
		/// </summary>
		private void Dispose(bool disposing) {
			if (!(m_disposed)) {
				if (disposing) {
					for (int i = 0; i < this.Count; i++)
						this[i].Dispose();

					// Clear everything
					Clear();
				}

				// Mark as disposed
				m_disposed = true;
			}
		}


		/// <summary>
		/// Gets a stream with a specified name.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public StorageNode FindAttachmentByName(string name) {
			for (int i = 0; i < this.Count; i++) {
				// Case-insensitive match on the whole name; the first match wins.
				if (string.Compare(this[i].Name, name, true) == 0) {
					return this[i];
				}
			}

			return null;
		}


		/// <summary>
		/// Gets a stream whose name starts with a specified prefix.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public StorageNode FindByNamePrefix(string name) {
			for (int i = 0; i < this.Count; i++) {
				// Compares at most name.Length characters, so any stored name starting with the
				// prefix matches, case-insensitively.
				if (string.Compare(this[i].Name, 0, name, 0, name.Length, true) == 0) {
					return this[i];
				}
			}

			return null;
		}


		/// <summary>
		/// Removes the streams whose names start with a specified prefix.
		/// </summary>
		/// <param name="name"></param>
		public void RemoveByNamePrefix(string name) {
			// Rebuilds the list instead of removing in place, so indices never shift during the
			// loop. Matching nodes are disposed and dropped; the rest keep their order.
			ArrayList AL = new ArrayList();
			for (int i = 0; i < m_ar.Count; i++) {
				if (string.Compare(this[i].Name, 0, name, 0, name.Length, true) == 0) {
					this[i].Dispose();
				}
				else {
					AL.Add(this[i]);
				}
			}
			m_ar.Clear();
			for (int i = 0; i < AL.Count; i++) {
				m_ar.Add(AL[i]);
			}
		}
		private ArrayList m_ar = new ArrayList();

	}

}
