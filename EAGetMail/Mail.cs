/*
 * Holds one raw message in m_data and parses it lazily, caching the results until the next Load.
 * Header properties call Parse, which runs once per loaded buffer and fills the header collection,
 * decoded subject and recipient lists. Body properties call LoadBody, which first runs Parse and
 * may rewrite a UUencoded message as MIME. It then builds a MimePart tree with Load_Body, picks
 * the text and HTML bodies through GetBody and FindIfMailContentWithMailBody, and turns the
 * remaining leaf parts into Attachment objects that point into m_data by offset. Methods that
 * change the message build a new byte array and pass it to Load, which clears every cache so the
 * next read reparses. TNEF and calendar data are rebuilt as MIME text by ApplyTNEFBytes, S/MIME
 * work goes to SecureMailCrypto, and GetReport reads delivery reports.
 */
namespace EAGetMail
{

	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Text;
	using System.IO;
	using System.Runtime.InteropServices;

	
	/// <summary>
	/// Mail class, represents a mail
	/// </summary>
	public sealed class Mail
	{
		/// <summary>
		/// Set by Parse on its first run so later header reads reuse the cached values. Load,
		/// LoadOMSG and Clear reset it, and LoadBody resets it to force a header reparse after a UU
		/// conversion or a charset change.
		/// </summary>
		private bool bHandledHeaderPart = false;
		/// <summary>
		/// Guards LoadBody so the part tree, the bodies and the attachment list are built only once
		/// per loaded buffer.
		/// </summary>
		private bool bHandledBodyPart = false;
		/// <summary>
		/// When true, LoadBody attempts the UU-to-MIME conversion even if a MIME-Version header is
		/// present. When false, only messages without MIME-Version are tried.
		/// </summary>
		private bool bUUDecode = false;
		/// <summary>
		/// Sender and reply address, built on first read and set back to null by every Load so they
		/// are rebuilt from the new headers.
		/// </summary>
		private MailAddress p_from = null;
		private MailAddress replyto = null;
		/// <summary>
		/// Set by Load_Body whenever it meets a multipart/alternative container. It is only
		/// meaningful after LoadBody.
		/// </summary>
		private bool hasAlternativeBody = false;
		/// <summary>
		/// Set while the body parts are searched. Together with m_hasHtml it decides
		/// m_originalBodyformat.
		/// </summary>
		private bool m_hasPlain = false;
		private bool m_hasHtml = false;
		/// <summary>
		/// Result of MimeCodec.CheckLicenseFormat, recomputed by each Set*License method.
		/// CheckLicense and Parse read it.
		/// </summary>
		private bool lib_key = false;
		/// <summary>
		/// One flag per component. Each is set true by its own Set*License method, and the
		/// combination of all five is passed to every CheckLicenseFormat call.
		/// </summary>
		private bool lib_key_cert = false;
		private bool lib_key_mail = false;
		private bool lib_key_db = false;
		private bool lib_key_smtp = false;
		private bool lib_key_pop3 = false;
		/// <summary>
		/// The whole raw message, or only its header block while a file is loaded lazily. MimePart
		/// and Attachment objects refer to ranges of this array by start index and length, so any
		/// new array must go through Load to rebuild them.
		/// </summary>
		private byte[] m_data = new byte[0];
		/// <summary>
		/// Path of the file the message came from. LoadBody and Content use it to read the full
		/// file when only the header block was read.
		/// </summary>
		private string ph_mail_path = "";
		/// <summary>
		/// False means m_data may hold only the header block and the full file still has to be read
		/// from ph_mail_path. True means m_data holds the complete message.
		/// </summary>
		private bool bLateBody = true;
		/// <summary>
		/// Top-level header fields. bodyheaders holds the headers of whichever part was chosen as
		/// the text or HTML body.
		/// </summary>
		private HeaderCollection headers = new HeaderCollection();
		private HeaderCollection bodyheaders = new HeaderCollection();
		/// <summary>
		/// Lists of MailAddress objects filled by SenderList during Parse, or copied from the MSG
		/// reader by LoadOMsgFromBuffer.
		/// </summary>
		private ArrayList p_to = new ArrayList();
		private ArrayList p_cc = new ArrayList();
		private ArrayList p_bcc = new ArrayList();
		/// <summary>
		/// Attachment objects built by LoadBody. Each has m_index equal to its position, which
		/// RemoveAttachment keeps contiguous.
		/// </summary>
		private ArrayList l_attachments = new ArrayList();
		/// <summary>
		/// Start offset of the first top-level part after LoadBody, -1 before it. GetBody sets it
		/// to 0 when the message has no parts at all.
		/// </summary>
		internal int bodyIndex = -1;
		/// <summary>
		/// Charset currently used for decoding. It starts as the system default and can be replaced
		/// by the top-level Content-Type charset, by the charset of an encoded word in Subject, or
		/// by a body part's charset.
		/// </summary>
		private string m_charset = Encoding.Default.HeaderName;
		/// <summary>
		/// Charset found explicitly in the top Content-Type or in the subject's encoded word, empty
		/// if none. It is the fallback for body parts without a charset, and LoadBody reparses
		/// headers only while it is empty.
		/// </summary>
		private string m_aspcharset = "";
		/// <summary>
		/// Copy of the charset in effect at load time. LoadBody compares it with m_charset to
		/// detect that the body search switched charsets.
		/// </summary>
		private string m_encoding_secondary = "";
		/// <summary>
		/// Top-level part list from Load_Body. At the end of LoadBody it is replaced by the flat
		/// list of leaf parts that became attachments.
		/// </summary>
		private PartList l_alternatives = new PartList();
		private string m_subject = "";
		private string m_plainbody = "";
		private string m_htmlbody = "";
		/// <summary>
		/// Which bodies the message actually carried, before the missing one was derived from the
		/// other.
		/// </summary>
		private BodyTextFormat m_originalBodyformat = BodyTextFormat.TextAndHtmlBody;
		/// <summary>
		/// Kept so that nested Mail instances, created for decrypted, TNEF-derived or reported
		/// messages, get the same license string.
		/// </summary>
		private string license_key = "";
		/// <summary>
		/// Fixed identifier passed with license_key to every CheckLicenseFormat call.
		/// </summary>
		private string mail_key_guid = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";

		/// <summary>
		/// User private data
		/// </summary>
		public Object Tag
		{
			get
			{
				return m_tag;
			}
			set
			{
				m_tag = value;
			}
		}

		/// <summary>
		/// Backing store for Tag. The parsing code does not read it.
		/// </summary>
		private object m_tag = null;

		/// <summary>
		/// This message attached by sender's alternative data
        ///(eg. The sender simultaneous uses HTML and text format to send mail)
		/// </summary>
		public bool HasAlternativeBody
		{
			get
			{
				// hasAlternativeBody is only assigned while Load_Body scans, so the body must be
				// loaded before the flag is read.
				LoadBody();

				return hasAlternativeBody;
			}
		}

		/// <summary>
		/// This message is UUEncoded mail
		/// </summary>
		public bool UUDecode
		{
			get 
			{
				return bUUDecode;
			}
			set
			{ 
				// Takes effect only before the body is first loaded. Once bHandledBodyPart is set,
				// LoadBody returns early until the next Load.
				bUUDecode = value;
			}
		}

