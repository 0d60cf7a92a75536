/*
 * Attachment holds one MIME part as a slice of a shared raw buffer (m_data from m_startIndex for
 * m_len bytes) plus its parsed headers. Name, ContentID, ContentType and Charset are read from
 * those headers on demand and cached in fields once they are non-empty. Name depends on Charset
 * and ContentType, and uses m_index to build a fallback name. Content finds the body after the
 * header block, unless m_noheader is set, and decodes it by Content-Transfer-Encoding, returning
 * the raw slice when no body can be found. ToBase64EncodedContent and SaveAs build on these
 * properties.
 */
using System;
using System.Text;
using System.IO;

namespace EAGetMail
{
	#region Public class Attachment
	/// <summary>
	/// Represents a mime attachment.
	/// </summary>
	public class Attachment
	{
		/// <summary>
		/// The content of this attachment.
		/// </summary>
		protected internal byte[] m_data = new byte[0];

		/// <summary>
		/// Offset into m_data where this part begins; EncodedContent and Content read m_len bytes
		/// from here.
		/// </summary>
		protected internal int m_startIndex;

		/// <summary>
		/// Byte count of the part; it includes the header block unless m_noheader is true.
		/// </summary>
		protected internal int m_len;

		/// <summary>
		/// Zero-based position used only for the fallback name, so m_index 0 gives "ATTACH001".
		/// </summary>
		protected internal int m_index;

		/// <summary>
		/// When true, Content treats m_startIndex as the body start instead of searching for the
		/// blank line after the headers.
		/// </summary>
		protected internal bool m_noheader = false;

		/// <summary>
		/// Cached file name; an empty value makes Name resolve it from the headers again.
		/// </summary>
		protected internal string m_name = "";

		protected internal string m_cid = "";

		protected string m_ct = "";

		protected string m_charset = "";

		protected internal HeaderCollection m_headerCollection = new HeaderCollection();		

		protected internal string m_tag = "";

		/// <summary>
		/// Creates a new instance of Attachment.
		/// </summary>
		public Attachment()
		{
		}

		/// <summary>
		/// Gets the header collection of attachment.
		/// </summary>
		public HeaderCollection Headers
		{
			get
			{
				return this.m_headerCollection;
			}
		}	
		
		/// <summary>
		/// Gets the file name of this attachment.
		/// </summary>
		public string Name
		{
			get
			{
				// Lookup order is the Content-Disposition filename, then the Content-Type name,
				// then the Content-Location value; the first non-empty one wins.
				if( m_name.Length == 0 )
				{
					// get file name from header
					int index1;
					index1 = m_headerCollection.SearchKey("Content-Disposition");
					if( index1 != -1 )
					{
						HeaderItem item = m_headerCollection[index1] as HeaderItem;
						m_name = item.SubValue("filename");
					}

					if( m_name.Length <= 0 )
					{
						index1 = m_headerCollection.SearchKey("Content-Type");
						if( index1 != -1 )
						{
							HeaderItem item = m_headerCollection[index1] as HeaderItem;
							m_name = item.SubValue("name");
						}

						if( m_name.Length <= 0 )
						{
							index1 = m_headerCollection.SearchKey("Content-Location");
							if( index1 != -1 )
							{
								HeaderItem item = m_headerCollection[index1] as HeaderItem;
								m_name = item.SubValue(null);
							}
						}
					}

					// if filename is a rfc-2184 coded string,
					// get encoding charset
					if( m_name.Length > 0 )
					{
						string lang = "";
						string charset = this.Charset;

						// Any charset beginning with "UTF-16", compared without case (e.g.
						// "utf-16le"), is replaced by utf-8 before decoding the name.
						if( String.Compare(charset, 0, "UTF-16", 0, "UTF-16".Length, true) == 0 )
						{
							charset = "utf-8";
						}
						
						string failedCharset = "";
						
						// lang and failedCharset receive outputs from the decoder that are not
						// used here.
						m_name = MimeCodec.DecodeMimeHeader(m_name, charset, ref lang, ref failedCharset);

						//remove path
						int index = m_name.LastIndexOfAny("/\\".ToCharArray());
						// Keeps only the part after the last slash or backslash, e.g.
						// "C:\docs\a.pdf" becomes "a.pdf".
						if( index != -1 )
						{
							m_name = m_name.Substring(index + 1);
						}
					}

					m_name = m_name.Trim(new char[] {' ', '\t', '\r', '\n'});

					// Content-Disposition or Content-Type doesn't exist,
					// we build file name according to Content-Type
					if( m_name.Length == 0 )
					{
						string ct = this.ContentType;
						string ext = ".dat";
						if( String.Compare(ct, "text/plain", true) == 0 )
						{
							ext = ".txt";
						}
						else if( String.Compare( ct, "text/html", true) == 0 )
						{
							ext = ".htm";
						}
						else if( String.Compare( ct, "text/xml", true) == 0 )
						{
							ext = ".xml";
						}
						else if( String.Compare( ct, "message/rfc822", true) == 0 )
						{
							ext = ".eml";
						}
						else if( String.Compare( ct, "image/jpeg", true) == 0 )
						{
							ext = ".jpg";
						}
						else if( String.Compare( ct, "image/gif", true) == 0 )
						{
							ext = ".gif";
						}
						else if( String.Compare( ct, "image/png", true) == 0 )
						{
							ext = ".png";
						}
						else if( String.Compare( ct, "image/x-png", true) == 0 )
						{
							ext = ".png";
						}
						else if( String.Compare( ct, "image/bmp", true) == 0 )
						{
							ext = ".bmp";
						}
						else if( String.Compare( ct, "application/msword", true) == 0 )
						{
							ext = ".doc";
						}
						else if( String.Compare( ct, "application/pdf", true) == 0 )
						{
							ext = ".pdf";
						}						

						// "d3" pads to three digits, so m_index 4 with image/png gives
						// "ATTACH005.png"; unmatched types keep ".dat".
						m_name = "ATTACH" + (m_index + 1).ToString("d3") + ext;
					}
				}

				// remove bad char for path
				int index2;
				// Each pass replaces every occurrence of the found character with '_', so the loop
				// ends once no listed character remains.
				while ( (index2 = m_name.IndexOfAny(":<>?*|\\/\"".ToCharArray())) != -1 )
				{
					m_name = m_name.Replace( m_name[index2], '_' );
				}

				//some file name includes\x1A char, remove it
				bool b = false;
				// Bytes below 0x20 become '_' through a UTF-8 round trip; bytes of multibyte UTF-8
				// sequences are all 0x80 or above, so non-ASCII characters are left intact.
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(m_name);
				for( int i = 0; i < bytes.Length; i++ )
				{
					if( bytes[i] < 0x20 )
					{
						b = true;
						bytes[i] = (byte)'_';
					}
				}

				if( b )
				{
					m_name = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
				}

				//remove tab char
				m_name = m_name.Replace("\t", "");
				
				return m_name;
			}
		}

