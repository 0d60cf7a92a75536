using System;
using System.Text;

namespace EAGetMail
{
	/// <summary>
	/// One mime entity of a mail: its headers, its place in the mail data and its sub-parts.
	/// </summary>
	internal class MimePart
	{
		protected internal HeaderCollection m_headerCollection = new HeaderCollection();

		protected internal int m_startIndex;

		protected internal int m_len;

		protected internal string mailBoundary = "";

		private PartList m_subParts = new PartList();

		public MimePart()
		{
		}

		/// <summary>
		/// Gets the header collection of this part.
		/// </summary>
		public HeaderCollection Headers
		{
			get { return m_headerCollection; }
		}

		/// <summary>
		/// Gets the child parts; never null.
		/// </summary>
		public PartList SubParts
		{
			get { return m_subParts; }
		}

		/// <summary>
		/// Gets or replaces the body parts, which are the child parts.
		/// </summary>
		public PartList Body
		{
			get { return m_subParts; }
			set { m_subParts = value; }
		}

		/// <summary>
		/// Decodes the body of this part in data by its Content-Transfer-Encoding,
		/// and returns it as text in the part's charset, else in the given one.
		/// </summary>
		/// <param name="data">the mail data that holds this part</param>
		/// <param name="charset">charset used when the part names none</param>
		public string GetDecodedText( byte[] data, string charset )
		{
			// A throwaway Attachment over the same data, headers and range lets this part reuse
			// the Attachment transfer decoding and charset lookup. This part's own fields are left
			// unchanged.
			Attachment part = new Attachment();
			part.m_data = data;
			part.m_headerCollection = m_headerCollection;
			part.m_startIndex = m_startIndex;
			part.m_len = m_len;

			byte[] content = part.Content;
			if( part.Charset.Length > 0 )
				charset = part.Charset;

			// Encoding.Default stays in use when no charset is known or when GetEncoding throws
			// for an unrecognised name.
			Encoding encoding = Encoding.Default;
			try
			{
				if( charset.Length > 0 )
					encoding = Encoding.GetEncoding(charset);
			}
			catch( Exception )
			{
			}

			return encoding.GetString(content, 0, content.Length);
		}
	}
}
