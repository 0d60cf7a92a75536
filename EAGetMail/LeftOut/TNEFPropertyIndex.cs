using System.Collections;

namespace EAGetMail {
	// TNEFProperties
	internal class StreamElementCollection {

		/// <summary>
		/// Adds a tnefProperty to the collection.
		/// </summary>
		/// <param name="property">The tnefProperty to add.</param>
		public void Add(StreamElement tnefProperty) {
			m_ar.Add(tnefProperty);
		}


		/// <summary>
		/// Inserts an tnefProperty at the given index.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="property"></param>
		public void Insert(int index, StreamElement property) {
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
		/// Returns the TNEFProperty at a given index.
		/// </summary>
		public StreamElement this[int index] {
			get {return m_ar[index] as StreamElement;}
		}


		/// <summary>
		/// Clones the object and returns the clone.
		/// </summary>
		/// <returns></returns>
		public StreamElementCollection Copy() {
			// Shallow copy: the new list holds the same StreamElement instances, so changing an
			// element shows through both lists.
			StreamElementCollection props = new StreamElementCollection();
			for (int i = 0; i < this.Count; i++) {
				props.Add(this[i]);
			}

			return props;
		}


		/// <summary>
		/// Removes an tnefProperty at the given index.
		/// </summary>
		/// <param name="index"></param>
		public void RemoveAt(int index) {
			m_ar.RemoveAt(index);
		}


		/// <summary>
		/// Returns the tnefProperty with the passed name.
		/// </summary>
		/// <param name="name">The name of the property.</param>
		/// <returns></returns>
		public StreamElement FindByName(string name) {
			int count = this.Count;
			for (int i = 0; i < count; i++) {
				// Case-insensitive, culture-sensitive match on the whole name; the first match
				// wins.
				if (string.Compare(this[i].Name, name, true) == 0) {
					return this[i];
				}
			}

			return null;
		}


		/// <summary>
		/// Returns the tnefProperty with the passed TNEFUniqueTag id.
		/// </summary>
		/// <param name="streamTag">The id of the property.</param>
		/// <returns></returns>
		public StreamElement FindByTag(PropertyTag streamTag) {
			int count = this.Count;
			for (int i = 0; i < count; i++) {
				if (this[i].Tag == streamTag) {
					return this[i];
				}
			}

			return null;
		}


		/// <summary>
		/// Removes the tnefProperty with the specified streamID from the tnefProperty index.
		/// </summary>
		/// <param name="streamID"></param>
		public void RemoveByTag(PropertyTag streamID) {
			// Only the first element with this tag is removed. Returning straight after RemoveAt
			// keeps the cached count from indexing past the end.
			int count = this.Count;
			for (int i = 0; i < count; i++) {
				if (this[i].Tag == streamID) {
					RemoveAt(i);
					return;
				}
			}
		}


		/// <summary>
		/// Gets the bytes of a tnefProperty in the TNEFPropertyIndex.
		/// </summary>
		/// <param name="streamTag">The TNEF unique tag of the stream.</param>
		/// <returns></returns>
		public byte[] GetDataByTag(PropertyTag streamTag) {
			// For each element in order, its own tag is tested first; a tag-0 element's nested
			// entries are then searched. The first hit at either level wins, and null means not
			// found.
			int count = this.Count;
			for (int i = 0; i < count; i++) {
				// Check the property value
				if (this[i].Tag == streamTag)
					return this[i].Data;

				// Check the properties index if it exists
				if (this[i].Tag == 0) {
					PropertyEntry tnefStreamObject = this[i].Properties.FindByTag(streamTag);
					if (tnefStreamObject != null)
						return tnefStreamObject.Data;
				}
			}

			return null;
		}


		/// <summary>
		/// Gets the int of a tnefProperty in the TNEFPropertyIndex.
		/// </summary>
		/// <param name="streamTag">The TNEF unique tag of the stream.</param>
		/// <returns></returns>
		public int GetIntByTag(PropertyTag streamTag) {
			// Same search order as GetDataByTag. A missing tag returns 0, which is the same as a
			// stored value of 0.
			int count = this.Count;
			for (int i = 0; i < count; i++) {
				// Check the property value
				if (this[i].Tag == streamTag)
					return this[i].IntValue;

				// Check the properties index if it exists
				if (this[i].Tag == 0) {
					PropertyEntry tnefStreamObject = this[i].Properties.FindByTag(streamTag);
					if (tnefStreamObject != null)
						return tnefStreamObject.IntValue;
				}
			}

			return 0;
		}


		/// <summary>
		/// Gets the string of a tnefProperty in the TNEFPropertyIndex.
		/// </summary>
		/// <param name="streamTag">The TNEF unique tag of the stream.</param>
		/// <returns></returns>
		public string GetStringByTag(PropertyTag streamTag) {
			// Only top-level elements are searched here, not the nested entries of tag-0 elements.
			// A missing tag gives "", and callers test Length == 0 for that.
			int count = this.Count;
			for (int i = 0; i < count; i++) {
				// Check the property value
				if (this[i].Tag == streamTag)
					return this[i].StringValue;
			}
	
			return "";
		}
		private ArrayList m_ar = new ArrayList();
	}

}
