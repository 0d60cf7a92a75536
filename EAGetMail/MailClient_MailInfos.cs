/*
 * Lists, counts and searches the messages of the current folder over IMAP4, POP3, Exchange EWS or
 * Exchange WebDAV, and turns an IMAP envelope into a minimal RFC 822 header. Most IMAP paths first
 * send a tagged SELECT for the folder and check for OK. They then send a UID SEARCH or FETCH and
 * scan each untagged reply line up to the tagged completion line, copying UID, RFC822.SIZE, FLAGS
 * and ENVELOPE items into MailInfo objects. LoadImapMailInfos fills the shared mailInfos list and
 * sets folderSelected, which RefreshMailInfos clears; its NewOnly and ReadOnly options, like
 * SearchMailInfos, go through SearchMail. Counting picks STAT, SELECT EXISTS, an EWS GetFolder
 * call or a WebDAV SEARCH by protocol.
 */
#region Using directives

using System;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections;

#endregion

namespace EAGetMail
{
	/// <summary>
	/// The client to access email accounts.
	/// </summary>
	public sealed partial class MailClient
	{
		/// <summary>
		/// It can search the mail by searching conditions.
		/// </summary>
		/// <param name="condition">Mailbox searching condition. For example: "UNSEEN"  </param>
		/// <returns>return the mail MailInfo array</returns>
        public MailInfo[] SearchMail(string condition)
        {
            // Only IMAP reaches the body: POP3, EWS and WebDAV are rejected first with a
            // MailServerException built from a fixed message.
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                throw new MailServerException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }

            if (m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                throw new MailServerException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }

            // IMAP tags are "A" plus the next command number padded to four digits, so number 7
            // gives "A0007"; ReadResponse and the loops below use this tag to find where the reply
            // ends.
            string command = String.Format("A{0}", NextCommandNumber().ToString("d4"));

            string mailbox = folderName;

            // When escapeBackslashes is set, each backslash in the folder name is doubled before
            // it goes inside the quoted SELECT argument, so a name a\b is sent as "a\\b".
            if (escapeBackslashes)
            {
                m_previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailbox.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailbox);
            }
            Send(m_previousCommand);

            string response = "";
            string responseText = "";

            // ReadResponse gets the tag of this command; response holds the status word and
            // responseText the collected reply text, which is searched below.
            ReadResponse(command, ref response, ref responseText);

