using System;

namespace EAGetMail
{
	/// <summary>
	/// One header field of a mail or of a mime part.
	/// </summary>
	public class HeaderItem
	{
		private string m_key = "";
		private string m_value = "";

		/// <summary>
		/// Creates a header from a "Key: value" line; the value may be folded.
		/// </summary>
		/// <param name="line">header line</param>
		public HeaderItem( string line )
		{
			// Splits at the first colon only, so values may contain colons: "X-Time: 10:20:30"
			// gives key "X-Time" and value "10:20:30".
			int pos = line.IndexOf(':');
			if( pos == -1 )
			{
				// A line with no colon becomes a key with an empty value.
				m_key = line.Trim();
				return;
			}

			m_key = line.Substring(0, pos).Trim();
			// Leading blanks and trailing CR/LF are removed, while trailing spaces and inner
			// folding breaks stay: "Subject:  Hi\r\n" gives "Hi".
			m_value = line.Substring(pos + 1).TrimStart(" \t".ToCharArray()).TrimEnd("\r\n".ToCharArray());
		}

		/// <summary>
		/// Creates a header from its key and value.
		/// </summary>
		public HeaderItem( string key, string value )
		{
			// Stored as given, without trimming.
			m_key = key;
			m_value = value;
		}

		/// <summary>
		/// Gets or sets the header key.
		/// </summary>
		public string HeaderKey
		{
			get { return m_key; }
			set { m_key = value; }
		}

		/// <summary>
		/// Gets or sets the header value, as it stands in the mail.
		/// </summary>
		public string HeaderValue
		{
			get { return m_value; }
			set { m_value = value; }
		}

		/// <summary>
		/// Returns a parameter of the value such as charset or filename, unquoted;
		/// with null, the main value before the first ';'. "" if absent.
		/// </summary>
		/// <param name="paramName">parameter name, or null</param>
		public string SubValue( string paramName )
		{
			string val = "";
			// Null and "" both select the main value.
			if( paramName == null || paramName.Length == 0 )
			{
				MimeCodec.ExtractHeaderValue((ByteCursor)m_value, ref val);
				return val;
			}

			MimeCodec.TryGetParameterValue((ByteCursor)m_value, paramName, ref val);
			return val;
		}

		/// <summary>
		/// Returns "Key: value".
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}: {1}", m_key, m_value);
		}
	}
}
