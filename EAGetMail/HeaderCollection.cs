using System;
using System.Collections;
using System.Text;

namespace EAGetMail
{
	/// <summary>
	/// The header fields of a mail or of a mime part, in their order; holds HeaderItem objects.
	/// </summary>
	public class HeaderCollection : ArrayList
	{
		/// <summary>
		/// Creates an empty header collection.
		/// </summary>
		public HeaderCollection() : base()
		{
		}

		/// <summary>
		/// Appends a header.
		/// </summary>
		public int Add( HeaderItem item )
		{
			return base.Add(item);
		}

		/// <summary>
		/// Appends a header from a "Key: value" line.
		/// </summary>
		public int Add( string line )
		{
			return base.Add(new HeaderItem(line));
		}

		/// <summary>
		/// Appends a header from its key and value.
		/// </summary>
		public int Add( string key, string value )
		{
			return base.Add(new HeaderItem(key, value));
		}

		/// <summary>
		/// Returns the index of the first header with this key (case-insensitive), or -1.
		/// </summary>
		public int SearchKey( string key )
		{
			// Linear scan from the front, so when a key repeats, the earliest header wins.
			for( int i = 0; i < Count; i++ )
			{
				HeaderItem item = this[i] as HeaderItem;
				if( String.Compare(item.HeaderKey, key, true) == 0 )
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Returns the value of the first header with this key, or "" if absent.
		/// </summary>
		public string GetValueOfKey( string key )
		{
			int index = SearchKey(key);
			// An absent header and a header with an empty value both give "".
			if( index == -1 )
				return "";

			return (this[index] as HeaderItem).HeaderValue;
		}

		/// <summary>
		/// Removes every header with this key.
		/// </summary>
		public void RemoveKey( string key )
		{
			int index;
			// Searches again from the start after each removal, since RemoveAt shifts later
			// indices down.
			while( (index = SearchKey(key)) != -1 )
				RemoveAt(index);
		}

		/// <summary>
		/// Sets the value of the first header with this key, or appends it.
		/// </summary>
		public void ReplaceHeader( string key, string value )
		{
			int index = SearchKey(key);
			// Only the first of several same-key headers changes; an absent key is appended at the
			// end.
			if( index == -1 )
				Add(key, value);
			else
				(this[index] as HeaderItem).HeaderValue = value;
		}

		/// <summary>
		/// Returns a copy with copied items.
		/// </summary>
		public HeaderCollection Copy()
		{
			HeaderCollection copy = new HeaderCollection();
			for( int i = 0; i < Count; i++ )
			{
				HeaderItem item = this[i] as HeaderItem;
				// New HeaderItem objects, so edits to the copy leave this collection untouched.
				copy.Add(item.HeaderKey, item.HeaderValue);
			}
			return copy;
		}

		/// <summary>
		/// Returns the header block: "Key: value\r\n" for each header.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			for( int i = 0; i < Count; i++ )
			{
				// An empty collection gives ""; folded values keep their own inner line breaks.
				sb.Append((this[i] as HeaderItem).ToString());
				sb.Append("\r\n");
			}
			return sb.ToString();
		}
	}
}
