using System.Collections;

namespace EAGetMail {
	// TNEFProperties
	internal class PropertyEntryCollection {

		/// <summary>
		/// Adds a tnefProperty to the collection.
		/// </summary>
		/// <param name="property">The TNEFProperty to add.</param>
		public void Add(PropertyEntry property) {
			m_ar.Add(property);
		}


		/// <summary>
		/// Inserts an tnefProperty at the given index.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="property"></param>
		public void Insert(int index, PropertyEntry property) {
			m_ar.Insert(index, property);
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
		/// Removes the specified item from the collection at the specified index location.
		/// </summary>
		/// <param name="index">The zero-based index location of the item to remove.</param>
		public void RemoveAt(int index) {
			m_ar.RemoveAt(index);
		}


		/// <summary>
		/// Returns the TNEFProperty at a given index.
		/// </summary>
		public PropertyEntry this[int index] {
			get {return m_ar[index] as PropertyEntry;}
		}


		/// <summary>
		/// Removes the tnefProperty with the specified streamID from the tnefProperty index.
		/// </summary>
		/// <param name="streamID"></param>
		public void RemoveByTag(PropertyTag streamID) {
			// Count is read once up front. This is fine because the loop returns right after
			// RemoveAt, so the shortened list is never indexed. Only the first entry with the tag
			// is removed; later duplicates stay.
			int count = this.Count;
			for (int i = 0; i < count; i++) {
				if (this[i].Tag == streamID) {
					RemoveAt(i);
					return;
				}
			}
		}


		/// <summary>
		/// Gets the data for the tnefProperty with the specified streamID from the tnefProperty index.
		/// </summary>
		/// <param name="streamID"></param>
		public byte[] GetDataByTag(PropertyTag streamID) {
			int count = this.Count;
			for (int i = 0; i < count; i++) {
				if (this[i].Tag == streamID) {
					return this[i].Data;
				}
			}

			// Null means no entry has this tag, since every PropertyEntry is built with an 8-byte
			// Data array.
			return null;
		}


		/// <summary>
		/// Gets the TNEFStreamObject with the specified streamID from the tnefProperty index.
		/// </summary>
		/// <param name="streamID"></param>
		public PropertyEntry FindByTag(PropertyTag streamID) {
			int count = this.Count;
			for (int i = 0; i < count; i++) {
				if (this[i].Tag == streamID) {
					return this[i];
				}
			}

			return null;
		}
		/// <summary>
		/// Entries stay in insertion order and duplicate tags are allowed. Every lookup by tag
		/// returns the first match only.
		/// </summary>
		private ArrayList m_ar = new ArrayList();
	}

}