		/// <summary>
		/// Gets the content id of this attachment.
		/// </summary>
		public string ContentID
		{
			get
			{
				if( m_cid.Length == 0 )
				{
					// Angle brackets are stripped, e.g. "<img1@host>" becomes "img1@host"; the
					// result is cached only when non-empty.
					m_cid = m_headerCollection.GetValueOfKey("Content-ID").Trim(new char[] {'<', '>'});
				}

				return m_cid;
			}
		}
		
		/// <summary>
		/// Gets the content type of this attachment.
		/// </summary>
		public string ContentType
		{
			get
			{
				if( m_ct.Length == 0 )
				{
					int index1;
					index1 = m_headerCollection.SearchKey("Content-Type");
					if( index1 != -1 )
					{
						HeaderItem item = m_headerCollection[index1] as HeaderItem;
						// Cached only when non-empty, so a missing header means the search is
						// repeated on every read.
						m_ct = item.SubValue(null);
					}
				}
				
				return m_ct;
			}
		}		

		/// <summary>
		/// Gets the Charset.
		/// </summary>
		public string Charset
		{
			get
			{
				if( m_charset.Length == 0 )
				{
					int index1;
					index1 = m_headerCollection.SearchKey("Content-Type");
					if( index1 != -1 )
					{
						HeaderItem item = m_headerCollection[index1] as HeaderItem;
						m_charset = item.SubValue("charset");
					}
				}
								
				return m_charset;
			}
		}
		
		/// <summary>
		/// Gets the encoded content of this attachment.
		/// </summary>
		public byte[] EncodedContent
		{
			get
			{	
				// Returns a new array holding the raw slice, headers included unless m_noheader,
				// so callers can change it without touching m_data.
				byte[] l_data = new byte[this.m_len];
				Buffer.BlockCopy( this.m_data, this.m_startIndex, l_data, 0, this.m_len );
				return l_data;
			}
		}

