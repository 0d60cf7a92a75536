/*
 * Implements the per-message commands of a mail client over POP3, IMAP4 and two Exchange
 * transports, EWS SOAP and WebDAV. RefreshMailList fills the cached mailInfos list once per folder
 * selection by calling the loader for the protocol. The flag, delete, expunge and reset commands
 * then address messages by the UIDL or Index recorded there, and keep each MailInfo's Read,
 * Deleted and flag text in step with the server. IMAP commands share an incrementing tag counter
 * and two selection flags: folderSelected marks a loaded list, and folderSelected2 marks a SELECT
 * issued by a command. Either flag lets later IMAP commands skip reselecting the folder.
 */
namespace EAGetMail
{
	using System;
	using System.Net.Sockets;
	using System.Text;
	using System.Security.Cryptography.X509Certificates;
    using System.Runtime.InteropServices;
	using System.Xml;

public sealed partial class MailClient {

        #region M01
		/// <summary>
		/// Selects the IMAP folder and fills mailInfos from a FETCH response, or hands the work to
		/// SearchMailInfos when any search filter is set. An empty folder returns right after
		/// SELECT with nothing added.
		/// </summary>
		void FetchImapMailList()
		{
			// Tags look like A0007 for command number 7. ReadResponse reads until the line that
			// starts with this tag, so each command needs a fresh one.
			string sTag = string.Format("A{0}", NextCommandNumber().ToString("d4"));

			string strFolder = folderName;

			// With escaping on, each backslash in the folder name is doubled inside the quoted
			// string, so a folder a\b is sent as "a\\b".
			if( this.escapeBackslashes == true)
			{
				m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", sTag, strFolder.Replace("\\", "\\\\"));
			}
			else
			{
				m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", sTag, strFolder);
			}
			
			Send(m_previousCommand);

			string strA = "";
			string strB = "";

			ReadResponse(sTag, ref strA, ref strB);

			if( String.Compare(strA, 0, "OK", 0, "OK".Length, true) != 0)
			{
				throw new MailServerException("0", strB);
			}

			string strD = strB.ToUpper();

			// The SELECT reply is upper-cased first, so an EXISTS count of zero is found in any
			// letter case. An empty folder skips the FETCH entirely.
			if ( strD.IndexOf(" 0 EXISTS\r\n") != -1 )
			{
				folderSelected = true;
				return;
			}

			sTag = string.Format("A{0}", NextCommandNumber().ToString("d4"));

			m_previousCommand = string.Format("{0} FETCH 1:* (UID RFC822.SIZE FLAGS)\r\n", sTag);

			// UID-only mode asks for just the UID, so Size and the flag text keep their MailInfo
			// defaults for these entries.
			if( this.imap4UidOnly == true)
			{
				m_previousCommand = string.Format("{0} FETCH 1:* (UID)\r\n", sTag);
			}

			// Subject or sender text, or the NewOnly, ReadOnly or DateRange option, routes the
			// listing through a server-side search. The else-if chain only decides whether any of
			// them is present, so the order of the checks does not change the outcome.
			bool bFilter = false;

			if( getMailInfosParam.SubjectContains.Length > 0 )
			{
				bFilter = true;
			}
			else if( getMailInfosParam.SenderContains.Length > 0 )
			{
				bFilter = true;
			}
			else if( (getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly )
			{
				bFilter = true;
			}
			else if( (getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly )
			{
				bFilter = true;
			}
			else if( (getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange )
			{
				bFilter = true;
			}

			if( bFilter == true )
			{
				this.SearchMailInfos();

				return;
			}

			// Without search filters, a sequence range replaces 1:* in the FETCH. SeqRange wins
			// when both ranges are set, and UIDRange uses UID FETCH so the server reads its range
			// as UIDs.
			if( (getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.SeqRange) == GetMailInfosOptionType.SeqRange )
			{
				m_previousCommand = string.Format("{0} FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", sTag, getMailInfosParam.SeqRange);

				if( this.imap4UidOnly == true)
				{
					m_previousCommand = string.Format("{0} FETCH {1} (UID)\r\n", sTag, getMailInfosParam.SeqRange);
				}
			}
			else if( (getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.UIDRange) == GetMailInfosOptionType.UIDRange )
			{
				m_previousCommand = string.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", sTag, getMailInfosParam.UIDRange);

				if( this.imap4UidOnly == true)
				{
					m_previousCommand = string.Format("{0} UID FETCH {1} (UID)\r\n", sTag, getMailInfosParam.UIDRange);
				}
			}
			
			Send(m_previousCommand);

			string strM = "";
			string strN = "";
			ReadResponse(sTag, ref strM, ref strN);

			if( String.Compare(strM, 0, "OK", 0, "OK".Length, true) != 0)
			{
				throw new MailServerException("0", strN);				
			}

			// The reply text is walked line by line through a byte cursor. The loop ends at the
			// tagged status line or when no lines remain.
			ByteCursor dataButter = (ByteCursor)strN;

			string strLine = "";

			// Index counts parsed FETCH lines from 1 in response order, not the sequence number
			// the server prints. With a sequence range starting at 5, the first entry still gets
			// Index 1.
			int nIndex = 1;

			while (ReadFirstLine(dataButter, ref strLine))
			{				
				if (String.Compare(strLine, 0, sTag, 0, sTag.Length, true) == 0)
				{
					break;
				}

				ByteCursor b = (ByteCursor)strLine.ToUpper();

				// Lines without a FETCH token, such as other untagged data, are skipped by moving
				// the cursor past them.
				b = ByteCursor.FindSequence(b, "FETCH ");

				if ( b == null)
				{
					dataButter = ByteCursor.Advance(dataButter, strLine.Length);
					continue;
				}

				b = ByteCursor.Advance(b, "FETCH ".Length);

				// Skips whitespace and the opening parenthesis. UID, RFC822.SIZE and FLAGS are
				// each searched from this point, so their order within the line does not matter.
				while(  b.CurrentByte == ' ' || b.CurrentByte == '\t' || b.CurrentByte == '(' )
				{
					b = ByteCursor.Next(b);
				} 

				MailInfo infoMail = new MailInfo();

				// Example: for "* 3 FETCH (UID 120 RFC822.SIZE 4521 FLAGS (\Seen))" the UID value
				// runs up to the next space and gives "120". If neither a space nor a ')' follows,
				// the rest of the line is taken and trailing parentheses are trimmed.
				ByteCursor nPos = ByteCursor.FindSequence(b, "UID ");
				if( nPos != null)
				{
					string tmp;
					nPos = ByteCursor.Advance(nPos, "UID ".Length);
					ByteCursor nIndex3 = nPos.IndexOfAny(" )");
					
					if( nIndex3 == null)
					{
						tmp = nPos.ToString();
					}
					else
					{
						tmp = nPos.ToString(ByteCursor.Distance(nIndex3, nPos));
					}

					tmp = tmp.Trim(new Char[] {' ', ')', '\t'});

					infoMail.UIDL = tmp;
				}

				nPos = ByteCursor.FindSequence(b, "RFC822.SIZE ");
				if( nPos != null)
				{
					string tmp;
					nPos = ByteCursor.Advance(nPos, "RFC822.SIZE ".Length);
					ByteCursor nIndex2 = nPos.IndexOfAny(" )");

					if( nIndex2 == null)
					{
						tmp = nPos.ToString();
					}
					else
					{
						tmp = nPos.ToString(ByteCursor.Distance(nIndex2, nPos));
					}

					tmp = tmp.Trim(new Char[] {' ', ')', '\t'});

					// A size that does not parse as an integer is ignored, and Size keeps its
					// default instead of aborting the listing.
					try
					{
						infoMail.Size = Int32.Parse(tmp);
					}
					catch(Exception)
					{
					}

				}

				nPos = ByteCursor.FindSequence(b, "FLAGS ");
				if( nPos != null)
				{
					nPos = ByteCursor.Advance(nPos, "FLAGS ".Length);
					ByteCursor nIndex4 = nPos.IndexOf(')');
					
					if( nIndex4 != null)
					{
						// The value is cut from the original line rather than the upper-cased
						// copy, so the flag case is preserved. For the example line, the text up
						// to the first ')' is "(\Seen", which is trimmed to "\Seen" and stored as
						// "(\Seen)".
						string nFlags = strLine.Substring(nPos.Index, ByteCursor.Distance(nIndex4, nPos)).Trim("()".ToCharArray());
						infoMail.m_imap4flags = String.Format("({0})", nFlags);
					}
				}
				
				// Read and Deleted come from a case-insensitive substring search of the flag text.
				// Without these flags the defaults stay.
				string strFlag = infoMail.m_imap4flags.ToUpper();

                if (strFlag.IndexOf("\\SEEN") != -1)
                {
                    infoMail.Read = true;
                }

                if (strFlag.IndexOf("\\DELETED") != -1)
                {
                    infoMail.Deleted = true;
                }
						
				infoMail.Index = nIndex;
				nIndex++;

				mailInfos.Add(infoMail);

				dataButter = ByteCursor.Advance(dataButter, strLine.Length);
			}

			folderSelected = true;
		}


		/// <summary>
		/// Fills mailInfos from the POP3 LIST and UIDL responses, pairs the two listings by line
		/// position, and marks every entry read and not deleted.
		/// </summary>
		void LoadPop3Mails()
		{
			m_previousCommand = "LIST\r\n";

			Send(m_previousCommand);

			// The first read may already hold listing lines after the status line. That remainder
			// is passed to ReadUntilAfter as its starting data, so those bytes are not lost while
			// reading up to the terminating dot line.
			string strData = ReadUntil("\n");

            if (strData[0] != '+')
            {
				throw new MailServerException("0", strData);
			}

			int nTmp = strData.IndexOf('\n');
			string strTmp = "";

			if( nTmp != -1 && nTmp != (strData.Length -1))
			{
				strTmp = strData.Substring(nTmp + 1);
			}

			strData = ReadUntilAfter(".\r\n", strTmp);

			string[] strList = strData.Split("\n".ToCharArray());

			int nCount = strList.Length;

			// Splitting leaves the text after the last newline as a final element, which the loop
			// bound skips. Blank elements are skipped, and a line starting with '.' ends the
			// listing.
			for (int i = 0; (i < nCount - 1); i++)
			{
				string strA = strList[i];
				if( strA.Length == 0)
				{
					continue;
				}

				if (strA[0] == '.')
				{
					break;
				}

				// Each line has the form "number size", for example "2 1830". The size is the text
				// after the first space or tab, with line endings trimmed. A line with no
				// separator or with a non-numeric size aborts the load.
				int pos = strA.IndexOfAny(" \t".ToCharArray());
				if (pos == -1)
				{
					throw new MailServerException("", strData);
				}

				string strSize = strA.Substring(pos+1).Trim(new Char[] {' ', '\t', '\r', '\n'});

				int nSize = 0;

				try
				{
					nSize = Int32.Parse(strSize);

				}
				catch(Exception)
				{
					throw new MailServerException("", strData);
				}

				MailInfo info = new MailInfo();

				info.Size = nSize;
				// Index is the line position plus one and later serves as the POP3 message number
				// for DELE, so messages are expected to be listed in order from 1.
				info.Index = i + 1;
				
				mailInfos.Add(info);
			}

			m_previousCommand = "UIDL\r\n";

			Send(m_previousCommand);

			strData = ReadUntil("\n");

			if( strData[0] != '+')
			{
				throw new MailServerException("0", strData);
			}

			nTmp = strData.IndexOf('\n');
			strTmp = "";

			if( nTmp != -1 && nTmp != (strData.Length -1))
			{
				strTmp = strData.Substring(nTmp + 1);
			}

			strData = ReadUntilAfter(".\r\n", strTmp);
			string[] strInfo = strData.Split("\n".ToCharArray());

			nCount = strInfo.Length;
			int lCount = mailInfos.Count;

			// UIDL lines are matched to LIST entries by position j, so both responses must list
			// the same messages in the same order. A UIDL line beyond the listed count raises an
			// error.
			for( int j = 0; j < nCount - 1; j++ )
			{
				string strB = strInfo[j];

				if( strB.Length == 0 )
				{
					continue;
				}

				if( strB[0] == '.')
				{
					break;
				}

				if( j >= lCount )
				{
					throw new MailServerException("0", strData );
				}

				int pos = strB.IndexOfAny(" \t".ToCharArray());
				if (pos == -1)
				{
					throw new MailServerException("", strData);
				}

				string strUIDL = strB.Substring(pos+1).Trim(new Char[] {' ', '\t', '\r', '\n'});

				// POP3 reports no seen state, so every message is recorded as read and not
				// deleted.
				MailInfo info = mailInfos[j] as MailInfo;
				info.Read = true;
				info.Deleted = false;

				info.UIDL = strUIDL;
			}

			return;
		}

        #endregion        

        /// <summary>
        /// Loads the message list at most once per selection. A changed search parameter forces a
        /// reload; otherwise an already loaded list is kept. Every protocol other than POP3, EWS
        /// and WebDAV is treated as IMAP.
        /// </summary>
        void RefreshMailList(object sender, System.Exception e, bool inline)
		{
			if( getMailInfosParam.ValueChanged == true )
			{
				folderSelected = false;
				getMailInfosParam.ValueChanged = false;
			}
			
			if (folderSelected == true)
			{
				return;
			}

			// The list is cleared first, so a reload replaces entries rather than appending to
			// them. If a loader throws, the final folderSelected assignment is skipped.
			mailInfos.Clear();

			if( m_server.Protocol == ServerProtocol.Pop3 )
			{
				LoadPop3Mails();
			}
			else if( m_server.Protocol == ServerProtocol.ExchangeEWS ) 
			{
				LoadMailInfos();
			}
			else if( m_server.Protocol == ServerProtocol.ExchangeWebDAV )
			{
                LoadMessageList();
			}
			else
			{
				FetchImapMailList();
			}

			folderSelected = true;
		}

		/// <summary>
		/// Sets the read state of one EWS item through an UpdateItem SOAP request that changes only
		/// message:IsRead. The item is identified by the id and change key held in the MailInfo.
		/// </summary>
		void SetEwsReadState(MailInfo info, bool bread)
		{			
			MailServer acc = m_server.Copy();
			
			string strData = string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />",
				info.UIDL, info.m_changeKey);

			string strAction = bread==true ? "<t:IsRead>true</t:IsRead>" : "<t:IsRead>false</t:IsRead>";

			string url = BuildServiceUrl(acc);

			string strSoap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
			strSoap += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";

			string strBody = strSoap + "<s:Body><UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\" " +
                " xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">" +
                " <ItemChanges><t:ItemChange>" + strData +
                "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/><t:Message>" +
                strAction + "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges></UpdateItem></s:Body></s:Envelope>";

			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strBody);

			string strResponse = SendSoapRequest(url, acc.User, acc.Password, buffer);

			XmlDocument domResponse = new XmlDocument();

			domResponse.LoadXml(strResponse);

			XmlNamespaceManager xmlMrg = new XmlNamespaceManager(domResponse.NameTable);

			xmlMrg.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
			xmlMrg.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
			xmlMrg.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

			XmlNode domRoot = domResponse.DocumentElement;
			XmlNode xnCode = domRoot.SelectSingleNode(BuildResponsePath("UpdateItem", "m:ResponseCode"), xmlMrg);

			// A response with no ResponseCode counts as success. Any code whose leading text is
			// not NoError, compared case-insensitively, throws with the code and the server's
			// MessageText, or "Server Error" when MessageText is absent.
			string strCode = "NoError";
			if( xnCode != null)
			{
				strCode = xnCode.InnerText.Trim("\r\n \t".ToCharArray());
			}

			if( String.Compare( strCode, 0, "NoError", 0, "NoError".Length, true) != 0)
			{
				xnCode = domRoot.SelectSingleNode(BuildResponsePath("UpdateItem", "m:MessageText"), xmlMrg);

				string strText = "Server Error";

				if( xnCode != null)
				{
					strText = xnCode.InnerText;
				}

				throw new MailServerException(strCode, strText);
			}

			return;
		}

		/// <summary>
		/// Sends a PROPPATCH to the item URL kept in UIDL, writing 1 or 0 to the httpmail read
		/// property. The request body is logged before it is sent.
		/// </summary>
		void SetWebDavReadState(MailInfo info, bool bread)
		{
			string ns = bread==true ? "<m:read>1</m:read>" : "<m:read>0</m:read>";

			string strData = "<?xml version=\"1.0\"?><d:propertyupdate xmlns:d=\"DAV:\" " +
                "xmlns:m=\"urn:schemas:httpmail:\" " +
                "><d:set><d:prop>" + ns + "</d:prop></d:set></d:propertyupdate>";

			WriteLog(strData);

			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strData);

			SendRequest(info.UIDL, "PROPPATCH", "text/xml", m_server.User, m_server.Password, buffer, null);
		}