            // Only the first two characters are compared, case-insensitively, so any status
            // starting with OK passes and NO or BAD throws with the server text.
            if (String.Compare(response, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", responseText);
            }

            command = String.Format("A{0}", NextCommandNumber().ToString("d4"));

            // The condition is inserted as given, so the caller supplies valid IMAP search keys
            // such as "UNSEEN"; UID SEARCH makes the server answer with UIDs, not sequence
            // numbers.
            m_previousCommand = String.Format("{0} UID SEARCH {1}\r\n", command, condition);
            Send(m_previousCommand);

            response = "";
            responseText = "";

            ReadResponse(command, ref response, ref responseText);

            if (String.Compare(response, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", responseText);
            }

            // The reply text is walked line by line; cb is moved past each line by that line's
            // length once it has been handled.
            ByteCursor cb = (ByteCursor)responseText;
            string sLine = "";
            int num = 1;
            string strOut = "";
            while (ReadFirstLine(cb, ref sLine))
            {
                // The tagged completion line (for example "A0008 OK ...") ends the scan, since
                // untagged result lines come before it.
                if (String.Compare(sLine, 0, command, 0, command.Length, true) == 0)
                {
                    break;
                }

                // The search runs on an upper-cased copy, so "search" or "Search" in the reply is
                // found too.
                ByteCursor tmp = (ByteCursor)sLine.ToUpper();
                tmp = ByteCursor.FindSequence(tmp, "SEARCH ");
                if (tmp == null)
                {
                    // Lines without a SEARCH keyword, such as untagged status lines, are stepped
                    // over and add nothing to the result.
                    cb = ByteCursor.Advance(cb, sLine.Length);
                    continue;
                }
                tmp = ByteCursor.Advance(tmp, "SEARCH ".Length);
                // Spaces, tabs and an opening parenthesis after the keyword are skipped so the
                // collected text starts at the first UID.
                for (; tmp.CurrentByte == ' ' || tmp.CurrentByte == '\t' || tmp.CurrentByte == '('; tmp = ByteCursor.Next(tmp))
                {

                }

                // The UIDs of every SEARCH line are appended to strOut; for "* SEARCH 3 5 9" this
                // adds "3 5 9" plus whatever line ending ReadFirstLine leaves on the line.
                strOut += tmp.ToString();
                cb = ByteCursor.Advance(cb, sLine.Length);
            }        

            ArrayList ar = new ArrayList();

            // With imap4UidOnly no FETCH follows: each UID from the search becomes a MailInfo with
            // only UIDL and Index set.
            if (imap4UidOnly)
            {
                // Splitting on spaces, CR and LF leaves empty pieces between joined lines; the
                // length check below drops them.
                string[] sUIDs = strOut.Split(" \r\n".ToCharArray());
                int uCount = 0;

                for (int i = 0; i < sUIDs.Length; i++)
                {
                    string sTmp = sUIDs[i].Trim();
                    if (sTmp.Length <= 0)
                    {
                        continue;
                    }

                    MailInfo miTmp = new MailInfo();
                    miTmp.UIDL = sTmp;
                    // Index here counts from 0 in search order, whereas the FETCH path below
                    // numbers its entries from 1.
                    miTmp.Index = uCount;

                    uCount++;
                    ar.Add(miTmp);
                }
                int count = ar.Count;
                MailInfo[] mis = new MailInfo[count];
                for (int i = 0; i < count; i++)
                {
                    mis[i] = ar[i] as MailInfo;
                }
                return mis;
            }

            // Outer line endings, parentheses, spaces and tabs are stripped so the UID list can be
            // cut on single spaces.
            strOut = strOut.Trim("\r\n() \t".ToCharArray());
            ArrayList ResponseLines = new ArrayList();

            // The UID list is cut into chunks of a little over 4096 characters so that each UID
            // FETCH command line stays bounded.
            int nMaxLen = 4096; // Max Length per line
            while (strOut.Length > nMaxLen)
            {
                // Each cut is made at the first space found from index 4096 onward, so a UID is
                // never split; for 5000 characters of UIDs the first chunk ends at that space and
                // the rest goes on.
                int nLastIndex = strOut.IndexOf(" ", nMaxLen);
                if (nLastIndex < 0)
                {
                    break;
                }

                string sUID = strOut.Substring(0, nLastIndex).Trim();
                strOut = strOut.Substring(nLastIndex + 1).Trim();
                if (sUID.Length > 0)
                {
                    ResponseLines.Add(sUID);
                }
            }
            // Whatever remains after the cuts, possibly the whole list or an empty string, is
            // added as the last chunk; empty chunks are skipped in the loop below.
            ResponseLines.Add(strOut);

            // Get detail info
            for (int i = 0; i < ResponseLines.Count; i++)
            {
                strOut = ResponseLines[i] as string;
                if (strOut.Length <= 0)
                {
                    continue;
                }

                // Spaces become commas to form an IMAP UID set, so "3 5 9" is fetched as "3,5,9".
                strOut = strOut.Replace(" ", ",");
                command = String.Format("A{0}", NextCommandNumber().ToString("d4"));

                // One UID FETCH per chunk asks for the UID, size and flags of just those messages;
                // each uses a new tag that ends its own reply scan.
                m_previousCommand = String.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", command, strOut);
                Send(m_previousCommand);

                ReadResponse(command, ref response, ref responseText);

                if (String.Compare(response, 0, "OK", 0, "OK".Length, true) != 0)
                {
                    throw new MailServerException("0", responseText);
                }

                cb = (ByteCursor)responseText;
                sLine = "";
                // num is reset for each chunk, so Index restarts at 1 for the messages of every
                // chunk.
                num = 1;
                while (ReadFirstLine(cb, ref sLine))
                {
                    if (String.Compare(sLine, 0, command, 0, command.Length, true) == 0)
                    {
                        break;
                    }

                    // The FETCH keyword is searched in an upper-cased copy; lines without it, such
                    // as continuation text, are stepped over.
                    ByteCursor tmp = (ByteCursor)sLine.ToUpper();
                    tmp = ByteCursor.FindSequence(tmp, "FETCH ");
                    if (tmp == null)
                    {
                        cb = ByteCursor.Advance(cb, sLine.Length);
                        continue;
                    }
                    tmp = ByteCursor.Advance(tmp, "FETCH ".Length);
                    for (; tmp.CurrentByte == ' ' || tmp.CurrentByte == '\t' || tmp.CurrentByte == '('; tmp = ByteCursor.Next(tmp))
                    {
                        
                    }

                    MailInfo miTmp = new MailInfo();
                    // Each item is looked up anywhere after FETCH in the same line, so the order
                    // in which the server lists UID, RFC822.SIZE and FLAGS does not matter.
                    ByteCursor sTmp = ByteCursor.FindSequence(tmp, "UID ");

                    if (sTmp != null)
                    {
                        sTmp = ByteCursor.Advance(sTmp, "UID ".Length);
                        // The value ends at the next space or closing parenthesis; if neither
                        // follows, the rest of the line is taken and then trimmed of spaces,
                        // parentheses and tabs.
                        ByteCursor index = sTmp.IndexOfAny(" )");
                        string val;
                        if (index != null)
                        {
                            val = sTmp.ToString(ByteCursor.Distance(index, sTmp));
                        }
                        else
                        {
                            val = sTmp.ToString();
                        }
                        val = val.Trim(" )\t".ToCharArray());
                        miTmp.UIDL = val;
                    }

                    sTmp = ByteCursor.FindSequence(tmp, "RFC822.SIZE ");
                    if (sTmp != null)
                    {
                        sTmp = ByteCursor.Advance(sTmp, "RFC822.SIZE ".Length);
                        ByteCursor index = sTmp.IndexOfAny(" )");
                        string val;
                        if (index != null)
                        {
                            val = sTmp.ToString(ByteCursor.Distance(index, sTmp));
                        }
                        else
                        {
                            val = sTmp.ToString();
                        }
                        val = val.Trim(" )\t".ToCharArray());
                        // A size that does not parse as an int leaves Size at the value MailInfo
                        // already has, and no error is raised.
                        try
                        {
                            miTmp.Size = int.Parse(val);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    sTmp = ByteCursor.FindSequence(tmp, "FLAGS ");
                    if (sTmp != null)
                    {
                        sTmp = ByteCursor.Advance(sTmp, "FLAGS ".Length);
                        // The flag list runs up to the first ')' after "FLAGS "; without one,
                        // m_imap4flags is not set from this line.
                        ByteCursor index = sTmp.IndexOf(')');
                        if (index != null)
                        {
                            // The text is taken from the original sLine at the cursor position
                            // found in the upper-cased copy, so flags keep their case, and it is
                            // rewrapped as "(\Seen \Deleted)".
                            string flags = sLine.Substring(sTmp.Index, ByteCursor.Distance(index, sTmp)).Trim("()".ToCharArray());
                            miTmp.m_imap4flags = String.Format("({0})", flags);
                        }
                    }
                    // Read and Deleted come from case-insensitive checks for the \SEEN and
                    // \DELETED system flags in the stored flag string.
                    miTmp.Read = miTmp.m_imap4flags.ToUpper().IndexOf("\\SEEN") != -1;
                    miTmp.Deleted = miTmp.m_imap4flags.ToUpper().IndexOf("\\DELETED") != -1;
                    miTmp.Index = num;
                    num++;

                    ar.Add(miTmp);

                    cb = ByteCursor.Advance(cb, sLine.Length);
                }
            }

            int count2 = ar.Count;
            MailInfo[] mis2 = new MailInfo[count2];
            for (int i = 0; i < count2; i++)
            {
                mis2[i] = ar[i] as MailInfo;
            }

            return mis2;
        }

		/// <summary>
		/// Get the mailbox of the current folder from the last checking
		/// </summary>
		/// <returns>MailInfo array</returns>
        public MailInfo[] GetMailInfos()
        {
            // Once m_conversation passes 4 MB (4 * 1024 * 1024 characters) it is emptied and a
            // single note line is written in its place, so the log cannot grow without limit
            // across calls.
            if (m_conversation.Length > 4 * 1024 * 1024) // 4 MB
            {
                m_conversation.Remove(0, m_conversation.Length);
                m_conversation.Append("Too many content in Conversation (more than 4MB), clear now.\r\n");
            }
            // InIdle is cleared before RefreshMailList runs; the returned array is built from
            // mailInfos as it stands afterwards.
            InIdle = false;
            RefreshMailList(null, null, false);
            int count = mailInfos.Count;
            MailInfo[] mis = new MailInfo[count];
            for (int i = 0; i < count; i++)
            {
                mis[i] = mailInfos[i] as MailInfo;
            }
            return mis;
        }
        public MailInfo[] u_GetMailInfos()
        {
            // The list is cleared first and then refilled by LoadImapMailInfos, so this works on
            // IMAP4 only and throws for other protocols.
            mailInfos.Clear();
            LoadImapMailInfos();

            int count = mailInfos.Count;
            MailInfo[] mis = new MailInfo[count];
            for (int i = 0; i < count; i++)
            {
                mis[i] = mailInfos[i] as MailInfo;
            }
            return mis;
        }	

		/// <summary>
		/// Loads the mail list of the current folder by IMAP4 only.
		/// </summary>
        private void LoadImapMailInfos()
        {
            // Only ServerProtocol.Imap4 passes; every other protocol gets a plain Exception.
            if (m_server.Protocol != ServerProtocol.Imap4)
            {
                throw new Exception("POP3, WebDAV, EWS do not support this method!");
            }


            string command = String.Format("A{0}", NextCommandNumber().ToString("d4"));

            string mailbox = folderName;

            if (escapeBackslashes)
            {
                m_previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailbox.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailbox);
            }

            Send(m_previousCommand);

            string response = "";
            string responseText = "";

            ReadResponse(command, ref response, ref responseText);

            if (String.Compare(response, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", responseText);
            }

            string responseTextUpper = responseText.ToUpper();

            // An untagged " 0 EXISTS" line marks an empty folder: no FETCH is sent, mailInfos
            // stays as it was and the folder counts as loaded.
            if (responseTextUpper.IndexOf(" 0 EXISTS\r\n") != -1)
            {
                folderSelected = true;
                return;
            }

            command = String.Format("A{0}", NextCommandNumber().ToString("d4"));
            // The default request fetches every message (1:*) with UID, size, flags and envelope;
            // imap4UidOnly narrows it to just the UID.
            m_previousCommand = String.Format("{0} FETCH 1:* (UID RFC822.SIZE FLAGS ENVELOPE)\r\n", command);

            if (imap4UidOnly)
            {
                m_previousCommand = String.Format("{0} FETCH 1:* (UID)\r\n", command);
            }

            // NewOnly and ReadOnly replace the FETCH with a SearchMail call using "ALL UNSEEN" or
            // "ALL SEEN"; the FETCH text built above is then not sent, and these paths return
            // without setting folderSelected.
            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
            {
                mailInfos.Clear();
                MailInfo[] mis = SearchMail("ALL UNSEEN");
                int count = mis.Length;
                for (int i = 0; i < count; i++)
                {
                    mailInfos.Add(mis[i]);
                }
                return;
            }

            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
            {
                mailInfos.Clear();
                MailInfo[] mis = SearchMail("ALL SEEN");
                int count = mis.Length;
                for (int i = 0; i < count; i++)
                {
                    mailInfos.Add(mis[i]);
                }
                return;
            }

            // SeqRange fetches by sequence numbers as given in getMailInfosParam.SeqRange;
            // UIDRange is only used when SeqRange is not set, and sends UID FETCH instead.
            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.SeqRange) == GetMailInfosOptionType.SeqRange)
            {
                m_previousCommand = String.Format("{0} FETCH {1} (UID RFC822.SIZE FLAGS ENVELOPE)\r\n", command, getMailInfosParam.SeqRange);
                if (imap4UidOnly)
                {
                    m_previousCommand = String.Format("{0} FETCH {1} (UID)\r\n", command, getMailInfosParam.SeqRange);
                }
            }
            else if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.UIDRange) == GetMailInfosOptionType.UIDRange)
            {
                m_previousCommand = String.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS ENVELOPE)\r\n", command, getMailInfosParam.UIDRange);
                if (imap4UidOnly)
                {
                    m_previousCommand = String.Format("{0} UID FETCH {1} (UID)\r\n", command, getMailInfosParam.UIDRange);
                }
            }

            Send(m_previousCommand);

            ReadResponse(command, ref response, ref responseText);

            if (String.Compare(response, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", responseText);
            }

            // The reply is scanned the same way as in SearchMail: every untagged FETCH line
            // becomes one MailInfo, and the scan stops at this command's tagged line.
            ByteCursor cb = (ByteCursor)responseText;

            string sLine = "";
            int num = 1;
            while (ReadFirstLine(cb, ref sLine))
            {
                if (String.Compare(sLine, 0, command, 0, command.Length, true) == 0)
                {
                    break;
                }

                ByteCursor tmp = (ByteCursor)sLine.ToUpper();
                tmp = ByteCursor.FindSequence(tmp, "FETCH ");
                if (tmp == null)
                {
                    cb = ByteCursor.Advance(cb, sLine.Length);
                    continue;
                }
                tmp = ByteCursor.Advance(tmp, "FETCH ".Length);
                for (; tmp.CurrentByte == ' ' || tmp.CurrentByte == '\t' || tmp.CurrentByte == '('; tmp = ByteCursor.Next(tmp))
                {

                }

                MailInfo miTmp = new MailInfo();
                ByteCursor sTmp = ByteCursor.FindSequence(tmp, "UID ");

                if (sTmp != null)
                {
                    sTmp = ByteCursor.Advance(sTmp, "UID ".Length);
                    ByteCursor index = sTmp.IndexOfAny(" )");
                    string val;
                    if (index != null)
                    {
                        val = sTmp.ToString(ByteCursor.Distance(index, sTmp));
                    }
                    else
                    {
                        val = sTmp.ToString();
                    }
                    val = val.Trim(" )\t".ToCharArray());
                    miTmp.UIDL = val;
                }

                sTmp = ByteCursor.FindSequence(tmp, "RFC822.SIZE ");
                if (sTmp != null)
                {
                    sTmp = ByteCursor.Advance(sTmp, "RFC822.SIZE ".Length);
                    ByteCursor index = sTmp.IndexOfAny(" )");
                    string val;
                    if (index != null)
                    {
                        val = sTmp.ToString(ByteCursor.Distance(index, sTmp));
                    }
                    else
                    {
                        val = sTmp.ToString();
                    }
                    val = val.Trim(" )\t".ToCharArray());
                    try
                    {
                        miTmp.Size = int.Parse(val);
                    }
                    catch (Exception)
                    {
                    }
                }

                sTmp = ByteCursor.FindSequence(tmp, "FLAGS ");
                if (sTmp != null)
                {
                    sTmp = ByteCursor.Advance(sTmp, "FLAGS ".Length);
                    ByteCursor index = sTmp.IndexOf(')');
                    if (index != null)
                    {
                        string flags = sLine.Substring(sTmp.Index, ByteCursor.Distance(index, sTmp)).Trim("()".ToCharArray());
                        miTmp.m_imap4flags = String.Format("({0})", flags);
                    }
                }

                // Flags are checked in upper case; Read and Deleted are only set to true here,
                // never cleared.
                string sFlags = miTmp.m_imap4flags.ToUpper();

                if (sFlags.IndexOf("\\SEEN") != -1)
                {
                    miTmp.Read = true;
                }

                if (sFlags.IndexOf("\\DELETED") != -1)
                {
                    miTmp.Deleted = true;
                }

                // ENVELOPE is taken as the rest of the line after the keyword, and SplitArguments
                // is used to keep just its first item in Envelope.
                sTmp = ByteCursor.FindSequence(tmp, "ENVELOPE ");
                if (sTmp != null)
                {
                    sTmp = ByteCursor.Advance(sTmp, "ENVELOPE ".Length);
                    string envelope = sLine.Substring(sTmp.Index).Trim("\r\n \t".ToCharArray());
                    string[] envelopes = SplitArguments(envelope);
                    if (envelopes.Length > 0)
                    {
                        miTmp.Envelope = envelopes[0];
                    }
                }

                // Index numbers the fetched messages from 1 in reply order and is appended with
                // them to mailInfos.
                miTmp.Index = num;
                num++;

                mailInfos.Add(miTmp);

                cb = ByteCursor.Advance(cb, sLine.Length);
            }
            // folderSelected marks the list as loaded; RefreshMailInfos and RefreshFolderUID set
            // it back to false.
            folderSelected = true;
        }


		/// <summary>
		/// Create a fake RFC822 header
		/// </summary>
		/// <param name="Envelope">Imap4 Envelope</param>
		/// <returns>Return the bytes of fake header</returns>
        public static byte[] EnvelopeToMailData(string Envelope)
        {
            // The outer parentheses and white space are trimmed before SplitArguments, so its
            // items are the envelope fields themselves.
            string strEnvelope = Envelope.Trim("() \t\r\n".ToCharArray());

            string[] envelopes = SplitArguments(strEnvelope);

            // Fewer than 10 fields is rejected; the fields are read in IMAP envelope order: date,
            // subject, from, sender, reply-to, to, cc, bcc, in-reply-to, message-id.
            if (envelopes.Length < 10)
            {
                throw new Exception("Invalid Envelope String!");
            }

            // Plain string fields only lose their surrounding double quotes; NIL values are left
            // as they are and filtered out when the header is built.
            string sDate = envelopes[0].Trim("\"".ToCharArray());
            string sSubject = envelopes[1].Trim("\"".ToCharArray());
            // From, Sender and Reply-To keep only their first address, while To, Cc and Bcc keep
            // all of them.
            string sFrom = ParseAddressField(envelopes[2], true);
            string sSender = ParseAddressField(envelopes[3], true);
            string sReply = ParseAddressField(envelopes[4], true);
            string sTo = ParseAddressField(envelopes[5], false);
            string sCc = ParseAddressField(envelopes[6], false);
            string sBcc = ParseAddressField(envelopes[7], false);
            string sInReplyTo = envelopes[8].Trim("\"".ToCharArray());
            string sMessageID = envelopes[9].Trim("\"".ToCharArray());
            StringBuilder sbHeader = new StringBuilder();

            // Each header line is written only when its value is non-empty and not NIL (compared
            // case-insensitively), so absent fields leave no empty header.
            if (sDate.Length > 0 && String.Compare(sDate, "NIL", true) != 0)
            {
                sbHeader.Append("Date: ");
                sbHeader.Append(sDate);
                sbHeader.Append("\r\n");
            }

            if (sSubject.Length > 0 && String.Compare(sSubject, "NIL", true) != 0)
            {
                sbHeader.Append("Subject: ");
                sbHeader.Append(sSubject);
                sbHeader.Append("\r\n");
            }

            if (sFrom.Length > 0 && String.Compare(sFrom, "NIL", true) != 0)
            {
                sbHeader.Append("From: ");
                sbHeader.Append(sFrom);
                sbHeader.Append("\r\n");
            }

            if (sSender.Length > 0 && String.Compare(sSender, "NIL", true) != 0)
            {
                sbHeader.Append("Sender: ");
                sbHeader.Append(sSender);
                sbHeader.Append("\r\n");
            }

            if (sReply.Length > 0 && String.Compare(sReply, "NIL", true) != 0)
            {
                sbHeader.Append("Reply-To: ");
                sbHeader.Append(sReply);
                sbHeader.Append("\r\n");
            }

            if (sTo.Length > 0 && String.Compare(sTo, "NIL", true) != 0)
            {
                sbHeader.Append("To: ");
                sbHeader.Append(sTo);
                sbHeader.Append("\r\n");
            }

            if (sCc.Length > 0 && String.Compare(sCc, "NIL", true) != 0)
            {
                sbHeader.Append("Cc: ");
                sbHeader.Append(sCc);
                sbHeader.Append("\r\n");
            }

            if (sBcc.Length > 0 && String.Compare(sBcc, "NIL", true) != 0)
            {
                sbHeader.Append("Bcc: ");
                sbHeader.Append(sBcc);
                sbHeader.Append("\r\n");
            }

            if (sInReplyTo.Length > 0 && String.Compare(sInReplyTo, "NIL", true) != 0)
            {
                sbHeader.Append("In-Reply-To: ");
                sbHeader.Append(sInReplyTo);
                sbHeader.Append("\r\n");
            }

            if (sMessageID.Length > 0 && String.Compare(sMessageID, "NIL", true) != 0)
            {
                sbHeader.Append("Message-ID: ");
                sbHeader.Append(sMessageID);
                sbHeader.Append("\r\n");
            }

            // A MIME-Version line is always added, and the extra CRLF ends the header block so the
            // bytes parse as a message with an empty body.
            sbHeader.Append("MIME-Version: 1.0\r\n\r\n");

            // The header text is encoded as UTF-8; values are copied as received, with no further
            // decoding.
            return Encoding.UTF8.GetBytes(sbHeader.ToString());
        }

        /// <summary>
        /// Turns one envelope address field into header text: an empty field comes back empty, and
        /// bOnlyOne limits the result to the first address.
        /// </summary>
        private static string ParseAddressField(string s, bool bOnlyOne)
        {
            string strAddress = s.Trim(" \t".ToCharArray());
            if (strAddress.Length == 0)
            {
                return strAddress;
            }

            ByteCursor buf = (ByteCursor)strAddress;

            // For a list written as "((...)(...))", the outer parenthesis is skipped together with
            // the spaces and tabs after it.
            if (buf.CurrentByte == '(')
            {
                buf = ByteCursor.Next(buf);
                while (!buf.IsAtEnd)
                {
                    if (buf.CurrentByte == ' ' || buf.CurrentByte == '\t')
                    {
                        buf = ByteCursor.Next(buf);
                    }
                    else if (buf.CurrentByte == '(')
                    {
                        // When a second '(' follows, the text from there up to the last ')' is
                        // kept, so "((a)(b))" becomes "(a)(b)" and each inner list becomes one
                        // argument below.
                        strAddress = strAddress.Substring(buf.Index);
                        int pos = strAddress.LastIndexOf(")");
                        if (pos == -1)
                        {
                            break;
                        }
                        strAddress = strAddress.Substring(0, pos);
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // If SplitArguments yields nothing, the trimmed text is returned as it is, so a bare
            // NIL reaches the caller and is dropped there by the NIL check.
            string[] strAddresses = SplitArguments(strAddress);

            if (strAddresses.Length == 0)
            {
                return strAddress;
            }

            // Only the first entry is formatted; if that one is NIL or incomplete, the result is
            // empty.
            if (bOnlyOne)
            {
                return FormatAddress(strAddresses[0]);
            }

            StringBuilder sbAddress = new StringBuilder();

            // convert one by one
            for (int i = 0; i < strAddresses.Length; i++)
            {
                string one_address = FormatAddress(strAddresses[i]);
                if (one_address.Length > 0)
                {
                    sbAddress.Append(one_address);
                    sbAddress.Append(",\r\n\t");
                }
            }

            // Each address is followed by ",\r\n\t", which folds the header onto continuation
            // lines; the trailing separator is trimmed off the end.
            return sbAddress.ToString().Trim(",\r\n\t".ToCharArray());
        }

        /// <summary>
        /// Formats one IMAP address list of name, route, mailbox and host; the second item is not
        /// used.
        /// </summary>
        private static string FormatAddress(string adr)
        {
            string add = adr.Trim("() \t".ToCharArray());
            if (String.Compare(add, "NIL", true) == 0)
            {
                return "";
            }
            string[] sAddress = SplitArguments(add);

            // Entries with fewer than four items, or whose fourth item is NIL, give an empty
            // string, which callers skip.
            if (sAddress.Length < 4)
            {
                return "";
            }
            string name = sAddress[0].Trim("\"".ToCharArray());
            string host = sAddress[2].Trim("\"".ToCharArray());
            string domain = sAddress[3].Trim("\"".ToCharArray());
            if (String.Compare(domain, "NIL", true) == 0)
            {
                return "";
            }
            if (String.Compare(name, "NIL", true) == 0)
            {
                name = "";
            }

            string address;
            if (name.Length > 0)
            {
                // With a name, ("N" NIL "m" "h") becomes "N" <m@h>; a NIL or empty name gives just
                // <m@h>.
                address = String.Format("\"{0}\" <{1}@{2}>", name, host, domain);
            }
            else
            {
                address = String.Format("<{0}@{1}>", host, domain);
            }
            return address;
        }


		/// <summary>
		/// Discards the cache and forces the API server to query the mailbox from mail server next time.
		/// </summary>
        public void RefreshMailInfos()
        {
            // Only the flag is cleared; the next listing goes back to the server instead of
            // reusing the loaded list.
            folderSelected = false;
        }

        private int GetPop3MailCount()
        {
            string response = "";

            string responseMsg = "";

            // STAT is sent with an empty tag, since POP3 replies are untagged; a reply whose first
            // character is not '+' is treated as an error.
            m_previousCommand = String.Format("STAT\r\n");
            Send(m_previousCommand);
            ReadResponse("", ref response, ref responseMsg);

            if (response[0] != '+')
            {
                throw new MailServerException("0", responseMsg);
            }

            string sMailCount = responseMsg;

            // The count is the first whitespace-separated token after the status word: for "+OK 2
            // 320" the text after the first space is "2 320" and the next space cuts it to "2".
            int pos = sMailCount.IndexOfAny(" \t".ToCharArray());

            if (pos == -1)
            {
                throw new MailServerException("0", responseMsg);
            }

            sMailCount = sMailCount.Substring(pos).Trim(" \t".ToCharArray());

            pos = sMailCount.IndexOfAny(" \t".ToCharArray());

            if (pos == -1)
            {
                throw new MailServerException("0", responseMsg);
            }

            sMailCount = sMailCount.Substring(0, pos).Trim(" \t".ToCharArray());

            // int.Parse throws if the token is not a number.
            return int.Parse(sMailCount);
        }

        /// <summary>
        /// Asks Exchange Web Services for the current folder through a GetFolder SOAP request and
        /// returns the folder's TotalCount.
        /// </summary>
        private int GetEwsMailCount()
        {
            MailServer ms = m_server.Copy();
            string url = BuildServiceUrl(ms);

            string szTarget = "";
            // "inbox" (any case) is addressed as the distinguished inbox folder, with the Alias
            // address added as its mailbox when one is set; any other folderName is sent as a
            // folder id.
            if (String.Compare(folderName, "inbox", true) == 0)
            {
                m_server = ms.Copy();
                if (ms.Alias.Length > 0)
                {
                    szTarget += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\">";
                    szTarget += String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", ms.Alias);
                    szTarget += "</t:DistinguishedFolderId></FolderIds>";
                }
                else
                {
                    szTarget += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\" />";
                    szTarget += "</FolderIds>";
                }
                
            }
            else
            {
                szTarget = String.Format("<FolderIds><t:FolderId Id=\"{0}\"/></FolderIds>", folderName);
            }

            string msg = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                     "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                     "xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">" +
                     "<soap:Header>" +
                     "<t:RequestServerVersion Version=\"Exchange2007_SP1\"/>" +
                     "</soap:Header>" +
                     "<soap:Body>" +
                     "<GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">" +
                     "<FolderShape>" +
                     "<t:BaseShape>Default</t:BaseShape>" +
                     "</FolderShape>" +
                     szTarget +
                     "</GetFolder>" +
                     "</soap:Body>" +
                     "</soap:Envelope>";

            byte[] data = Encoding.UTF8.GetBytes(msg);
            // The request is sent with the copied server's user and password, and the reply is
            // parsed as XML with the SOAP, types and messages namespaces registered.
            string resp = SendSoapRequest(url, ms.User, ms.Password, data);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(resp);

            System.Xml.XmlNamespaceManager xmlNsManager = new System.Xml.XmlNamespaceManager(doc.NameTable);
            xmlNsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlNsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlNsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            System.Xml.XmlNode docNode = doc.DocumentElement;
            System.Xml.XmlNode errorNode = docNode.SelectSingleNode(BuildResponsePath("GetFolder", "m:ResponseCode"), xmlNsManager);
            // A missing ResponseCode counts as NoError; any other code throws a
            // MailServerException with the server's MessageText, or "Server Error" if there is
            // none.
            string Response = "NoError";
            if (errorNode != null)
            {
                Response = errorNode.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(Response, 0, "NoError", 0, "NoError".Length, true) != 0)
            {
                errorNode = docNode.SelectSingleNode(BuildResponsePath("GetFolder", "m:MessageText"), xmlNsManager);
                string fault_message = "Server Error";
                if (errorNode != null)
                {
                    fault_message = errorNode.InnerText;
                }

                throw new MailServerException(Response, fault_message);
            }

            // TotalCount is read from the first folder in the reply, trimmed of white space, and
            // parsed as the count.
            string total = docNode.SelectSingleNode(BuildResponsePath("GetFolder", "m:Folders/t:Folder/t:TotalCount"), xmlNsManager).InnerText.Trim(" \t\r\n".ToCharArray());
            
            return int.Parse(total);
        }

        /// <summary>
        /// Counts visible items in the current folder over WebDAV with a SQL-style SEARCH for
        /// DAV:visiblecount, grouped by DAV:isfolder.
        /// </summary>
        private int GetWebDavMailCount()
        {
            MailServer ms = m_server.Copy();
            string url = BuildOwaUrl(ms);
            string mbox = folderName;

            // folderName is placed between double quotes in the SQL text as given, without
            // escaping.
            string strData = "<?xml version=\"1.0\"?>" +
               "<D:searchrequest xmlns:D=\"DAV:\">" +
               "<D:sql>SELECT \"DAV:visiblecount\" FROM \"" + mbox + "\" " +
               " GROUP BY \"DAV:isfolder\" </D:sql>" +
               "</D:searchrequest>";

            WriteLog(strData);

            byte[] data = Encoding.UTF8.GetBytes(strData);
            string resp = SendRequest(url, "SEARCH", "text/xml", ms.User, ms.Password, data, null);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(resp);

            System.Xml.XmlNamespaceManager xmlNsManager = new System.Xml.XmlNamespaceManager(doc.NameTable);

            xmlNsManager.AddNamespace("a", "DAV:");
            xmlNsManager.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            xmlNsManager.AddNamespace("d", "urn:schemas:httpmail:");
            xmlNsManager.AddNamespace("e", "http://schemas.microsoft.com/mapi/proptag/");

            System.Xml.XmlNode docNode = doc.DocumentElement;
            // The first response whose status text contains "200" supplies the count; if no
            // response has one, the raw reply is thrown as the exception message.
            System.Xml.XmlNodeList nodes = docNode.SelectNodes("a:response", xmlNsManager);

            int count = nodes.Count;

            for (int i = 0; i < count; i++)
            {
                System.Xml.XmlNode node = nodes[i];
                string status = node.SelectSingleNode("a:propstat/a:status", xmlNsManager).InnerText;
                if (status.IndexOf("200") != -1)
                {
                    string total = node.SelectSingleNode("a:propstat/a:prop/a:visiblecount", xmlNsManager).InnerText;

                    return int.Parse(total);
                }
            }

            throw new Exception(resp);
        }

        /// <summary>
        /// Counts messages in the current folder by selecting it over IMAP and reading the number
        /// before " EXISTS" in the reply.
        /// </summary>
        private int GetImapMailCount()
        {
            string command = String.Format("A{0}", NextCommandNumber().ToString("d4"));

            string mailbox = folderName;

            if (escapeBackslashes)
            {
                m_previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailbox.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailbox);
            }

            Send(m_previousCommand);

            string response = "";
            string responseText = "";

            ReadResponse(command, ref response, ref responseText);

            if (String.Compare(response, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", responseText);
            }

            string sResponseUpperCase = responseText.ToUpper();
            // A reply with no EXISTS line counts as 0 messages rather than an error.
            int index = sResponseUpperCase.IndexOf(" EXISTS");

            if (index == -1)
            {
                return 0;
            }

            // The text before the first " EXISTS" is trimmed and its last space-separated word is
            // taken, so "* 12 EXISTS" gives 12.
            sResponseUpperCase = sResponseUpperCase.Substring(0, index).Trim();
            index = sResponseUpperCase.LastIndexOf(" ");
            if (index == -1)
            {
                return 0;
            }

            sResponseUpperCase = sResponseUpperCase.Substring(index).Trim();

            int mailCount = 0;

            // A word that does not parse leaves the count at 0.
            try
            {
                mailCount = int.Parse(sResponseUpperCase);
            }
            catch (Exception)
            {
            }

            return mailCount;
        }

		/// <summary>
		/// Queries the total mail count in the mailbox
		/// </summary>
		/// <returns>Return the mail count</returns>
        public int GetMailCount()
        {
            return u_GetMailCount();
        }
        /// <summary>
        /// Picks the count method by protocol; the default branch covers every protocol not listed,
        /// which is IMAP here.
        /// </summary>
        public int u_GetMailCount()
        {
            int count = 0;

            switch (m_server.Protocol)
            {
                case ServerProtocol.Pop3:
                    {
                        count = GetPop3MailCount();
                        break;
                    }
                case ServerProtocol.ExchangeEWS:
                    {
                        count = GetEwsMailCount();
                        break;
                    }
                case ServerProtocol.ExchangeWebDAV:
                    {
                        count = GetWebDavMailCount();
                        break;
                    }
                default:
                    {
                        count = GetImapMailCount();
                        break;
                    }
            }

            return count;
        }

		/// <summary>
		/// Refresh mailbox UIDVALIDITY information.
		/// </summary>
		/// <param name="oFolder">The Imap folder</param>
        public void RefreshFolderUID(Imap4Folder oFolder)
        {
            // Selects the given folder over IMAP and stores its UIDVALIDITY in oFolder.m_uid;
            // POP3, EWS and WebDAV are rejected.
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                throw new MailServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (m_server.Protocol == ServerProtocol.ExchangeEWS ||
                m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                throw new MailServerException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
            }

            string command = String.Format("A{0}", NextCommandNumber().ToString("d4"));

            // The folder path comes from oFolder and hides the folderName field inside this
            // method, so the field is left unchanged.
            string folderName = oFolder.ServerPath;

            if (escapeBackslashes)
            {
                m_previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, folderName.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, folderName);
            }

            Send(m_previousCommand);

            string response = "";
            string responseText = "";

            ReadResponse(command, ref response, ref responseText);

            if (String.Compare(response, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", responseText);
            }
            // The SELECT has changed the server's selected folder, so both folder flags are
            // cleared and the next listing or search selects again.
            folderSelected = false;
            folderSelected2 = false;

            string sResponseUpperCase = responseText.ToUpper();
            // The value after "UIDVALIDITY " runs to the next space, ']', ')', CR, LF or tab, so
            // "[UIDVALIDITY 42]" stores "42"; if either search fails, m_uid is left as it was.
            int index = sResponseUpperCase.IndexOf("UIDVALIDITY " );

            if (index == -1)
            {
                return;
            }

            sResponseUpperCase = sResponseUpperCase.Substring(index + "UIDVALIDITY ".Length).Trim();
            index = sResponseUpperCase.IndexOfAny(" ])\r\n\t".ToCharArray());
            if (index == -1)
            {
                return;
            }

            sResponseUpperCase = sResponseUpperCase.Substring(0, index);

            oFolder.m_uid = sResponseUpperCase;
        }

        /// <summary>
        /// Builds the IMAP search date form day-MON-year: day 5 of month 3 gives "5-MAR-" plus the
        /// year padded to four digits.
        /// </summary>
        private string FormatImapDate(DateTime dtDay)
        {
            string[] months = new string[12] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
            return String.Format("{0}-{1}-{2}", dtDay.Day, months[dtDay.Month - 1], dtDay.Year.ToString("d4"));
        }

        /// <summary>
        /// Turns getMailInfosParam into one IMAP search condition, runs it through SearchMail, and
        /// replaces the contents of mailInfos with the results.
        /// </summary>
        private void SearchMailInfos()
        {
            mailInfos.Clear();
            // Keys are joined with single spaces, and an IMAP search ANDs them, so each option
            // narrows the same "ALL" set.
            string command = "ALL ";

            // SeqRange wins over UIDRange, and NewOnly wins over ReadOnly, when both flags of a
            // pair are set.
            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.SeqRange) == GetMailInfosOptionType.SeqRange)
            {
                command += getMailInfosParam.SeqRange;
                command += " ";
            }
            else if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.UIDRange) == GetMailInfosOptionType.UIDRange)
            {
                command += String.Format("UID {0} ", getMailInfosParam.UIDRange);
            }

            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
            {
                command += "UNSEEN ";
            }
            else if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
            {
                command += "SEEN ";
            }

            if (getMailInfosParam.SenderContains.Length > 0)
            {
                // Backslashes and double quotes are escaped and CR/LF removed so the text stays
                // one quoted string on the command line; SUBJECT below does the same.
                command += String.Format("FROM \"{0}\" ", getMailInfosParam.SenderContains.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", ""));
            }

            if (getMailInfosParam.SubjectContains.Length > 0)
            {
                command += String.Format("SUBJECT \"{0}\" ", getMailInfosParam.SubjectContains.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", ""));
            }

            if ((getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange)
            {
                // SINCE is added only when above DateTime.MinValue and BEFORE only when below
                // DateTime.MaxValue, so leaving either at its extreme keeps that end of the range
                // open.
                if (getMailInfosParam.DateRange.SINCE > DateTime.MinValue)
                {
                    command += String.Format("SINCE {0} ", FormatImapDate(getMailInfosParam.DateRange.SINCE));
                }

                if (getMailInfosParam.DateRange.BEFORE < DateTime.MaxValue)
                {
                    command += String.Format("BEFORE {0} ", FormatImapDate(getMailInfosParam.DateRange.BEFORE));
                }
            }

            // The trailing space is removed; with no options set the condition is just "ALL", and
            // with NewOnly and a subject x it is ALL UNSEEN SUBJECT "x".
            command = command.TrimEnd();
            MailInfo[] mis = SearchMail(command);
            int count = mis.Length;
            for (int i = 0; i < count; i++)
            {
                mailInfos.Add(mis[i]);
            }
        }
    }
}