		public byte[] Content
		{
			get
			{
				string transferEncoding = m_headerCollection.GetValueOfKey("Content-Transfer-Encoding");
				
				// The implicit conversion wraps m_data, and Advance moves the cursor to
				// m_startIndex; the cursor shares the buffer rather than copying it.
				ByteCursor orgData = this.m_data;
				orgData = ByteCursor.Advance(orgData, this.m_startIndex);
				
				//get true body index after header
				ByteCursor bdIndex = this.m_noheader ? orgData.Copy() : orgData.FindBodyStart();
				// No blank line ends the headers, so the raw slice is returned undecoded.
				if( bdIndex == null )
				{
					return this.EncodedContent;
				}
				
				// The header block reaches or passes the end of this part, leaving no body, so the
				// raw slice is returned.
				if( ByteCursor.Distance(bdIndex, orgData) >= this.m_len )
				{
					return this.EncodedContent;
				}
								
				byte[] data = null;
				if( String.Compare( "base64", transferEncoding, true	) == 0 )
				{
					// Each decoder is called twice: the first call's return value sizes the array,
					// and the second fills it. The input length is the body length, e.g. m_len 500
					// with the body starting 120 bytes in gives 380 bytes.
					int len = MimeCodec.DecodeBase64(this.m_data, bdIndex.Index, this.m_len - ByteCursor.Distance(bdIndex, orgData), ref data);
					data = new byte[len];
					MimeCodec.DecodeBase64(this.m_data, bdIndex.Index, this.m_len - ByteCursor.Distance(bdIndex, orgData), ref data);
				}
				else if( String.Compare( "quoted-printable", transferEncoding, true	) == 0 )
				{
					int len = MimeCodec.DecodeQuotedPrintable(this.m_data, bdIndex.Index, this.m_len - ByteCursor.Distance(bdIndex, orgData), ref data);
					data = new byte[len];
					MimeCodec.DecodeQuotedPrintable(this.m_data, bdIndex.Index, this.m_len - ByteCursor.Distance(bdIndex, orgData), ref data);
				}
				else if( String.Compare( "uuencode", transferEncoding, true	) == 0 || 
						 String.Compare( "x-uue", transferEncoding, true	) == 0 ||
						 String.Compare( "x-uuencode", transferEncoding, true	) == 0 ||
						 String.Compare( "uue", transferEncoding, true	) == 0)
				{
					int len = MimeCodec.DecodeUuencoded(this.m_data, bdIndex.Index, this.m_len - ByteCursor.Distance(bdIndex, orgData), ref data);
					data = new byte[len];
					MimeCodec.DecodeUuencoded(this.m_data, bdIndex.Index, this.m_len - ByteCursor.Distance(bdIndex, orgData), ref data);
				}
				else
				{
					//attachment end tag
					//(content + "\r\n--------------------------------------[id])
					//remove these chars
					//a letter's body doesn't contain this tag
					int fLen = this.m_len - ByteCursor.Distance(bdIndex, orgData);
					//remove tailing CRLF
					if( fLen >= 2 )
					{
						// p starts one past the last body byte; stepping back drops a trailing LF
						// and then a CR, e.g. "abc\r\n" with fLen 5 becomes 3.
						ByteCursor p = bdIndex.OffsetBy( fLen );//last position
						p = ByteCursor.Previous(p);
						if( p.CurrentByte == (byte)'\n' )
						{
							fLen --;
							p = ByteCursor.Previous(p);

							if( p.CurrentByte == (byte)'\r' )
							{
								fLen --;
							}
						}
					}

					data = new byte[fLen];
					Buffer.BlockCopy( this.m_data, bdIndex.Index, data, 0, fLen );
				}			
		
				return data;
			}
		}
		
		public string ToBase64EncodedContent()
		{
			StringBuilder sb = new StringBuilder();
			// The name is encoded with utf-8; a part with a Content-ID is written with that ID,
			// otherwise with a Content-Disposition attachment filename, and the final "\r\n\r\n"
			// ends the header block.
			sb.Append(string.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", this.ContentType, 
				MimeCodec.EncodeFileName(this.Name, "utf-8", HeaderEncodingType.EncodingAuto)));
			sb.Append("Content-Transfer-Encoding: base64\r\n");
			
			if( this.ContentID.Length > 0 )
			{
				sb.Append(string.Format("Content-ID: <{0}>\r\n\r\n", this.ContentID));
			}
			else
			{
				sb.Append(string.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"\r\n\r\n", 
					MimeCodec.EncodeFileName(this.Name, "utf-8", HeaderEncodingType.EncodingAuto)));
			}
			
			// Base64 output is ASCII, so decoding it as UTF-8 appends it unchanged.
			byte[] data = MimeCodec.EncodeBase64( this.Content, MimeCodec.LineLength, "\r\n" );
			sb.Append(System.Text.Encoding.UTF8.GetString(data, 0, data.Length));
			
			return sb.ToString();
		}

		/// <summary>
		/// Save attachment to a file.
		/// </summary>
		/// <param name="fileName">the file name where the attachment is saved as.</param>
		/// <param name="overwrite">Overwrite the file if it is existing.</param>
		public void SaveAs( string fileName, bool overwrite )
		{
			System.IO.FileStream fs;
			// FileMode.Create truncates an existing file, while CreateNew throws an IOException if
			// the file already exists.
			if( overwrite )
			{
				fs = new FileStream( fileName, FileMode.Create, FileAccess.Write );
			}
			else
			{
				fs = new FileStream( fileName, FileMode.CreateNew, FileAccess.Write );
			}

			try
			{
				byte[] content = this.Content;
				fs.Write( content, 0, content.Length );
				fs.Close();
				
			}
			catch(Exception ep )
			{
				// The stream is closed before the exception is passed to the caller, so a failed
				// write does not leave the file open.
				fs.Close();
				throw ep;
			}
		}
	}
	#endregion
}