		/// <summary>
		/// Undelete email marked as deleted
		/// </summary>
		public void Undelete(MailInfo info)
		{
			if( m_server.Protocol == ServerProtocol.Pop3)
			{
				throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
			}

			if( m_server.Protocol == ServerProtocol.ExchangeEWS || m_server.Protocol == ServerProtocol.ExchangeWebDAV )
			{
				throw new MailServerException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
			}
			
			// The decision rests on local state: an entry not marked deleted sends nothing to the
			// server.
			if( info.Deleted == false )
			{
				return;
			}

			//IMAP4 protocol
			string strA = "";
			string strB = "";

			string strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			// A SELECT is issued only when neither a list load nor an earlier command has already
			// selected the folder. folderSelected2 records this command's own SELECT so later
			// commands can skip it.
			if( folderSelected == false && folderSelected2 == false )
			{
				string strFolder = folderName;

				if( this.escapeBackslashes == true)
				{
					m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder.Replace("\\", "\\\\"));
				}
				else
				{
					m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder);
				}

				Send(m_previousCommand);
				
				strA = "";
				strB = "";			
				ReadResponse(strI, ref strA, ref strB);
				if( String.Compare(strA, 0, "OK", 0, "OK".Length, true) != 0)
				{
					throw new MailServerException("0", strB);							
				}
			
