using System;
using System.Text;

namespace EAGetMail
{
	using System;
	using System.Text;

	/// <summary>
	/// A position on a byte buffer with helpers for scanning mime data.
	/// </summary>
	internal class ByteCursor
	{
		/// <summary>
		/// Next, Advance and Previous move the cursor they are given and return that same instance,
		/// so every holder of the reference sees the move. Copy and OffsetBy make new cursors over
		/// the same array, which is never copied.
		/// </summary>
		private byte[] m_buffer;

		private int m_index;

		/// <summary>
		/// Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on .NET Core
		/// and later, so string conversions can differ by platform.
		/// </summary>
		private Encoding m_encoding = Encoding.Default;

		public ByteCursor()
		{
		}

		/// <summary>
		/// Gets the buffer on which ByteCursor works.
		/// </summary>
		public byte[] Buffer
		{
			get
			{
				return this.m_buffer;
			}
		}

		/// <summary>
		/// Implicit conversion to string.
		/// </summary>
		public string Text
		{
			get
			{
				return this.ToString();
			}
		}

		/// <summary>
		/// Gets and sets the charset on which ByteCursor works for converting string to byte[] or converting byte[] to string.
		/// </summary>
		public string Charset
		{
			get
			{
				return this.m_encoding.HeaderName;
			}
			set
			{
				// An unknown charset name is ignored, and the previous encoding stays in effect.
				try
				{
					this.m_encoding = Encoding.GetEncoding(value);
				}
				catch(Exception)
				{
				}
			}
		}

		/// <summary>
		/// Wraps the array itself at index 0, so writes through SetCurrentByte change the caller's
		/// array.
		/// </summary>
		public static implicit operator ByteCursor(byte[] bts)
		{
			ByteCursor l_b = new ByteCursor();
			l_b.m_buffer = bts;
			return l_b;
		}

		public static implicit operator ByteCursor(string str)
		{
			ByteCursor l_b = new ByteCursor();
			l_b.m_buffer = Encoding.Default.GetBytes( str );
			return l_b;
		}

		public static ByteCursor FromString( string str, string encoding )
		{
			ByteCursor l_b = new ByteCursor();
			l_b.Charset = encoding;
			l_b.m_buffer = l_b.m_encoding.GetBytes( str );
			return l_b;
		}

		public bool IsAtEnd
		{
			get
			{
				return m_index >= m_buffer.Length;
			}
		}

		public bool HasMore
		{
			get
			{
				return m_index < m_buffer.Length;
			}
		}
		
		/// <summary>
		/// Gets the current index of ByteCursor on the buffer.
		/// </summary>
		public int Index
		{
			get
			{
				return m_index;
			}
		}

		public byte CurrentByte
		{
			get
			{
				// Exactly at the end this yields 0, which cannot be told apart from a real zero
				// byte. Any index past the end or below zero throws.
				if (m_index==m_buffer.Length) {
					return 0;
				}
				return m_buffer[m_index];
			}
		}

		/// <summary>
		/// Set the byte on the current index of the buffer.
		/// </summary>
		protected internal void SetCurrentByte( byte b )
		{
			m_buffer[m_index] = b;
		}

		public byte CurrentLower
		{
			get
			{
				if (m_index==m_buffer.Length) {
					return 0;
				}

				byte b = m_buffer[m_index];
				if( b >= (byte)'A' && b <= (byte)'Z' )
				{
					// This lowercases ASCII only: 'A' (65) becomes 'a' (97), and all other bytes
					// are left as they are.
					b += 32;
				}
				
				return b;
			}
		}

		public bool IsNull()
		{
			return ( m_buffer == null );
		}
		
		public static bool operator>(ByteCursor left, ByteCursor right)
		{
			// Array Equals is reference equality, so cursors over equal but separate arrays throw
			// ArgumentException.
			if (!left.m_buffer.Equals(right.m_buffer)) {
				throw new ArgumentException();
			}
			return left.m_index>right.m_index;
		}

		public static bool IsAtOrAfter(ByteCursor b, ByteCursor b2)
		{
			if (!b.m_buffer.Equals(b2.m_buffer)) {
				throw new ArgumentException();
			}
			return b.m_index>=b2.m_index;
		}

		public static bool operator<(ByteCursor left, ByteCursor right)
		{
			if (!left.m_buffer.Equals(right.m_buffer)) {
				throw new ArgumentException();
			}
			return left.m_index<right.m_index;
		}

		public static bool IsAtOrBefore(ByteCursor b, ByteCursor b2)
		{
			if (!b.m_buffer.Equals(b2.m_buffer)) {
				throw new ArgumentException();
			}
			return b.m_index<=b2.m_index;
		}

		public byte PeekByte()
		{
			if (m_index==m_buffer.Length) {
				return 0;
			}
			return m_buffer[m_index];
		}

