using System;
using System.Text;

namespace EAGetMail
{
	/// <summary>
	/// A growing text buffer that MimeCodec builds encoded lines in.
	/// </summary>
	internal class TextBuffer
	{
		private StringBuilder m_text = new StringBuilder();

		public TextBuffer()
		{
		}

		/// <summary>
		/// Ensures the capacity.
		/// </summary>
		public void vx( int capacity )
		{
			m_text.EnsureCapacity(capacity);
		}

		/// <summary>
		/// Appends text.
		/// </summary>
		public void wa( string text )
		{
			m_text.Append(text);
		}

		/// <summary>
		/// Appends a byte as one character.
		/// </summary>
		public void wa( byte value )
		{
			m_text.Append((char)value);
		}

		/// <summary>
		/// Returns the length.
		/// </summary>
		public int vu()
		{
			return m_text.Length;
		}

		/// <summary>
		/// Clears the buffer.
		/// </summary>
		public void vv()
		{
			m_text.Length = 0;
		}

		/// <summary>
		/// Removes count characters from start.
		/// </summary>
		public void vv( int start, int count )
		{
			m_text.Remove(start, count);
		}

		/// <summary>
		/// Inserts text at index.
		/// </summary>
		public void vw( int index, string text )
		{
			m_text.Insert(index, text);
		}

		/// <summary>
		/// Returns the character at index.
		/// </summary>
		public char wb( int index )
		{
			return m_text[index];
		}

		/// <summary>
		/// Returns the character at index.
		/// </summary>
		public char wc( int index )
		{
			return m_text[index];
		}

		/// <summary>
		/// Returns length characters from start, or as many as there are.
		/// </summary>
		public string vz( int start, int length )
		{
			if( start + length > m_text.Length )
				length = m_text.Length - start;

			return m_text.ToString(start, length);
		}

		/// <summary>
		/// Returns the text from start to the end.
		/// </summary>
		public string vz( int start )
		{
			return m_text.ToString(start, m_text.Length - start);
		}

		/// <summary>
		/// Returns the index of the first c, or -1.
		/// </summary>
		public int vs( char c )
		{
			return m_text.ToString().IndexOf(c);
		}

		/// <summary>
		/// Returns the index of the last c, or -1.
		/// </summary>
		public int vt( char c )
		{
			return m_text.ToString().LastIndexOf(c);
		}

		/// <summary>
		/// Returns a new buffer holding length characters from start.
		/// </summary>
		public TextBuffer vy( int start, int length )
		{
			TextBuffer buffer = new TextBuffer();
			buffer.wa(vz(start, length));
			return buffer;
		}

		public override string ToString()
		{
			return m_text.ToString();
		}
	}
}