				folderSelected2 = true;
			}

			strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			// UID STORE addresses the message by the UID saved as UIDL, so the command does not
			// depend on sequence numbers. SILENT suppresses the untagged FETCH echo, so only the
			// tagged status comes back.
			m_previousCommand = string.Format("{0} UID STORE {1} -FLAGS.SILENT (\\Deleted)\r\n", strI, info.UIDL);
			
			Send(m_previousCommand);
			
			strA = "";
			strB = "";
			
			ReadResponse(strI, ref strA, ref strB);
			
			if( String.Compare(strA, 0, "OK", 0, "OK".Length) != 0 )
			{
				throw new MailServerException("0", strB);							
			}
			
			// The cached flag text and Deleted change only after an OK reply, so a failed STORE
			// throws and leaves the MailInfo untouched.
			info.m_imap4flags = RemoveFromParenthesizedList(info.m_imap4flags, "\\Deleted", null, null );
			info.Deleted = false;
		}

		/// <summary>
		/// Mark mail as read
		/// </summary>
		public void MarkAsRead(MailInfo info, bool read)
		{
			if( m_server.Protocol == ServerProtocol.Pop3)
			{
				throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
			}

			// Nothing is sent when the cached Read value already matches. This shortcut holds only
			// while the cached value mirrors the server.
			if( info.Read == read )
			{
				return;
			}

			if( m_server.Protocol == ServerProtocol.ExchangeEWS )
			{                
				SetEwsReadState(info, read);
				info.Read = read;
                return;
			}
			
			if( m_server.Protocol == ServerProtocol.ExchangeWebDAV )
			{
				SetWebDavReadState(info, read);
				info.Read = read;
                return;
			}

			//IMAP4 protocol
			
			string strA = "";
			string strB = "";

			string strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			if( folderSelected == false && folderSelected2 == false )
			{	
				string strFolder = folderName;
				if( this.escapeBackslashes == true)
				{
					m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder.Replace("\\", "\\\\"));
				}
				else
				{					
					m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder); 
				}
				
				Send(m_previousCommand);
				
				strA = "";
				strB = "";			
				ReadResponse(strI, ref strA, ref strB);
				if( String.Compare(strA, 0, "OK", 0, "OK".Length, true) != 0)
				{
					throw new MailServerException("0", strB);							
				}
			
				folderSelected2 = true;
			}

			strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			// +FLAGS adds \Seen and -FLAGS removes it, leaving other flags alone. The cached flag
			// text is edited the same way after the reply.
			if( read == true)
			{
				m_previousCommand = string.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Seen)\r\n", strI, info.UIDL);
			}
			else
			{
				m_previousCommand = string.Format("{0} UID STORE {1} -FLAGS.SILENT (\\Seen)\r\n", strI, info.UIDL);
			}
			
			Send(m_previousCommand);

			strA = "";
			strB = "";

			ReadResponse(strI, ref strA, ref strB);

			if( String.Compare(strA, 0, "OK", 0, "OK".Length) != 0)
			{
				throw new MailServerException("0", strB);							
			}

			if( read == false )
			{
				info.m_imap4flags = RemoveFromParenthesizedList(info.m_imap4flags, "\\Seen", null, null);
			}
			else
			{
				info.m_imap4flags = AppendToParenthesizedList(info.m_imap4flags, "\\Seen", null, null);
			}
			info.Read = read;
		}

		/// <summary>
		/// Delete email
		/// </summary>
		public void Delete( MailInfo info )
		{
			DeleteMessage2(info);
		}

		/// <summary>
		/// EWS and WebDAV use their own delete calls, POP3 sends DELE with the message number, and
		/// IMAP stores the \Deleted flag. On POP3 and IMAP the message remains until QUIT or
		/// Expunge, and Reset can still restore it.
		/// </summary>
		void DeleteMessage2(MailInfo info)
		{			
			if( m_server.Protocol == ServerProtocol.ExchangeEWS )
			{
				DeleteMail(info);
				info.Deleted = true;

				return;
			}

			if( m_server.Protocol == ServerProtocol.ExchangeWebDAV )
			{
				DeleteMessage(info);
				info.Deleted = true;

				return;
			}

			string strA = "";
			string strB = "";

			//POP3 protocol
			if( m_server.Protocol == ServerProtocol.Pop3)
			{
				// DELE takes the message number, so this uses the Index from LoadPop3Mails; the
				// third listed message is sent as DELE 3. POP3 replies carry no tag, so
				// ReadResponse gets an empty tag and success means a leading '+'.
				m_previousCommand = string.Format("DELE {0}\r\n", info.Index);
				
				Send(m_previousCommand);
				ReadResponse("", ref strA, ref strB);

				if( strA[0] != '+' )
				{
					throw new MailServerException("0", strB);
				}

				info.Deleted = true;

				return;
			}

			//IMAP4 protocol			

			string strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			if( folderSelected == false && folderSelected2 == false )
			{	
				string strFolder = folderName;
				if( this.escapeBackslashes == true)
				{
					m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder.Replace("\\", "\\\\"));
				}
				else
				{
					m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder);
				}

				Send(m_previousCommand);
				
				strA = "";
				strB = "";			
				ReadResponse(strI, ref strA, ref strB);
				if( String.Compare(strA, 0, "OK", 0, "OK".Length, true) != 0)
				{
					throw new MailServerException("0", strB);							
				}
			
				folderSelected2 = true;
			}

			strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			m_previousCommand = string.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Deleted)\r\n", strI, info.UIDL);
			
			Send(m_previousCommand);
			
			strA = "";
			strB = "";
			
			ReadResponse(strI, ref strA, ref strB);
			
			if( String.Compare(strA, 0, "OK", 0, "OK".Length) != 0)
			{
				throw new MailServerException("0", strB);
			}
			
			info.m_imap4flags = AppendToParenthesizedList(info.m_imap4flags, "\\Deleted", null, null);
			info.Deleted = true;
		}

		/// <summary>
		/// Change IMAP4 Flags
		/// </summary>
		public void ChangeMailFlags(MailInfo info, string flags)
		{
			// Replaces the whole IMAP flag set. FLAGS.SILENT without + or - overwrites the
			// message's flags, so any flag left out of the argument is removed.
			if (m_server.Protocol == ServerProtocol.Pop3)
			{
				throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
			}
            
			if( m_server.Protocol == ServerProtocol.ExchangeEWS || m_server.Protocol == ServerProtocol.ExchangeWebDAV )
			{
				throw new MailServerException("0", "500 Exchange Web Service or WebDAV protocol doesn't support the operation!");
			}

			string strA = "";
			string strB = "";

			string strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			
			if( folderSelected == false && folderSelected2 == false )
			{	
				string strFolder = folderName;
				
				if( this.escapeBackslashes == true)
				{
					m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder.Replace("\\", "\\\\"));
				}
				else
				{
					m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder);
				}

				Send(m_previousCommand);
				
				strA = "";
				strB = "";			
				ReadResponse(strI, ref strA, ref strB);
				if( String.Compare(strA, 0, "OK", 0, "OK".Length, true) != 0)
				{
					throw new MailServerException("0", strB);							
				}
			
				folderSelected2 = true;
			}
			
			strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			// Outer parentheses and whitespace are trimmed before wrapping, so "(\Seen \Flagged)"
			// and "\Seen \Flagged" send the same STORE.
			m_previousCommand = string.Format("{0} UID STORE {1} FLAGS.SILENT ({2})\r\n", strI, 
				info.UIDL, flags.Trim("() \t".ToCharArray()));
			
			Send(m_previousCommand);
			
			strA = "";
			strB = "";
			
			ReadResponse(strI, ref strA, ref strB);
			
			if( String.Compare(strA, 0, "OK", 0, "OK".Length) != 0)
			{
				throw new MailServerException("0", strB);
			}
			
			// The cached text is stored without outer parentheses. Read and Deleted are recomputed
			// from the new set, so leaving out \Seen makes Read false.
			info.m_imap4flags = flags.Trim("() \t".ToCharArray());
			
			string strUpper = flags.ToUpper();
			
			if( strUpper.IndexOf("\\SEEN") != -1)
			{
				info.Read = true;
			}
			else
			{
				info.Read = false;
			}
			
			if( strUpper.IndexOf("\\DELETED") != -1)
			{
				info.Deleted = true;
			}
			else
			{	
				info.Deleted = false;
			}
		}

		/// <summary>
		/// Expunge all deleted emails from server
		/// </summary>
		public void Expunge()
		{
            if (m_server.Protocol == ServerProtocol.Pop3)
			{
				throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
			}
        
			if( m_server.Protocol == ServerProtocol.ExchangeEWS || m_server.Protocol == ServerProtocol.ExchangeWebDAV )
			{
				throw new MailServerException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
			}

			// Both selection flags are cleared because expunged messages shift sequence numbers
			// and make the cached list stale. The next RefreshMailList reloads the list, and the
			// next IMAP command selects the folder again.
			folderSelected = false;
			folderSelected2 = false;

			string strA = "";
			string strB = "";

			string strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			m_previousCommand = string.Format("{0} EXPUNGE\r\n", strI);
			
			Send(m_previousCommand);

			ReadResponse(strI, ref strA, ref strB);
			if( String.Compare(strA, 0, "OK", 0, "OK".Length) != 0)
			{
				throw new MailServerException("0", strB);							
			}
		}

		/// <summary>
		/// Logout from IMAP4 or Exchange server
		/// </summary>
		public void Logout()
		{            
			if (m_server.Protocol == ServerProtocol.Pop3)
			{
				throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
			}
			
			if ( m_server.Protocol == ServerProtocol.ExchangeWebDAV || m_server.Protocol == ServerProtocol.ExchangeEWS )
			{
				// EWS and WebDAV only invoke the quit handler here. A handler that sets its flag
				// aborts the call with ClientTerminatedException.
				if(quitHandler != null)
				{
					bool bterminated = false;
					quitHandler(this, ref bterminated);

					if( bterminated )
					{
						throw new ClientTerminatedException();
					}
				}
				return;
			}
			
			string strA = "";
			string strB = "";

			string strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
			// Unlike Quit, an IMAP Logout neither expunges nor closes the connection.
			m_previousCommand = string.Format("{0} LOGOUT\r\n", strI);

			Send(m_previousCommand);

			ReadResponse(strI, ref strA, ref strB);
			
			if( String.Compare(strA, 0, "OK", 0, "OK".Length) != 0 )
			{
				throw new MailServerException("0", strB);
			}

			if(quitHandler != null)
			{
				bool bterminated = false;
				quitHandler(this, ref bterminated);

				if( bterminated )
				{
					throw new ClientTerminatedException();
				}
			}
		}

		/// <summary>
		/// Quit from POP3 or IMAP4 server
		/// </summary>
		public void Quit()
		{
			string strA = "";
			string strB = "";

			// POP3 QUIT ends the session, which is when the server applies DELE marks. IMAP
			// expunges first and then logs out. Any other protocol only marks the connection
			// inactive.
			if( m_server.Protocol == ServerProtocol.Pop3)
			{
				m_previousCommand = string.Format("QUIT\r\n");
				Send(m_previousCommand);
				ReadResponse("", ref strA, ref strB);

				if( strA[0] != '+')
				{
					throw new MailServerException("0", strB);
				}
			}
			else if( m_server.Protocol == ServerProtocol.Imap4)
			{
                
				if( mailInfos.Count > 0 || folderSelected2 == true)
				{
					//Since we have performed some operations like deleting.
					//Should expunge them
					Expunge();
				}

				string strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
				m_previousCommand = string.Format("{0} LOGOUT\r\n", strI);
				
				Send(m_previousCommand);
				
				ReadResponse(strI, ref strA, ref strB);

				if( String.Compare(strA, 0, "OK", 0, "OK".Length) != 0)
				{
					throw new MailServerException("0", strB);
				}			
			}
			else
			{
                connectionActive = false;
			}

			// The quit handler runs before Close, so Close is skipped when the handler asks to
			// terminate and the exception is thrown.
			if(quitHandler != null)
			{
				bool bterminated = false;
				quitHandler(this, ref bterminated);

				if( bterminated )
				{
					throw new ClientTerminatedException();
				}
			}

			Close();
		}

		/// <summary>
		/// Restore all messages marked as deleted on server.
		/// </summary>
		public void Reset()
		{
			string strA = "";
			string strB = "";

			if( m_server.Protocol == ServerProtocol.Pop3)
			{
				// RSET removes every deletion mark set by DELE earlier in this POP3 session.
				m_previousCommand = string.Format("RSET\r\n");

				Send(m_previousCommand);

				ReadResponse("", ref strA, ref strB);

				if( strA[0] != '+')
				{
					throw new MailServerException("0", strB);
				}
			}
			else if( m_server.Protocol == ServerProtocol.Imap4)
			{
				// With no cached list there are no entries to restore, so nothing is sent. EWS and
				// WebDAV match neither branch and do nothing.
				if( mailInfos.Count == 0 )
				{
					return;
				}

				string strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
				if( folderSelected == false && folderSelected2 == false )
				{	
					string strFolder = folderName;

					if( this.escapeBackslashes == true)
					{
						m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder.Replace("\\", "\\\\"));
					}
					else
					{
						m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strI, strFolder);
					}

					Send(m_previousCommand);
				
					strA = "";
					strB = "";			
					ReadResponse(strI, ref strA, ref strB);
					if( String.Compare(strA, 0, "OK", 0, "OK".Length, true) != 0)
					{
						throw new MailServerException("0", strB);							
					}
			
					folderSelected2 = true;
				}


				strI = string.Format("A{0}", NextCommandNumber().ToString("d4"));
				
				// STORE 1:* uses sequence numbers and clears \Deleted from every message in the
				// folder, not only the listed ones. All cached entries are then updated to match.
				m_previousCommand = string.Format("{0} STORE 1:* -FLAGS.SILENT (\\Deleted)\r\n", strI);
				Send(m_previousCommand);

				strA = "";
				strB = "";

				ReadResponse(strI, ref strA, ref strB);
				if( String.Compare(strA, 0, "OK", 0, "OK".Length) != 0 )
				{
					throw new MailServerException("0", strB);
				}

				int nCount = mailInfos.Count;
				MailInfo info;

				for( int i = 0; i < nCount; i++ )
				{
					info = mailInfos[i] as MailInfo;
					info.m_imap4flags = RemoveFromParenthesizedList(info.m_imap4flags, "\\Deleted", null, null);
					info.Deleted = false;
				}
			}
		}

		/// <summary>
		/// Re-establish connection to server.
		/// </summary>
		public void ReConnect()
		{
			// Closes the current session and connects again with the same server settings held in
			// m_server.
			Close();
			Connect(m_server);
		}

		/// <summary>
		/// Returns the offset of the first newline byte within length bytes at data. It returns -1
		/// when there is none or when length is zero or less. data must point to at least length
		/// readable bytes.
		/// </summary>
		int FindFirstNewLine(IntPtr data, int length, System.Exception e)
		{
			int nPos = -1;
			for( int i = 0; i < length; i++ )
			{
				if( Marshal.ReadByte(data, i) == '\n' )
				{
					nPos = i;
					break;
				}
			}
			return nPos;
		}

		/// <summary>
		/// Scans backwards from the last byte and returns the offset of the final newline, or -1.
		/// For "ab\ncd\n" with length 6 it returns 5.
		/// </summary>
		int FindLastNewLine(IntPtr data, int length, System.Exception e1, System.Exception e2)
		{
			int nPos = -1;
			for( int i = length - 1; i >= 0; i-- )
			{
				if( Marshal.ReadByte(data, i) == '\n' )
				{
					nPos = i;
					break;
				}
			}
			return nPos;
		}

		/// <summary>
		/// Copies length unmanaged bytes into a new array. When dotStuffed is set, it drops the
		/// first dot of each ".." that directly follows a newline in the buffer; a lone dot after a
		/// newline is kept.
		/// </summary>
		byte[] ReadResponseBytes(IntPtr data, int length)
		{
			byte[] buffer = new byte[length];
			Marshal.Copy(data, buffer, 0, buffer.Length);

			if( dotStuffed == false )
			{
				return buffer;
			}

			// count the bytes left after removing the stuffed dots
			int nSize = 0;
			// The first pass only measures the output, so a buffer with no stuffed dots is
			// returned as copied without a second allocation.
			int nRead = 0;
			while( nRead < length )
			{
				byte ch = buffer[nRead++];
				nSize++;
				// The bound keeps both dots inside the buffer. Example: "a\n..b" (5 bytes) counts
				// 'a' and the newline, skips one dot, then counts ".b", for 4 bytes.
				if( ch == '\n' && nRead <= length - 2 && buffer[nRead] == '.' && buffer[nRead + 1] == '.' )
				{
					nRead++;
				}
			}

			if( nSize == length )
			{
				return buffer;
			}

			// The second pass repeats the same walk while writing each kept byte. Both passes must
			// share one skip rule, or the writes overrun or underfill the sized array.
			byte[] result = new byte[nSize];
			nSize = 0;
			nRead = 0;
			while( nRead < length )
			{
				byte ch = buffer[nRead++];
				result[nSize++] = ch;
				if( ch == '\n' && nRead <= length - 2 && buffer[nRead] == '.' && buffer[nRead + 1] == '.' )
				{
					nRead++;
				}
			}

			return result;
		}
	}
}