		public byte PeekByteAt(int i)
		{
			// Returns 0 exactly at the end or before the start, and throws further past the end.
			if (m_index+i==m_buffer.Length) {
				return 0;
			}
			if (m_index+i<0) {
				return 0;
			}
			return m_buffer[m_index+i];
		}

		public static ByteCursor Next(ByteCursor b)
		{
			b.m_index++;
			return b;
		}

		public static ByteCursor Advance(ByteCursor b, int i)
		{
			b.m_index=b.m_index+i;
			return b;
		}

		public static ByteCursor Previous(ByteCursor b)
		{
			b.m_index--;
			return b;
		}

		public static int Distance(ByteCursor b, ByteCursor b2)
		{
			// The result is positive when b is after b2, and the buffers are not compared.
			return b.m_index-b2.m_index;
		}

		/// <summary>
		/// Returns a copy of ByteCursor moved by i bytes.
		/// </summary>
		public ByteCursor OffsetBy(int i)
		{
			ByteCursor l_b = new ByteCursor();
			l_b.m_buffer = this.m_buffer;
			// The copy gets Encoding.Default rather than this cursor's encoding, unlike Copy.
			// IndexOf(byte) and LastIndexOf results behave the same way, while IndexOfAny keeps
			// the encoding.
			l_b.m_index = this.m_index + i;
			return l_b;
		}

		public ByteCursor Copy()
		{
			ByteCursor l_b = new ByteCursor();
			l_b.m_buffer = this.m_buffer;
			l_b.m_index = this.m_index;
			l_b.m_encoding = this.m_encoding;
			return l_b;
		}

		public int Remaining
		{
			get
			{
				return m_buffer.Length-this.m_index;
			}
		}

		public ByteCursor IndexOf(char c)
		{
			return IndexOf(System.Convert.ToByte(c));
		}

		public ByteCursor LastIndexOf(char c)
		{
			return LastIndexOf(System.Convert.ToByte(c));
		}

		public ByteCursor LastIndexOf(byte o)
		{
			ByteCursor l_b = null;
			int beyond = m_buffer.Length;
			// Scans from the end down to the current index inclusive, and returns null when the
			// byte is absent.
			for( int i = beyond-1; i >= m_index ; i-- )
			{
				if ( m_buffer[i] == o )
				{
					l_b = new ByteCursor();
					l_b.m_index = i;
					l_b.m_buffer = this.m_buffer;
					break;
				}
			}
			return l_b;
		}

		public ByteCursor IndexOf(byte o)
		{
			ByteCursor l_b = null;
			int beyond = m_buffer.Length;
			for( int i = m_index ; i < beyond ; i++ )
			{
				if ( m_buffer[i] == o )
				{
					l_b = new ByteCursor();
					l_b.m_index = i;
					l_b.m_buffer = this.m_buffer;
					break;
				}
			}
			return l_b;
		}

		public ByteCursor IndexOfAny(byte[] bArr)
		{
			ByteCursor l_b = null;
			int beyond = m_buffer.Length;
			int checkLength = bArr.Length;
			for( int i = m_index ; i < beyond ; i++ )
			{
				byte bOrg = m_buffer[i];
				for( int j = 0 ; j < checkLength ; j++ )
				{
					if ( bOrg == bArr[j] )
					{
						l_b = new ByteCursor();
						l_b.m_index = i;
						l_b.m_buffer = this.m_buffer;
						l_b.m_encoding = this.m_encoding;
						return l_b;
					}
				}
			}
			return l_b;
		}
		
		public ByteCursor IndexOfAny(string str)
		{
			// The string is encoded with this cursor's encoding, so "\r\n" gives CR and LF only
			// for ASCII-compatible encodings.
			byte[] bArr = this.m_encoding.GetBytes(str);
			return IndexOfAny( bArr );
		}

		/// <summary>
		/// Returns instance of ByteCursor pointed to beyond CR, LF or combination one.
		/// </summary>
		public ByteCursor SkipLine()
		{
			// CR LF, a lone CR and a lone LF each count as one line break.
			ByteCursor l_b = IndexOfAny("\r\n");
			if (l_b==null) {
				return null;
			}
			if (l_b.CurrentByte==(byte)'\r') {
				l_b = Next(l_b);
				if (l_b.CurrentByte==(byte)'\n') {
					l_b = Next(l_b);;
				}
			}
			else {
				l_b = Next(l_b);
			}
			return l_b;
		}

		/// <summary>
		/// Returns the point of the next CR or LF.
		/// </summary>
		public ByteCursor FindLineEnd()
		{
			ByteCursor l_b;
			l_b = IndexOfAny("\r\n");
			return l_b;
		}

