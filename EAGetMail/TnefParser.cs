/*
 * Unpacks a TNEF stream into MIME-ready Attachment objects and keeps the message-level facts it
 * finds for later calendar and contact output. Parse finds the signature, then reads a level byte
 * per record and hands the record to _TNEFParseAttachment for the message level or
 * _TNEFParseAttach for the attachment level. Both advance the shared cursor m_tnefbuffer, and the
 * attachment reader passes unknown codes back to the message reader. An attachment is opened by
 * attAttachRendData, filled by attAttachTitle and attAttachData, and moved into m_ar by
 * attAttachment. After the loop, Parse adds body and read-receipt parts, reads sender and subject
 * from properties, and relabels parts for S/MIME messages. BuildAttendeeList, BuildCalendarInvite
 * and BuildVCard use state that Parse fills, so they are meant to run after it.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;

namespace EAGetMail
{
	/// <summary>
	/// The resolver of TNEF stream. 
	/// </summary>
	internal class TnefParser
	{
		#region Private Const Variable Definations

		/// <summary>
		/// Compared with the little-endian dword that parsePos reads at each step, so it matches
		/// the byte sequence 0x78, 0x9f, 0x3e, 0x22 shown in the signature layout comment further
		/// down.
		/// </summary>
		private const int TNEF_SIGNATURE = 0x223e9f78;

		//Levels
		private const int LVL_MESSAGE = 0x01;
		/// <summary>
		/// Together with LVL_MESSAGE, these are the only level bytes the loop in Parse accepts; any
		/// other byte ends attribute parsing.
		/// </summary>
		private const int LVL_ATTACHMENT = 0x02;

		//MAPI Property Types
		private const int PT_UNSPECIFIED = 0;
		private const int PT_NULL = 1;
		private const int PT_I2 = 2;
		private const int PT_LONG = 3;
		private const int PT_R4 = 4;
		private const int PT_DOUBLE = 5;
		private const int PT_CURRENCY = 6;
		private const int PT_APPTIME = 7;
		private const int PT_ERROR = 10;
		private const int PT_BOOLEAN = 11;
		private const int PT_OBJECT = 13;
		private const int PT_I8 = 20;
		private const int PT_STRING8 = 30;
		private const int PT_UNICODE = 31;
		private const int PT_SYSTIME = 64;
		private const int PT_CLSID = 72;
		private const int PT_BINARY = 258;

		//MAPI Property Ids
		private const int PR_RTF_COMPRESSED = 0x1009;
		private const int PR_BODY_HTML = 0x1013;
		private const int PR_BODY = 0x1000;
		private const int PR_DISPLAY_NAME = 0x3001;
		private const int PR_ATTACHMENT_X400_PARAMETERS = 0x3700;
		private const int PR_ATTACH_DATA_BIN = 0x3701;
		private const int PR_ATTACH_ENCODING = 0x3702;
		private const int PR_ATTACH_EXTENSION = 0x3703;
		private const int PR_ATTACH_FILENAME = 0x3704;
		/// <summary>
		/// _TNEFParseAttach reads this property as an integer and branches on the values 1, 4 and
		/// 5.
		/// </summary>
		private const int PR_ATTACH_METHOD = 0x3705;
		private const int PR_ATTACH_LONG_FILENAME = 0x3707;
		private const int PR_ATTACH_CONTENT_ID = 0x3712;

		//Data Types
		private const int atpTriples = 0x0000;
		private const int atpString = 0x0001;
		private const int atpText = 0x0002;
		private const int atpDate = 0x0003;
		private const int atpShort = 0x0004;
		private const int atpLong = 0x0005;
		private const int atpByte = 0x0006;
		private const int atpWord = 0x0007;
		private const int atpDword = 0x0008;
		private const int atpMax = 0x0009;

		//Attribute Codes
		private const int attOwner = 0x0000;
		private const int attSentFor = 0x0001;
		private const int attDelegate = 0x0002;
		private const int attDateStart = 0x0006;
		private const int attDateEnd = 0x0007;
		private const int attAidOwner = 0x0008;
		private const int attRequestRes = 0x0009;
		/// <summary>
		/// Besides naming an attribute code, this value is cast to PropertyTag at the end of Parse
		/// to read the string kept in m_msgEncrypt.
		/// </summary>
		private const int attFrom = 0x8000;
		private const int attSubject = 0x8004;
		private const int attDateSent = 0x8005;
		private const int attDateRecd = 0x8006;
		private const int attMessageStatus = 0x8007;
		private const int attMessageClass = 0x8008;
		private const int attMessageID = 0x8009;
		private const int attParentID = 0x800A;
		private const int attConversationID = 0x800B;
		/// <summary>
		/// _TNEFParseAttachment skips this record's bytes; body parts are built from the MAPI
		/// properties instead.
		/// </summary>
		private const int attBody = 0x800C;
		private const int attPriority = 0x800D;
		private const int attAttachData = 0x800F;
		private const int attAttachTitle = 0x8010;
		private const int attAttachMetaFile = 0x8011;
		private const int attAttachCreateDate = 0x8012;
		private const int attAttachModifyDate = 0x8013;
		private const int attDateModified = 0x8020;
		private const int attAttachTransportFilename = 0x9001;
		/// <summary>
		/// In _TNEFParseAttach this record opens a new Attachment in m_attachment.
		/// </summary>
		private const int attAttachRendData = 0x9002;
		private const int attMAPIProps = 0x9003;
		private const int attRecipTable = 0x9004;
		/// <summary>
		/// In _TNEFParseAttach this record carries the attachment's MAPI properties and closes the
		/// open Attachment into m_ar.
		/// </summary>
		private const int attAttachment = 0x9005;
		private const int attTnefVersion = 0x9006;
		/// <summary>
		/// Its record sets m_CodePage and m_enc, which decode the strings read after it.
		/// </summary>
		private const int attOemCodepage = 0x9007;
		private const int attOriginalMessageClass = 0x9008;

		//Property tags read from the MAPI properties
		private const int PR_RECIPIENT_TYPE = 0x0C15;
		private const int PR_EMAIL_ADDRESS = 0x3003;
		private const int PR_SENDER_NAME = 0x0C1A;
		private const int PR_SENDER_EMAIL_ADDRESS = 0x0C1F;
		private const int PR_CONVERSATION_TOPIC = 0x0070;
		private const int PR_MESSAGE_CLASS = 0x001A;

		/// <summary>
		/// Contact property ids that BuildVCard reads, each cast to PropertyTag.
		/// </summary>
		private const int PidTagCompanyName = 14870;
		private const int PidTagTitle = 14871;
		private const int PidTagDepartmentName = 14872;
		private const int PidTagOfficeLocation = 14873;
		private const int PidTagNickname = 14927;
		private const int PidTagSpouseName = 14920;
		private const int PidTagManagerName = 14926;
		private const int PidTagAssistant = 14896;
		private const int PidTagProfession = 14918;
		private const int PidTagCountry = 14886;
		private const int PidTagLocality = 14887;
		private const int PidTagStateOrProvince = 14888;
		private const int PidTagStreetAddress = 14889;
		private const int PidTagPostalCode = 14890;
		private const int PidTagPostOfficeBox = 14891;
		private const int PidTagHomeAddressCity = 14937;
		private const int PidTagHomeAddressCountry = 14938;
		private const int PidTagHomeAddressPostalCode = 14939;
		private const int PidTagHomeAddressPostOfficeBox = 14942;
		private const int PidTagOtherAddressCity = 14943;
		private const int PidTagOtherAddressCountry = 14944;
		private const int PidTagOtherAddressPostalCode = 14945;
		private const int PidTagOtherAddressStateOrProvince = 14946;
		private const int PidTagOtherAddressStreet = 14947;
		private const int PidTagOtherAddressPostOfficeBox = 14948;
		private const int PidTagHomeTelephoneNumber = 14857;
		private const int PidTagPrimaryTelephoneNumber = 14874;
		private const int PidTagBusiness2TelephoneNumber = 14875;
		private const int PidTagMobileTelephoneNumber = 14876;
		private const int PidTagRadioTelephoneNumber = 14877;
		private const int PidTagCarTelephoneNumber = 14878;
		private const int PidTagOtherTelephoneNumber = 14879;
		private const int PidTagPagerTelephoneNumber = 14881;
		private const int PidTagBusinessFaxNumber = 14884;
		private const int PidTagTelexNumber = 14892;
		private const int PidTagIsdnNumber = 14893;
		private const int PidTagAssistantTelephoneNumber = 14894;
		private const int PidTagTtyTddPhoneNumber = 14923;
		private const int PidTagCompanyMainTelephoneNumber = 14935;
		private const int PidTagPersonalHomePage = 14929;
		private const int PidTagBirthday = 14914;
		private const int PidLidEmail1Address = 32896;
		private const int PidLidEmail1Fallback1 = 32899;
		private const int PidLidEmail1Fallback2 = 32900;
		private const int PidLidEmail2Address = 32915;
		private const int PidLidEmail2Fallback = 32916;
		private const int PidLidEmail3Address = 32931;
		private const int PidLidEmail3Fallback = 32932;
		private const int PidLidFreeBusyLocation = 32984;

		#endregion

		#region Private Member Variable Definations

		/// <summary>
		/// Shared read cursor. Every parse helper reads at its Index and then replaces it with the
		/// result of ByteCursor.Advance, so the helpers must be called in stream order.
		/// </summary>
		private ByteCursor m_tnefbuffer;
		/// <summary>
		/// Attachment being built. It is set by attAttachRendData, filled by attAttachTitle and
		/// attAttachData, and moved into m_ar and cleared by attAttachment. While it is null, title
		/// and data records are skipped.
		/// </summary>
		private Attachment m_attachment;
		/// <summary>
		/// Formatted as three zero-padded digits in the body file names. Parse sets it to 0, so the
		/// body names come out as BODY000.RTF and BODY000.HTM.
		/// </summary>
		private int m_index;
		/// <summary>
		/// Title from the most recent attAttachTitle record, with its NUL characters removed.
		/// </summary>
		private string m_lastFileName = "";
		/// <summary>
		/// Attachments collected during one Parse call, in the order they are completed. Parse
		/// clears it at the start and copies it into the returned array.
		/// </summary>
		private System.Collections.ArrayList m_ar = new System.Collections.ArrayList();
        /// <summary>
        /// Copied from Parse's argument. When it is false, neither the RTF body part nor the HTML
        /// body part is added.
        /// </summary>
        private bool m_includeRTF = true;
		/// <summary>
		/// Decoder for the message class, message id and attachment title strings. An
		/// attOemCodepage record replaces it, and it falls back to Encoding.Default when
		/// GetEncoding rejects the code page.
		/// </summary>
		private Encoding m_enc = Encoding.Default;
		/// <summary>
		/// Code page passed to MapiPropsReader.GetString for recipient, sender, subject and
		/// attachment-name strings, and used to pick the HTML charset when no meta tag names one.
		/// An attOemCodepage record overwrites it.
		/// </summary>
		private int m_CodePage = 20127;

		#endregion

		/// <summary>
		/// Parse sets it from the subject property, or from the conversation topic when the subject
		/// is empty. It is passed to BuildVCalendar as the calendar uid.
		/// </summary>
		internal string uid = "";
		/// <summary>
		/// Parse sets it from the sender name property after the record loop; BuildAttendeeList and
		/// the ORGANIZER line use it.
		/// </summary>
		internal string organizerName = "";
		internal string organizerAddress = "";
		/// <summary>
		/// Filled from the text of an attMessageID record, with NULs stripped.
		/// </summary>
		internal string displayName = "";
		internal string description = "";
		/// <summary>
		/// Used when no attMessageClass record appears. The prefix checks in GetCalendarMethod,
		/// BuildAttendeeList and BuildCalendarInvite, and the read-receipt test in Parse, all read
		/// this value.
		/// </summary>
		internal string messageClass = "IPM.Microsoft Mail.Note";
		/// <summary>
		/// Written into the read-receipt text, each line only when its value is non-empty.
		/// </summary>
		internal string toList = "";
		internal string ccList = "";
		internal string bccList = "";
		internal string subject = "";
		internal string location = "";
		/// <summary>
		/// Printed in local time as the time the message was read in the read-receipt text.
		/// </summary>
		internal DateTime receivedTime = DateTime.Now;
		/// <summary>
		/// Filled with MailAddress entries from the recipient table. Recipient types other than 2
		/// and 3 also land in this list.
		/// </summary>
		internal ArrayList requiredAttendees = new ArrayList();
		internal ArrayList optionalAttendees = new ArrayList();
		internal ArrayList resourceAttendees = new ArrayList();
		/// <summary>
		/// Filled from the bytes of an attDateRecd record.
		/// </summary>
		internal TnefDateParts startTime = default(TnefDateParts);
		/// <summary>
		/// Filled from the bytes of an attDateSent record.
		/// </summary>
		internal TnefDateParts endTime = default(TnefDateParts);
		/// <summary>
		/// Cache of folded ATTENDEE lines. BuildAttendeeList returns it unchanged once it is
		/// non-empty.
		/// </summary>
		public string attendeeLines = "";
		/// <summary>
		/// BuildCalendarInvite fills it only when it is empty and the calendar method is not REPLY.
		/// </summary>
		public string organizerLine = "";
		/// <summary>
		/// Output of BuildCalendarInvite. It stays empty unless the message class starts with one
		/// of the two schedule prefixes.
		/// </summary>
		public string calendarData = "";
		/// <summary>
		/// MAPI message class read after the record loop. It selects the multipart-signed
		/// relabelling at the end of Parse.
		/// </summary>
		private string m_msgClassMAPI = "";
		/// <summary>
		/// String read from the property tag with the same number as attFrom. Parse searches it for
		/// signed-data and enveloped-data.
		/// </summary>
		private string m_msgEncrypt = "";
		/// <summary>
		/// Receives each message-level attMAPIProps block through Parse. Bodies, sender, subject,
		/// calendar data and vCard values are all read from it.
		/// </summary>
		public MapiPropsReader properties = new MapiPropsReader();

		/// <summary>
		/// Assembles four bytes least significant first; for example {0x10, 0x27, 0x00, 0x00} gives
		/// 10000. A top byte of 0x80 or more makes the int negative, and the length checks in both
		/// record readers reject such values.
		/// </summary>
		private static int TNEFDWord(byte[] c)
		{
			return c[0] + (c[1] << 8) + (c[2] << 16) + (c[3] << 24);
		}
        
		/// <summary>
		/// Adds the first four bytes as TNEFDWord does, then adds bytes four to seven as long
		/// values shifted left by 32, 40, 48 and 56 bits.
		/// </summary>
		private static long TNEFDLong(byte[] c)
		{
			return c[0] + (c[1] << 8) + (c[2] << 16) + (c[3] << 24) + (((long)(c[4])) << 32) + (((long)(c[5])) << 40) + (((long)(c[6])) << 48) + (((long)(c[7])) << 56);
		}

		// strip the null characters from the string
		private static string TNEFStr(string c)
		{
			// Copies every character except U+0000, so embedded and trailing NULs disappear; an
			// empty input gives an empty string.
			StringBuilder sb = new StringBuilder();
			int len = c.Length;
			for (int i = 0; i < len; i++)
			{
				if (c[i] != '\0')
				{
					sb.Append(c[i]);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Combines two bytes least significant first; for example {0x01, 0x02} gives 0x0201. Sums
		/// of 0x8000 and above wrap to negative values in the short cast.
		/// </summary>
		private static short TNEFWord(byte[] c)
		{
			return (short)(c[0] + (c[1] << 8));
		}

		//********************************************
		// This Routine is used for the common scans of the data
		//  It will look at the data size and make sure it has
		//  enough bytes left, and it will copy the data into
		//  the specified buffer

		private bool TNEFFillBuf(byte[] c, int v)
		{
			// If fewer than v bytes remain, nothing is copied and the cursor stays where it was,
			// which lets callers throw or stop without a partial read.
			if (m_tnefbuffer.Remaining < v)
			{
				return false;
			}
			System.Buffer.BlockCopy(m_tnefbuffer.Buffer, m_tnefbuffer.Index, c, 0, v);
			m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer, v);
			return true;
		}

		/// <summary>
		/// Performs the same bounds check and copy as the instance overload, but reads from the
		/// cursor passed in instead of m_tnefbuffer.
		/// </summary>
		private static bool TNEFFillBuf(ByteCursor tnef, byte[] c, int v)
		{
			if (tnef.Remaining < v)
			{
				return false;
			}
			System.Buffer.BlockCopy(tnef.Buffer, tnef.Index, c, 0, v);
			tnef = ByteCursor.Advance(tnef, v);
			return true;
		}

		/// <summary>
		/// Returns the value after charset= in the first meta tag that mentions charset. Spaces,
		/// tabs and quotes after the equals sign are skipped, and the capture stops at a quote,
		/// space, angle bracket or line break, so content="text/html; charset=utf-8" gives utf-8.
		/// When nothing matches, or the regex throws, the result is an empty string.
		/// </summary>
		private static string _getHtmlCharsetFromBuffer(string strdata)
		{
			string meta = "";
			try
			{
				Regex rgMeta = new Regex("<meta[^>]*charset[ \t]*=[ \t\"]*([^<> \r\n\"]*)",RegexOptions.IgnoreCase | RegexOptions.Multiline);
				if( rgMeta.IsMatch(strdata))
				{
					Match mh = rgMeta.Match(strdata);
					meta = mh.Groups[1].Value;
				}
			}
			catch(System.Exception)
			{
			}
			
			return meta;
		}

		/// <summary>
		/// Shifts high into the upper 16 bits and ORs low into the result; for example
		/// COMBINE(0x0003, 0x1000) is 0x10000003. low is not masked, so any of its bits above bit
		/// 15 overlap high.
		/// </summary>
		private static uint COMBINE(uint low, uint high)
		{
			return ((uint)(high << 16 | low));
		}

		/// <summary>
		/// Maps messageClass to an iCalendar METHOD by case-insensitive prefix. Either response
		/// prefix gives REPLY, either cancellation prefix gives CANCEL, and every other class,
		/// including the default one, gives REQUEST.
		/// </summary>
		public string GetCalendarMethod()
		{
			string method = "REQUEST";
			if ( String.Compare(this.messageClass,0,"IPM.Microsoft Schedule.MtgResp",0,"IPM.Microsoft Schedule.MtgResp".Length,true) == 0
				|| String.Compare(this.messageClass,0,"IPM.Schedule.Meeting.Resp.",0,"IPM.Schedule.Meeting.Resp.".Length,true) == 0 )
			{
				method = "REPLY";
			}
			else if (String.Compare(this.messageClass,0,"IPM.Microsoft Schedule.MtgCncl",0,"IPM.Microsoft Schedule.MtgCncl".Length,true) == 0
				|| String.Compare(this.messageClass,0,"IPM.Schedule.Meeting.Canceled",0,"IPM.Schedule.Meeting.Canceled".Length,true) == 0 )
			{
				method = "CANCEL";
			}
			return method;
		}

		/// <summary>
		/// Returns the cached lines when they are already built. Only a non-empty result is kept,
		/// so a message with no recipients builds an empty result again on each call.
		/// </summary>
		public string BuildAttendeeList()
		{
			if (this.attendeeLines.Length > 0)
			{
				return this.attendeeLines;
			}

			string mtype = this.messageClass;
			// Response classes produce a single ATTENDEE line for the sender instead of a line per
			// recipient.
			if ( String.Compare(mtype,0,"IPM.Microsoft Schedule.MtgResp",0,"IPM.Microsoft Schedule.MtgResp".Length,true) == 0
				|| String.Compare(mtype,0,"IPM.Schedule.Meeting.Resp.",0,"IPM.Schedule.Meeting.Resp.".Length,true) == 0 )
			{

				string sendername = this.organizerName;
				string senderaddress = this.organizerAddress;
				if(sendername.Length == 0)
				{
					// Falls back to the address so that CN has a value whenever the address is
					// known.
					sendername = senderaddress;
				}

				// Only exact class matches select TENTATIVE or DECLINED; every other class with a
				// response prefix keeps ACCEPTED.
				string strStatus = "ACCEPTED";

				if (String.Compare(mtype,"IPM.Schedule.Meeting.Resp.Tent",true) == 0
					|| String.Compare(mtype, "IPM.Microsoft Schedule.MtgRespA", true) == 0)
				{
					strStatus = "TENTATIVE";
				}

				else if (String.Compare(mtype,"IPM.Schedule.Meeting.Resp.Neg",true) == 0
					|| String.Compare(mtype, "IPM.Microsoft Schedule.MtgRespN", true) == 0)
				{
					strStatus = "DECLINED";
				}
				
                // Passes the line through MapiPropsReader.FoldContentLine before caching it. For
                // example, status DECLINED with name N and address M gives
                // ATTENDEE;PARTSTAT=DECLINED;CN=N:MAILTO:M.
                this.attendeeLines = MapiPropsReader.FoldContentLine(string.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}",strStatus,sendername,senderaddress));

				return attendeeLines;
			}
                
            if (attendeeLines.Length == 0)
            {
					
                // Writes required, optional and resource recipients in that order, all three lists
                // with the same REQ-PARTICIPANT role and NEEDS-ACTION status, so the list a
                // recipient came from only affects its position.
                int nCc = requiredAttendees.Count;
                for(int i =0; i<nCc; i++)
                {
                    MailAddress addr = requiredAttendees[i] as MailAddress;
                    string strLine = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",addr.Name,addr.Address);
                    attendeeLines += MapiPropsReader.FoldContentLine(strLine);
                }
					
                nCc = optionalAttendees.Count;
                for(int i =0; i<nCc; i++)
                {
                    MailAddress addr =  optionalAttendees[i] as MailAddress;
                    string strLine = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",addr.Name,addr.Address);
                    attendeeLines += MapiPropsReader.FoldContentLine(strLine);
                }

                nCc = resourceAttendees.Count;
                for(int i =0; i<nCc; i++)
                {
                    MailAddress addr =  resourceAttendees[i] as MailAddress;
                    string strLine = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",addr.Name,addr.Address);
                    attendeeLines += MapiPropsReader.FoldContentLine(strLine);
                }					
            }
			return attendeeLines;
		}

		/// <summary>
		/// Escapes each CRLF as the two characters backslash and n, and each comma as
		/// backslash-comma. It then wraps the text so that no segment exceeds 76 width units, where
		/// characters below 0xFE count as one unit and all others as two. Each break inserts CRLF
		/// followed by a space. An empty input is returned unchanged, without a trailing CRLF.
		/// </summary>
		public static string FoldLine(string strText)
		{
			if( strText.Length == 0 )
			{
				return strText;
			}
			
			strText = strText.Replace("\r\n","\\n");
			strText = strText.Replace(",","\\,");

			// len is the width of the current output segment, and ps is the index in strText where
			// that segment starts.
			int len = 0;
			string result = "";

			
			int ps = 0;

			for(int i =0; i< strText.Length ; i++ )
			{				
				char c = strText[i];
				uint charID = System.Convert.ToUInt32(c);

				if(charID < 0xFE)
				{
					len++;
				}
				else
				{
					len+=2;
				}

				// At 76 units, the text before character i is flushed and i starts the next
				// segment; len restarts at 0 without counting i. For 100 ASCII characters, the
				// first 75 are flushed at i = 75 and the last 25 at i = 99, giving 75 characters,
				// CRLF, a space, 25 characters, CRLF.
				if( len == 0x4C ) 
				{
					result += strText.Substring(ps, i - ps);
					result += "\r\n ";
					len = 0;
					ps = i;
				}
				else if( len == 0x4B ) 
				{
					// At 75 units, a wide character coming next would push the line past the
					// limit, so the break is taken before character i.
					if( i < strText.Length -1 )
					{
						c = strText[i+1];
						charID = System.Convert.ToUInt32(c);

						if( charID >= 0xfe )
						{
							result += strText.Substring(ps, i - ps);
							result += "\r\n ";
							len = 0;
							ps = i;
						}
					}
				}

				// The last character flushes whatever remains from ps onward.
				if( i == (strText.Length - 1)) 
				{
					result += strText.Substring(ps,(strText.Length - ps));
				}
			}

			// Trims spaces, tabs, CR and LF from both ends, then appends exactly one CRLF.
			result = result.Trim(" \t\r\n".ToCharArray());
			result += "\r\n";
			return result;

		}

		/// Parses a message level attribute.
		private Attachment _TNEFParseAttachment()
		{
			// read size
			int v = 0;

			// Record layout: a 4-byte attribute dword whose low 16 bits select the case below, a
			// 4-byte length l, l data bytes, then a 2-byte checksum that is skipped.
			byte[] c = new byte[4];

			if (!TNEFFillBuf(c,4))
			{
				throw new Exception("Failed to parse TNEF data.");					
			}

			v = TNEFDWord(c);

			if (!TNEFFillBuf(c,4))
			{
				throw new Exception("Failed to parse TNEF data.");					
			}
			
			// Keeps only the low half of the dword; for example 0x00069007 leaves 0x9007, which is
			// attOemCodepage.
			v = v & 0xFFFF;

			int l = TNEFDWord(c);

			// A length with its top bit set reads as negative and is rejected here. Each case then
			// checks that at least l bytes remain.
			if (l < 0)
			{
				throw new Exception("Failed to parse TNEF data.");
			}

			switch(v)
			{
				case attOemCodepage:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// The array has at least 4 bytes so that TNEFDWord can read a full dword when
					// l is shorter; the bytes not copied stay zero.
					c = new byte[Math.Max(l, 4)];
					System.Buffer.BlockCopy(m_tnefbuffer.Buffer,m_tnefbuffer.Index,c,0,l);
					m_CodePage = TNEFDWord(c);					
					try
					{
						// Strings decoded after this record use the new encoding; strings read
						// earlier keep the encoding that was active then.
						m_enc = Encoding.GetEncoding(m_CodePage);
					}
					catch(Exception)
					{
						m_enc = Encoding.Default;
					}

					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					break;
				case attBody:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}
					// Only skips over the body record.
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					break;
				case attMessageClass:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// Decoded with the current m_enc, so the result depends on whether an
					// attOemCodepage record came first; NULs are then stripped.
					c = new byte[l];
					System.Buffer.BlockCopy(m_tnefbuffer.Buffer,m_tnefbuffer.Index,c,0,c.Length);
					messageClass = TNEFStr(m_enc.GetString(c,0,c.Length));
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					//Message Type
					break;
				case attMAPIProps:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// After the properties are parsed, the cursor moves by the declared length l,
					// however far the properties reader read.
					properties.Parse(m_tnefbuffer);
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					break;
				case attMessageID:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					c = new byte[l];
					System.Buffer.BlockCopy(m_tnefbuffer.Buffer,m_tnefbuffer.Index,c,0,c.Length);
					// The attMessageID text is stored in displayName.
					displayName = TNEFStr(m_enc.GetString(c,0,c.Length));
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					break;
				case attFrom:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					break;
				case attDateRecd:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// TnefDateParts is seven shorts, 14 bytes. Making the buffer at least that
					// large lets PtrToStructure always read a full struct; fields that a shorter
					// record lacks stay zero.
					int dateSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(TnefDateParts));
					c = new byte[Math.Max(l, dateSize)];
					System.Buffer.BlockCopy(m_tnefbuffer.Buffer,m_tnefbuffer.Index,c,0,l);

					// The bytes are copied to unmanaged memory so they can be read back as the
					// struct, and the block is freed right after.
					IntPtr ptf = System.Runtime.InteropServices.Marshal.AllocHGlobal(c.Length);
					System.Runtime.InteropServices.Marshal.Copy(c,0,ptf,c.Length);
					// The attDateRecd record fills startTime.
					startTime = (TnefDateParts) System.Runtime.InteropServices.Marshal.PtrToStructure(ptf,typeof(TnefDateParts));
					System.Runtime.InteropServices.Marshal.FreeHGlobal(ptf);
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					break;
				case attDateSent:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}
							
					int dateSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(TnefDateParts));
					c = new byte[Math.Max(l, dateSize)];
					System.Buffer.BlockCopy(m_tnefbuffer.Buffer,m_tnefbuffer.Index,c,0,l);

					IntPtr ptf2 = System.Runtime.InteropServices.Marshal.AllocHGlobal(c.Length);
					System.Runtime.InteropServices.Marshal.Copy(c,0,ptf2,c.Length);
					// The attDateSent record fills endTime.
					endTime =  (TnefDateParts) System.Runtime.InteropServices.Marshal.PtrToStructure(ptf2,typeof(TnefDateParts));
					System.Runtime.InteropServices.Marshal.FreeHGlobal(ptf2);
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					break;
				case attRecipTable:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// The first dword of the table is the number of recipients; the property rows
					// follow it.
					c = new byte[4];
					System.Buffer.BlockCopy(m_tnefbuffer.Buffer,m_tnefbuffer.Index,c,0,c.Length);
					int num = TNEFDWord(c);
					//Read # of recipients

					ByteCursor tnef = m_tnefbuffer.Copy();
					// The rows are walked on the separate cursor returned by Copy, starting past
					// the count. After the walk, m_tnefbuffer itself moves by exactly l.
					tnef = ByteCursor.Advance(tnef, 4);
					for( int i = 0; i< num ; i ++ )
					{
						MapiPropsReader attr = new MapiPropsReader();
						attr.Parse(tnef);
						// Moves the row cursor to the position that GetStreamPosition reports, by
						// advancing it by the difference from its current Index.
						tnef = ByteCursor.Advance(tnef, attr.GetStreamPosition() - tnef.Index);

						// Types 1, 2 and 3 go to the required, optional and resource lists; any
						// other value goes to requiredAttendees.
						int recipType = attr.GetIntValue((PropertyTag)(PR_RECIPIENT_TYPE));
						string name = attr.GetString((PropertyTag)(PR_DISPLAY_NAME),m_CodePage);
						string addr = attr.GetString((PropertyTag)(PR_EMAIL_ADDRESS),m_CodePage);

						switch(recipType)
						{
							case 1:
							{
								requiredAttendees.Add(new MailAddress(name,addr));
								break;
							}

							case 2:
							{
								optionalAttendees.Add(new MailAddress(name,addr));
								break;
							}
							case 3:
							{
								resourceAttendees.Add(new MailAddress(name,addr));
								break;
							}

							default:
							{
								requiredAttendees.Add(new MailAddress(name,addr));
								break;
							}
						}
					}

					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					break;
				default:
				{
					if(m_tnefbuffer.Remaining < l)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,l);
				}
					break;
			}

			// Skips the 2-byte checksum. When fewer than 2 bytes are left, the cursor just moves
			// to the end of the data.
			if( m_tnefbuffer.Remaining < 2 )
			{
				// Eat CheckSum
				m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer, m_tnefbuffer.Remaining);
			}
			else
			{
				m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer, 2);
			}
			// The method always returns null; everything it reads is stored in fields.
			return null;
		}

		/// Parses an attachment level attribute.
		private Attachment _TNEFParseAttach()
		{
			// Attachment parsing
			int l = 0;

			// Reads the attribute dword and keeps its low 16 bits. Each known case then reads its
			// own 4-byte size sz, sz data bytes and a 2-byte checksum.
			byte[] c = new byte[4];

			if (!TNEFFillBuf(c,4))
			{
				throw new Exception("Failed to parse TNEF data.");					
			}

			l = TNEFDWord(c);

			int sz = 0;
			l = l & 0xFFFF;

			switch(l)
			{
				case attAttachTitle:
				{
					if (!TNEFFillBuf(c,4))
					{
						throw new Exception("Failed to parse TNEF data.");					
					}

					sz = TNEFDWord(c);
					
					// sz must be at least 1 because the last byte of the title is dropped; for
					// example, sz = 9 keeps 8 bytes.
					if(sz < 1 || m_tnefbuffer.Remaining < sz)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					c = new byte[sz-1];
					System.Buffer.BlockCopy(m_tnefbuffer.Buffer,m_tnefbuffer.Index,c,0,c.Length);
					m_lastFileName = m_enc.GetString(c,0,c.Length);
					m_lastFileName = TNEFStr(m_lastFileName);

					// Only applies while an attachment is open. The content type comes from
					// MimeCodec.GetContentTypebyFileName, and the name is header-encoded using the
					// charset name of m_enc.
					if ( m_attachment != null)
					{
						m_attachment.Headers.Add( string.Format("Content-Type:{0};\r\n\tname=\"{1}\"",MimeCodec.GetContentTypebyFileName(m_lastFileName),
							MimeCodec.EncodeFileName(m_lastFileName,m_enc.HeaderName,HeaderEncodingType.EncodingAuto)));
                        m_attachment.m_noheader = true;
					}

					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,sz);

					// CheckSum
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,2);
				}
					break;
				case attAttachRendData:
				{
					if (!TNEFFillBuf(c,4))
					{
						throw new Exception("Failed to parse TNEF data.");					
					}
					sz = TNEFDWord(c);

					if(sz < 0 || m_tnefbuffer.Remaining < sz)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// a new attachment starts here
                    m_attachment = new Attachment();
                    m_attachment.m_noheader = true;
					
					// The rendering data itself is skipped. An attachment still open is replaced,
					// so only attachments closed by an attAttachment record reach m_ar.
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,sz);

					// CheckSum
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,2);
				}
					break;
				case attAttachData:
				{
					if (!TNEFFillBuf(c,4))
					{
						throw new Exception("Failed to parse TNEF data.");					
					}
					sz = TNEFDWord(c);

					if(sz < 0 || m_tnefbuffer.Remaining < sz)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// Copies the data into a new array starting at index 0; a PR_ATTACH_DATA_BIN
					// value found later replaces it. With no open attachment, the bytes are only
					// skipped.
					if ( m_attachment != null)
					{							
						byte[] abData = new byte[sz];
						System.Buffer.BlockCopy(m_tnefbuffer.Buffer,m_tnefbuffer.Index,abData,0,abData.Length);
						m_attachment.m_data = abData;
						m_attachment.m_startIndex = 0;
						m_attachment.m_len = m_attachment.m_data.Length;
					}

					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,sz);

					// CheckSum
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,2);
				}
					break;
				case attAttachment:
				{
					if (!TNEFFillBuf(c,4))
					{
						throw new Exception("Failed to parse TNEF data.");					
					}
					sz = TNEFDWord(c);

					if(sz < 0 || m_tnefbuffer.Remaining < sz)
					{
						throw new Exception("Failed to parse TNEF data.");
					}

					// the MAPI properties of the attachment complete the attachment
					if (m_attachment != null)
					{
						MapiPropsReader attr = new MapiPropsReader();							
						// Properties are parsed from the current position; the cursor is then
						// moved by sz regardless of how far the reader read.
						attr.Parse(m_tnefbuffer);

						int attachMethod = attr.GetIntValue((PropertyTag)(PR_ATTACH_METHOD));
						string contentId = attr.GetString((PropertyTag)(PR_ATTACH_CONTENT_ID), m_CodePage);
						byte[] attachData = attr.GetBytes((PropertyTag)(PR_ATTACH_DATA_BIN));

						// The name is taken from the display name, then the short file name, then
						// the long file name; the first non-empty one is used.
						string fileName = attr.GetString((PropertyTag)(PR_DISPLAY_NAME), m_CodePage);
						if (fileName.Length == 0)
						{
							fileName = attr.GetString((PropertyTag)(PR_ATTACH_FILENAME), m_CodePage);
						}
						if (fileName.Length == 0)
						{
							fileName = attr.GetString((PropertyTag)(PR_ATTACH_LONG_FILENAME), m_CodePage);
						}

						if (fileName.Length > 0)
						{
							// Only for methods 1 and 4 is the existing Content-Type kept with a
							// name parameter added, encoded as UTF-8, and the name stored in
							// m_name.
							if (attachMethod == 4 || attachMethod == 1)
							{
								string contentType = m_attachment.ContentType;
								m_attachment.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", contentType,
									MimeCodec.EncodeFileName(fileName, "utf-8", HeaderEncodingType.EncodingAuto)));
								m_attachment.m_name = fileName;
							}
						}

						// The value is wrapped in angle brackets for the Content-ID header and
						// stored bare in m_cid.
						if (contentId.Length > 0)
						{
							m_attachment.Headers.Add("Content-ID", string.Format("<{0}>", contentId));
							m_attachment.m_cid = contentId;
						}

						// embedded message
						if (attachMethod == 5 && attachData != null)
						{
							// Without any name, the label Untitled Attachment is used in the
							// header, and in m_name when Name is empty.
							string embeddedName = fileName;
							if (embeddedName.Length == 0)
							{
								embeddedName = "Untitled Attachment";
							}
							m_attachment.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "application/ms-tnef",
								MimeCodec.EncodeFileName(embeddedName, "utf-8", HeaderEncodingType.EncodingAuto)));
							if (m_attachment.Name.Length == 0)
							{
								m_attachment.m_name = "Untitled Attachment";
							}
						}

						// Bytes from the property replace any bytes taken from an earlier
						// attAttachData record.
						if (attachData != null)
						{
							m_attachment.m_data = attachData;
							m_attachment.m_startIndex = 0;
							m_attachment.m_len = attachData.Length;
						}

						// When neither source supplied data, a two-byte CRLF placeholder is
						// stored, so an attachment closed here always has non-null m_data.
						if (m_attachment.m_data == null)
						{
							m_attachment.m_data = new byte[2];
							m_attachment.m_data[0] = 13;
							m_attachment.m_data[1] = 10;
							m_attachment.m_startIndex = 0;
							m_attachment.m_len = 2;
						}

						// Closes the attachment. Later title and data records are skipped until an
						// attAttachRendData record opens a new one.
						m_ar.Add(m_attachment);
						m_attachment = null;
					}

					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,sz);

					// CheckSum
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,2);
				}
					break;
				default:
				{
					// Do not understand the attribute. 
					// reset buffer index to point to ATTNAME before we 
					// parse it as a message attribute
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,-4);		
					// The message-level reader reads the same 4-byte id again, then applies its
					// own length and checksum handling.
					_TNEFParseAttachment();
				}
					break;
			}

			// The method always returns null; completed attachments go into m_ar.
			return null;
		}

		/// <summary>
		/// Organizer name and address are set at the end of Parse, so this method must run after
		/// it. The attendee lines are built first so that the attendeeLines passed to
		/// BuildVCalendar are current.
		/// </summary>
		public void BuildCalendarInvite()
		{
            this.BuildAttendeeList();
			// Replies carry no ORGANIZER line. The case-insensitive comparison with reply matches
			// the REPLY returned by GetCalendarMethod.
			if( this.organizerLine.Length == 0 && String.Compare(GetCalendarMethod(),"reply",true)!= 0 )
			{
				this.organizerLine = string.Format("ORGANIZER;CN={0}:MAILTO:{1}",this.organizerName,this.organizerAddress);
			}

			// Only classes that start with one of the two schedule prefixes get calendar data; for
			// other classes, calendarData is left unchanged.
			if( String.Compare(this.messageClass,0,"IPM.Microsoft Schedule.",0,"IPM.Microsoft Schedule.".Length,true) == 0
				|| String.Compare(this.messageClass,0,"IPM.Schedule.Meeting",0,"IPM.Schedule.Meeting".Length,true) == 0 )
			{
				//RFC 2446:
				string strtext = "METHOD:" + this.GetCalendarMethod();
				// For a cancellation, this produces METHOD:CANCEL followed by CRLF.
				strtext += "\r\n";

				this.calendarData = properties.BuildVCalendar(this.m_CodePage,strtext,this.uid,this.organizerLine,this.attendeeLines);
			}
		}

		/// <summary>
		/// Builds a vCard 2.1 text from properties, decoding every string with code page 65001
		/// (UTF-8), and uses contact as the NOTE. NICKNAME, the spouse, manager, assistant and
		/// office lines, TITLE, ROLE, every TEL line, URL and FBURL are written even when empty.
		/// FN, ORG, NOTE, the three ADR blocks, EMAIL and the two date lines appear only when their
		/// data is present.
		/// </summary>
		public string BuildVCard(string contact)
		{
			StringBuilder s = new StringBuilder();

			s.Append("BEGIN:VCARD\r\n");
			s.Append("VERSION:2.1\r\n");
			// FN
			string fname = properties.GetString((PropertyTag)(PR_DISPLAY_NAME), 65001);
			// Falls back to the company name when there is no display name; if both are empty, no
			// FN line is written.
			if( fname.Length == 0 )
			{
				fname = properties.GetString((PropertyTag)(PidTagCompanyName), 65001);
			}

			if( fname.Length > 0 ) 
			{
				s.Append( string.Format("FN;CHARSET=utf-8:{0}\r\n", fname));
			}
			// nickname
			s.Append( string.Format("NICKNAME;CHARSET=utf-8:{0}\r\n", properties.GetString((PropertyTag)(PidTagNickname), 65001)));
			s.Append( string.Format("X-EVOLUTION-SPOUSE;CHARSET=utf-8:{0}\r\n", properties.GetString((PropertyTag)(PidTagSpouseName), 65001)));
			s.Append( string.Format("X-EVOLUTION-MANAGER;CHARSET=utf-8:{0}\r\n", properties.GetString((PropertyTag)(PidTagManagerName), 65001)));
			s.Append( string.Format("X-EVOLUTION-ASSISTANT;CHARSET=utf-8:{0}\r\n", properties.GetString((PropertyTag)(PidTagAssistant), 65001)));
			// org

			string company = properties.GetString((PropertyTag)(PidTagCompanyName), 65001);
			// ORG holds the company name, followed by the department after a semicolon when
			// present, as in ORG;CHARSET=utf-8:C;D.
			if( company.Length > 0 ) 
			{
				s.Append( string.Format("ORG;CHARSET=utf-8:{0}",company));
				string department = properties.GetString((PropertyTag)(PidTagDepartmentName), 65001);
				if( department.Length > 0 ) 
				{
					s.Append(string.Format(";{0}",department));
				}
				s.Append("\r\n");
			}
			s.Append( string.Format("X-EVOLUTION-OFFICE;CHARSET=utf-8:{0}\r\n", properties.GetString((PropertyTag)(PidTagOfficeLocation), 65001)));
			//TITLE:
			s.Append( string.Format("TITLE;CHARSET=utf-8:{0}\r\n", properties.GetString((PropertyTag)(PidTagTitle), 65001)));
			// ROLE:
			s.Append( string.Format("ROLE;CHARSET=utf-8:{0}\r\n", properties.GetString((PropertyTag)(PidTagProfession), 65001)));
			
			// note
			string note = contact.TrimEnd("\r\n".ToCharArray());
			// Trailing CR and LF characters are removed first. The value starts with an encoded
			// line break and a quoted-printable soft line break, then the encoded note.
			if (note.Length > 0)
			{
				s.Append( "NOTE;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:=0D=0A=\r\n " );
				s.Append( MimeCodec.EncodeQuotedPrintable( note ));
				s.Append( "\r\n" );
			}

			// business address						
			bool bBusiness = false;
			// An address block is written when any one of its six properties exists. Presence is
			// tested with GetBytes, and the values are then read as strings.
			if(properties.GetBytes((PropertyTag)(PidTagPostOfficeBox)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagStreetAddress)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagLocality)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagStateOrProvince)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagPostalCode)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagCountry)) != null)
			{
				bBusiness = true;
			}

			if( bBusiness )
			{
				// Fields follow the vCard ADR order: post office box, an empty extended field
				// (hence the double semicolon), street, locality, region, postal code and country.
				// A missing value leaves its slot blank between the semicolons.
				s.Append("ADR;WORK;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
				string tmp = properties.GetString((PropertyTag)(PidTagPostOfficeBox), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";;");
				tmp = properties.GetString((PropertyTag)(PidTagStreetAddress), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagLocality), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagStateOrProvince), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagPostalCode), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagCountry), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append("\r\n");
			}

			// HomeAddress
			bBusiness = false;
			if(properties.GetBytes((PropertyTag)(PidTagHomeAddressPostOfficeBox)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes(PropertyTag.PidTagHomeAddressStreet) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagHomeAddressCity)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes(PropertyTag.PidTagHomeAddressStateOrProvince) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagHomeAddressPostalCode)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagHomeAddressCountry)) != null)
			{
				bBusiness = true;
			}

			if( bBusiness )
			{
				// Uses the same field order and encoding as the work address, with the home
				// properties.
				s.Append("ADR;HOME;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
				string tmp = properties.GetString((PropertyTag)(PidTagHomeAddressPostOfficeBox), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";;");
				tmp = properties.GetString(PropertyTag.PidTagHomeAddressStreet, 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagHomeAddressCity), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString(PropertyTag.PidTagHomeAddressStateOrProvince, 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagHomeAddressPostalCode), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagHomeAddressCountry), 65001);
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append("\r\n");
				
			}

			// OtherAddress
			bBusiness = false;

			if(properties.GetBytes((PropertyTag)(PidTagOtherAddressPostOfficeBox)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagOtherAddressStreet)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagOtherAddressCity)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagOtherAddressStateOrProvince)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagOtherAddressPostalCode)) != null)
			{
				bBusiness = true;
			}

			if(properties.GetBytes((PropertyTag)(PidTagOtherAddressCountry)) != null)
			{
				bBusiness = true;
			}
			
			if( bBusiness )
			{
				// Uses the same field order and encoding as the work address, with the
				// other-address properties.
				s.Append("ADR;OTHER;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
				string tmp = properties.GetString((PropertyTag)(PidTagOtherAddressPostOfficeBox), 65001) ;
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";;");
				tmp = properties.GetString((PropertyTag)(PidTagOtherAddressStreet), 65001) ;
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagOtherAddressCity), 65001) ;
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagOtherAddressStateOrProvince), 65001) ;
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagOtherAddressPostalCode), 65001) ;
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append(";");
				tmp = properties.GetString((PropertyTag)(PidTagOtherAddressCountry), 65001) ;
				if( tmp.Length > 0 )
				{
					s.Append(MimeCodec.EncodeQuotedPrintable(tmp));
				}
				s.Append("\r\n");
			}

			//Telephone number
			string number;
			// Every TEL line is written, with an empty value when its property is missing; the
			// order of these calls sets the order in the output.
			number = properties.GetString(PropertyTag.PidTagCallbackTelephoneNumber, 65001);
			s.Append( string.Format("TEL;X-EVOLUTION-CALLBACK:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagPrimaryTelephoneNumber), 65001);
			s.Append( string.Format("TEL;PREF:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagMobileTelephoneNumber), 65001);
			s.Append( string.Format("TEL;CELL:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagRadioTelephoneNumber), 65001);
			s.Append( string.Format("TEL;X-EVOLUTION-RADIO:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagCarTelephoneNumber), 65001);
			s.Append( string.Format("TEL;CAR:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagOtherTelephoneNumber), 65001);
			s.Append( string.Format("TEL;VOICE:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagPagerTelephoneNumber), 65001);
			s.Append( string.Format("TEL;PAGER:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagTelexNumber), 65001);
			s.Append( string.Format("TEL;X-EVOLUTION-TELEX:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagIsdnNumber), 65001);
			s.Append( string.Format("TEL;ISDN:{0}\r\n", number));
			number = properties.GetString(PropertyTag.PidTagHome2TelephoneNumber, 65001);
			s.Append( string.Format("TEL;HOME:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagTtyTddPhoneNumber), 65001);
			s.Append( string.Format("TEL;X-EVOLUTION-TTYTDD:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagHomeTelephoneNumber), 65001);
			s.Append( string.Format("TEL;HOME;VOICE:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagAssistantTelephoneNumber), 65001);
			s.Append( string.Format("TEL;X-EVOLUTION-ASSISTANT:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagCompanyMainTelephoneNumber), 65001);
			s.Append( string.Format("TEL;WORK:{0}\r\n", number));
			number = properties.GetString(PropertyTag.PidTagBusinessTelephoneNumber, 65001);
			s.Append( string.Format("TEL;WORK;VOICE:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagBusiness2TelephoneNumber), 65001);
			s.Append( string.Format("TEL;WORK;VOICE:{0}\r\n", number));
			number = properties.GetString(PropertyTag.PidTagPrimaryFaxNumber, 65001);
			s.Append( string.Format("TEL;PREF;FAX:{0}\r\n", number));
			number = properties.GetString((PropertyTag)(PidTagBusinessFaxNumber), 65001);
			s.Append( string.Format("TEL;WORK;FAX:{0}\r\n", number));
			number = properties.GetString(PropertyTag.PidTagHomeFaxNumber, 65001);
			s.Append( string.Format("TEL;HOME;FAX:{0}\r\n", number));

			//EMAIL #1
			//EMAIL #2
			//EMAIL #3
			string mail;
			// Each email slot tries its address property first, then its fallbacks in order; a
			// slot that ends up empty is left out.
			mail = properties.GetString((PropertyTag)(PidLidEmail1Address), 65001);
			if( mail.Length == 0 ) 
			{
				mail = properties.GetString((PropertyTag)(PidLidEmail1Fallback1), 65001);
				if( mail.Length == 0 ) 
				{
					mail = properties.GetString((PropertyTag)(PidLidEmail1Fallback2), 65001);
				}
			}
			if( mail.Length > 0 ) 
			{
				s.Append(string.Format("EMAIL:{0}\r\n", mail));
			}			
			mail = properties.GetString((PropertyTag)(PidLidEmail2Address), 65001);
			if( mail.Length == 0 ) 
			{
				mail = properties.GetString((PropertyTag)(PidLidEmail2Fallback), 65001);
			}
			if( mail.Length > 0 ) 
			{
				s.Append(string.Format("EMAIL:{0}\r\n", mail));
			}
			mail = properties.GetString((PropertyTag)(PidLidEmail3Address), 65001);
			if( mail.Length == 0 ) 
			{
				mail = properties.GetString((PropertyTag)(PidLidEmail3Fallback), 65001);
			}
			if( mail.Length > 0 ) 
			{
				s.Append(string.Format("EMAIL:{0}\r\n", mail));
			}

			// uri
			s.Append( string.Format("URL:{0}\r\n", properties.GetString((PropertyTag)(PidTagPersonalHomePage), 65001)));

			s.Append( string.Format("FBURL:{0}\r\n", properties.GetString((PropertyTag)(PidLidFreeBusyLocation), 65001)));

			long datefield;
			// birthday
			datefield = properties.GetInt64Value((PropertyTag)(PidTagBirthday));
			// Zero means absent. Otherwise the value is read as a Windows FILETIME in UTC and
			// printed as year, month and day joined by hyphens, with month and day padded to two
			// digits, so month 3 prints as 03. Values outside the DateTime range throw, and the
			// line is then skipped.
			if( datefield != 0 )
			{
				try
				{
					DateTime date = DateTime.FromFileTimeUtc(datefield);
					s.Append( string.Format("BDAY:{0}-{1}-{2}\r\n",
						date.Year ,
						date.Month.ToString("d2") ,
						date.Day.ToString("d2") ));
				}
				catch(System.Exception)
				{
				}
			}
			// anniversary
			datefield = properties.GetInt64Value(PropertyTag.PidTagWeddingAnniversary);
			// Same conversion and skip rule as the birthday, using the named anniversary tag.
			if( datefield != 0 )
			{
				try
				{
					DateTime date = DateTime.FromFileTimeUtc(datefield);
					s.Append( string.Format("X-EVOLUTION-ANNIVERSARY:{0}-{1}-{2}\r\n",
						date.Year ,
						date.Month.ToString("d2") ,
						date.Day.ToString("d2") ));
				}
				catch(System.Exception)
				{
				}
			}
			s.Append("END:VCARD\r\n");

			return s.ToString();
		}

		/// <summary>
		/// Clears m_ar, scans for the signature, reads past the two key bytes, then loops over
		/// level-tagged records until the data ends or an unknown level byte appears. Throws when
		/// no signature is found or the key bytes are missing.
		/// </summary>
		public Attachment[] Parse(byte[]data, bool includeRTFBody)
		{
			m_includeRTF = includeRTFBody;
			m_index  = 0;
			m_ar.Clear();

			// Wraps the data in a cursor that starts at its first byte.
			m_tnefbuffer = (ByteCursor)data;

			// search for TNEF signature in stream
			if (!parsePos())
			{
				throw new Exception("Failed to find the TNEF signature.");
			}

			// we need to scan the number of bytes passed
			// in byte[2] (still filled out) though key length is one byte
			byte[] c = new byte[4];

			if (!TNEFFillBuf(c,2))
			{
				throw new Exception("Failed to get the TNEF key.");					
			}

			// The key is read to move past it; its value is not used afterwards.
			TNEFWord(c);

			bool bBreak = false;
			// loop through the file, trying to parse attributes
			while(true)
			{
			    // Running out of bytes where a level byte is expected is the normal end of the
			    // stream.
			    if (!TNEFFillBuf(c,1))
			    {
                    break;
			    }

			    int value = c[0];
			    // if the level if valid, parse it
			    switch(value)
			    {
				    // The level byte selects the reader; both readers consume the rest of the
				    // record themselves.
				    case LVL_MESSAGE:
				    {
						_TNEFParseAttachment();
					    break;
				    }
				    case LVL_ATTACHMENT:
				    {
						_TNEFParseAttach();
					    break;
				    }
				    default:
				    {
						// invalid level, stop parsing
						bBreak = true;
					    break;
				    }
			    }

				if(bBreak)
				{
					break;
				}
			}

            // For a read receipt, a UTF-8 text part is built from toList, ccList, subject and
            // receivedTime; the To and Cc lines are included only when non-empty.
            if (String.Compare(messageClass, "IPM.Microsoft Mail.Read Receipt", true) == 0)
            {
                Attachment report_attach = null;
                report_attach = new Attachment();
                StringBuilder sb;
                report_attach.Headers.Add("Content-Type: text/plain; charset=\"utf-8\";\r\n\tname=\"read receipt.txt\"");
                sb = new StringBuilder("Your message\r\n\r\n");

                if (this.toList.Length > 0)
                {
                    sb.Append("\tTo: ");
                    sb.Append(toList);
                    sb.Append("\r\n");
                }

                if (this.ccList.Length > 0)
                {
                    sb.Append("\tCc: ");
                    sb.Append(ccList);
                    sb.Append("\r\n");
                }

                sb.Append("\tSubject: ");
                sb.Append(this.subject);
                sb.Append("\r\n\r\nwas read on ");
                sb.Append(receivedTime.ToLocalTime().ToString());

                byte[] reportData = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                report_attach.m_data = reportData;
                report_attach.m_startIndex = 0;
                report_attach.m_len = report_attach.m_data.Length;
                report_attach.m_noheader = true;
                m_ar.Add(report_attach);
            }
			// Body parts are added after the stream attachments, RTF before HTML, each copied into
			// a new array.
			if (m_includeRTF)
			{
				// GetRtfBody returns null when there is no RTF body, and then no RTF part is
				// added.
				byte[] rtf_data = this.properties.GetRtfBody();
				if (rtf_data != null)
				{
					Attachment rtf_body = new Attachment();
					// m_index is 0 here, so this name is BODY000.RTF.
					string fileName = string.Format("BODY{0}.RTF", m_index.ToString("d3"));
                    rtf_body.m_noheader = true;
					rtf_body.Headers.Add(string.Format("Content-Type:application/rtf;\r\n\tcharset={0};\r\n\tname=\"{1}\"",
						"utf-8",fileName));
					
					rtf_body.m_startIndex = 0;
					rtf_body.m_len = rtf_data.Length;
					rtf_body.m_data = new byte[rtf_data.Length];
					System.Buffer.BlockCopy(rtf_data,0,rtf_body.m_data,0,rtf_data.Length);

					m_ar.Add(rtf_body);
				}

				byte[] html_data = this.properties.GetBytes(PropertyTag.Html);
				if ( html_data != null )
				{
					Attachment html_body = new Attachment();
					string fileName = string.Format("BODY{0}.HTM", m_index.ToString("d3"));
                    html_body.m_noheader = true;
					string meta = "";
					string tmps = "";
					// Only the first 2048 bytes, decoded with Encoding.Default, are searched for a
					// meta charset; without one, the charset named for m_CodePage is used.
					if(html_data.Length < 2048)
					{
						tmps = Encoding.Default.GetString(html_data,0,html_data.Length);
					}
					else
					{
						tmps = Encoding.Default.GetString(html_data,0,2048);
					}

					meta = _getHtmlCharsetFromBuffer(tmps);
					if( meta.Length == 0 )
					{
						meta = MimeCodec.GetCharsetByCodePage(m_CodePage);
					}

					html_body.Headers.Add(string.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"",
						meta,fileName));
					
					html_body.m_startIndex = 0;
					html_body.m_len = html_data.Length;
					html_body.m_data = new byte[html_data.Length];
					System.Buffer.BlockCopy(html_data,0,html_body.m_data,0,html_data.Length);

					m_ar.Add(html_body);
				}
			}

			// Sender and subject are read after the record loop, so they come from the
			// attMAPIProps blocks already parsed. The subject falls back to the conversation topic
			// for uid.
			this.organizerName = this.properties.GetString((PropertyTag)(PR_SENDER_NAME),m_CodePage);
			this.organizerAddress = this.properties.GetString((PropertyTag)(PR_SENDER_EMAIL_ADDRESS),m_CodePage);
			this.uid = this.properties.GetString(PropertyTag.Subject,m_CodePage);
			if (this.uid.Length == 0)
			{
				this.uid = this.properties.GetString((PropertyTag)(PR_CONVERSATION_TOPIC),m_CodePage);
			}

			// These two strings decide the S/MIME handling below; for each part, the first test
			// that matches wins.
			m_msgClassMAPI = this.properties.GetString((PropertyTag)(PR_MESSAGE_CLASS), m_CodePage);
			m_msgEncrypt = this.properties.GetString((PropertyTag)(attFrom), m_CodePage);

			int nc = m_ar.Count;
			Attachment[] att = new Attachment[nc];
			
			int len = m_ar.Count;
			// The rules below apply to every collected part, including the body and read-receipt
			// parts.
			for(int i =0; i<len ; i ++ )
			{
				att[i] = m_ar[i] as Attachment;
				Attachment attmp = att[i];

                // A multipart-signed message only relabels each part as message/rfc822 named
                // smimemapi.eml; the data stays as it is.
                if (String.Compare(m_msgClassMAPI, "IPM.Note.SMIME.MultipartSigned", true) == 0)
                {
                    attmp.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822",
                        MimeCodec.EncodeFileName("smimemapi.eml", System.Text.Encoding.UTF8.HeaderName, HeaderEncodingType.EncodingAuto)));
                    attmp.m_name = "smimemapi.eml";
                }
                else if (this.m_msgEncrypt.IndexOf("signed-data") != -1)
                {
                    attmp.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822",
                        MimeCodec.EncodeFileName("smimemapi.eml", System.Text.Encoding.UTF8.HeaderName, HeaderEncodingType.EncodingAuto)));

                    // The part becomes a small MIME entity: this header, a blank line, then the
                    // original m_data in base64 with a CRLF every 76 characters. m_len is set to
                    // the combined length.
                    string header = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=signed-data;\r\n\tname=\"smime.p7m\"\r\n";
                    header += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
                    header += "Content-Transfer-Encoding: base64\r\n\r\n";
                    byte[] bt = System.Text.Encoding.Default.GetBytes(header);
                    byte[] btData = MimeCodec.EncodeBase64(attmp.m_data, 76, "\r\n");
                    // result data
                    attmp.m_data = new byte[bt.Length + btData.Length];
                    attmp.m_len = bt.Length + btData.Length;
                    // copy header
                    System.Buffer.BlockCopy(bt, 0, attmp.m_data, 0, bt.Length);
                    // copy base64 data
                    System.Buffer.BlockCopy(btData, 0, attmp.m_data, bt.Length, btData.Length);
                    attmp.m_name = "smimemapi.eml";
                }
                else if (this.m_msgEncrypt.IndexOf("enveloped-data") != -1)
                {
                    attmp.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822",
                        MimeCodec.EncodeFileName("smimemapi.eml", System.Text.Encoding.UTF8.HeaderName, HeaderEncodingType.EncodingAuto)));

                    // Same wrapping as the signed-data branch, with smime-type set to
                    // enveloped-data.
                    string header = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=enveloped-data;\r\n\tname=\"smime.p7m\"\r\n";
                    header += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
                    header += "Content-Transfer-Encoding: base64\r\n\r\n";
                    byte[] bt = System.Text.Encoding.Default.GetBytes(header);
                    byte[] btData = MimeCodec.EncodeBase64(attmp.m_data, 76, "\r\n");
                    // result data
                    attmp.m_data = new byte[bt.Length + btData.Length];
                    attmp.m_len = bt.Length + btData.Length;
                    // copy header
                    System.Buffer.BlockCopy(bt, 0, attmp.m_data, 0, bt.Length);
                    // copy base64 data
                    System.Buffer.BlockCopy(btData, 0, attmp.m_data, bt.Length, btData.Length);
                    attmp.m_name = "smimemapi.eml";
                }
                
			}
			
			// The array follows the order of m_ar: stream attachments first, then the read
			// receipt, the RTF body and the HTML body.
			return att;
		}

		// Siganture structure:
		//
		// 0x78, 0x9f, 0x3e, 0x22, ident
		// 0x00, 0x00                  key
		// ATT_LEVEL,length,data,checksum
		// attribute...
		// ATT_LEVEL,....

		// This routine will parse the data looking for the TNEF
		//  Signature, if it finds it, it will set the position
		//  to after the signature

		private bool parsePos()
		{
			// Checks only offsets 0, 4, 8 and so on, reading a little-endian dword at each one. On
			// a match, the cursor is left just past the signature. Returns false once fewer than 4
			// bytes remain.
			byte[] c = new byte[4];

			while( m_tnefbuffer.Remaining >= 4)
			{
				System.Buffer.BlockCopy(m_tnefbuffer.Buffer,m_tnefbuffer.Index,c,0,4);
				int ret = TNEFDWord(c);
				if (ret == TNEF_SIGNATURE)
				{
					m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,4);
					return true;
				}

				// does not match signature, skip ahead 4 bytes.
				m_tnefbuffer = ByteCursor.Advance(m_tnefbuffer,4);
			}

			// signature not found, return false
			return false;
		}
        #region Private Struct Variable Definations

        /// <summary>
        /// Seven consecutive 16-bit fields, 14 bytes in the default sequential layout.
        /// PtrToStructure fills them in field order from the first bytes of a date record.
        /// </summary>
        public struct TnefDateParts
        {
            public short year;
            public short month;
            public short day;
            public short hour;
            public short minute;
            public short second;
            public short DayOfWeek;
        }

        #endregion

    }
}