		/// <summary>
		/// The format of the original body content.
		/// </summary>
		public BodyTextFormat OriginalBodyFormat
		{
			get 
			{ 
				// The format is computed at the end of LoadBody, so reading it triggers a full
				// body parse.
				LoadBody();

				return m_originalBodyformat; 
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="licutf8">license code</param>
		public Mail(string licutf8 )
		{
			// Stores the key first because every Set*License method passes it to
			// CheckLicenseFormat.
			license_key = licutf8;

			// Each CheckLicense call returns false at once until all five flags are set, so only
			// the last call, after SetPop3License, can reach MimeCodec.CheckTrialExpiry, and only
			// when lib_key is false.
			SetCertLicense( true, null );
			CheckLicense( null );
			SetMailLicense( true, false, null );
			CheckLicense( null );
			SetDbLicense( true, false, true, null );
			CheckLicense( null );
			SetSmtpLicense( true, false, true, false, null );
			CheckLicense( null );
			SetPop3License( true, false, true, false, true, null );
			CheckLicense( null );
		}

		/// <summary>
		/// Marks its component flag and recomputes lib_key. The third argument is the conjunction
		/// of all five flags, so in the constructor it is false for the first four calls and true
		/// only after SetPop3License.
		/// </summary>
		private void SetCertLicense( bool enable, System.Exception error )
		{
			if( !lib_key_cert )
			{
				lib_key_cert = true;
			}

			lib_key = MimeCodec.CheckLicenseFormat( license_key, mail_key_guid, lib_key_cert && lib_key_mail && lib_key_db && lib_key_smtp && lib_key_pop3 );
		}

		private void SetMailLicense( bool enable, bool flag, System.Exception error )
		{
			if( !lib_key_mail )
			{
				lib_key_mail = true;
			}

			lib_key = MimeCodec.CheckLicenseFormat( license_key, mail_key_guid, lib_key_cert && lib_key_mail && lib_key_db && lib_key_smtp && lib_key_pop3 );
		}
		
		private void SetDbLicense( bool enable, bool flag, bool flag2, System.Exception error )
		{
			if( !lib_key_db )
			{
				lib_key_db = true;
			}

			lib_key = MimeCodec.CheckLicenseFormat( license_key, mail_key_guid, lib_key_cert && lib_key_mail && lib_key_db && lib_key_smtp && lib_key_pop3 );
		}
		
		private void SetSmtpLicense( bool enable, bool flag, bool flag2, bool flag3, System.Exception error )
		{
			if( !lib_key_smtp )
			{
				lib_key_smtp = true;
			}

			lib_key = MimeCodec.CheckLicenseFormat( license_key, mail_key_guid, lib_key_cert && lib_key_mail && lib_key_db && lib_key_smtp && lib_key_pop3 );
		}
		
		private void SetPop3License( bool enable, bool flag, bool flag2, bool flag3, bool flag4, System.Exception error )
		{
			if( !lib_key_pop3 )
			{
				lib_key_pop3 = true;
			}

			lib_key = MimeCodec.CheckLicenseFormat( license_key, mail_key_guid, lib_key_cert && lib_key_mail && lib_key_db && lib_key_smtp && lib_key_pop3 );
		}

		/// <summary>
		/// Returns false without further work while any component flag is unset or when lib_key is
		/// already true. Otherwise it returns CheckTrialExpiry's answer for this type.
		/// </summary>
		private bool CheckLicense( System.Exception error )
		{
			if( !lib_key_cert || !lib_key_mail || !lib_key_db || !lib_key_smtp || !lib_key_pop3 || lib_key )
				return false;

			return MimeCodec.CheckTrialExpiry( license_key, this.GetType() );
		}
		
		/// <summary>
		/// Destructor
		/// </summary>
		~Mail()
		{
			// Drops the buffer and the cached lists when the object is finalized.
			Clear();
		}

		/// <summary>
		/// Rewrites a UUencoded message as multipart/mixed MIME in m_data. One text/plain part
		/// holds the text before the first block, and each begin/end block becomes a part with the
		/// transfer encoding uuencode. It returns false and leaves m_data unchanged when the header
		/// end, the body start or a "begin" line is missing, when the first "begin" lies inside the
		/// header, or when no block is found.
		/// </summary>
		private bool UUDecodeMail(System.Exception error, bool reserved)
		{
			ByteCursor full = (ByteCursor)m_data;
			
			// The index of the blank line marks where the original header bytes end. Those bytes
			// are copied unchanged in front of the new MIME headers.
			ByteCursor uu_mail_end = full.FindBlankLine();
			if( uu_mail_end == null )
				return false;

			ByteCursor body_start = full.FindBodyStart();
			
			if( body_start == null )
				return false;

			// The search starts at the beginning of the buffer. p_uu keeps this position as the
			// start of the first block for the loop below.
			ByteCursor uu_begin = ByteCursor.FindSequence(full, "\r\nbegin");

			if( uu_begin == null )
				return false;

			ByteCursor p_uu = uu_begin.Copy();

			// If the "begin" line is the first body line (CRLF index + 2 equals the body start),
			// the cursor is moved onto it so the next test treats it as body and not as header.
			if( uu_begin.Index + 2 == body_start.Index )
			{
				uu_begin = ByteCursor.Advance(uu_begin, 2);
			}

			// A "begin" found before the body start is inside the headers, so the message is not
			// converted.
			if( uu_begin.Index < body_start.Index )
				return false;

			// The plain text part runs from the body start to here. Distance(text_end, body_start)
			// is its length, zero when the body starts with a block.
			ByteCursor text_end = uu_begin.Copy();
			
			ArrayList l_uuattachs = new ArrayList();

			ByteCursor uu_end = null;
			// Each pass looks for the next CRLF + "end" after the current block's "begin" and
			// records one attachment for that block.
			while( (uu_end = ByteCursor.FindSequence(p_uu, "\r\nend")) != null )
			{
				Attachment uu_content;
										
				// uu_end now points at "end". The part content stops just before it, so the "end"
				// line itself is not copied.
				uu_end = ByteCursor.Advance(uu_end, "\r\n".Length);
				// Skips "\r\nbegin" and the spaces after it so p_uu points at the mode field.
				p_uu = ByteCursor.Advance(p_uu, "\r\nbegin".Length);
		
				uu_content = new Attachment();
							
				while( p_uu.CurrentByte == 32 )
					p_uu = ByteCursor.Next(p_uu);

				// Moves p_uu to the separator after the mode (for example "644"), so the rest of
				// the line is read as the file name.
				uu_begin = p_uu.IndexOfAny(" \t\n");

				if( uu_begin != null && uu_begin.CurrentByte != (byte)'n' )
					p_uu = uu_begin.Copy();

				uu_begin = p_uu.IndexOf('\n');

				// A "begin" line without a newline stops the whole conversion.
				if( uu_begin == null )
					return false;

				// Text between the mode separator and the newline, trimmed. For example "begin 644
				// photo.jpg\r\n" gives "photo.jpg".
				string uu_file_name = p_uu.ToString(ByteCursor.Distance(uu_begin, p_uu)).Trim(" \r\n\t".ToCharArray());

				uu_begin = ByteCursor.Next(uu_begin);
			
				p_uu = uu_begin.Copy();

				// These offsets index the old m_data and are used only by the copy loop further
				// down.
				uu_content.m_startIndex = p_uu.Index;
				uu_content.m_len = ByteCursor.Distance(uu_end, p_uu);

				// The content type is guessed from the file name's extension. The name is written
				// into both the Content-Type and the Content-Disposition parameters.
				uu_content.Headers.Add( string.Format("Content-Type: {0};\r\n\tname=\"{1}\"",
				MimeCodec.GetContentTypebyFileName(uu_file_name),uu_file_name));

				uu_content.Headers.Add( "Content-Transfer-Encoding: uuencode");

				uu_content.Headers.Add( string.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"",uu_file_name));

				l_uuattachs.Add(uu_content);
				
				if( p_uu.Index > uu_end.Index )
					break;

				// The next block must start with CRLF + "begin " (with a space), searched from the
				// current end marker. No further marker ends the loop.
				p_uu = ByteCursor.FindSequence(uu_end, "\r\nbegin ");

				if( p_uu == null )
					break;
			}
			
			int uu_attachs = l_uuattachs.Count;

			if( uu_attachs == 0 )
				return false;

			// Output size is summed first so the array can be allocated once. Every term here must
			// match a copy step below, or BlockCopy overruns or leaves trailing zeros.
			int uu_len = 0;
			// Fixed strings are counted by Length, which equals their byte count because they are
			// ASCII. Attachment headers can carry non-ASCII file names, so their bytes are counted
			// with GetBytes in the same encoding used for copying.
			System.Text.Encoding encoding = System.Text.Encoding.Default;

			// The same boundary string is used for every converted message.
			string uu_boundary = "----=_NextMime_000_0009_02C3EE24.C3AC90B0";
							
			uu_len += uu_mail_end.Index;
			
			// The new top-level MIME headers follow the original header bytes and end with the
			// blank line that starts the multipart body.
			string h_cmime = string.Format("MIME-Version: 1.0\r\nX-UUConvertor: EAGetMail UU-MIME Convertor\r\nContent-Type: multipart/mixed;\r\n\tboundary=\"{0}\"\r\n\r\n",uu_boundary);

			uu_len += h_cmime.Length;

			string uu_body_mime = "This is a multi-part message in MIME format.\r\n";

			uu_len += uu_body_mime.Length;

			// Opens the first part, which receives the text found before the first UU block.
			string uu_part_head = string.Format("\r\n--{0}\r\nContent-Type: text/plain\r\n\r\n",uu_boundary);

			uu_len += uu_part_head.Length;

			uu_len += ByteCursor.Distance(text_end, body_start);

			int i;

			Attachment uu_attach;

			for( i=0; i< uu_attachs; i++ )
			{
				uu_len += "\r\n--".Length;
				uu_len += uu_boundary.Length;
				uu_len += "\r\n".Length;

				uu_attach = l_uuattachs[i] as Attachment;

				uu_len += encoding.GetBytes(uu_attach.Headers.ToString()).Length;
				uu_len += "\r\n".Length;

				uu_len += uu_attach.m_len;
			}

			uu_len += "\r\n--".Length;
			uu_len += uu_boundary.Length;
			uu_len += "--\r\n".Length;
			
			
			// mime body
			byte[] uu_mime = new byte[uu_len];

			int offset = 0;

			// The original header block is copied first, then the new headers, the preamble, the
			// text part and each block, in the same order they were counted.
			Buffer.BlockCopy(m_data,0,uu_mime, offset, uu_mail_end.Index);

			offset += uu_mail_end.Index;

			byte[] header = encoding.GetBytes(h_cmime);
			
			Buffer.BlockCopy(header,0,uu_mime,offset,header.Length);

			offset += header.Length;

			header = encoding.GetBytes(uu_body_mime);

			Buffer.BlockCopy(header,0,uu_mime,offset,header.Length);

			offset += header.Length;

			header = encoding.GetBytes(uu_part_head);
			Buffer.BlockCopy(header,0,uu_mime,offset, header.Length);

			offset += header.Length;

			Buffer.BlockCopy(m_data,body_start.Index,uu_mime,offset,ByteCursor.Distance(text_end, body_start));

			offset += ByteCursor.Distance(text_end, body_start);

			int j;
			for( j=0; j < uu_attachs; j++ )
			{
				header = encoding.GetBytes(string.Format("\r\n--{0}\r\n",uu_boundary));
				Buffer.BlockCopy(header,0,uu_mime,offset,header.Length);
				offset += header.Length;

				uu_attach = l_uuattachs[j] as Attachment;

				header = encoding.GetBytes(uu_attach.Headers.ToString());
				Buffer.BlockCopy(header,0,uu_mime,offset,header.Length);
				offset += header.Length;
				
				header = encoding.GetBytes("\r\n");
				Buffer.BlockCopy(header,0,uu_mime,offset,header.Length);
				offset += header.Length;

				// Each block's raw uuencoded lines are copied from the old buffer using the
				// offsets recorded in the loop.
				Buffer.BlockCopy(m_data,uu_attach.m_startIndex,uu_mime,offset,uu_attach.m_len);
				offset += uu_attach.m_len;
			}
			
			header = encoding.GetBytes(string.Format("\r\n--{0}--\r\n",uu_boundary));
			Buffer.BlockCopy(header,0,uu_mime,offset,header.Length);
			offset += header.Length;

			// From here on m_data holds MIME. The caller resets bHandledHeaderPart so the new
			// headers are parsed.
			m_data = uu_mime;

			l_uuattachs.Clear();

			return true;
		}
		
		
		/// <summary>
		/// Parses a date of the form "d Mon yyyy hh:mm:ss zone" from a Date or Received value and
		/// converts it to local time. nMinute receives the zone offset in minutes and suc reports
		/// success. If anything throws, for example Int32.Parse on an empty group when the regex
		/// does not match, suc stays false and the method returns DateTime.Now, or the date built
		/// so far if the failure came later.
		/// </summary>
		private DateTime GetMailTime(string time_string, ref int nMinute, ref bool suc )
		{
			DateTime localdate = DateTime.Now;

			suc = false;

			ByteCursor time = (ByteCursor)time_string;

			try
			{
				int day = localdate.Day;
				int month = localdate.Month;
				int year = localdate.Year;

				int hour = localdate.Hour;
				int minute = localdate.Minute;
				int second = localdate.Second;

				// Received values end with "; date", so only the text after the last ';' is used.
				// Without a ';' the whole string is parsed.
				ByteCursor cursor = time.LastIndexOf(';');

				if( cursor == null )
				{
					cursor = time.Copy();
				}
				else
				{
					cursor = ByteCursor.Next(cursor);
				}

				ByteCursor cursor_copy = cursor.Copy();

				// Skips an optional weekday such as "Tue," before the day number.
				cursor = cursor_copy.IndexOf(',');

				if( cursor == null )
				{
					cursor = cursor_copy.Copy();
				}
				else
				{
					cursor = ByteCursor.Next(cursor);
				}

				while( cursor.CurrentByte == 32 )
				{
					cursor = ByteCursor.Next(cursor);
				}
				
				string pattern = @"([0-9]{1,2})[ \t-]+(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[ \t-\r\n]+([0-9]{1,4})[ \t\r\n]+([0-9]{1,2})\:([0-9]{1,2})\:([0-9]{1,2})";

				System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(pattern,System.Text.RegularExpressions.RegexOptions.IgnoreCase);

				System.Text.RegularExpressions.Match m = r.Match(cursor.ToString());

				System.Text.RegularExpressions.GroupCollection g = m.Groups;

				int group = 1;

				string value = "";

				value = g[group].Value;
				group++;

				day = Int32.Parse(value);

				value = g[group].Value;
				group++;

				string[] months = new String[]{"Jan",
												  "Feb",
												  "Mar",
												  "Apr",
												  "May",
												  "Jun",
												  "Jul",
												  "Aug",
												  "Sep",
												  "Oct",
												  "Nov",
												  "Dec"};

				// The month name is matched case-insensitively. An unmatched name keeps the
				// current month, although the regex only admits the twelve listed names.
				for( int l = 1 ; l <= 12 ; l++ )
				{
					if( String.Compare(months[l-1], value, true) == 0 )
					{
						month = l;
						break;
					}
				}					


				value = g[group].Value;
				group++;

				year = Int32.Parse(value);

				// Two-digit years are widened: 90 or less becomes 20xx and above 90 becomes 19xx,
				// so "05" gives 2005 and "97" gives 1997.
				if( value.Length <= 2 )
				{
					if( year <= 90 )
						year += 2000;
					else
						year += 1900;
			    }


				value = g[group].Value;
				group++;

				hour = Int32.Parse(value);

				value = g[group].Value;
				group++;

				minute = Int32.Parse(value);
				
				value = g[group].Value;
				// End of the seconds group inside the cursor's string, used to move the cursor
				// just past the time so the zone can be read.
				int tend = g[group].Index + g[group].Length;
				group++;

				second = Int32.Parse(value);
			
				// The DateTime is built with Kind Unspecified. ToLocalTime treats such values as
				// UTC, which is why the zone offset is removed before converting.
				localdate = new DateTime(year, month, day, hour,minute,second, new System.Globalization.GregorianCalendar()); 
				cursor = ByteCursor.Advance(cursor, tend);
			

				for( ; cursor.CurrentByte == 32 ; cursor = ByteCursor.Next(cursor) );

				bool dontneed = true;
				// "+hhmm" is subtracted to reach UTC. For example "10:00:00 +0200" becomes 08:00
				// UTC and nMinute gains 120.
				if( cursor.CurrentByte == '+' )
				{
					cursor = ByteCursor.Next(cursor);
					if( cursor.Remaining >= 2 )
					{
						value = cursor.ToString(2);

						hour = Int32.Parse(value);
						
						localdate = localdate.AddHours(-hour);
						nMinute += hour * 60;
						cursor = ByteCursor.Advance(cursor, 2);
						
						if( cursor.Remaining >= 2 )
						{
							value = cursor.ToString(2);

							minute = Int32.Parse(value);
							
							localdate = localdate.AddMinutes(-minute);
							nMinute += minute;
						}
					}
				
				}
				else if( cursor.CurrentByte == '-')
				{
					// "-hhmm" is added to reach UTC. For example "-0500" adds five hours and
					// nMinute becomes -300.
					cursor = ByteCursor.Next(cursor);

					if( cursor.Remaining >= 2 )
					{
						value = cursor.ToString(2);
						hour = Int32.Parse(value);
						
						localdate = localdate.AddHours(hour);
						nMinute -= hour * 60;
						cursor = ByteCursor.Advance(cursor, 2);
						
						if( cursor.Remaining >= 2 )
						{
							value = cursor.ToString(2);
							minute = Int32.Parse(value);
							
							localdate = localdate.AddMinutes(minute);
							nMinute -= minute;
						}
					}
				}
				else if( ByteCursor.CompareBytesIgnoreCaseUpTo(cursor, "CDT", "CDT".Length) == 0 )
				{
					localdate = localdate.AddHours(5);
					nMinute = -300;
				}
				else if( ByteCursor.CompareBytesIgnoreCaseUpTo(cursor, "CST", "CST".Length) == 0 )
				{
					localdate = localdate.AddHours(6);
					nMinute = -360;
				}
				else
				{
					// Any other zone text, or none, leaves the time as written with no local
					// conversion.
					dontneed = false;
				}

				if( dontneed )
					localdate = localdate.ToLocalTime();

				suc = true;

			}
			catch(System.Exception)
			{
			}

			return localdate;

		}

        /// <summary>
        /// Library Version
        /// </summary>
		public string Version
		{
			get { return "4.0.1.0"; }
		}

		/// <summary>
		/// Date time of this message was sent out
		/// </summary>
		public DateTime SentDate
		{
			get 
			{
				// Parses the Date header. On failure the value is DateTime.Now at the time of the
				// read, because the success flag is not checked.
				string datestr = Headers.GetValueOfKey("Date");

				bool bsuc  = false;
				int xx = 0;
				return GetMailTime( datestr, ref xx, ref bsuc );
			}
		}


        /// <summary>
        /// Offset time offset in minutes from UTC
        /// </summary>
		public int SentLocalTimeOffset
		{
			get 
			{
				// Returns the Date header's zone in minutes east of UTC, for example "+0530" gives
				// 330. It is 0 when there is no numeric zone or parsing fails before the zone.
				string datestr = Headers.GetValueOfKey("Date");

				bool bsuc = false;
				int nLocal = 0;
				GetMailTime( datestr, ref nLocal, ref bsuc );

				return nLocal;
			}
		}

		/// <summary>
		/// By reading the Received fields of the Received date.
		/// </summary>
		public DateTime ReceivedDate
		{
			get
			{
				// Parses the Received value that HeaderCollection returns, using the date after
				// its last ';'. If that fails it falls back to SentDate.
				string datestr = Headers.GetValueOfKey("Received");

				bool bsuc = false;
				int xxx = 0;
				DateTime receivedtime = GetMailTime(datestr, ref xxx, ref bsuc );

				if( bsuc )
					return receivedtime;
				
				return SentDate;
			}
		}

		/// <summary>
		/// Replaces the bytes of att's part with a new text/plain part holding text. The part's
		/// first line is kept if it starts with "--", since part ranges begin at their boundary
		/// line. The new block is encoded with charset, or the system default when charset is
		/// empty, spliced in, and the whole message is reloaded. att and the other Attachment
		/// objects obtained earlier still point at the old buffer.
		/// </summary>
		public void _ReplaceAttachmentContent(Attachment att, string text, string filename, string charset )
		{
			if( att.m_index == -1 )
				return;

			ByteCursor s_m_data = (ByteCursor)m_data;
			
			s_m_data = ByteCursor.Advance(s_m_data, att.m_startIndex);

			ByteCursor line_end = s_m_data.SkipLine();

			string boundary_line = "";

			if( line_end != null )
			{
				// The line length from SkipLine includes its line break, so the header fields
				// appended next start on a fresh line.
				boundary_line = s_m_data.ToString(ByteCursor.Distance(line_end, s_m_data));
				if( string.Compare(boundary_line,0,"--",0,"--".Length,false) != 0 )
				{
					boundary_line = "";
				}
			}
			
			string header = boundary_line;
			header += "Content-Type: text/plain";

			if( charset.Length > 0 )
			{
				header += ";\r\n\tcharset=\"";
				header += charset;
				header += "\"";
			}

			header += "\r\n";

			if( filename.Length == 0 )
			{
				header += "Content-Disposition: inline\r\n\r\n";
			}
			else
			{
				header += "Content-Disposition: attachment;\r\n\tfilename=\"";
				header += filename;
				header += "\"\r\n\r\n";
			}

			header += text;
			header += "\r\n";

			System.Text.Encoding encoding = System.Text.Encoding.Default;

			if( charset.Length > 0 )
			{
				// GetEncoding throws for an unknown charset name, and that exception reaches the
				// caller.
				encoding = System.Text.Encoding.GetEncoding(charset);
			}

			byte[] text_block = encoding.GetBytes(header);

			int to_len = m_data.Length;

			// New length equals the old length minus the old part plus the new block. For example
			// 5000 - 1200 + 300 = 4100.
			to_len -= att.m_len;
			to_len += text_block.Length;


			byte[] new_data = new byte[to_len];

			Buffer.BlockCopy(m_data,0,new_data,0,att.m_startIndex);

			int tail_start = att.m_startIndex + att.m_len;
			int pos       = att.m_startIndex;

			Buffer.BlockCopy(text_block,0,new_data,pos,text_block.Length);

			pos += text_block.Length;	

			Buffer.BlockCopy(m_data,tail_start,new_data,pos,m_data.Length - tail_start);

			Load(new_data);

		}

		/// <summary>
		/// Replaces only the body of att's part. The part's own boundary line and headers
		/// (everything up to its body start) are kept, the new content follows, then a CRLF and the
		/// rest of the message, and the message is reloaded.
		/// </summary>
		public void _ReplaceAttachmentContent(Attachment att, byte[] content )
		{

			if( att.m_index == -1 )
				return;

			ByteCursor s_m_data = (ByteCursor)m_data;
			
			s_m_data = ByteCursor.Advance(s_m_data, att.m_startIndex);

			ByteCursor body_start = s_m_data.FindBodyStart();

			if( body_start == null )
				return;

			byte[] prev_block = new byte[ByteCursor.Distance(body_start, s_m_data)];
			Buffer.BlockCopy(m_data,att.m_startIndex,prev_block,0,prev_block.Length);

			byte[] bytes_content = null;


			string transfer_encoding = att.Headers.GetValueOfKey("Content-Transfer-Encoding").Trim();

			// Content is base64-encoded only when the part declares a transfer encoding starting
			// with "base64". For any other declared encoding the bytes are inserted as given, so
			// the caller must supply them already in that form.
			if( string.Compare(transfer_encoding,0,"base64",0,"base64".Length, true) == 0 )
			{
				bytes_content = MimeCodec.EncodeBase64(
					content,
					MimeCodec.LineLength,MimeCodec.NewLine);
			}
			else
			{
				bytes_content = content;
			}

			int to_len = m_data.Length;

			to_len -= att.m_len;
			to_len += bytes_content.Length;
			to_len += prev_block.Length;

			// Two extra bytes hold the CRLF written after the content.
			byte[] new_data = new byte[to_len + 2];

			Buffer.BlockCopy(m_data,0,new_data,0,att.m_startIndex);

			int tail_start = att.m_startIndex + att.m_len;
			int pos       = att.m_startIndex;

			Buffer.BlockCopy(prev_block,0,new_data,pos,prev_block.Length);

			pos += prev_block.Length;	

			Buffer.BlockCopy(bytes_content,0,new_data,pos,bytes_content.Length);

			pos += bytes_content.Length;	

			new_data[pos] = (byte)'\r';
			pos++;
			new_data[pos] = (byte)'\n';
			pos++;

			Buffer.BlockCopy(m_data,tail_start,new_data,pos,m_data.Length - tail_start);

			Load(new_data);
		}

		/// <summary>
		/// Remove an attachment
		/// </summary>
		/// <param name="att"></param>
		public void RemoveAttachment(Attachment att)
		{
			// Removes a part of a multipart message in place, or, when the attachment starts at
			// offset 0, strips a single-part message down to its headers. A part with m_index -1
			// is already removed and is ignored.
			if( att.m_index == -1 )
			{
				return;
			}

			byte[] new_data = null;

			// Subpart path. The part's bytes are cut out and the remaining Attachment objects are
			// adjusted without a reload, so header and body caches stay valid.
			if( att.m_startIndex > 0 )
			{
				new_data = Remove(m_data,att.m_startIndex,att.m_len);

				int remove = -1;

				for( int i=0; i < l_attachments.Count; i++ )
				{
					Attachment pat = l_attachments[i] as Attachment;
					if( pat.m_startIndex == att.m_startIndex )
					{
						remove = i;
					}					

					// Every attachment, including the one about to be dropped, is switched to the
					// new buffer.
					pat.m_data = new_data;
					
					// Parts after the removed range move down by its length. For example removing
					// 300 bytes at 1000 moves a part at 1500 to 1200.
					if( pat.m_startIndex > att.m_startIndex )
						pat.m_startIndex -= att.m_len;

					// Indices after the removed part shift down so m_index keeps matching list
					// position.
					if( pat.m_index > att.m_index )
						pat.m_index--;
				}

				if( remove != -1 )
				{
					l_attachments.RemoveAt(remove);
				}
					
				att.m_index = -1;
			

				m_data = new_data;
				return;
			}

			// Whole-message path. Everything from the blank line on is dropped, then the content
			// fields are removed from the header so the message no longer describes a body.
			ByteCursor bd = (ByteCursor)m_data;
			
			ByteCursor blktest = bd.FindBlankLine();

			if( blktest != null )
			{
				new_data = Remove(m_data,blktest.Index,blktest.Remaining);
			}

			string header_value = "";
			int field_start = 0;
			int field_end = 0;

			string[] keys = new String[]{"Content-ID", "Content-Type", "Content-Transfer-Encoding"} ;

			// Each key is removed once, at the position TryReadHeaderField reports in the current
			// buffer, which is rebuilt before each search so the offsets stay correct.
			foreach( string key in keys )
			{
			
				bd = (ByteCursor)new_data;
				if( MimeCodec.TryReadHeaderField(bd,key,ref header_value,ref field_start,ref field_end) )
				{
					new_data = Remove(new_data,field_start,field_end-field_start);
				}
			}

			att.m_index = -1;

			Load(new_data);
		}

		/// <summary>
		/// Returns a copy of source without length bytes at startIndex. A zero length or a start
		/// past the end returns the same array, a length covering the whole array returns an empty
		/// array, and a negative start is treated as 0.
		/// </summary>
		private byte[] Remove(byte[] source, int startIndex, int length )
		{
			if( length == 0 )
			{
				return source;
			}

			if( length >= source.Length )
			{
				return new byte[0];
			}

			if( startIndex <= 0 )
			{
				startIndex = 0;
			}

			if( startIndex >= source.Length )
			{
				return source;
			}

			byte[] dest = new byte[source.Length - length];

			if( startIndex > 0 )
			{
				Buffer.BlockCopy(source,0,dest,0,startIndex);
			}

			if( (startIndex + length) < source.Length )
			{
				Buffer.BlockCopy(source,startIndex + length,dest,startIndex,source.Length - (startIndex + length));
			}

			return dest;
		}

		/// <summary>
		/// Return mail content
		/// </summary>
		public byte[] Content
		{
			get
			{
				// After a header-only file load, reads the full file first so the returned bytes
				// are the complete message. This also resets all cached parse results.
				if( bLateBody == false && ph_mail_path.Length > 0 )
				{
					Load(ph_mail_path, false);
				}

				return m_data;
			}			
		}

		/// <summary>
		/// Save mail in the file
		/// </summary>
		/// <param name="fileName">file name</param>
		/// <param name="overwrite">true, overwrite</param>
		public void SaveAs(string fileName,bool overwrite)
		{
			// Create overwrites an existing file, while CreateNew throws if the file already
			// exists. The stream is closed before any write error is rethrown.
			CheckLicense(null);

			FileStream mailFile = overwrite ? 
				new FileStream(fileName,FileMode.Create,FileAccess.Write) : 
				new FileStream(fileName,FileMode.CreateNew,FileAccess.Write);
            
			try
			{
				byte[] msg = Content;
				mailFile.Write(msg,0,msg.Length);
				mailFile.Close();
			}
			catch( Exception e )
			{
				mailFile.Close();
				throw e;
			}
		}

		/// <summary>
		/// Get subject
		/// </summary>
		public string Subject
		{
			get
			{
				// The subject is decoded during Parse, including encoded words, so this read is
				// cheap after the first.
				Parse(null, null, null, true);

				return m_subject;
			}			
		}

		/// <summary>
		/// Get sender
		/// </summary>
		public MailAddress From
		{
			get
			{
				// Built on first read from the From header with its display name decoded, then
				// cached until the next Load.
				Parse(null, null, null, true);

				if (p_from == null)
				{
					p_from = new MailAddress(Headers.GetValueOfKey("From"));

					string language = "";
					string charset = "";

					p_from.Name = MimeCodec.DecodeMimeHeader((ByteCursor)p_from.Name,"",ref language,ref charset);
				}

				return p_from;
			}
		}

		/// <summary>
		/// Get priority
		/// </summary>
		public MailPriority Priority
		{
			// Reads the first character of X-Priority: 1 or 2 gives High, 4 or 5 gives Low, and 3,
			// a missing header or a non-digit gives Normal. For example "2 (High)" gives High.
			get
			{
				Parse(null, null, null, true);

				int b = 3;

				try
				{
					string priority = headers.GetValueOfKey("X-Priority").Trim();

					if( priority.Length == 0 )
					{
						return MailPriority.Normal;
					}

					b = Int32.Parse(priority.Substring(0,1));
				}
				catch(System.Exception)
				{
					
				}

				if(b < 3)
					return MailPriority.High;
				if(b > 3)
					return MailPriority.Low;

				return MailPriority.Normal;
			}
		}

		/// <summary>
		/// Get text body, if this data in format of HTML, the method will split it into text.
		/// </summary>
		public string TextBody
		{
			get
			{
				// If the message had only HTML, this text was produced from it by Html2Text_Impl
				// during LoadBody.
				LoadBody();

				return m_plainbody;
			}
		}

		/// <summary>
		/// Get html body data
		/// </summary>
		public string HtmlBody
		{
			get
			{
				// If the message had only text, this HTML is the text with angle brackets escaped
				// and a <br> after each newline.
				LoadBody();

				return m_htmlbody;
			}
		}

		/// <summary>
		/// Get receiver address for reply
		/// </summary>
		public MailAddress ReplyTo
		{
			get
			{
				// Built once from Reply-To with its name decoded. If Reply-To has no address, a
				// copy of From is used instead.
				if (replyto == null)
				{
					replyto = new MailAddress(Headers.GetValueOfKey("Reply-To"));

					if (replyto.Address.Length > 0)
					{
						string language = "";
						string charset = "";

						replyto.Name = MimeCodec.DecodeMimeHeader((ByteCursor)replyto.Name,"",ref language,ref charset);
					}
					else
					{
						replyto = From.Copy();
					}
				}

				return replyto;
			}
		}

		/// <summary>
		/// Return attachments array of the mail
		/// </summary>
		public Attachment[] Attachments
		{
			get
			{
				LoadBody();

				// A new array is built on each read, but the Attachment objects in it are the same
				// ones held internally.
				Attachment[] attach_list = new Attachment[l_attachments.Count];

				int count = l_attachments.Count;

				for( int i=0; i < count; i++ )
				{
					attach_list[i] = l_attachments[i] as Attachment;

				}

				return attach_list;
			}
		}

		/// <summary>
		/// Parse HTML content of the mail, remove quoted email from html body.
		/// </summary>
		/// <param name="Original">if true, return removed html body, otherwise main body</param>
		/// <returns>HTML string</returns>
		public string GuessOriginalHtml(bool Original)
		{
			// Splits the HTML body at the start of a quoted original. A <BLOCKQUOTE> splits at
			// once. Otherwise the split point is the last <div>, <p> or <o:p> opened before a run
			// of 4 to 7 break-separated lines that each contain ':', as in a From/Sent/To/Subject
			// block. Original true returns the text from the split point and false returns the
			// text before it. With no split point the whole body is the main part and the original
			// is empty.
			string body = HtmlBody;
			
			int begin = 0;
			int xstart = 0;
			int xend = 0;
			string tag = "";
			int matched = -1;
			string strtext = "";
			int nFromTagCount = 0;
			
			// Each token is either a tag starting with '<' or a run of text. xstart and xend give
			// its range in body.
			while( MimeCodec.TryReadMarkupToken(body, begin, ref xstart, ref xend, ref tag) )
			{

				if( String.Compare(tag, 0, "<BLOCKQUOTE",0,"<BLOCKQUOTE".Length,true) == 0 )
				{
					matched = xstart;
					break;
				}
				else if(String.Compare(tag, 0, "</style",0,"</style".Length,true) == 0 ||
					String.Compare(tag, 0, "</script",0,"</script".Length,true) == 0 )
				{
					strtext = "";
					nFromTagCount = 0;
					matched = xend;
				}
				else if( String.Compare(tag, 0, "<br",0,"<br".Length,true) == 0 ||
						String.Compare(tag, 0, "</div",0,"</div".Length,true) == 0 )
				{
					
					// Text gathered since the last break is one visible line. A ':' in it counts
					// as a header-like line.
					if( strtext.IndexOf(":") != -1 )
					{
						nFromTagCount++;
					}
					else
					{
						// Example: "<div>From: a<br>Sent: b<br>To: c<br>Subject: d<br><br>" counts
						// 4 lines, and the empty line after them stops the scan with the split at
						// that <div>.
						if( nFromTagCount >= 4 && nFromTagCount <= 7 )
						{
							break;
						}
						else
						{
							// A line without ':' that does not end a qualifying run discards the
							// candidate. An empty line moves the candidate to just after this
							// break.
							nFromTagCount = 0;
							matched = -1;
							if( strtext.Length == 0 )
								matched = xend;
						}
					}

					strtext = "";
				}
				else if( String.Compare(tag, 0, "<",0,"<".Length,true) != 0 )
				{
					strtext += tag;
				}
				else if( String.Compare(tag, 0, "<div",0,"<div".Length,true) == 0 ||
						String.Compare(tag, 0, "<p",0,"<p".Length,true) == 0  ||
						String.Compare(tag, 0, "<o:p",0,"<o:p".Length,true) == 0 )
				{
					// Only the first block opening after a reset becomes the split point.
					if( matched == -1 )
						matched = xstart;
				}

				// Stops when the last token reaches the final character, so begin never passes the
				// end of the body.
				if( xend >= body.Length - 1 )
				{
					break;
				}

				begin = xend;
			}

			string strMain = body;
			string strOriginal = "";
			if( matched != -1 )
			{
				strMain = body.Substring(0,matched);
				strOriginal = body.Substring(matched);
			}

			if( !Original )
			{
				return strMain;
			}

			return strOriginal;
		}

		/// <summary>
		///  Guess the original message
        /// </summary>
		/// <param name="Original">indicate return original message</param>
		/// <returns>text string</returns>
		public string GuessOriginalText(bool Original)
		{
			// Applies the same heuristic to the plain text body: the split is at the first line of
			// a run of 4 to 7 consecutive lines containing ':' that is followed by a line without
			// one. Original chooses which side is returned.
			string body = TextBody;
			
			int matched = -1;
			int xstart = 0;
			int xend = 0;

			int matched_line = -1;

			while( (matched = body.IndexOf('\n',xstart) ) != -1 )
			{
				matched++;
				
				
				string line = body.Substring(xstart,matched - xstart);
				int line_start = xstart;

				xstart = matched;
				// The line is not examined when it ends at the last character, so the final line
				// is not tested. If a run is still open at that point, matched_line keeps its
				// start and the split is made there whatever the run's length.
				if( xstart >= body.Length - 1 )
				{
					break;
				}


				if( line.IndexOf(':') != -1 )
				{
					// Only the first line of a run records where the quoted part begins.
					if( xend == 0 )
					{
						matched_line = line_start;
					}

					xend++;
				}
				else
				{
					if( xend >= 4 && xend <= 7 )
					{
						break;
					}
					else
					{
						xend = 0;
						matched_line = -1;
					}
				}
			}

			string strMain = body;
			string strOriginal = "";
			if( matched_line != -1 )
			{
				strMain = body.Substring(0,matched_line);
				strOriginal = body.Substring(matched_line);
			}

			if( !Original )
			{
				return strMain;
			}

			return strOriginal;
		}

		/// <summary>
		/// Fills the cached fields from an MSG buffer through MsgWriter and marks both header and
		/// body as handled, so Parse and LoadBody never run the MIME parser over the binary data.
		/// The bodies come from the reader's preamble and htmlBody fields, and the attachment
		/// objects are taken from the reader as they are.
		/// </summary>
		private void LoadOMsgFromBuffer()
		{
			MsgWriter xmsg = new MsgWriter();

			xmsg.Load(m_data);


			bHandledHeaderPart = true;
			p_to.Clear();
			p_cc.Clear();
			p_bcc.Clear();
			m_plainbody = "";
			m_htmlbody = "";
			
			
			byte[] header_bytes;
			// When the reader's messageId field is non-empty, its UTF-8 bytes are parsed as a
			// header block to fill headers.
			if(xmsg.messageId.Length>0)
			{
				header_bytes = Encoding.UTF8.GetBytes(xmsg.messageId);
				headers = GetHeaderCollection(header_bytes,0);
			}

			m_subject = xmsg.subject;
			
			p_from = xmsg.sender.Copy();
			p_to = xmsg.toRecipients.Copy();
			p_cc = xmsg.ccRecipients.Copy();
			p_bcc = xmsg.bccRecipients.Copy();

			bHandledBodyPart = true;
			m_hasPlain = false;
			m_hasHtml = false;
			m_plainbody = xmsg.preamble;
			m_htmlbody = xmsg.htmlBody;
			
			if(m_plainbody.Length>0)
				m_hasPlain = true;
				
			if(m_htmlbody.Length>0)
				m_hasHtml = true;

			if( m_hasPlain && m_hasHtml )
				m_originalBodyformat = BodyTextFormat.TextAndHtmlBody;
			else if( m_hasPlain && !m_hasHtml )
				m_originalBodyformat = BodyTextFormat.TextBodyOnly;
			else if( !m_hasPlain && m_hasHtml )
				m_originalBodyformat = BodyTextFormat.HtmlBodyOnly;
			else
				m_originalBodyformat = BodyTextFormat.NoBodyText;

			// The missing body is derived the same way LoadBody does it, so both formats are
			// always available.
			if( m_plainbody.Length == 0 && m_htmlbody.Length != 0 )
			{
				m_plainbody = Html2Text_Impl(m_htmlbody);
			}
			else if( m_htmlbody.Length == 0 && m_plainbody.Length != 0 )
			{
				m_htmlbody = m_plainbody.Replace(">","&gt;");
				m_htmlbody = m_htmlbody.Replace("<","&lt;");
				m_htmlbody = m_htmlbody.Replace("\n","\n<br>");
			}

			for( int i = xmsg.attachments.Count, j = 0; j < i; j++ )
			{
				l_attachments.Add(xmsg.attachments[j]);
			}
		}
		
		/// <summary>
		/// Load mail from OMSG file
		/// </summary>
		/// <param name="data"></param>
		public void LoadOMSG(byte[] data)	
		{
			// Resets the parse state like Load, then parses the MSG data at once. bLateBody is
			// true, so Content returns the MSG bytes as given.
			p_from = null;
			replyto = null;

            l_attachments.Clear();
			headers.Clear();
			p_to.Clear();
			p_cc.Clear();
			p_bcc.Clear();
			m_subject = "";
			m_plainbody = "";
			m_htmlbody = "";


			this.ph_mail_path = "";
			this.bLateBody = true;
			bHandledHeaderPart = false;
			bHandledBodyPart = false;

			m_data = data;
			LoadOMsgFromBuffer();
			CheckLicense(null);
		}

		/// <summary>
		/// Save mail in OMSG format
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="overwrite"></param>
		/// <param name="unsent"></param>
		public void SaveAsOMSG(string fileName, bool overwrite, bool unsent)
		{
			// Starts from a blank MSG template and copies the parsed properties into it. Each
			// property read may parse the current message first.
			CheckLicense(null);

			
			FileStream mailFile = overwrite ? 
				new FileStream(fileName,FileMode.Create,FileAccess.Write) : 
				new FileStream(fileName,FileMode.CreateNew,FileAccess.Write);
			
			try
			{
				MsgWriter u = new MsgWriter();
				u.Load(MsgTemplate.BlankMessage);				
				u.sender = From;
				u.subject = Subject;
				u.preamble = TextBody;
				u.htmlBody = HtmlBody;

				u.toRecipients.Clear();
				u.ccRecipients.Clear();
				u.bccRecipients.Clear();
				
				MailAddress[] xto = To;
				for(int i = 0;i<xto.Length;i++)
				{
					u.toRecipients.Add(xto[i]);
				}

				xto = Cc;
				for(int i=0;i<xto.Length;i++ )
				{
					u.ccRecipients.Add(xto[i]);
				}

				xto = Bcc;
				for( int i = 0; i < xto.Length; i++ )
				{
					u.bccRecipients.Add(xto[i]);
				}

				u.attachments.Clear();
				Attachment[] atts = Attachments;
				for( int i = 0; i < atts.Length; i++ )
				{
					u.attachments.Add(atts[i]);
				}
				
				// unsent is passed through to the writer, which decides how the message is marked
				// in the output.
				byte[] ys = u.GetMessageBytes(unsent);
				mailFile.Write(ys,0,ys.Length);
				mailFile.Close();

			}
			catch( Exception e )
			{
				mailFile.Close();
				throw e;
			}
		}

		/// <summary>
		/// Load mail from OMSG file
		/// </summary>
		/// <param name="fileName"></param>
		public void LoadOMSG( string fileName )
		{
			// Reads the whole file and hands it to the byte overload, which repeats the reset and
			// parses the MSG data.
			p_from = null;

            l_attachments.Clear();
			headers.Clear();
			p_to.Clear();
			p_cc.Clear();
			p_bcc.Clear();
			m_subject = "";
			m_plainbody = "";
			m_htmlbody = "";

			this.ph_mail_path = "";
			this.bLateBody = false;
			this.bHandledHeaderPart = false;
			this.bHandledBodyPart = false;

			this.m_aspcharset = "";

			m_charset = Encoding.Default.HeaderName;
			m_encoding_secondary = m_charset;

			FileStream data = new FileStream(fileName,FileMode.Open,FileAccess.Read, FileShare.Read);

			byte[] content = new byte[data.Length];
			
			//read mail in binary mode
			data.Read(content,0,content.Length);

			data.Close();

			LoadOMSG( content );
		}

		/// <summary>
		/// load mail
		/// </summary>
		/// <param name="data"></param>
		public void Load( byte[] data )
		{
			// Clears every cache and flag, but parses nothing. Parsing waits until a property is
			// read. The caller's array becomes the internal buffer itself, so changing it
			// afterwards changes what later parsing sees.
			p_from = null;
			replyto = null;

            l_attachments.Clear();
			headers.Clear();
			p_to.Clear();
			p_cc.Clear();
			p_bcc.Clear();
			m_subject = "";
			m_plainbody = "";
			m_htmlbody = "";

			ph_mail_path = "";
			bLateBody = true;
			bHandledHeaderPart = false;
			bHandledBodyPart = false;

			m_aspcharset = "";

			m_charset = Encoding.Default.HeaderName;
			m_encoding_secondary = m_charset;

			this.m_data = data;

			//check license key
			CheckLicense(null);
		}

		/// <summary>
		/// Capsule TNEF data to MIME data
		/// </summary>
		/// <param name="data">TNEF data</param>
		/// <param name="includeRTFBody">whether need include RTF body in return Attachments</param>
		/// <returns>Attachment instance array</returns>
		public  static Attachment[] ParseTNEF(byte[] data,bool includeRTFBody)
		{
			// Parses TNEF bytes into Attachment objects without touching any Mail instance.
			TnefParser tn = new TnefParser();
			return tn.Parse(data, includeRTFBody);
		}

		/// <summary>
		/// Convert rtf data to html body
		/// </summary>
		/// <param name="data"></param>
		/// <returns>html string</returns>
		public static string RTFToHTML(byte[] data)
		{
			RtfToHtmlConverter render = new RtfToHtmlConverter();
			return render.ConvertToHtml(data);
		}
	
		/// <summary>
		/// Builds folded iCalendar ATTENDEE lines. For the two meeting-response message-class
		/// prefixes it returns one line for the sender, with PARTSTAT ACCEPTED, TENTATIVE or
		/// DECLINED taken from the class suffix. Otherwise it returns one NEEDS-ACTION line for
		/// each To, Cc and Bcc recipient.
		/// </summary>
		private string SendMode(string sendmode)
		{
			string strMethod = "";
			string email;
			string name;
			string status;
			
			if( String.Compare(sendmode,0,"IPM.Microsoft Schedule.MtgResp",0,"IPM.Microsoft Schedule.MtgResp".Length, true) == 0 ||
				String.Compare(sendmode,0,"IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, true) == 0  )
			{
				
				// Despite the variable names, CN receives the display name (or the address when
				// the name is empty) and MAILTO receives the address.
				email = From.Name;
				name = From.Address;
				if( email.Length == 0 )
				{
					email = name;
				}

				status = "ACCEPTED";
				// Suffixes are compared exactly but case-insensitively. Any other response class
				// stays ACCEPTED.
				if( String.Compare(sendmode,"IPM.Schedule.Meeting.Resp.Tent",true) == 0 ||
					String.Compare(sendmode,"IPM.Microsoft Schedule.MtgRespA",true) == 0 )
				{
					status = "TENTATIVE";
				}
				else if( String.Compare(sendmode, "IPM.Schedule.Meeting.Resp.Neg",true) == 0 ||
					   String.Compare(sendmode,"IPM.Microsoft Schedule.MtgRespN",true) == 0 )
				{
					status = "DECLINED";  
				}
		
				strMethod = MapiPropsReader.FoldContentLine(string.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}",status,email,name));

				return strMethod;
			}

			int count = To.Length;
			
			for( int i=0; i < count; i++  )
			{
				email = To[i].Name;
				name = To[i].Address;
				if( email.Length == 0 )
				{
					email = name;
				}

				string attdstr = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",email,name);

				strMethod += MapiPropsReader.FoldContentLine(attdstr);
			}

			count = Cc.Length;
			for( int i=0; i < count; i++  )
			{
				email = Cc[i].Name;
				name = Cc[i].Address;
				if( email.Length == 0 )
				{
					email = name;
				}

				string attdstr = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",email,name);

				strMethod += MapiPropsReader.FoldContentLine(attdstr);
			}

			count = Bcc.Length;
			for( int i=0; i < count; i++  )
			{
				email = Bcc[i].Name;
				name = Bcc[i].Address;
				if( email.Length == 0 )
				{
					email = name;
				}

				string attdstr = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",email,name);

				strMethod += MapiPropsReader.FoldContentLine(attdstr);
			}

			return strMethod;
		}


		/// <summary>
		/// Returns an ORGANIZER line with the sender's name and address, or an empty string when
		/// the calendar method is "reply".
		/// </summary>
		private string SenderMail(string sendmode)
		{
			if( String.Compare(sendmode,"reply",true) == 0 )
			{
				return "";
			}

			string name = From.Name;
			string email = From.Address;
			if( name.Length == 0 )
			{
				name = email;
			}
			return string.Format("ORGANIZER;CN={0}:MAILTO:{1}", name, email);
		}
		/// <summary>
		/// Rebuilds the message as new MIME for Update. It writes From, To, Cc, Bcc, Subject, Date
		/// and MIME-Version headers, then a multipart/alternative with base64 UTF-8 text and HTML.
		/// That is wrapped in multipart/related when an attachment has a Content-ID, and in
		/// multipart/mixed for attachments without one. Any other original header is not carried
		/// over.
		/// </summary>
		private byte[] ConvertTNEF()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			sb.Append("From: ");
			sb.Append(From.ToEncodedString(HeaderEncodingType.EncodingAuto,"utf-8"));
			sb.Append("\r\n");

			int count = p_to.Count;

			string strTo = "";

			int i;
			for( i=0; i < count; i++ )
			{
				strTo += (p_to[i] as MailAddress).ToEncodedString(HeaderEncodingType.EncodingAuto,"utf-8");
				strTo += ",\r\n\t";
			}

			// Strips the separator left after the last address. Empty lists produce no header
			// line.
			strTo = strTo.Trim(",\r\n\t".ToCharArray());

			if( strTo.Length > 0 )
			{
				sb.Append("To: ");
				sb.Append(strTo);
				sb.Append("\r\n");
			}

			count = p_cc.Count;

			string strCc = "";

			for( i=0; i < count; i++ )
			{
				strCc += (p_cc[i] as MailAddress).ToEncodedString(HeaderEncodingType.EncodingAuto,"utf-8");
				strCc += ",\r\n\t";
			}

			strCc = strCc.Trim(",\r\n\t".ToCharArray());

			if( strCc.Length > 0 )
			{
				sb.Append("Cc: ");
				sb.Append(strCc);
				sb.Append("\r\n");
			}

			count = p_bcc.Count;

			string bccar = "";

			for( i=0; i < count; i++ )
			{
				bccar += (p_bcc[i] as MailAddress).ToEncodedString(HeaderEncodingType.EncodingAuto,"utf-8");
				bccar += ",\r\n\t";
			}

			bccar = bccar.Trim(",\r\n\t ".ToCharArray());

			if( bccar.Length > 0 )
			{
				sb.Append("Bcc: ");
				sb.Append(bccar);
				sb.Append("\r\n");
			}


			sb.Append("Subject: ");
			
			// The subject is encoded as a UTF-8 header value by the same routine used for file
			// names.
			string encodedSubject = MimeCodec.EncodeFileName(this.m_subject, "utf-8", HeaderEncodingType.EncodingAuto);
			encodedSubject = encodedSubject.Trim(" \r\n\t".ToCharArray());

			sb.Append(encodedSubject);

			sb.Append("\r\n");

			DateTime sentime = SentDate;

			sb.Append("Date: ");
			System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-US");
			// The "zzz" format gives "+02:00". Removing the character three from the end drops the
			// colon, so "... 10:00:00 +02:00" becomes "... 10:00:00 +0200".
			string timestr = sentime.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", cultureInfo);
			timestr = timestr.Remove(timestr.Length-3,1);
			sb.Append(timestr);
			sb.Append("\r\n");

			sb.Append("MIME-Version: 1.0\r\n");

			string strHtmlBody = HtmlBody;
			string strTextBody = TextBody;

			bool bNeedRelated = false;
			bool bNeedMixed = false;
			ArrayList attachList = new ArrayList();
			for( i = 0; i < l_attachments.Count; i++)
			{
				Attachment att = l_attachments[i] as Attachment;
				if( att.ContentID.Length > 0 )
				{
					bNeedRelated = true;
				}
				else
				{
					bNeedMixed = true;
				}

				attachList.Add(att);
			}

			// HTML is derived from escaped text when only text exists, and a bare CRLF stands in
			// when neither body exists.
			if( strHtmlBody.Length == 0 && strTextBody.Length > 0 )
			{
				strHtmlBody = strTextBody.Replace(">","&gt;");
				strHtmlBody = strHtmlBody.Replace("<","&lt;");
				strHtmlBody = strHtmlBody.Replace("\n","\n<br>");
			}
			else if( strHtmlBody.Length == 0 )
			{
				strHtmlBody = "\r\n";
			}

			// Text is derived from the HTML after that step, so both alternative parts always have
			// content.
			if( strTextBody.Length == 0 )
			{
				strTextBody = Html2Text_Impl(strHtmlBody);
			}

			if( strTextBody.Length == 0 )
			{
				strTextBody = "\r\n";
			}
			
			byte[] textbytes = Encoding.UTF8.GetBytes(strTextBody);
			byte[] encodedTextBytes = MimeCodec.EncodeBase64(textbytes,MimeCodec.LineLength, "\r\n");

			textbytes = Encoding.UTF8.GetBytes(strHtmlBody);
			byte[] encodedHtmlBytes = MimeCodec.EncodeBase64(textbytes,MimeCodec.LineLength,"\r\n");

			Guid tnefmailid;
			string boundary;

			// Each multipart level gets a fresh GUID string as its boundary, so boundaries never
			// collide with each other.
			tnefmailid = Guid.NewGuid();
			boundary = tnefmailid.ToString();

			StringBuilder alt_body = new StringBuilder();
			alt_body.Append("Content-Type: multipart/alternative;\r\n\tboundary=\"");
			alt_body.Append(boundary);
			alt_body.Append("\"\r\n\r\n");
			alt_body.Append("--");
			alt_body.Append(boundary);
			alt_body.Append("\r\n");
			alt_body.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
			alt_body.Append("Content-Transfer-Encoding: base64\r\n\r\n");
			alt_body.Append(Encoding.UTF8.GetString(encodedTextBytes,0,encodedTextBytes.Length));
			alt_body.Append("\r\n");
			alt_body.Append("--");
			alt_body.Append(boundary);
			alt_body.Append("\r\n");
			alt_body.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
			alt_body.Append("Content-Transfer-Encoding: base64\r\n\r\n");
			alt_body.Append(Encoding.UTF8.GetString(encodedHtmlBytes,0,encodedHtmlBytes.Length));
			alt_body.Append("\r\n");
			alt_body.Append("--");
			alt_body.Append(boundary);
			alt_body.Append("--\r\n");

			StringBuilder rel_body = new StringBuilder();
			// Attachments with a Content-ID go into a multipart/related that contains the
			// alternative part first, so inline references resolve against it.
			if( bNeedRelated )
			{

				tnefmailid = Guid.NewGuid();
				boundary = tnefmailid.ToString();
				
				rel_body.Append("Content-Type: multipart/related;\r\n\tboundary=\"");
				rel_body.Append(boundary);
				rel_body.Append("\"\r\n\r\n");
				rel_body.Append("--");
				rel_body.Append(boundary);
				rel_body.Append("\r\n");
				rel_body.Append(alt_body);

				count = attachList.Count;
				for( i=0; i < count; i++ )
				{
					Attachment attach = attachList[i] as Attachment;
					if( attach.ContentID.Length > 0 )
					{
						rel_body.Append("--");
						rel_body.Append(boundary);
						rel_body.Append("\r\n");
						rel_body.Append(attach.ToBase64EncodedContent());
						rel_body.Append("\r\n");
					}
				}
				
				rel_body.Append("--");
				rel_body.Append(boundary);
				rel_body.Append("--\r\n");
			}
			else
			{
				rel_body = alt_body;
			}

			StringBuilder htmlbody = new StringBuilder();
			if( bNeedMixed )
			{
				tnefmailid = Guid.NewGuid();
				boundary = tnefmailid.ToString();

				htmlbody.Append("Content-Type: multipart/mixed;\r\n\tboundary=\"");
				htmlbody.Append(boundary);
				htmlbody.Append("\"\r\n\r\n");
				htmlbody.Append("--");
				htmlbody.Append(boundary);
				htmlbody.Append("\r\n");
				htmlbody.Append(rel_body);

				count = attachList.Count;
				for( i=0; i < count; i++ )
				{
					Attachment attach = attachList[i] as Attachment;
					if( attach.ContentID.Length == 0 )
					{
						string contenttype = attach.ContentType;
						
						// An ms-tnef attachment is not copied as is. ApplyTNEFBytes turns it into
						// a message/rfc822 part built from its content.
						if( String.Compare(contenttype, "application/ms-tnef",true) != 0 )
						{
							htmlbody.Append("--");
							htmlbody.Append(boundary);
							htmlbody.Append("\r\n");
							htmlbody.Append(attach.ToBase64EncodedContent());
							htmlbody.Append("\r\n");
						}
						else
						{
							byte[] tnef_content = ApplyTNEFBytes(attach.Content,true,true);
							
							htmlbody.Append("--");
							htmlbody.Append(boundary);
							htmlbody.Append("\r\n");
						
							htmlbody.Append(Encoding.UTF8.GetString(tnef_content,0,tnef_content.Length));
							
							htmlbody.Append("\r\n");

						}
					}
				}

				htmlbody.Append("--");
				htmlbody.Append(boundary);
				htmlbody.Append("--\r\n");
			}
			else
			{
				htmlbody = rel_body;
			}

			sb.Append(htmlbody);

			return Encoding.UTF8.GetBytes(sb.ToString());

		}
		/// <summary>
		/// Turns TNEF bytes into MIME. It takes the organizer and the required, optional and
		/// resource attendees as From, To, Cc and Bcc, tn.uid as subject, tn.displayName as
		/// Message-ID, and the end time, else the start time, else now as Date. Bodies come from
		/// the BODY00 and read-receipt entries, and any other entry becomes an attachment. bNewTNEF
		/// false drops the generated headers and returns only the MIME body. bApply true wraps the
		/// result as a message/rfc822 attachment part.
		/// </summary>
		private byte[] ApplyTNEFBytes(byte[] data, bool bApply, bool bNewTNEF)
		{
			TnefParser tn = new TnefParser();
			Attachment[] tnefattachments = tn.Parse(data, true);
			
			// Attendee and organizer lines are set before BuildCalendarInvite so the generated
			// calendar data can include them.
			tn.attendeeLines = SendMode(tn.messageClass);
			tn.organizerLine = SenderMail(tn.GetCalendarMethod());

			tn.BuildCalendarInvite();

			StringBuilder htmlbody = new StringBuilder();

		    htmlbody.Append("From: ");
			htmlbody.Append(new MailAddress(tn.organizerName,tn.organizerAddress).ToEncodedString(HeaderEncodingType.EncodingAuto,"utf-8"));
			htmlbody.Append("\r\n");

			int count = tn.requiredAttendees.Count;

			string strTo = "";

			int i;
			for( i=0; i<count; i++ )
			{
				strTo += (tn.requiredAttendees[i] as MailAddress).ToEncodedString(HeaderEncodingType.EncodingAuto,"utf-8");
				strTo += ",\r\n\t";
			}

			strTo = strTo.Trim(",\r\n\t".ToCharArray());

			if( strTo.Length > 0 )
			{
				htmlbody.Append("To: ");
				htmlbody.Append(strTo);
				htmlbody.Append("\r\n");
			
			}

			count = tn.optionalAttendees.Count;

			string strCc = "";

			for( i=0; i < count; i++ )
			{
				strCc += (tn.optionalAttendees[i] as MailAddress).ToEncodedString(HeaderEncodingType.EncodingAuto,"utf-8");
				strCc += ",\r\n\t";
			}

			strCc = strCc.Trim(",\r\n\t".ToCharArray());

			if( strCc.Length > 0 )
			{
				htmlbody.Append("Cc: ");
				htmlbody.Append(strCc);
				htmlbody.Append("\r\n");
			}

			count = tn.resourceAttendees.Count;

			string bcc = "";

			for( i=0; i<count; i++ )
			{
				bcc += (tn.resourceAttendees[i] as MailAddress).ToEncodedString(HeaderEncodingType.EncodingAuto,"utf-8");
				bcc += ",\r\n\t";
			}

			bcc = bcc.Trim(",\r\n\t ".ToCharArray());

			if( bcc.Length > 0 )
			{
				htmlbody.Append("Bcc: ");
				htmlbody.Append(bcc);
				htmlbody.Append("\r\n");
			
			}


			htmlbody.Append("Subject: ");
			string encodedSubject = MimeCodec.EncodeFileName(tn.uid, "utf-8", HeaderEncodingType.EncodingAuto);
			encodedSubject = encodedSubject.Trim(" \r\n\t".ToCharArray());
			htmlbody.Append(encodedSubject);
			htmlbody.Append("\r\n");

			if(tn.displayName.Length>0)
			{
				htmlbody.Append( "Message-ID: <");
				htmlbody.Append( tn.displayName );
				htmlbody.Append(">\r\n");
			}

			DateTime datetosend = DateTime.Now;
			if( tn.endTime.year != 0 )
			{
				// The TNEF time fields are cast to int. ToLocalTime treats the resulting
				// Unspecified value as UTC.
				datetosend = new DateTime((int)tn.endTime.year,
					(int)tn.endTime.month, 
					(int)tn.endTime.day, 
					(int)tn.endTime.hour, 
					(int)tn.endTime.minute, 
					(int)tn.endTime.second).ToLocalTime();
			}
			else if( tn.startTime.year != 0 )
			{
				datetosend = new DateTime((int)tn.startTime.year,
					(int)tn.startTime.month, 
					(int)tn.startTime.day, 
					(int)tn.startTime.hour, 
					(int)tn.startTime.minute, 
					(int)tn.startTime.second).ToLocalTime();
			}

			htmlbody.Append("Date: ");
			System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-US");
			string timestr = datetosend.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", cultureInfo);
			timestr = timestr.Remove(timestr.Length-3,1);
			htmlbody.Append(timestr);
			htmlbody.Append("\r\n");

			htmlbody.Append("MIME-Version: 1.0\r\n");

			string strHtmlBody = "";
			string strTextBody = "";
			ArrayList otherAttachments = new ArrayList();

			bool bNeedRelated = false;
			bool bNeedMixed = false;

			//extract body and attachments from TNEF data
			for(i=0;i<tnefattachments.Length;i++)
			{
				Attachment attachment = tnefattachments[i];

				// Any entry whose name does not start with "BODY00" or "Read Receipt.txt" is an
				// ordinary attachment, sorted into related or mixed by its Content-ID.
				if( String.Compare(attachment.Name,0,"BODY00",0,"BODY00".Length,true) != 0 &&
					String.Compare(attachment.Name,0,"Read Receipt.txt",0,"Read Receipt.txt".Length,true) != 0 )
				{

					if( attachment.ContentID.Length > 0 )
					{
						bNeedRelated = true;
					}
					else
					{
						bNeedMixed = true;
					}

					otherAttachments.Add(attachment);

					continue;
				}
				
			
				// The last four characters of the name choose how the body entry is read, for
				// example "BODY00.htm" gives ".htm".
				string extname = attachment.Name.Substring( attachment.Name.Length - 4);

				if( String.Compare(extname,".htm",true) == 0 )
				{
					Encoding encoding = System.Text.Encoding.Default;
					try
					{
						// The entry's charset is used when the platform knows it. Otherwise the
						// system default decodes the HTML.
						encoding = Encoding.GetEncoding(attachment.Charset);
					}
					catch(Exception)
					{
					}
		
					byte[] content = attachment.Content;
					
					strHtmlBody = encoding.GetString(content,0,content.Length);
				}
				else if( String.Compare(extname,".rtf",true) == 0 )
				{
					RtfToHtmlConverter r = new RtfToHtmlConverter();
					// RTF is converted to HTML. Images the converter extracts are added as
					// attachments and force a multipart/related wrapper.
					strHtmlBody = r.ConvertToHtml(attachment.Content);
					otherAttachments.AddRange(r.Attachments);
					bNeedRelated = bNeedRelated || r.Attachments.Length > 0;
				}
				else if( String.Compare(attachment.Name,0,"Read Receipt.txt",0,"Read Receipt.txt".Length,true) == 0 )
				{
					byte[] content = attachment.Content;
					strTextBody = Encoding.UTF8.GetString(content,0,content.Length);
				}
				else
				{
					if( attachment.ContentID.Length > 0 )
					{
						bNeedRelated = true;
					}
					else
					{
						bNeedMixed = true;
					}

					otherAttachments.Add(attachment);
				}
			}

			if( strHtmlBody.Length == 0 && strTextBody.Length > 0 )
			{
				strHtmlBody = strTextBody.Replace(">","&gt;");
				strHtmlBody = strHtmlBody.Replace("<","&lt;");
				strHtmlBody = strHtmlBody.Replace("\n","\n<br>");
			}
			else if( strHtmlBody.Length == 0 )
			{
				strHtmlBody = "\r\n";
			}

			if( strTextBody.Length == 0 )
			{
				strTextBody = Html2Text_Impl(strHtmlBody);
			}

			if( strTextBody.Length == 0 )
			{
				strTextBody = "\r\n";
			}
			
			string vCard = "";

			if( String.Compare(tn.messageClass,"IPM.Contact",true) == 0 )
			{
				// For contact items the text body is turned into a vCard, which adds a
				// multipart/mixed level below.
				vCard = tn.BuildVCard(strTextBody);
			}

			byte[] textbytes = Encoding.UTF8.GetBytes(strTextBody);
			byte[] encodedTextBytes = MimeCodec.EncodeBase64(textbytes,MimeCodec.LineLength, "\r\n");

			textbytes = Encoding.UTF8.GetBytes(strHtmlBody);
			byte[] encodedHtmlBytes = MimeCodec.EncodeBase64(textbytes,MimeCodec.LineLength,"\r\n");

			Guid tnefmailid;
			string boundary;

			tnefmailid = Guid.NewGuid();
			boundary = tnefmailid.ToString();

			StringBuilder alt_body = new StringBuilder();
			alt_body.Append("Content-Type: multipart/alternative;\r\n\tboundary=\"");
			alt_body.Append(boundary);
			alt_body.Append("\"\r\n\r\n");
			alt_body.Append("--");
			alt_body.Append(boundary);
			alt_body.Append("\r\n");
			alt_body.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
			alt_body.Append("Content-Transfer-Encoding: base64\r\n\r\n");
			alt_body.Append(Encoding.UTF8.GetString(encodedTextBytes,0,encodedTextBytes.Length));
			alt_body.Append("\r\n");
			alt_body.Append("--");
			alt_body.Append(boundary);
			alt_body.Append("\r\n");

			alt_body.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
			alt_body.Append("Content-Transfer-Encoding: base64\r\n\r\n");
			alt_body.Append(Encoding.UTF8.GetString(encodedHtmlBytes,0,encodedHtmlBytes.Length));
			alt_body.Append("\r\n");
			// Calendar data becomes a third alternative, text/calendar with the method from the
			// TNEF data, base64-encoded UTF-8.
			if( tn.calendarData.Length > 0 )
			{
				alt_body.Append("\r\n");
				alt_body.Append("--");
				alt_body.Append(boundary);
				alt_body.Append("\r\n");
				
				alt_body.Append("Content-Type: text/calendar; charset=\"utf-8\"; method=");
				alt_body.Append(tn.GetCalendarMethod());
				alt_body.Append("\r\n");
				alt_body.Append("Content-Transfer-Encoding: base64\r\n\r\n");
			
				byte[] calendar = Encoding.UTF8.GetBytes( tn.calendarData );
			    byte[] encoded = MimeCodec.EncodeBase64(calendar,MimeCodec.LineLength,"\r\n");
				alt_body.Append(Encoding.ASCII.GetString(encoded,0,encoded.Length));
				alt_body.Append("\r\n");
			}
			alt_body.Append("--");
			alt_body.Append(boundary);
			alt_body.Append("--\r\n");

			StringBuilder rel_body = new StringBuilder();
			if( bNeedRelated )
			{

				tnefmailid = Guid.NewGuid();
				boundary = tnefmailid.ToString();
				
				rel_body.Append("Content-Type: multipart/related;\r\n\tboundary=\"");
				rel_body.Append(boundary);
				rel_body.Append("\"\r\n\r\n");
				rel_body.Append("--");
				rel_body.Append(boundary);
				rel_body.Append("\r\n");
				rel_body.Append(alt_body);

				count = otherAttachments.Count;
				for( i=0; i < count; i++ )
				{
					Attachment attach = otherAttachments[i] as Attachment;
					if( attach.ContentID.Length > 0 )
					{
						rel_body.Append("--");
						rel_body.Append(boundary);
						rel_body.Append("\r\n");
						rel_body.Append(attach.ToBase64EncodedContent());
						rel_body.Append("\r\n");
					}
				}
				rel_body.Append("--");
				rel_body.Append(boundary);
				rel_body.Append("--\r\n");
			}
			else
			{
				rel_body = alt_body;
			}

			StringBuilder rfc822 = new StringBuilder();
			// A mixed level is needed for attachments without a Content-ID and for a vCard.
			if( bNeedMixed || vCard.Length > 0 )
			{
				tnefmailid = Guid.NewGuid();
				boundary = tnefmailid.ToString();

				rfc822.Append("Content-Type: multipart/mixed;\r\n\tboundary=\"");
				rfc822.Append(boundary);
				rfc822.Append("\"\r\n\r\n");
				rfc822.Append("--");
				rfc822.Append(boundary);
				rfc822.Append("\r\n");
				rfc822.Append(rel_body);

				count = otherAttachments.Count;
				for( i=0; i < count; i++ )
				{
					Attachment attach = otherAttachments[i] as Attachment;
					if( attach.ContentID.Length > 0 )
						continue;

					string contenttype = attach.ContentType;
						
					if( String.Compare(contenttype,"application/ms-tnef",true) != 0 )
					{
						rfc822.Append("--");
						rfc822.Append(boundary);
						rfc822.Append("\r\n");
						rfc822.Append(attach.ToBase64EncodedContent());
						rfc822.Append("\r\n");
					}
					else
					{
						// Nested TNEF attachments are expanded recursively into message/rfc822
						// parts.
						byte[] tnef_content = ApplyTNEFBytes(attach.Content,true, true);
							
						rfc822.Append("--");
						rfc822.Append(boundary);
						rfc822.Append("\r\n");
						
						rfc822.Append(Encoding.UTF8.GetString(tnef_content,0,tnef_content.Length));
						
						rfc822.Append("\r\n");
					}

				}

				if( vCard.Length > 0 )
				{
					string thename;
					rfc822.Append("--");
					rfc822.Append(boundary);
					rfc822.Append("\r\n");

					// The vCard file name is the uid followed by ".vcf".
					thename = String.Format("{0}.vcf",tn.uid);

					
					if( thename.Length > 0 )
					{
						rfc822.Append(string.Format("Content-Type: text/vcard; charset=\"utf-8\";\r\n\tname=\"{0}\"\r\n",
							MimeCodec.EncodeFileName(thename, "utf-8", HeaderEncodingType.EncodingAuto)));
					}
					else
					{
						rfc822.Append("Content-Type: text/vcard; charset=\"utf-8\"\r\n");
					}

					if( thename.Length > 0 )
					{
						rfc822.Append("Content-Disposition: attachment;\r\n\t");
						rfc822.Append(string.Format("filename=\"{0}\"\r\n",
							MimeCodec.EncodeFileName(thename, "utf-8", HeaderEncodingType.EncodingAuto)));
					}

					rfc822.Append("Content-Transfer-Encoding: base64\r\n\r\n");

					byte[] apply_byte_data = Encoding.UTF8.GetBytes(vCard);
					byte[] to_encoded = MimeCodec.EncodeBase64(apply_byte_data, MimeCodec.LineLength, "\r\n");
				
					rfc822.Append(Encoding.ASCII.GetString(to_encoded,0,to_encoded.Length));

					rfc822.Append("\r\n");
				}

				rfc822.Append("--");
				rfc822.Append(boundary);
				rfc822.Append("--\r\n");
			}
			else
			{
				rfc822 = rel_body;
			}

			// With bNewTNEF false only the MIME structure is kept. DecodeTNEF supplies the
			// original message's headers in front of it.
			if( bNewTNEF == false )
			{
				htmlbody = rfc822;
			}
			else
			{
				htmlbody.Append(rfc822);
			}

			if( bApply == false )
			{
				return Encoding.UTF8.GetBytes(htmlbody.ToString());
			}

			StringBuilder tnefapply = new StringBuilder();

			tnefapply.Append("Content-Type: message/rfc822;\r\n\tname=\"");
			
			// The wrapped message is named after the uid, or "unknown.eml" when the uid is empty.
			string attachfilename = tn.uid;
			if( attachfilename.Length == 0 )
			{
				attachfilename = "unknown.eml";		
			}
			else
			{				
				attachfilename += ".eml";
			}
			
			tnefapply.Append( MimeCodec.EncodeFileName(attachfilename, "utf-8", HeaderEncodingType.EncodingAuto));
			tnefapply.Append( "\"\r\n");

			// The nested message is UTF-8 text whose parts are already base64, so it is embedded
			// without further encoding.
			tnefapply.Append( "Content-Transfer-Encoding: 8bit\r\n");
			tnefapply.Append( "Content-Disposition: attachment;\r\n\tfilename=\"");

			tnefapply.Append( MimeCodec.EncodeFileName(attachfilename, "utf-8", HeaderEncodingType.EncodingAuto) );

			tnefapply.Append( "\"\r\n");
			tnefapply.Append( "\r\n");
			tnefapply.Append(htmlbody);

			return Encoding.UTF8.GetBytes(tnefapply.ToString());
		}


		/// <summary>
		/// If email from Outlook Calendar, use this method
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public Mail TNEFToMail(byte[] data)
		{
			// Builds a complete standalone message (with headers, not wrapped) from TNEF bytes and
			// loads it into a new Mail with the same license string.
			byte[] to_mail = ApplyTNEFBytes(data,false, true);
			Mail tnefmail = new Mail(this.license_key);
			tnefmail.Load(to_mail);
			return tnefmail;
		}

		/// <summary>
		/// DOM method
		/// </summary>
		public void Update()
		{
			// Replaces this message with the MIME rebuilt by ConvertTNEF and reparses it.
			byte[] applydata = ConvertTNEF();
			Load(applydata);
		}
		
		/// <summary>
		/// If TNEF attachment is included, use DecodeTNEF to change TNEF
		/// to normal attachments.
		/// </summary>
		public void DecodeTNEF()
		{
			// Expands a TNEF attachment in place. It acts only when the first attachment is
			// application/ms-tnef and is either named winmail.dat or the message's only
			// attachment.
			Attachment[] attachments = Attachments;
			if( attachments.Length == 0 )
			{
				return;
			}

			Attachment attach = l_attachments[0] as Attachment;
			if( String.Compare(attach.ContentType, "application/ms-tnef",true) != 0 )
			{
				return;
			}

			if( String.Compare(attach.Name,"winmail.dat",true) != 0 &&
			    attachments.Length > 1)
			{
				return;
			}
			
			// Without the generated headers, new_data starts with the MIME body's own
			// Content-Type, which replaces the three content fields removed below.
			byte[] new_data = ApplyTNEFBytes(attach.Content,false,false);
			
			headers.RemoveKey("Content-Type");
			headers.RemoveKey("Content-Transfer-Encoding");
			headers.RemoveKey("Content-Disposition");
			// The remaining headers are encoded as ASCII, which turns any non-ASCII character in
			// them into '?'.
			byte[] headernew = Encoding.ASCII.GetBytes(headers.ToString());

			byte[] mail_new = new byte[new_data.Length + headernew.Length];
			Buffer.BlockCopy(headernew,0,mail_new,0,headernew.Length);
			Buffer.BlockCopy(new_data,0,mail_new,headernew.Length,new_data.Length);

			Load(mail_new);
		}

		/// <summary>
		/// Encode multipart header to MIME text
		/// </summary>
		/// <param name="fileName">file name need to encode</param>
		/// <param name="charset">mail charset, can be a MIME charset</param>
		/// <param name="encodingType">EncodeType, can a MyEncodeType instance</param>
		/// <returns>encoded multipart header text</returns>
		public static string EncodeFileName(string fileName, string charset, HeaderEncodingType encodingType)
		{
			// Thin static wrappers over MimeCodec for callers outside the assembly.
			return MimeCodec.EncodeFileName(fileName, charset, encodingType);
		}

		/// <summary>
		/// Encode binary to base64 data
		/// </summary>
		/// <param name="dataToEncode">data</param>
		/// <param name="numberToBreak">Lines instance</param>
		/// <param name="breaker">breaker, which is like:"\r\n"</param>
		/// <returns>encoding bytes</returns>
		public static byte[] EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker)
		{
			return MimeCodec.EncodeBase64(dataToEncode, numberToBreak, breaker);
		}

		/// <summary>
		/// Get associated mime MIME type by the file name
		/// </summary>
		/// <param name="fileName">file name</param>
		/// <returns>MIME type string</returns>
		public static string GetContentTypebyFileName(string fileName)
		{
			return MimeCodec.GetContentTypebyFileName(fileName);
		}

		/// <summary>
		/// Load mail from a mail file
		/// </summary>
		/// <param name="fileName">file name</param>
		/// <param name="lateLoadBody">
		/// True, only load mail header, attachment block will be load in PROPERTY_GET Attachments
		/// </param>
		public void Load(string fileName, bool lateLoadBody )
		{
			// Loads a file, or only its header block when lateLoadBody is true. With late loading,
			// m_data holds the bytes before the body start, and bLateBody false makes LoadBody and
			// Content read the whole file later.
			p_from = null;
			replyto = null;

            l_attachments.Clear();
			headers.Clear();
			p_to.Clear();
			p_cc.Clear();
			p_bcc.Clear();
			m_subject = "";
			m_plainbody = "";
			m_htmlbody = "";

			this.ph_mail_path = "";
			this.bLateBody = false;
			this.bHandledHeaderPart = false;
			this.bHandledBodyPart = false;

			this.m_aspcharset = "";

			m_charset = Encoding.Default.HeaderName;
			m_encoding_secondary = m_charset;

			//open specified file in binary mode
			FileStream data = new FileStream(fileName,FileMode.Open,FileAccess.Read, FileShare.Read);

			// Files under 4096 bytes are always read whole.
			if( data.Length < 4096 )
			{
				lateLoadBody = false;
			}

			this.ph_mail_path = fileName;
			this.bLateBody = !lateLoadBody;

			if( lateLoadBody )
			{
				byte[] buffer = new byte[4096];
				data.Seek(0,SeekOrigin.Begin);
				data.Read(buffer, 0, buffer.Length);
				ByteCursor head = (ByteCursor)buffer;

				head = head.FindBodyStart();

				// When the header does not end within the first 4 KB, a second try with 1 MB is
				// made only for files larger than 1 MB. Files in between are read whole.
				if( head == null && data.Length > 1048576 )
				{
					buffer = new byte[1048576];
					data.Seek(0, SeekOrigin.Begin);
					data.Read(buffer, 0, buffer.Length);
					head = (ByteCursor)buffer;

					head = head.FindBodyStart();
				}

				if( head != null )
				{
					// Only the header bytes are kept, so Parse works on them until LoadBody
					// reloads the file.
					m_data = new byte[head.Index];
					Buffer.BlockCopy(buffer,0,m_data,0,head.Index);
					this.bLateBody = false;
					data.Close();
					return;
				}
			}
            byte[] content = new byte[data.Length];
			data.Seek(0, SeekOrigin.Begin);
		    int nr = (int)data.Length;
			int offset = 0;
			int r = 0;
			// Read may return fewer bytes than asked, so it loops until the whole length is read
			// or Read returns 0.
			do
			{
				r = 0;
				r = data.Read(content, offset, nr);

				offset += r;
				nr -= r;
			}
			while( r > 0 && nr > 0 );

			data.Close();

			m_data = content;
			ph_mail_path = fileName;
			// The path is kept after a full read, but bLateBody true stops Content and LoadBody
			// from reading it again.
			bLateBody = true;		
			
		}

		/// <summary>
		/// Get headers
		/// </summary>
		public HeaderCollection Headers
		{
			get
			{
				// Parses headers on first access. Changes made to the returned collection only
				// reach the raw message through UpdateHeader.
				Parse(null, null, null, true);
				
				return headers;
			}
		}

		/// <summary>
		/// Finds the first line of plain text that starts with key, case-insensitively, and returns
		/// what follows key plus one character, trimmed. With "Reporting-MTA" the extra character
		/// is the colon, so "Reporting-MTA: dns; host" gives "dns; host".
		/// </summary>
		private static string GetHeadValue(string key, string from)
		{
			string strret = from;
			string[] text_lines = strret.Split('\n');
			foreach( string line in text_lines )
			{
				string linetrimmed = line.Trim(" \t\r\n".ToCharArray());
				if( linetrimmed.Length > 0 && String.Compare( linetrimmed,0,key,0,key.Length, true) == 0 )
				{
					return linetrimmed.Substring(key.Length + 1).Trim(" \t\r\n".ToCharArray());
				}
			}

			return "";
		}

		/// <summary>
		/// Get headers of the main body part
		/// </summary>
		public HeaderCollection BodyHeaders
		{
			get
			{
				LoadBody();
				return bodyheaders;
			}
		}

		/// <summary>
		/// If email is delivery reports, use GetReport to get detail
		/// delivery report inforamtions
		/// </summary>
		/// <returns>MailReport instance</returns>
		public MailReport GetReport()
		{

			// Builds a MailReport from a delivery report or read receipt and throws when IsReport
			// is false. A report-type of disposition-notification makes it a read receipt. An
			// Action of delivered, relayed or expanded in the first attachment makes it a delivery
			// receipt. Recipient, message id, reporting agent and error text come from the
			// delivery-status or disposition-notification part, or are guessed from the text body
			// when no such part exists.
			if( !IsReport )
			{
				throw new System.Exception("This email is not a delivery report!");
			}

			MailReport report = new MailReport();
			string contenttype = Headers.GetValueOfKey("Content-Type").ToLower();
			Attachment[] attachments = Attachments;

			HeaderItem item;
			string reporttype;
			string subtype;
			string status;
			if( contenttype.IndexOf("report") != -1 )
			{
				item = new HeaderItem("Content-Type", contenttype);
				reporttype = item.SubValue("report-type");
				if( String.Compare(reporttype,"disposition-notification",true) == 0 )
				{
					report.reportType = DeliveryReportType.ReadReceipt;
					report.errorCode = "200";
				}
				else
				{
					if( attachments.Length > 0 )
					{
						subtype = "";

						// The first attachment is read as the status block. The text body part was
						// already taken as the body, so it is not in the list.
						byte[] content = attachments[0].Content;
						subtype = Encoding.Default.GetString(content, 0, content.Length);
						status = GetHeadValue("Action:", subtype);
						if( String.Compare( status, "delivered", true ) == 0 ||
							String.Compare( status, "relayed", true ) == 0 ||
							String.Compare( status, "expanded", true ) == 0 )
						{
							report.reportType = DeliveryReportType.DeliveryReceipt;
							report.errorCode = "200";
						}
					}
				}
			}

			// Original headers come from an attached original message, or are recovered from a
			// header block quoted in the text.
			report.originalHeaders = ParseReportHeader();

			string valuetmp = report.OriginalHeaders.GetValueOfKey("Subject");
			string charset;
			string strlanguage;
			if( valuetmp.IndexOf("?=") != -1 )
			{
				charset = "";
				strlanguage = "";
				valuetmp = MimeCodec.DecodeMimeHeader((ByteCursor)valuetmp,m_charset,ref strlanguage,ref charset);
			}
			report.originalSubject = valuetmp;

			// A report is addressed to the original sender, so the report's first To address is
			// taken as that sender.
			if( p_to.Count > 0 )
			{
				MailAddress to = p_to[0] as MailAddress;
				report.originalSender = to.Address;
			}

			// A first guess from the first address in the text body. An Original-Recipient field
			// in the status part replaces it below.
			report.originalRecipient = GetReceiverInReport(TextBody);


		    //get protocol error code
			Attachment report_attachment = null;
			for(int i=0; i < attachments.Length; i++)
			{
				contenttype = attachments[i].Headers.GetValueOfKey("Content-Type");

				if( String.Compare(contenttype,0,"message/delivery-status",0,"message/delivery-status".Length,true) == 0 ||
					String.Compare(contenttype,0,"message/disposition-notification",0,"message/disposition-notification".Length,true) == 0 )
				{
					report_attachment = attachments[i];
					break;
				}
			}

			if( report_attachment != null )
			{
				byte[] content = report_attachment.Content;
				string strTextBody = Encoding.Default.GetString(content, 0, content.Length);

				report.originalMessageId = GetHeadValue("Original-Message-ID", strTextBody);
				if( report.originalMessageId.Length == 0 )
				{
					report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
				}

				report.reportMta = GetHeadValue("Reporting-MTA", strTextBody);

				if( report.reportMta.Length == 0 )
				{
					report.reportMta = GetHeadValue("Reporting-UA", strTextBody);
				}

				string recipient = GetHeadValue("Original-Recipient", strTextBody);
                if( recipient.Length > 0 )
				{
                   // The field has the form "type; address", for example "rfc822;<a@b>", which
                   // becomes "a@b". A value with no ';', or with nothing after it, is dropped.
                   int pos = recipient.IndexOf(";");
				   if( pos != -1 && pos < recipient.Length - 1 )
				   {
					   recipient = recipient.Substring(pos+1).Trim(" \t\r\n<>".ToCharArray());
				   }
				   else
				   {
					   recipient = "";
				   }
				}

				if( recipient.Length > 0 )
				{
					report.originalRecipient = recipient;
				}

				recipient = GetHeadValue("Diagnostic-Code", strTextBody);
				if( recipient.Length == 0)
				{
					recipient = GetHeadValue("Status", strTextBody);
				}

				if( recipient.Length > 0 )
				{
					report.errorDescription = recipient;
				}

				recipient = GetHeadValue("Disposition", strTextBody);
				// A disposition containing "deleted" turns a read receipt into a Deleted report.
				if( recipient.ToLower().IndexOf("deleted") != -1 )
				{
					if( report.ReportType == DeliveryReportType.ReadReceipt )
					{
						report.reportType = DeliveryReportType.Deleted;
					}
				}
			} 
			else
			{
				if( report.originalMessageId.Length == 0 )
				{
					report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
				}

				switch(report.reportType)
				{
					case DeliveryReportType.ReadReceipt:
						report.errorCode = "200";
						break;
					case DeliveryReportType.DeliveryReceipt:
						report.errorCode = "200";
						break;
					// Without a status part, a report that is not a receipt gets its error text
					// and code from heuristics over the text body.
					default:
						report.errorDescription = ParseFailureReason(TextBody);
						report.errorCode = TryGetErrorCode(report.errorDescription);
						break;
				}
			}
			
			return report;
		}

		/// <summary>
		/// Returns the first three-digit 4xx or 5xx number that stands between non-digits, or "500"
		/// if none. A leading space is inserted when the text starts with 4 or 5, so "550 5.1.1
		/// User unknown" gives "550". A code at the very end of the string has no following
		/// non-digit and is not matched.
		/// </summary>
		private static string TryGetErrorCode(string errString)
		{
			string code = "500";

			if( errString.Length == 0 )
				return code;

			//status code
			if( errString[0] == '4' || errString[0] == '5' )
				errString = errString.Insert(0," ");

			string pattern = @"\D([4-5]\d\d)\D";
			System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(pattern,
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);

			System.Text.RegularExpressions.Match m = r.Match(errString);
			if( m.Success )
			{
				code = m.Groups[1].Value;
			}

			return code;
		}

		/// <summary>
		/// Extracts the error text from a bounce body. It requires an '@' and starts at "server
		/// returned:" if present, otherwise after the first '@'. It skips to the next line and
		/// gathers non-empty lines up to a blank line or about 2048 characters. It then narrows to
		/// the first line after the first marker found among "&lt;&lt;&lt;", " said:", " error:", "
		/// Error:" and " was:". The fallback is "500 unknow error".
		/// </summary>
		private static string ParseFailureReason(string strTextBody)
		{
			string strErrMsg = "500 unknow error";
			int xxx = 0;
			xxx = strTextBody.IndexOf('@');
			if( xxx == -1 )
				return strErrMsg;

			int oop = strTextBody.IndexOf("server returned:");
			if( oop != -1 )
			{
				strTextBody = strTextBody.Substring(oop);
			}
			else
			{
				strTextBody = strTextBody.Substring(xxx+1);
			}

			xxx = strTextBody.IndexOf('\n');

			if( xxx == -1 )
				return strErrMsg;

			strTextBody = strTextBody.Substring(xxx+1).Trim(" \t\r\n".ToCharArray());

			int ifrom = 0;
			int nTextTail = 0;
			string line;

			// The appended CRLF makes sure the last line is seen by the newline loop.
			strTextBody += "\r\n";
			strErrMsg = "";
			while((xxx = strTextBody.IndexOf('\n',ifrom)) != -1 )
			{
				xxx ++;

				line = strTextBody.Substring(ifrom,xxx - ifrom).Trim(" \t\r\n".ToCharArray());

				//save position
				ifrom = xxx;
				if( line.Length == 0 )
				{
					// A blank line ends the text only when what was gathered does not end with
					// ':', since a colon line means the message continues after the gap.
					if( strErrMsg.Length > 0 )
					{
						if( strErrMsg[strErrMsg.Length-1] != ':' )
						{
							strErrMsg += "\r\n";
							break;
						}
					}
				}

				if( line.Length > 0 )
				{
					strErrMsg += "\r\n";
					strErrMsg += line;
				}

				if( strErrMsg.Length > 2048 )
					break;
			}

			int ttt = strErrMsg.IndexOf("<<<");
			int nFoundLength = "<<<".Length;
			if( ttt == -1 )
			{
				ttt = strErrMsg.IndexOf(" said:");
				nFoundLength = " said:".Length;
			}

			if( ttt == -1 )
			{
				ttt = strErrMsg.IndexOf(" error:");
				nFoundLength = " error:".Length;
			}

			if( ttt == -1 )
			{
				ttt = strErrMsg.IndexOf(" Error:");
				nFoundLength = " Error:".Length;
			}

			if( ttt == -1 )
			{
				ttt = strErrMsg.IndexOf(" was:");
				nFoundLength = " was:".Length;
			}
			
			if( ttt != -1 )
			{
				strErrMsg = strErrMsg.Substring(ttt+nFoundLength).Trim(" \t\r\n".ToCharArray());
				xxx = strErrMsg.IndexOf('\n');

				if( xxx != -1 )
				{
					strErrMsg = strErrMsg.Substring(0, xxx);
				}
			}

			strErrMsg = strErrMsg.Trim(" \t\r\n".ToCharArray());
			
			if( strErrMsg.Length == 0 )
				strErrMsg = "500 unknow error";

			// The block after this phrase is searched for in the remaining text and, when found
			// and terminated by a blank line, appended to the error text.
			xxx = strTextBody.IndexOf("The error that the other server returned was:");
			if( xxx != -1 )
			{
				string suberr = strTextBody.Substring(xxx);

				string strSubMsg = "";
				
				nTextTail = 0;

				while((xxx = suberr.IndexOf('\n',nTextTail)) != -1 )
				{
					xxx ++;
					string subline = suberr.Substring(nTextTail,xxx - nTextTail).Trim(" \t\r\n".ToCharArray());
					nTextTail = xxx;
					if( subline.Length == 0 )
					{
						if( strSubMsg.Length > 0 )
						{
							if( strSubMsg[strSubMsg.Length-1] != ':' )
							{
								strSubMsg += "\r\n";
								strErrMsg += strSubMsg;
								break;
							}
						}
					}

					if( subline.Length > 0 )
					{
						strSubMsg += "\r\n";
						strSubMsg += subline;
					}

					if( strSubMsg.Length > 2048 )
						break;
				}
			}
			
			return strErrMsg;
		}

		/// <summary>
		/// Returns the text around the first '@', cut at the nearest delimiter on each side. For
		/// example "to &lt;john@host&gt; failed" gives "john@host". When either delimiter is
		/// missing or lies at position 0, it returns an empty string.
		/// </summary>
		private static string GetReceiverInReport(string strTextBody)
		{
			string email = "";
			int xxx = 0;
			xxx = strTextBody.IndexOf('@');

			if( xxx == -1 )
				return "";

			int pos1 = strTextBody.IndexOfAny(("<> ;,:\t\r\n").ToCharArray(),xxx);
			int pos2 = strTextBody.LastIndexOfAny("<> ;,:\r\n\t".ToCharArray(),xxx);

			if( pos1 > 0 && pos2 > 0 )
			{
				email = strTextBody.Substring(pos2,pos1 - pos2).Trim("<> ;,:\r\n\t".ToCharArray());
			}

			return email;
		}

		/// <summary>
		/// Recovers the original message's headers for a report. An attachment of type
		/// message/rfc822 or text/rfc822, or one named *.eml, is loaded into a new Mail and its
		/// headers are returned. Otherwise the text body is scanned for a quoted header block.
		/// </summary>
		private HeaderCollection ParseReportHeader()
		{

			HeaderCollection headers = new HeaderCollection();

			if( !IsReport )
			{
				return headers;
			}

			Attachment[] attachments = Attachments;
			Attachment attachempl = null;

			for(int i=0; i < attachments.Length; i++)
			{
				string contenttype = attachments[i].Headers.GetValueOfKey("Content-Type");
				string attachname = attachments[i].Name;
				int pos = attachname.LastIndexOf('.');
				if( pos != -1 )
				{
					attachname = attachname.Substring(pos);
				}

				if( String.Compare(contenttype,0,"message/rfc822",0,"message/rfc822".Length,true) == 0 )
				{
					attachempl = attachments[i];
					break;
				}
				else if( String.Compare(attachname,0,".eml",0,".eml".Length,true) == 0  )
				{
					attachempl = attachments[i];
					break;
				}
				else if( String.Compare(contenttype,0,"text/rfc822",0,"text/rfc822".Length,true) == 0 )
				{
					attachempl = attachments[i];
					break;
				}

			}

			if( attachempl != null )
			{
				Mail original = new Mail(this.license_key);

				original.Load(attachempl.Content);

				headers = original.Headers;
				
				return headers;
			}

			string strTextBody = TextBody;
			strTextBody += "\r\n";
			
			int xxx = 0;
			int ifrom = 0;
			int nTextTail = 0;

			while((xxx = strTextBody.IndexOf('\n',ifrom)) != -1 )
			{
				xxx ++;
				ifrom = xxx;
				if( xxx >= strTextBody.Length )
				{
					break;
				}

				// A line not followed by a space or tab ends a logical header line, so folded
				// continuation lines stay joined with the line before them.
				if( strTextBody[xxx] != ' ' && strTextBody[xxx] != '\t' )
				{				
					string strline = strTextBody.Substring(nTextTail, ifrom - nTextTail);
					nTextTail = ifrom;
					if( strline.IndexOf(':') > 0 )
					{
						headers.Add(strline);
					}
					else
					{
						nTextTail = ifrom;
						// A non-header line after at least four header lines ends the block. After
						// fewer, the lines gathered so far are discarded and the scan goes on.
						if( headers.Count >= 4 )
						{
							nTextTail = -1;
							break;
						}


						headers.Clear();
					}
				}
			}

			// A recovered block without Received or From is not trusted as a header and is
			// emptied.
			if( headers.GetValueOfKey("Received") == "" && headers.GetValueOfKey("From") == "" )
			{
				headers.Clear();
			}

			return headers;
		}
		
		/// <summary>
		/// Check if this mail is a delivery report, including read receipts
		/// </summary>
		public bool IsReport
		{
			// True when Content-Type contains "report" (as in multipart/report), when the subject
			// contains "failure notice", or when it contains "delivery" together with "failure",
			// "failed" or "delay". All tests are case-insensitive.
			get
			{
				string contenttype = Headers.GetValueOfKey("Content-Type").ToLower();
				if( contenttype.IndexOf("report") != -1 )
				{
					return true;
				}
				
				string subject = Subject.ToLower();
				if( subject.IndexOf("failure notice") != -1 )
				{
					return true;
				}

				if( subject.IndexOf("delivery") != -1 )
				{
					if( subject.IndexOf("failure") != -1 ||
						subject.IndexOf("failed") != -1 ||
						subject.IndexOf("delay") != -1 )
						return true;
				}
					
				return false;
			}
		}


		/// <summary>
		/// Use this method to check whether the mail is signed mail.
		/// </summary>
		public bool IsSigned
		{
			// An encrypted message is never reported as signed. Otherwise the test is a substring
			// match on Content-Type, so "application/pkcs7-mime; smime-type=signed-data" counts as
			// signed.
			get
			{
				//if mail encrypted, don't check
				if( this.IsEncrypted )
				{
					return false;
				}

				string contenttype = Headers.GetValueOfKey("Content-Type").ToLower();
				
				if( contenttype.IndexOf("multipart/signed") != -1 )
				{
					return true;
				}

				if( contenttype.IndexOf("signed-data") != -1 )
				{
					return true;
				}

				if( contenttype.IndexOf(".p7s") != -1 )
				{
					return true;
				}

				if( contenttype.IndexOf("pkcs7-signature") != -1 )
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Clear all data of this mail
		/// </summary>
		public void Clear()
		{
			// Empties the buffer and the cached lists and flags. p_from, replyto and the charset
			// fields keep their values until the next Load resets them.
			m_data = new byte[0];

			l_attachments.Clear();
			headers.Clear();
			p_to.Clear();
			p_cc.Clear();
			p_bcc.Clear();
			m_subject = "";
			m_plainbody = "";
			m_htmlbody = "";

			ph_mail_path = "";
			bLateBody = true;

			bHandledHeaderPart = false;
			bHandledBodyPart = false;

		}
		/// <summary>
		/// Check whether this message is an encrypted message
		/// </summary>
		public bool IsEncrypted
		{
			// The order of tests matters. multipart/signed is encrypted only when its first
			// attachment is enveloped-data. signed-data returns false before the generic
			// pkcs7-mime test, so "smime-type=signed-data" is false and
			// "smime-type=enveloped-data" is true.
			get
			{
				string contenttype = Headers.GetValueOfKey("Content-Type").ToLower();
				
				if( contenttype.IndexOf("multipart/encrypted") != -1 )
				{
					return true;
				}

				if( contenttype.IndexOf("enveloped-data") != -1 )
				{
					return true;
				}

				if( contenttype.IndexOf("multipart/signed") != -1 )
				{
					//signed && attached
					//outlook express will sign and encypt message

					LoadBody();

					if( this.l_attachments.Count == 0 )
					{
						return false;
					}

					Attachment attach = this.l_attachments[0] as Attachment;

					string strtype = attach.Headers.GetValueOfKey("Content-Type").ToLower();

					if( strtype.IndexOf("enveloped-data") != -1 )
					{
						return true;
					}

					return false;
				}

				if( contenttype.IndexOf("signed-data") != -1 )
				{
					return false;
				}

				if( contenttype.IndexOf(".p7m") != -1 )
				{
					return true;
				}

				if( contenttype.IndexOf("pkcs7-mime") != -1 )
				{
					return true;
				}

				return false;
			}

		}

		/// <summary>
		/// Decrypt message from global store or otherwise received certificate store
		/// </summary>
		/// <param name="cert">Certificate instance, if null, global store will search</param>
		/// <returns>decrypt mail</returns>
		public Mail Decrypt(Certificate cert)
		{
			// Decrypts the first attachment, which holds the encrypted payload, and returns the
			// result as a new Mail. With cert given, its store is searched; otherwise IntPtr.Zero
			// is passed. For three specific native error codes it retries with DecryptEnvelope and
			// cert, and any other Win32 error is rethrown.
			LoadBody();

			if( l_attachments.Count == 0 )
			{
				throw new System.Exception("Bad Encrypted Message!");
			}

			Attachment attach = l_attachments[0] as Attachment;

		    IntPtr store = IntPtr.Zero;

			if( cert != null )
			{
				store = cert.Store;
			}

			byte[] mail_decrypted = null;
		
			try
			{
				mail_decrypted = SecureMailCrypto.DecryptMessage(this, store, attach.Content );
			}
			catch( Win32Exception e )
			{
				switch ((uint)e.NativeErrorCode)
				{
					case 0x80093106:
					case 0x80093107:
					case 0x80093104:
					{
						SecureMailCrypto p = new SecureMailCrypto();
						mail_decrypted = p.DecryptEnvelope(this, cert, attach.Content);
					}
						break;

					default:
						throw e;
				}
			}
			
			Mail mail = new Mail(license_key);
					
			// LoadBody has already read the full file. Clearing the path and setting bLateBody
			// keeps this instance from reading it again.
			this.ph_mail_path = "";
			this.bLateBody = true;
											
			mail.Load(mail_decrypted);

			return mail;
		}

		/// <summary>
		/// Try to decrypt mail without certificates specified in received digital ids parameter.
		/// </summary>
		/// <param name="cert">Certificate instance</param>
		/// <returns></returns>
		public Mail DecryptEx(Certificate cert)
		{
			// Decrypts directly with DecryptEnvelope and the given certificate, without the first
			// attempt Decrypt makes.
			LoadBody();

			if( l_attachments.Count == 0 )
			{
				throw new System.Exception("Bad Encrypted Message!");
			}

			Attachment attach = l_attachments[0] as Attachment;
		   	
			SecureMailCrypto p = new SecureMailCrypto();

			byte[] mail_decrypted = p.DecryptEnvelope(this, cert, attach.Content);
					
			Mail mail = new Mail(license_key);
					
			this.ph_mail_path = "";
			this.bLateBody = true;

			mail.Load(mail_decrypted);

			return mail;
		}

		/// <summary>
		/// Check signature and get certificate status whether not expired.
		/// </summary>
		/// <returns>Mail certificate</returns>
		public Certificate VerifySignature()
		{
			// Throws unless IsSigned. The result comes from VerifyOpaqueSignature for this
			// message.
			LoadBody();
			if( !IsSigned )
			{
				throw new System.Exception("This is not a signed message.");
			}
	
			return SecureMailCrypto.VerifyOpaqueSignature(this);
		}

		/// <summary>
		/// Signer certificate from the last VerifySignatureEx call, kept even when verification
		/// threw.
		/// </summary>
		Certificate m_SignerCert = null;

		/// <summary>
		/// Check signature and get certificate status whether not expired. If
		/// can't find CA root certificate in default certificates, try to search
		/// root certificate in received digital ids parameter of property.(Dangerous)
		/// </summary>
		/// <returns>Mail certificate</returns>
		public Certificate VerifySignatureEx()
		{
			LoadBody();

			if( !IsSigned )
			{
				throw new System.Exception("This is not a signed message.");
			}
			
			m_SignerCert = null;

			SecureMailCrypto p = new SecureMailCrypto();

			try
			{
				m_SignerCert=p.VerifyOpaqueSignatureWithCallback(this);
				return m_SignerCert;
			}
			catch(System.Exception e)
			{
				// The certificate reached before the failure is stored before rethrowing, so
				// SignerCert can still be inspected.
				m_SignerCert = p.CurrentCertificate;
				throw e;
			}
		}

		/// <summary>
		/// Get signer's certificate.
		/// </summary>
		public Certificate SignerCert
		{
			get 
			{ 
				return m_SignerCert; 
			}
		}

		/// <summary>
		/// Encode multipart header to MIME text
		/// </summary>
		/// <param name="src">multipart's src</param>
		/// <returns>MIME text</returns>
		public static string EncodeBase64Header(string src)
		{
			// Produces a UTF-8 base64 encoded word, breaking the base64 text every 1024
			// characters. For example "Hi" becomes "=?utf-8?B?SGk=?=".
			Encoding uni = Encoding.UTF8;

			byte[] bSrc = uni.GetBytes(src);
			byte[] dest = EncodeBase64(bSrc,1024,MimeCodec.LineBreakWithTab);
		
			string strRet  = "";
			strRet += string.Format("=?{0}?B?{1}?=","utf-8",Encoding.ASCII.GetString(dest,0,dest.Length) );

			return strRet;
		}

		/// <summary>
		/// Get multiple mail receivers array
		/// </summary>
		public MailAddress[] To
		{
			get
			{
				// Headers are parsed first. The returned array is new, but its MailAddress objects
				// are shared with the internal list.
				Parse(null, null, null, true);

				int c = p_to.Count;
				MailAddress[] ret = new MailAddress[c];
				for(int i=0;i<c;i++)
				{
					ret[i] = p_to[i] as MailAddress;
				}

				return ret;
			}
		}

		/// <summary>
		/// Get hiding receivers of mail array
		/// </summary>
		public MailAddress[] Bcc
		{
			get
			{
				Parse(null, null, null, true);

				int c = p_bcc.Count;
				MailAddress[] ret = new MailAddress[c];

				for(int i=0;i<c;i++)
				{
					ret[i] = p_bcc[i] as MailAddress;
				}

				return ret;
			}
		}

		/// <summary>
		/// Get CcAddress collection
		/// </summary>
		public MailAddress[] Cc
		{
			get
			{
				Parse(null, null, null, true);

				int c = p_cc.Count;
				MailAddress[] ret = new MailAddress[c];

				for(int i=0;i<c;i++)
				{
					ret[i] = p_cc[i] as MailAddress;
				}

				return ret;
			}
		}

		/// <summary>
		/// Update headers and then load it.
		/// </summary>
		public void UpdateHeader()
		{
			// Writes the current header collection back into the raw message. The header text is
			// taken before LoadBody because LoadBody may reload the file or reparse headers, which
			// would replace the collection and lose the caller's edits.
			string headervalue = Headers.ToString();

			// Loading the body first makes sure a header-only file load is replaced by the full
			// file before the body is spliced.
			LoadBody();

			byte[] header_bytes = Encoding.Default.GetBytes(headervalue);

			//find head of mail

			ByteCursor ccb = (ByteCursor)m_data;
			ByteCursor body_start = ccb.FindBodyStart();
			int bodylen = 0;
			byte[] mail_update;

			// The new message is the header bytes, a CRLF, then everything from the old body
			// start. Without a body start the message becomes headers only.
			if( body_start != null)
			{
				bodylen = header_bytes.Length + 2 + body_start.Remaining;

				mail_update = new byte[bodylen];
				Buffer.BlockCopy(header_bytes, 0, mail_update, 0, header_bytes.Length );
				mail_update[header_bytes.Length] = (byte)'\r';
				mail_update[header_bytes.Length + 1] = (byte)'\n';

				Buffer.BlockCopy(body_start.Buffer, body_start.Index, mail_update, header_bytes.Length + 2, body_start.Remaining);
				Load(mail_update);
			}
			else
			{
				bodylen = header_bytes.Length + 2;

				mail_update = new byte[bodylen];
				Buffer.BlockCopy(header_bytes, 0, mail_update, 0, header_bytes.Length );
				mail_update[header_bytes.Length] = (byte)'\r';
				mail_update[header_bytes.Length + 1] = (byte)'\n';

				Load(mail_update);
			}
		}

		/// <summary>
		/// Parses the header block at startIndex into HeaderItem fields. The block is cut at the
		/// body start and capped at 1 MB. It is then split at each line that does not begin with a
		/// space or tab, so folded lines stay in their field. Fragments without ':', or with ':'
		/// first, are skipped.
		/// </summary>
		private HeaderCollection GetHeaderCollection(byte[] headerSrc, int startIndex, string charset)
		{
			HeaderCollection ret_headers = new HeaderCollection();

			ByteCursor headerBlock = (ByteCursor)headerSrc;

			// The charset is set on the cursor so header bytes are turned into text with it.
			if( charset.Length > 0 )
				headerBlock.Charset = charset;

			headerBlock = ByteCursor.Advance(headerBlock, startIndex);
			ByteCursor dblcrlf = headerBlock.FindBodyStart();

			byte[] dst = null;
			int MaxMailSize = 1048576;
			int storeLen = 0; 
			if( dblcrlf != null  )
			{
				storeLen = ByteCursor.Distance(dblcrlf, headerBlock);
				if( storeLen > MaxMailSize )
				{
					storeLen = MaxMailSize;
				}

				dst = new byte[storeLen];
				Buffer.BlockCopy(headerSrc, headerBlock.Index, dst, 0, storeLen);
				headerBlock = (ByteCursor)dst;

				if( charset.Length > 0 )
					headerBlock.Charset = charset;
			}

			if( headerBlock.Remaining > MaxMailSize )
			{
                dst = new byte[MaxMailSize];
				Buffer.BlockCopy(headerBlock.Buffer, headerBlock.Index, dst, 0, MaxMailSize);
				headerBlock = (ByteCursor)dst;

				if( charset.Length > 0 )
					headerBlock.Charset = charset;
			}

			ByteCursor headerStart = headerBlock.Copy();

			ByteCursor blockCopy = headerStart.Copy();

			// Each SkipLine moves to the next line start. When that line begins a new field, the
			// text from headerStart to here is one complete field.
			while( (blockCopy = blockCopy.SkipLine()) != null )
			{
				if( blockCopy.CurrentByte != ' ' && 
					blockCopy.CurrentByte != '\t' )
				{
					//new field found
					string strValue = headerStart.ToString(ByteCursor.Distance(blockCopy, headerStart)).Trim("\r\n \t".ToCharArray());

					//Ingore incorrect headers
					if( strValue.Length > 0 )
					{
						int pos = strValue.IndexOf(":");

						if( pos != -1 && pos != 0 )
						{
							HeaderItem field = new HeaderItem(strValue);
							ret_headers.Add(field);
						}
					}

					headerStart = blockCopy;
				}

			}
			
			//last header
			if( headerStart != null )
			{
				string strValue = headerStart.ToString().Trim("\r\n \t".ToCharArray());

				//Ingore incorrect headers
				if( strValue.Length > 0 )
				{
					int pos = strValue.IndexOf(":");

					if( pos != -1 && pos != 0 )
					{
						HeaderItem field = new HeaderItem(strValue);
						ret_headers.Add(field);
					}
				}
			}

			return ret_headers;
		}

		private HeaderCollection GetHeaderCollection(byte[] headerSrc, int startIndex)
		{
			return GetHeaderCollection(headerSrc, startIndex, "");
		}

		/// <summary>
        /// Convert HTML to plain text
		/// </summary>
		/// <param name="src">HTML string</param>
		/// <returns>plain text</returns>
		public static string Html2Text(string src)
		{	
			return Html2Text_Impl(src);
		}
				
		/// <summary>
		/// Converts HTML to text. It starts at the first "&lt;body" tag if there is one. It removes
		/// script, style and object elements whose content has no '&lt;', and turns &lt;/td&gt;
		/// into a tab and &lt;/tr&gt;, &lt;br&gt;, &lt;hr&gt; and &lt;/p&gt; into CRLF. It then
		/// drops every other tag and decodes &amp;amp;, &amp;nbsp;, &amp;quot;, &amp;lt;, &amp;gt;
		/// and numeric entities. Unknown entities are left as written.
		/// </summary>
		private static string Html2Text_Impl(string src)
		{
			//start from <body> and remove the contents of <script>, <style> and <object>
				
			string report = src;

			int pos = 0;

			string str_need_replace;

			while( (pos = src.IndexOf('<',pos)) != -1 )
			{

				// Stops when too few characters remain after '<' to hold "<body" and more.
				if( src.Length - pos <= "<body".Length ) 
				{
					break;
				}

				str_need_replace = src.Substring(pos,"<body".Length );

				if( String.Compare(str_need_replace,"<body",true) == 0 )
				{
					report = src.Substring(pos);
					break;
				}					

				pos ++;

				if( pos == src.Length )
					break;
			}

			System.Text.RegularExpressions.Regex r;

			// The [^<]* content pattern means an element containing a nested tag is not removed
			// here, and its text survives the tag stripping below.
			r = new System.Text.RegularExpressions.Regex("<(script|style|object)[^>]*>[^<]*</\\1>",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);

			report = r.Replace(report,"");

			r = new System.Text.RegularExpressions.Regex("</td>",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);

			report = r.Replace(report, "\t");

			// The alternative "</div></pre>" matches only that exact pair, so a lone </div> is
			// removed later without a line break.
			r = new System.Text.RegularExpressions.Regex("</tr>|<br[ \t/]*>|<hr[ \t/]*>|</p>|</div></pre>",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);

			report = r.Replace(report, "\r\n");

			//remove all the left tags
			r = new System.Text.RegularExpressions.Regex("<[^>]*>",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);

			report = r.Replace(report, "");



			//decode character entities
			//&xxxx;
			//&#xxx;
			//&nbsp;

			int ifrom = 0;

			pos = -1;
			
			StringBuilder sbtext = new StringBuilder(report.Length);
			
			// Copies text between entities, decoding each "&name;" whose ';' comes before any
			// space, CR or LF. ifrom marks how far the source has been copied.
			while((pos = report.IndexOf("&",ifrom)) != -1 )
			{
				sbtext.Append(report.Substring(ifrom,pos - ifrom));
				pos ++;
				ifrom = pos;
				// A trailing '&' is kept as is.
				if( pos == report.Length )
				{
					sbtext.Append("&");
					ifrom = -1;
					break;
				}

				//test end tag
				int endp = report.IndexOfAny("; \r\n".ToCharArray(),pos);
				if( endp == -1 )
				{
					sbtext.Append("&");
				}
				else
				{
					if( report[endp] != ';' )
					{
						sbtext.Append("&");
					}
					else
					{
						// An entity whose ';' is the last character is not decoded. The '&' is
						// written here and the rest is appended after the loop, so "a&amp;" at the
						// very end stays "a&amp;".
						if( endp == report.Length - 1 )
						{
							sbtext.Append("&");
							break;
						}

						string strValue = report.Substring(pos,endp-pos);
						if( String.Compare(strValue, "amp", true) == 0)
						{
							sbtext.Append('&');
						}
						else if( String.Compare(strValue, "nbsp", true) == 0)
						{
							sbtext.Append(' ');
						}
						else if( String.Compare(strValue ,"quot", true) == 0)
						{
							sbtext.Append('"');
						}
						else if( String.Compare(strValue, "lt", true) == 0)
						{
							sbtext.Append('<');
						}
						else if( String.Compare(strValue, "gt", true) == 0)
						{
							sbtext.Append('>');
						}
						else if( String.Compare(strValue,0,"#x",0,"#x".Length) == 0 )
						{
							int nTemp = 0;
							try
							{
								nTemp = Convert.ToInt32(strValue.Substring(2),16);
							}
							catch(System.Exception)
							{
								nTemp = 0;
							}

							if( nTemp > 0 )
							{
								try
								{
									// Convert.ToChar throws above 0xFFFF, and then the entity text
									// is written without its '&' and ';', for example "#x1F600".
									sbtext.Append(Convert.ToChar(nTemp));
								}
								catch(System.Exception )
								{
									sbtext.Append(strValue);
								}
							}
							else
							{
								sbtext.Append("&");
								sbtext.Append(strValue);
								sbtext.Append(";");
							}
						}
						else if( String.Compare(strValue,0,"#",0,1) == 0 )
						{
							int nTemp = 0;
							try
							{
								nTemp = Int32.Parse(strValue.Substring(1));
							}
							catch(System.Exception)
							{
								nTemp = 0;
							}

							if( nTemp > 0 )
							{
								try
								{
									sbtext.Append(Convert.ToChar(nTemp));
								}
								catch(System.Exception )
								{
									sbtext.Append(strValue);
								}
							}
							else
							{
								sbtext.Append("&");
								sbtext.Append(strValue);
								sbtext.Append(";");
							}
						}
						else
						{
							sbtext.Append("&");
							sbtext.Append(strValue);
							sbtext.Append(";");
						}

						ifrom = endp + 1;
					}
				}
			}

			if( ifrom != -1 )
			{
				sbtext.Append(report.Substring(ifrom));
			}
			
			report = sbtext.ToString();

			return report;

		}
		/// <summary>
		/// Parses the body once per load. It reads the full file if only the header was loaded,
		/// converts UU mail, builds the part tree, extracts the bodies, derives the missing body
		/// format, and turns the remaining leaf parts into attachments. Finally it reparses the
		/// headers when the body search changed the charset.
		/// </summary>
		private void LoadBody()
		{

			Parse(null, null, null, true);

			if( bHandledBodyPart == true )
				return;

			//load lately
			if( !this.bLateBody )
			{
				// After a header-only file load the whole file is read and the headers are parsed
				// again, since Load cleared them.
				if( ph_mail_path.Length > 0 )
				{
					bHandledHeaderPart = false;
					this.Load(ph_mail_path, false);
					//load header
					Parse(null, null, null, true);
				}
			}

			bool bneed = false;

			// Mails without a MIME-Version header, or any mail when UUDecode is set, get the UU
			// conversion attempt. On success the headers are reparsed from the rewritten buffer.
			if(!this.bUUDecode )
			{
				// check MIME
				string mimevalue = this.headers.GetValueOfKey("MIME-Version");

				if( mimevalue.Trim().Length == 0  )
				{
					bneed = true;
				}
			}
			else
			{
				bneed = true;
			}

			if( bneed )
			{
				if( UUDecodeMail(null, false) )
				{
					bHandledHeaderPart = false;
					Parse(null, null, null, true);
				}
			}
			

			// Set before the tree is built so properties read during the body search do not start
			// a second LoadBody.
			bHandledBodyPart = true;

			int full_pos = 0;
			
			hasAlternativeBody = false;

			l_alternatives = Load_Body((ByteCursor)m_data, ref full_pos).Body;
			
			m_hasPlain = false;
			m_hasHtml = false;
			
			// Start of the first top-level part, or -1 when the tree is empty. GetBody may set it
			// to 0.
			bodyIndex = l_alternatives.Count > 0 ? (l_alternatives[0] as MimePart).m_startIndex : -1;

			//get body in l_alternatives recursively
			GetBody(l_alternatives);

			if( m_hasPlain && m_hasHtml )
				m_originalBodyformat = BodyTextFormat.TextAndHtmlBody;
			else if( m_hasPlain && !m_hasHtml )
				m_originalBodyformat = BodyTextFormat.TextBodyOnly;
			else if( !m_hasPlain && m_hasHtml )
				m_originalBodyformat = BodyTextFormat.HtmlBodyOnly;
			else
				m_originalBodyformat = BodyTextFormat.NoBodyText;

			if( m_plainbody.Length == 0 && m_htmlbody.Length != 0 )
			{
				m_plainbody = Html2Text_Impl(m_htmlbody);
			}
			else if( m_htmlbody.Length == 0 && m_plainbody.Length != 0 )
			{
				m_htmlbody = m_plainbody.Replace(">","&gt;");
				m_htmlbody = m_htmlbody.Replace("<","&lt;");
				m_htmlbody = m_htmlbody.Replace("\n","\n<br>");
			}


			PartList all_contents = new PartList();

			// Flattens the remaining tree into leaf parts. Each leaf becomes an Attachment that
			// shares m_data and copies the part's headers and byte range.
			ForEachAttachment(this.l_alternatives, all_contents);

			int attaches = all_contents.Count;

			for( int i = 0; i < attaches; i++ )
			{
				MimePart c = all_contents[i] as MimePart;
				Attachment attach = new Attachment();
				
				attach.m_data = m_data;
				attach.m_headerCollection = c.m_headerCollection;

				attach.m_startIndex = c.m_startIndex;
				attach.m_len = c.m_len;

				attach.m_index = i;
				
				l_attachments.Add(attach);
			}
			
			this.l_alternatives = all_contents;

			// Reparses the headers with the body's charset when none was declared in the header,
			// the body search switched charsets, and the new charset is not a 16-bit one.
			// resetBody false keeps the bodies just found.
			if( m_aspcharset.Length == 0 &&
				String.Compare( m_encoding_secondary, m_charset ) != 0 &&
				String.Compare( m_charset, "utf-16" ) != 0 &&
				String.Compare( m_charset, "unicode" ) != 0 )
			{
				bHandledHeaderPart = false;
				this.Parse(null, null, null, false);
			}
		}

		/// <summary>
		/// Parses the header block once per loaded buffer. It skips a UTF-8 byte order mark, adopts
		/// a valid charset from the top Content-Type, builds the header collection, and decodes
		/// Subject, where an encoded word's charset overrides the current one. Then it fills the
		/// To, Cc and Bcc lists with that charset.
		/// </summary>
		private void Parse(Exception error1, Exception error2, Exception error3, bool resetBody)
		{
			if( bHandledHeaderPart )
				return;

			bHandledHeaderPart = true;

			m_aspcharset = "";

			p_to.Clear();
			p_cc.Clear();
			p_bcc.Clear();

			if( resetBody )
			{
				m_plainbody = "";
				m_htmlbody = "";
			}
			
			int indexstart = 0;
			//for utf-8 format text file
			//0xef, 0xbb, 0xbf or 239 ,187 ,191

			if( m_data.Length > 3 && m_data[0] == 239 && m_data[1] == 187 && m_data[2] == 191 )
			{
				indexstart += 3;
			}

			string strTemp = "";
			int indexhtart = 0;
			int xxx = 0;

			MimeCodec.TryReadHeaderField((ByteCursor)m_data, "Content-Type",ref strTemp, ref indexhtart, ref xxx);
			
			string testvalue = "";
			MimeCodec.TryGetParameterValue((ByteCursor)strTemp, "charset",ref testvalue);

			if( testvalue.Length > 0 )
			{
				try
				{
					// GetEncoding throws for unknown names and the exception is swallowed, so an
					// invalid charset leaves m_charset unchanged.
					System.Text.Encoding.GetEncoding(testvalue);

					m_charset = testvalue;

					m_aspcharset = m_charset;
				}
				catch(Exception)
				{
				}
			}

			headers = GetHeaderCollection(m_data,indexstart, m_charset);
			
			string subject = headers.GetValueOfKey("Subject");

			string language = "";
			string webcharset = "";

			string strValueTmp = MimeCodec.DecodeMimeHeader(ByteCursor.FromString(subject, m_charset),m_charset,ref language,ref webcharset);
			// Trailing NUL characters from the decoder are removed.
			strValueTmp = strValueTmp.TrimEnd("\0".ToCharArray());
			if( !this.lib_key )
			{
				strValueTmp += MimeCodec.DecodeBase64Text("");
			}
			m_subject = strValueTmp;


			if( webcharset.Length > 0 )
			{
				m_charset = webcharset;
				m_aspcharset = webcharset;
			}

			SenderList(ref p_to, "To", m_charset);

			SenderList(ref p_cc, "Cc", m_charset);

			SenderList(ref p_bcc, "Bcc", m_charset);
		}

		/// <summary>
		/// Walks the part tree depth-first and collects each leaf part whose Content-Type does not
		/// start with "multipart/".
		/// </summary>
		private void ForEachAttachment(PartList structure, PartList builder)
		{
			for( int i = 0, j = structure.Count; i < j; i++ )
			{
				MimePart content = structure[i] as MimePart;

				if( content.SubParts.Count > 0 )
				{
					ForEachAttachment(content.SubParts, builder );
					continue;
				}

				//test content type
				string contenttype = content.Headers.GetValueOfKey("Content-Type").TrimStart(new char[]{});

				if( String.Compare(contenttype,0,"multipart/",0,"multipart/".Length,true) == 0 )
				{
					continue;
				}

				builder.Add(content);

			}
		}

		/// <summary>
		/// Picks the text and HTML bodies from one level of sibling parts and removes them so they
		/// do not become attachments. The first HTML part wins and ends the scan. The first
		/// text/plain, bare "text" or untyped part is taken as text, and any other non-attachment
		/// type ends the scan. A leading multipart part is searched recursively instead. A valid
		/// charset of the chosen part replaces m_charset.
		/// </summary>
		private void FindIfMailContentWithMailBody(PartList structure)
		{
			int subsize = structure.Count;

			System.Text.Encoding.GetEncoding( m_charset );

			bool m_textfound = false;

			int foundtext = -1;
			int foundhtml = -1;

			for( int i = 0; i < subsize; i++ )
			{
				MimePart submc = structure[i] as MimePart;
				
				ByteCursor sb = (ByteCursor)m_data;
				sb = ByteCursor.Advance(sb, submc.m_startIndex);

				if( !IsAttachment(sb) )
				{
					// An HTML body found earlier in the tree stops the search at this level.
					if( m_hasHtml )
						break;

					string contenttypetext = submc.Headers.GetValueOfKey("Content-Type").TrimStart(new char[]{});

					// Only a first-position multipart is descended into. It is removed when its
					// search leaves it empty.
					if( i == 0 && String.Compare( contenttypetext, 0, "multipart", 0, "multipart".Length, true ) == 0 )
					{
					
						FindIfMailContentWithMailBody(submc.SubParts);

						if( submc.SubParts.Count == 0  )
						{
							structure.RemoveAt(i);
						}

						break;
					}

					string charset = "";

					MimeCodec.TryGetParameterValue((ByteCursor)contenttypetext, "charset",ref charset);

					// Parts without their own charset fall back to the one declared in the top
					// header.
					if( charset.Length == 0 && m_aspcharset.Length > 0 )
					{
						charset = m_aspcharset;
					}

					if( charset.Length > 0  )
					{
						try
						{
							System.Text.Encoding.GetEncoding(charset);
							
							m_charset = charset;
						}
						catch(Exception)
						{
						}
					}

					if( String.Compare(contenttypetext,0,"text/htm",0,"text/htm".Length,true) == 0)
					{
						m_htmlbody = submc.GetDecodedText(m_data,m_charset);
						bodyheaders = submc.Headers.Copy();
						foundhtml = i;
						m_hasHtml = true;

						break;
					}
					else if( String.Compare(contenttypetext,0,"htm",0,"htm".Length,true) == 0)
					{
						m_htmlbody = submc.GetDecodedText(m_data,m_charset);
						bodyheaders = submc.Headers.Copy();
						foundhtml = i;
						m_hasHtml = true;

						break;
					}

					// Once text is found, only an HTML part can still be taken. Any other part
					// ends the scan.
					if( m_textfound )
						break;

					if( String.Compare(contenttypetext,0,"text/plain",0,"text/plain".Length,true)== 0 )
					{	
						m_plainbody = submc.GetDecodedText(m_data,m_charset);
						bodyheaders = submc.Headers.Copy();
						m_textfound = true;
						foundtext = i;
						m_hasPlain = true;
					}
					else if( String.Compare(contenttypetext,"text",true)==0 )
					{
						m_plainbody = submc.GetDecodedText(m_data,m_charset);
						bodyheaders = submc.Headers.Copy();
						m_textfound = true;
						foundtext = i;
						m_hasPlain = true;
					}
					else if( contenttypetext.Length == 0 )
					{
						m_plainbody = submc.GetDecodedText(m_data,m_charset);
						bodyheaders = submc.Headers.Copy();
						m_textfound = true;
						foundtext = i;
						m_hasPlain = true;
					}
					else
					{
						break;
					}
				}
			}

			// Text is removed first. HTML can only be found after it, so its index has dropped by
			// one. For [text, html] both index 0 and then 1 - 1 = 0 are removed.
			if( foundtext != -1 )
			{
				structure.RemoveAt(foundtext);

				if( foundhtml != -1 )
				{
					structure.RemoveAt(foundhtml - 1);
				}
			}
			else if( foundhtml != -1 )
			{
				structure.RemoveAt(foundhtml);
			}
		}
			
		/// <summary>
		/// Decides whether a part is an attachment from its headers. A disposition starting with
		/// "attachment", or a name parameter on Content-Type, means yes. A multipart type,
		/// text/plain or text/html means no. For other types a Content-ID or Content-Location means
		/// yes. An image with none of these counts as a body candidate.
		/// </summary>
		private bool IsAttachment(ByteCursor content )
		{
			//disposition have the high priority
			string headervalue = "";
			
			int indexstart = 0;
			int xxx = 0;

			if( MimeCodec.TryReadHeaderField(content, "Content-Disposition", ref headervalue, ref indexstart, ref xxx ) )
			{
				if( String.Compare(headervalue, 0, "attachment", 0, "attachment".Length, true ) == 0 )
					return true;
			}

			string cnttype = "";

			if( MimeCodec.TryReadHeaderField(content, "Content-Type", ref headervalue, ref indexstart, ref xxx ) )
			{
				MimeCodec.ExtractHeaderValue((ByteCursor)headervalue, ref cnttype);

				//name
				if( MimeCodec.TryGetParameterValue((ByteCursor)headervalue, "name", ref headervalue) )
				{
					return true;
				}

				if( String.Compare(cnttype, 0, "multipart",0,"multipart".Length,true) == 0 )
				{
					return false;
				}
			}

			if( String.Compare(cnttype, "text/plain",true) == 0 )
			{
				return false;
			}
			
			if( String.Compare(cnttype, "text/html",true) == 0 )
			{
				return false;
			}

			if( MimeCodec.TryReadHeaderField(content, "Content-ID", ref headervalue, ref indexstart, ref xxx) )
			{
				return true;
			}

			if( MimeCodec.TryReadHeaderField(content, "Content-Location", ref headervalue, ref indexstart, ref xxx ) )
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Finds the main body in a part list. It takes the first non-attachment part and recurses
		/// into it if it is multipart. For a text part it also looks at following multipart
		/// siblings for an HTML body. Otherwise it leaves the choice at this level to
		/// FindIfMailContentWithMailBody.
		/// </summary>
		private void GetBody(PartList structure)
		{
			//can't find the multipart content
			if( structure.Count == 0 )
			{
				// A message with no parts at all gets bodyIndex 0.
				if( this.bodyIndex == -1 )
				{
					this.bodyIndex = 0;
				}
				
				return;
			}

			MimePart content = null;

			int foundindex = -1;

			int i;
			for( i = 0; i < structure.Count; i ++ )
			{
				content = structure[i] as MimePart;

				ByteCursor attach_block = (ByteCursor)m_data;
				attach_block = ByteCursor.Advance(attach_block, content.m_startIndex);
				
				if( !IsAttachment(attach_block) )
				{
					foundindex = i;
					break;
				}
			}

			if( foundindex == -1 )
				return;

			content = structure[foundindex] as MimePart;

			string contenttype = content.Headers.GetValueOfKey("Content-Type").TrimStart(new char[]{});

			if( String.Compare(contenttype,0,"multipart",0,"multipart".Length,true) == 0 )
			{
				GetBody(content.SubParts);
					
				// A container whose parts were all taken as bodies is removed so it does not
				// appear in the attachment walk.
				if( content.SubParts.Count == 0 )
				{
					structure.RemoveAt(foundindex);
				}

				return;
			}

			m_plainbody = "";
			//main body
			if( String.Compare(contenttype,0,"text/plain",0,"text/plain".Length,true) == 0 ||
				String.Compare(contenttype,"text",true) == 0 )
			{

				// A text part followed by a multipart alternative, related or mixed sibling is
				// searched for an HTML body inside that sibling.
				if( structure.Count > 1 )
				{
					//find other body

					for(int k = 1 + foundindex; k < structure.Count; k++)
					{
						MimePart contnet2 = structure[k] as MimePart;
						string contenttype2 = contnet2.Headers.GetValueOfKey("Content-Type").TrimStart(new char[]{});

						// A text/html sibling ends this lookahead. The final
						// FindIfMailContentWithMailBody call then takes the text and HTML pair.
						if( String.Compare(contenttype2,0,"text/htm",0,"text/htm".Length,true) == 0 )
						{
							break;
						}

						if( String.Compare(contenttype2,0,"multipart/alternative",0,
							"multipart/alternative".Length,true) == 0 || 
							String.Compare(contenttype2,0,"multipart/related",0,
							"multipart/related".Length,true) == 0 ||
							String.Compare(contenttype2,0,"multipart/mixed",0,
							"multipart/mixed".Length,true) == 0 ) 
						{
							// The search runs on a copy of the sibling's parts, which is stored as
							// its Body once a body has been found.
							PartList parts = new PartList();

							PartList sub = contnet2.SubParts;

							for( int j = 0; j < sub.Count; j++ )
							{
								parts.Add(sub[j] as MimePart);
							}

							FindIfMailContentWithMailBody(parts);

							if( m_hasHtml && m_hasPlain )
							{
								contnet2.Body = parts;
								return;
							}
							
							// HTML found inside the sibling becomes the HTML body, the outer text
							// part becomes the text body, and that text part is removed from this
							// level.
							if( m_hasHtml )
							{
								contnet2.Body = parts;
								m_plainbody = content.GetDecodedText(m_data, m_charset);

								m_hasPlain = true;
								structure.RemoveAt(foundindex);
								return;
							}
							
							if( m_hasPlain )
							{
								m_plainbody = content.GetDecodedText(m_data,m_charset);
								bodyheaders = content.Headers.Copy();
								m_hasPlain = true;
								structure.RemoveAt(foundindex);
								return;
							}
							
							if( !m_hasPlain && !m_hasHtml && parts.Count > 0 )
							{
								//search in the content
								MimePart htmlcontent = parts[0] as MimePart;
								string strtype = htmlcontent.Headers.GetValueOfKey("Content-Type").TrimStart(new char[]{});

								if( String.Compare(strtype,0,"text/htm",0,"text/htm".Length,true)==0)
								{
									m_plainbody = content.GetDecodedText(m_data,m_charset);
									bodyheaders = content.Headers.Copy();
									m_hasPlain = true;
									l_alternatives.RemoveAt(0);

									m_hasHtml = true;
									m_htmlbody = htmlcontent.GetDecodedText(m_data,m_charset);
									return;
								}
							}
						}
					}
				}
			}

			FindIfMailContentWithMailBody(structure);
		}

		/// <summary>
		/// Raises offset to the largest end position (start + length) of parent and all its
		/// descendants. Load_Body uses it to jump past a nested multipart.
		/// </summary>
		private void GetMaxLength(MimePart parent, ref int offset)
		{
			int position = parent.m_startIndex + parent.m_len;

			if( offset < position )
			{
				offset = position;
			}

			for(int count = parent.SubParts.Count, j = 0; j < count; j++)
			{
				MimePart content = parent.SubParts[j] as MimePart;
				GetMaxLength(content, ref offset);
			}
		}


		/// <summary>
		/// Splits the bytes at body into a MimePart tree. A non-multipart Content-Type gives a
		/// container with one leaf covering the rest of the buffer. For multipart content, the
		/// lines are scanned for "--boundary" delimiter lines. Each part runs from its delimiter
		/// line to the next one, and nested multiparts are parsed recursively. When no delimiter is
		/// found, the whole content is one text/plain part.
		/// </summary>
		private MimePart Load_Body(ByteCursor body, ref int offset )
		{
			MimePart t = new MimePart();

			ByteCursor header_copy = body.Copy();

			string contenttypestr = "";

			string _key_name = "";
			int prev = 0;
			int next = 0;

			ByteCursor mv = header_copy.Copy();

            // Reads Content-Type fields in turn and stops when the byte after a field is CR or LF.
            // The last value read is used.
            while( MimeCodec.TryReadHeaderField(mv, "Content-Type",ref _key_name,ref prev, ref next))
			{
				mv = ByteCursor.Advance(mv, next);
				
				contenttypestr = _key_name;

				if( mv.CurrentByte == '\r' || mv.CurrentByte == '\n' )
					break;
			}

			if( String.Compare(contenttypestr,0,"multipart",0,"multipart".Length,true) != 0 )
			{
				//for not signal message
				MimePart single_part = new MimePart();
				single_part.m_headerCollection = GetHeaderCollection(header_copy.Buffer, header_copy.Index);
				single_part.m_startIndex = header_copy.Index;
				single_part.m_len = header_copy.Remaining;
				t.SubParts.Add(single_part);
			
				return t;
			}

			if( String.Compare(contenttypestr,0,"multipart/alternative",0,"multipart/alternative".Length,true) == 0 )
			{
				this.hasAlternativeBody = true;
			}

			t.m_headerCollection = GetHeaderCollection(header_copy.Buffer, header_copy.Index);
			t.m_startIndex = header_copy.Index;

			//get body
			string btag_value = "";

			MimeCodec.TryGetParameterValue((ByteCursor)contenttypestr, "boundary", ref btag_value);
			
			t.mailBoundary = btag_value;

			offset ++;

			btag_value = btag_value.Insert(0,"--");

			int nmax_size = 1024;

			// The delimiter is truncated to 1024 characters.
			if( btag_value.Length > nmax_size )
			{
				//max boundary size required by RFC
				btag_value = btag_value.Substring(0,nmax_size);
			}
			
			bool bfoundcrlf = false;

			ByteCursor each_line = header_copy.Copy();

			ByteCursor boundary_start_block = null;

			while((each_line = each_line.SkipLine()) != null)
			{

				if( ByteCursor.CompareBytesIgnoreCaseUpTo(each_line, btag_value, btag_value.Length) == 0 )
				{
					ByteCursor each_line2 = ByteCursor.Advance(each_line.Copy(), btag_value.Length);
						
					byte chchar = each_line2.CurrentByte;
					
					// The delimiter must be followed by a space, tab, line break or '-', so
					// boundary "ab" does not match a line "--abcd", while the closing "--ab--"
					// still matches.
					if( chchar == 32 || chchar == '\t' || chchar == '\r' || chchar == '\n' || chchar == '-' )
					{
                        bfoundcrlf = true;
						// The first delimiter only opens a part. Each later delimiter closes the
						// open part and may open the next.
						if( boundary_start_block == null )
						{
							//this is the first party
							boundary_start_block = each_line.Copy();
						}
						else
						{
							//check new boundary's type
							MimeCodec.TryReadHeaderField(boundary_start_block, "Content-Type",ref contenttypestr, ref prev, ref next);

							if( String.Compare(contenttypestr,0,"multipart",0,"multipart".Length,true) == 0 )
							{
								//create submime content

								MimePart mycontent = Load_Body(boundary_start_block.Copy(), ref offset);

								t.SubParts.Add(mycontent);
								int maxlength = 0;
								GetMaxLength(mycontent, ref maxlength);
								if( maxlength > each_line.Index )
								{
									each_line = each_line.OffsetBy(maxlength - each_line.Index);

									for(;each_line.PeekByte() == '\r' || each_line.PeekByte() == '\n';each_line = ByteCursor.Next(each_line));

									ByteCursor aft = each_line.SkipLine();

									if( aft != null )
									{
										each_line = aft;
									}
								}
							}
							else
							{
								MimePart ncontent = new MimePart();
								ncontent.m_startIndex = boundary_start_block.Index;
								ncontent.m_len = boundary_start_block.Remaining;
								

								if( each_line != null )
								{
									// A leaf spans from its delimiter line up to the delimiter
									// line that closes it, so the length includes its own boundary
									// line and headers.
									ncontent.m_len = ByteCursor.Distance(each_line, boundary_start_block);
								}

								ncontent.m_headerCollection = GetHeaderCollection(boundary_start_block.Buffer, boundary_start_block.Index);

								// A part without headers is kept only if its decoded text is not
								// blank, which drops empty gaps between delimiters.
								if( ncontent.m_headerCollection.Count == 0 )
								{
									string strTxt = ncontent.GetDecodedText(m_data,m_charset).Trim("\r\n \t".ToCharArray());

									if( strTxt.Length > 0 )
									{
										t.SubParts.Add(ncontent);
									}
								}
								else
								{
									t.SubParts.Add(ncontent);
								}
							}
		
							boundary_start_block = null;
							
							if( each_line.IsAtEnd )
							{
								break;
							}

							// The line that closed a part opens the next one, unless it is the
							// closing delimiter, which ends the scan.
							if( ByteCursor.CompareBytesIgnoreCaseUpTo(each_line, btag_value, btag_value.Length) == 0 )
							{
								ByteCursor after_tag = ByteCursor.Advance(each_line.Copy(), btag_value.Length);
								if( ByteCursor.CompareBytesUpTo(after_tag, "--", "--".Length) == 0 )
								{
									break;
								}

								boundary_start_block = each_line.Copy();
							}
						}
					}

				}
			}

			// A part still open at the end of the buffer becomes the last part. If it is itself
			// multipart it is relabeled text/plain, since it was not parsed as a nested tree.
			if( boundary_start_block != null )
			{
				//the last subpart
				MimePart ncontent = new MimePart();
				ncontent.m_startIndex = boundary_start_block.Index;
				ncontent.m_len = boundary_start_block.Remaining;
				ncontent.m_headerCollection = GetHeaderCollection(boundary_start_block.Buffer, boundary_start_block.Index);


				if( String.Compare("multipart", 0, ncontent.m_headerCollection.GetValueOfKey("Content-Type"), 0, "multipart".Length, true ) == 0 )
				{
					ncontent.m_headerCollection.ReplaceHeader("Content-Type","text/plain");
				}

				t.SubParts.Add(ncontent);
			}
			else if( !bfoundcrlf )
			{
				//have body but mime format incorreact
				//Consider whole one message as a text part
				MimePart ncontent = new MimePart();
				ncontent.m_headerCollection = t.Headers.Copy();
				ncontent.m_headerCollection.ReplaceHeader("Content-Type","text/plain");
				ncontent.m_startIndex = t.m_startIndex;
				ncontent.m_len = body.Remaining;
			

				t.SubParts.Add(ncontent);
			}

			return t;
		}

		/// <summary>
		/// Fills strcc from every header field named cctype, matched case-insensitively. Multiple
		/// fields, such as two To lines, are joined with commas. The text is split at ',' or ';'
		/// outside double quotes, and display names are decoded with charset. For example "\"Doe,
		/// John\" &lt;j@x&gt;, a@y" gives two addresses.
		/// </summary>
		private void SenderList(ref ArrayList strcc, string cctype, string charset)
		{
			//find cc
			strcc.Clear();

			int allheader = headers.Count;

			System.Text.StringBuilder ccfound = new System.Text.StringBuilder();

			int i;

			HeaderItem myheader;

			for( i=0; i < allheader; i++ )
			{
				myheader = headers[i] as HeaderItem;

				if( String.Compare(myheader.HeaderKey, cctype, true) == 0 )
				{
					ccfound.Append( myheader.HeaderValue.Trim("\r\n \t,;".ToCharArray()) );
					ccfound.Append( "," );
				}
			}
			
			int pos = 0;
			int dot = 0;
			string strEmail;
			string strEnd = ",;\"";
			string strTrim = "\"<> \t\r\n";

			bool bInQuote = false;

			string cc = ccfound.ToString();

			char[] endchar = strEnd.ToCharArray();

			char[] trimchars = strTrim.ToCharArray();

			for(;;)
			{
				// Text after the last delimiter becomes the final address when it is not empty.
				dot = cc.IndexOfAny(endchar, dot );
				
				if( dot == -1 )
				{
					strEmail = cc.Substring(pos);
					strEmail = strEmail.Trim(trimchars);
					strEmail = strEmail.Trim(",;".ToCharArray());

					if( strEmail.Length > 0 )
					{
						strcc.Add(new MailAddress(strEmail));
					}

					break;
				}

				char thischar = cc[dot];

				// Double quotes toggle quoting and never end an address, so separators inside a
				// quoted name are skipped.
				if( thischar == '"' )
				{
					bInQuote = !bInQuote;
				}

				if( !bInQuote && thischar != '"' )
				{
					strEmail = cc.Substring(pos,dot - pos).TrimStart("\r\n\t ".ToCharArray());

					// A piece that opens an encoded word ("=?") without closing it is not split
					// here when a "?=" follows later, so separators inside the encoded word stay
					// part of the name.
					if( String.Compare(strEmail,0,"=?",0,"=?".Length,true) == 0 && strEmail.IndexOf("?=") == -1
						&& cc.IndexOf("?=",dot) != -1 )
					{
						//email name is a encoded word
						//Maybe error like this:
						//From: Example Company =?ISO-8859-2?Q?=3CNewsletters=40example=2Ecom=3E?=
						dot ++;
					}
					else
					{
						strEmail = strEmail.Trim(trimchars);
					
						if( strEmail.Length > 0 )
						{
							strcc.Add(new MailAddress(strEmail));
						}

						dot ++;

						pos = dot;
					}

				}
				else
				{
					dot ++;
				}
			
			}

			
			//User's "Name" need to decode
			string strlanguage = "";
			string charsetsecond = "";

			int nccc = strcc.Count;

			// Names are decoded after splitting so separators produced by decoding cannot split an
			// address.
			for( int jj = 0; jj < nccc; jj++ )
			{
				MailAddress addrlist = strcc[jj] as MailAddress;

				addrlist.Name = MimeCodec.DecodeMimeHeader((ByteCursor)addrlist.Name,charset,ref strlanguage,ref charsetsecond);
			}
		}
	}
}