		/// <summary>
		/// Returns the start of the first empty line, which ends the header.
		/// </summary>
		public ByteCursor FindBlankLine()
		{
			// The line at the starting position is never tested, so a part that begins with an
			// empty line does not end there. For "A: b\r\n\r\nbody" from index 0 this returns
			// index 6, and it returns null when no empty line follows.
			ByteCursor l_b = this.Copy();
			do
			{
				l_b = l_b.FindLineEnd();
				if (l_b==null) return null;
				if (l_b.CurrentByte==(byte)'\r') {
					l_b = Next(l_b);
					if (l_b.CurrentByte==(byte)'\n') {
						l_b = Next(l_b);;
					}
				}
				else {
					l_b = Next(l_b);
				}

			} while (l_b.CurrentByte != (byte)'\r' && l_b.CurrentByte != (byte)'\n' );
			
			return l_b;
		}
		
		/// <summary>
		/// Returns the point beyond the first empty line, where the body starts.
		/// </summary>
		public ByteCursor FindBodyStart()
		{
			// Runs the same scan as FindBlankLine, then steps over the empty line, so the example
			// above gives 8.
			ByteCursor l_b = this.Copy();
			do
			{
				l_b = l_b.FindLineEnd();
				if (l_b==null) return null;
				if (l_b.CurrentByte==(byte)'\r') {
					l_b = Next(l_b);
					if (l_b.CurrentByte==(byte)'\n') {
						l_b = Next(l_b);;
					}
				}
				else {
					l_b = Next(l_b);
				}
			} while (l_b.CurrentByte != (byte)'\r' && l_b.CurrentByte != (byte)'\n' );

			if (l_b.CurrentByte==(byte)'\r') {
				l_b = Next(l_b);
				if (l_b.CurrentByte==(byte)'\n') {
					l_b = Next(l_b);;
				}
			}
			else {
				l_b = Next(l_b);
			}
			
			return l_b;
		}

		/// <summary>
		/// Returns where the line break before the empty line starts, so the example above gives 4.
		/// </summary>
		public ByteCursor FindBlankLineStart()
		{
			ByteCursor l_b = this.Copy();
			ByteCursor l_b0;
			do
			{
				l_b = l_b.FindLineEnd();
				if (l_b==null) return null;
				l_b0 = l_b.Copy();
				if (l_b.CurrentByte==(byte)'\r') {
					l_b = Next(l_b);
					if (l_b.CurrentByte==(byte)'\n') {
						l_b = Next(l_b);;
					}
				}
				else {
					l_b = Next(l_b);
				}
			} while (l_b.CurrentByte != (byte)'\r' && l_b.CurrentByte != (byte)'\n' );
			
			return l_b0;
		}

		/// <summary>
		/// Compare text on b with str.
		/// </summary>
		/// <param name="b"></param>
		/// <param name="str"></param>
		/// <returns>0 if equal, otherwise 1 or -1</returns>
		public static int CompareBytes(ByteCursor b, string str)
		{
			ByteCursor o = b.m_encoding.GetBytes(str);
			return CompareBytes( b, o );
		}

		public static int CompareBytes(ByteCursor b, ByteCursor o)
		{
			ByteCursor b1, o1;
			b1 = b.Copy();
			o1 = o.Copy();
			// A nonzero result is 1 when b sorts first, either by a smaller differing byte or by
			// ending earlier. For example, "a" vs "b" and "ab" vs "abc" both give 1, and -1 is the
			// reverse.
			for (;b1.CurrentByte==o1.CurrentByte && b1.HasMore;b1=Next(b1),o1=Next(o1));
			if (b1.CurrentByte==o1.CurrentByte && b1.IsAtEnd) return 0;
			if (b1.HasMore && o1.IsAtEnd ) return -1;
			if (o1.HasMore && b1.IsAtEnd ) return 1;
			if (b1.CurrentByte<=o1.CurrentByte) return 1;
			return -1;
		}

		/// <summary>
		/// Case insensitive Compare text on b with str.
		/// </summary>
		/// <param name="b"></param>
		/// <param name="str"></param>
		/// <returns>0 if equal, otherwise 1 or -1</returns>
		public static int CompareBytesIgnoreCase(ByteCursor b, string str)
		{
			ByteCursor o = b.m_encoding.GetBytes(str);
			return CompareBytesIgnoreCase( b, o );
		}

		/// <summary>
		/// Case insensitive Compare text on b with o.
		/// </summary>
		/// <param name="b"></param>
		/// <param name="o"></param>
		/// <returns>0 if equal, otherwise 1 or -1</returns>
		public static int CompareBytesIgnoreCase(ByteCursor b, ByteCursor o)
		{
			ByteCursor b1, o1;
			b1 = b.Copy();
			o1 = o.Copy();
			for (;b1.CurrentLower==o1.CurrentLower && b1.HasMore;b1=Next(b1),o1=Next(o1));
			if (b1.CurrentLower==o1.CurrentLower && b1.IsAtEnd) return 0;
			if (b1.HasMore && o1.IsAtEnd ) return -1;
			if (o1.HasMore && b1.IsAtEnd ) return 1;
			if (b1.CurrentLower<=o1.CurrentLower) return 1;
			return -1;
		}

