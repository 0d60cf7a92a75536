using System;

namespace EAGetMail
{
	/// <summary>
	/// An e-mail address with its display name.
	/// </summary>
	public class MailAddress
	{
		private string m_name = "";
		private string m_address = "";

		/// <summary>
		/// Parses "Name" &lt;address&gt;, address (Name), or a bare address.
		/// </summary>
		/// <param name="address">address text</param>
		public MailAddress( string address )
		{
			string trimChars = "\"' \t\r\n";
			address = address.Trim();
			// The last '<' is used, so a '<' inside a quoted display name does not split there: "A
			// <b>" <c@d> gives c@d.
			int pos = address.LastIndexOf('<');
			if( pos != -1 )
			{
				int end = address.IndexOf('>', pos);
				// With no closing '>', everything after '<' is taken as the address.
				m_address = (end == -1) ? address.Substring(pos + 1) : address.Substring(pos + 1, end - pos - 1);
				m_name = address.Substring(0, pos).Trim(trimChars.ToCharArray());
			}
			else if( (pos = address.IndexOf('(')) != -1 )
			{
				// In the "a@b (Name)" form, the text before '(' is the address and the rest, less
				// the closing ')', is the name.
				m_address = address.Substring(0, pos);
				m_name = address.Substring(pos + 1).TrimEnd(')').Trim(trimChars.ToCharArray());
			}
			else
			{
				m_address = address;
			}

			// Quotes and whitespace are trimmed from the address in all three forms, so "'a@b'"
			// gives a@b.
			m_address = m_address.Trim(trimChars.ToCharArray());
		}

		/// <summary>
		/// Creates an address from its display name and address.
		/// </summary>
		public MailAddress( string name, string address )
		{
			m_name = name;
			m_address = address;
		}

		/// <summary>
		/// Gets or sets the display name.
		/// </summary>
		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		/// <summary>
		/// Gets or sets the e-mail address.
		/// </summary>
		public string Address
		{
			get { return m_address; }
			set { m_address = value; }
		}

		/// <summary>
		/// Returns a copy of this address.
		/// </summary>
		public MailAddress Copy()
		{
			return new MailAddress(m_name, m_address);
		}

		/// <summary>
		/// Returns the domain: the part after '@', or "".
		/// </summary>
		public string GetAddressDomain()
		{
			int pos = m_address.LastIndexOf('@');
			return (pos == -1) ? "" : m_address.Substring(pos + 1);
		}

		/// <summary>
		/// Returns "Name" &lt;address&gt; for a header, the name encoded as RFC 2047 words when needed.
		/// </summary>
		/// <param name="encodingType">how the name is encoded</param>
		/// <param name="charset">charset of the encoded name</param>
		public string ToEncodedString( HeaderEncodingType encodingType, string charset )
		{
			// With no name the header form is "<address>", while ToString gives the bare address.
			if( m_name.Length == 0 )
				return string.Format("<{0}>", m_address);

			string name = MimeCodec.EncodeFileName(m_name, charset, encodingType);
			// An unchanged result means the name needed no encoding, so it is quoted instead, with
			// inner quotes escaped.
			if( String.Compare(name, m_name) == 0 )
				name = string.Format("\"{0}\"", m_name.Replace("\"", "\\\""));

			return string.Format("{0} <{1}>", name, m_address);
		}

		/// <summary>
		/// Returns "Name" &lt;address&gt;, or the address alone when there is no name.
		/// </summary>
		public override string ToString()
		{
			if( m_name.Length == 0 )
				return m_address;

			return string.Format("\"{0}\" <{1}>", m_name, m_address);
		}
	}
}