		/// <summary>
		/// Compare first ci chars of text on b with first ci chars of text on str.
		/// </summary>
		/// <param name="b"></param>
		/// <param name="str"></param>
		/// <param name="ci"></param>
		/// <returns>0 if equal, otherwise 1 or -1</returns>
		public static int CompareBytesUpTo(ByteCursor b, string str, int ci)
		{
			ByteCursor o = b.m_encoding.GetBytes(str);
			return CompareBytesUpTo( b, o, ci );
		}

		/// <summary>
		/// Compare first ci chars of text on b with first ci chars of text on o.
		/// </summary>
		/// <param name="b"></param>
		/// <param name="o"></param>
		/// <param name="ci"></param>
		/// <returns>0 if equal, otherwise 1 or -1</returns>
		public static int CompareBytesUpTo(ByteCursor b, ByteCursor o, int ci)
		{
			ByteCursor b1, o1;
			b1 = b.Copy();
			o1 = o.Copy();
			int i = 1;
			// i counts bytes matched so far, starting at 1. The result is 0 when the first ci
			// bytes agree, e.g. "abcx" and "abcy" with ci 3. A ci of 1 compares only the first
			// byte.
			for (;b1.CurrentByte==o1.CurrentByte && b1.HasMore && i < ci ;b1=Next(b1),o1=Next(o1),i++);
			if (b1.CurrentByte==o1.CurrentByte && i == ci) return 0;
			if (b1.IsAtEnd && o1.IsAtEnd && i > 1) return 0;
			if (b1.HasMore && o1.IsAtEnd ) return -1;
			if (o1.HasMore && b1.IsAtEnd ) return 1;
			if (b1.CurrentByte<=o1.CurrentByte) return 1;
			return -1;
		}

		/// <summary>
		/// Case insensitive Compare first ci chars of text on b with first ci chars of text on str.
		/// </summary>
		/// <param name="b"></param>
		/// <param name="str"></param>
		/// <param name="ci"></param>
		/// <returns>0 if equal, otherwise 1 or -1</returns>
		public static int CompareBytesIgnoreCaseUpTo(ByteCursor b, string str, int ci)
		{
			ByteCursor o = b.m_encoding.GetBytes(str);
			return CompareBytesIgnoreCaseUpTo( b, o, ci );
		}

		/// <summary>
		/// Finds the first position at or after b where the text of str starts.
		/// </summary>
		/// <param name="b"></param>
		/// <param name="str"></param>
		/// <returns>The position found, or null</returns>
		public static ByteCursor FindSequence(ByteCursor b, string str)
		{
			ByteCursor o = b.m_encoding.GetBytes(str);
			ByteCursor cursor = b.Copy();
			while (!cursor.IsAtEnd)
			{
				// Tests the whole needle (o.Remaining bytes) at each position in turn. A match is
				// returned as a moved copy of b, and b itself does not move.
				if (0 == CompareBytesUpTo(cursor, o, o.Remaining))
				{
					return cursor;
				}
				cursor = Next(cursor);
			}
			return null;
		}

		/// <summary>
		/// Case insensitive Compare first ci chars of text on b with first ci chars of text on o.
		/// </summary>
		/// <param name="b"></param>
		/// <param name="o"></param>
		/// <param name="ci"></param>
		/// <returns>0 if equal, otherwise 1 or -1</returns>
		public static int CompareBytesIgnoreCaseUpTo(ByteCursor b, ByteCursor o, int ci)
		{
			ByteCursor b1, o1;
			b1 = b.Copy();
			o1 = o.Copy();
			int i = 1;
			for (;b1.CurrentLower==o1.CurrentLower && b1.HasMore && i < ci ;b1=Next(b1),o1=Next(o1),i++);
			if (b1.CurrentLower==o1.CurrentLower && i == ci) return 0;
			if (b1.IsAtEnd && o1.IsAtEnd && i > 1) return 0;
			if (b1.HasMore && o1.IsAtEnd ) return -1;
			if (o1.HasMore && b1.IsAtEnd ) return 1;
			if (b1.CurrentLower<=o1.CurrentLower) return 1;
			return -1;
		}

		public override string ToString()
		{
			return this.m_encoding.GetString(m_buffer, m_index, Remaining);
		}

		public string ToString( int numChars )
		{
			// numChars is clamped to the bytes left, so asking for more than remain returns the
			// rest.
			if ( m_buffer.Length - m_index < numChars )
			{
				numChars = m_buffer.Length - m_index;
			}
			return this.m_encoding.GetString(m_buffer, m_index, numChars); 
		}
	}
}
