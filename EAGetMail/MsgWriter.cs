/*
 * Reads a MSG compound file into editable fields and writes those fields back out as a new
 * compound file. Load opens the storage as root and fills subject, sender, recipients, preamble,
 * htmlBody and attachments. The write path treats the loaded root as a template: it overwrites
 * string streams and their size records, clones existing recipient and attachment sub-storages
 * once per item, and rebuilds the RTF body from htmlBody. GetMessageBytes, CreateTemplate and
 * CreateTestMessage each serialize root into an in-memory compound file. Load must run first,
 * since root is assigned only there.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices.ComTypes;

namespace EAGetMail
{
    /// <summary>
    /// Holds one message's fields together with the storage tree they came from; disposing the
    /// writer disposes that tree.
    /// </summary>
    internal class MsgWriter : IDisposable
    {
        /// <summary>
        /// Value compared against the flags word of the RtfCompressed header; DecodeRtf hands data
        /// carrying it to DecompressRtf.
        /// </summary>
        const uint FLAG_COMPRESSED = 0x75465A4C;
        /// <summary>
        /// Marks RTF stored as-is. WriteBody and CreateTemplate always write this flag, so this
        /// class never emits compressed RTF.
        /// </summary>
        const uint FLAG_UNCOMPRESSED = 0x414C454D;
        /// <summary>
        /// Set only by Dispose(true), which makes later Dispose calls do nothing.
        /// </summary>
        bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Written into both the sender and sent-representing properties; an empty Name makes both
        /// name properties fall back to Address.
        /// </summary>
        public MailAddress sender = new MailAddress("");
        /// <summary>
        /// The To, CC and BCC lists are appended to by ReadHeaderFields and turned into recipient
        /// storages, in that order, by WriteRecipients; neither Load overload clears them first.
        /// </summary>
        public MailAddressList toRecipients = new MailAddressList("");
        public MailAddressList ccRecipients = new MailAddressList("");
        public MailAddressList bccRecipients = new MailAddressList("");
        /// <summary>
        /// Attachment objects. ReadBody and ReadAttachments append MIME-formatted entries here, and
        /// WriteAttachments reads Name, Content and ContentID back from each.
        /// </summary>
        public ArrayList attachments = new ArrayList();
        /// <summary>
        /// Plain-text body, mapped to the Body property on both read and write.
        /// </summary>
        public string preamble = "";
        /// <summary>
        /// HTML body; WriteBody turns it into uncompressed RTF through ToRtfBytes rather than
        /// writing an HTML property.
        /// </summary>
        public string htmlBody = "";
        public string subject = "";
        /// <summary>
        /// Filled from the TransportMessageHeaders stream by ReadHeaderFields; UpdateHeader removes
        /// that property when writing.
        /// </summary>
        public string messageId = "";
        /// <summary>
        /// Storage tree opened by Load. Every read and write method dereferences it, so calling
        /// them before Load throws NullReferenceException.
        /// </summary>
        OleStorage root;

        /// <summary>
        /// Rewrites the root's subject and sender streams from the public fields. A property
        /// changes only if its stream exists; its record then gets the new stream size plus 2, so a
        /// stream that ends up 20 bytes long is recorded as 22. Properties absent from the template
        /// stay absent.
        /// </summary>
        private void UpdateHeader()
        {
            StreamEntry coll_item = null;
            // ele_coll is fetched once and its records are edited through it; Update and
            // CreateTemplate call root.SaveProperties after all such edits.
            PropertyCollection ele_coll = root.GetProperties();

            // Transport headers and the named property are removed rather than rewritten, so the
            // headers of the loaded message are not written back out.
            root.RemoveProperty(PropertyTag.TransportMessageHeaders);
            root.RemoveProperty(PropertyTag.NamedProperty2);

            // Removed as well, while the sent-representing name and address below are rewritten
            // from sender.
            root.RemoveProperty(PropertyTag.SentRepresentingEntryId);

            // Subject, ConversationTopic and NormalizedSubject all receive the same subject text.
            coll_item = root.FindByTag(PropertyTag.Subject); 
            if (coll_item != null)
            {
                coll_item.StringValue = subject;
                PropertyRecord ele = ele_coll.FindByTag(PropertyTag.Subject);
                if (ele != null)
                {
                    ele.SetInt(coll_item.Size + 2);
                }
            }

            coll_item = root.FindByTag(PropertyTag.ConversationTopic);
            if (coll_item != null)
            {
                coll_item.StringValue = subject;
                PropertyRecord ele = ele_coll.FindByTag(PropertyTag.ConversationTopic);
                if (ele != null)
                {
                    ele.SetInt(coll_item.Size + 2);
                }
            }


            coll_item = root.FindByTag(PropertyTag.NormalizedSubject);
            if (coll_item != null)
            {
                coll_item.StringValue = subject;
                PropertyRecord ele = ele_coll.FindByTag(PropertyTag.NormalizedSubject);
                if (ele != null)
                {
                    ele.SetInt(coll_item.Size + 2);
                }
            }

            coll_item = root.FindByTag(PropertyTag.SenderName);
            if (coll_item != null)
            {
                // The display name falls back to the address: a sender with Name "" and Address
                // "a@b" gets "a@b" here.
                coll_item.StringValue = sender.Name.Length == 0 ? sender.Address : sender.Name;
                PropertyRecord ele = ele_coll.FindByTag(PropertyTag.SenderName);
                if (ele != null)
                {
                    ele.SetInt(coll_item.Size + 2);
                }
            }

            coll_item = root.FindByTag(PropertyTag.SentRepresentingName);
            if (coll_item != null)
            {
                coll_item.StringValue = sender.Name.Length == 0 ? sender.Address : sender.Name;
                PropertyRecord ele = ele_coll.FindByTag(PropertyTag.SentRepresentingName);
                if (ele != null)
                {
                    ele.SetInt(coll_item.Size + 2);
                }
            }

            // Both address properties take sender.Address with no fallback, so an empty address
            // writes an empty string.
            coll_item = root.FindByTag(PropertyTag.SenderEmailAddress);
            if (coll_item != null)
            {
                coll_item.StringValue = sender.Address;
                PropertyRecord ele = ele_coll.FindByTag(PropertyTag.SenderEmailAddress);
                if (ele != null)
                {
                    ele.SetInt(coll_item.Size + 2);
                }
            }

            coll_item = root.FindByTag(PropertyTag.SentRepresentingEmailAddress);
            if (coll_item != null)
            {
                coll_item.StringValue = sender.Address;
                PropertyRecord ele = ele_coll.FindByTag(PropertyTag.SentRepresentingEmailAddress);
                if (ele != null)
                {
                    ele.SetInt(coll_item.Size + 2);
                }
            }
        }

        /// <summary>
        /// Builds one recipient sub-storage from prop_msg.Copy(). It fills the address and the
        /// three display-name streams, sets type, flags and row ID, then names the copy by recipID
        /// and adds it to root.
        /// </summary>
        private void AddRecipient(OleStorage prop_msg, MailAddress recip, int recipType, int recipID)
        {
            OleStorage prop_recip = prop_msg.Copy();

            PropertyCollection PropRecipMailRePicEle = prop_recip.GetProperties();

            // The email address and the address alias both take recip.Address.
            StreamEntry PropRecipMailReItem = prop_recip.FindByTag(PropertyTag.EmailAddress);
            PropertyRecord PropRecipPropertyCollectionEle1 = null;
            if (PropRecipMailReItem != null)
            {
                PropRecipMailReItem.StringValue = recip.Address;
                PropRecipPropertyCollectionEle1 = PropRecipMailRePicEle.FindByTag(PropertyTag.EmailAddress);
                if (PropRecipPropertyCollectionEle1 != null)
                {
                    PropRecipPropertyCollectionEle1.SetInt(PropRecipMailReItem.Size + 2);
                }
            }

            PropRecipMailReItem = prop_recip.FindByTag(PropertyTag.RecipientAddressAlias);
            PropertyRecord PropRecipPropertyCollectionEle2 = null;
            if (PropRecipMailReItem != null)
            {
                PropRecipMailReItem.StringValue = recip.Address;
                PropRecipPropertyCollectionEle2 = PropRecipMailRePicEle.FindByTag(PropertyTag.RecipientAddressAlias);

                if (PropRecipPropertyCollectionEle2 != null)
                {
                    PropRecipPropertyCollectionEle2.SetInt(PropRecipMailReItem.Size + 2);
                }
            }

            // All three display-name properties prefer recip.Name and fall back to recip.Address
            // when Name is empty.
            PropRecipMailReItem = prop_recip.FindByTag(PropertyTag.DisplayName);
            PropertyRecord PropRecipPropertyCollectionEle3 = null;
            if (PropRecipMailReItem != null)
            {
                PropRecipMailReItem.StringValue = recip.Name.Length > 0 ? recip.Name : recip.Address;
                PropRecipPropertyCollectionEle3 = PropRecipMailRePicEle.FindByTag(PropertyTag.DisplayName);

                if (PropRecipPropertyCollectionEle3 != null)
                {
                    PropRecipPropertyCollectionEle3.SetInt(PropRecipMailReItem.Size + 2);
                }
            }

            PropRecipMailReItem = prop_recip.FindByTag(PropertyTag.RecipientDisplayName);
            PropertyRecord PropRecipPropertyCollectionEle4 = null;
            if (PropRecipMailReItem != null)
            {

                PropRecipMailReItem.StringValue = recip.Name.Length > 0 ? recip.Name : recip.Address;
                PropRecipPropertyCollectionEle4 = PropRecipMailRePicEle.FindByTag(PropertyTag.RecipientDisplayName);
                if (PropRecipPropertyCollectionEle4 != null)
                {
                    PropRecipPropertyCollectionEle4.SetInt(PropRecipMailReItem.Size + 2);
                }
            }

            PropRecipMailReItem = prop_recip.FindByTag(PropertyTag.TransmittableDisplayName);
            PropertyRecord PropRecipPropertyCollectionEle5 = null;
            if (PropRecipMailReItem != null)
            {
                PropRecipMailReItem.StringValue = recip.Name.Length > 0 ? recip.Name : recip.Address;
                PropRecipPropertyCollectionEle5 = PropRecipMailRePicEle.FindByTag(PropertyTag.TransmittableDisplayName);

                if (PropRecipPropertyCollectionEle5 != null)
                {
                    PropRecipPropertyCollectionEle5.SetInt(PropRecipMailReItem.Size + 2);
                }
            }

            PropertyRecord PropRecipMailReTypeEle = PropRecipMailRePicEle.FindByTag(PropertyTag.RecipientType);
            if (PropRecipMailReTypeEle != null)
            {
                PropRecipMailReTypeEle.SetInt(recipType);
            }

            // RecipientFlags receives the same number as RecipientType: 1, 2 or 3 from
            // WriteRecipients.
            PropRecipMailReTypeEle = PropRecipMailRePicEle.FindByTag(PropertyTag.RecipientFlags);
            if (PropRecipMailReTypeEle != null)
            {
                PropRecipMailReTypeEle.SetInt(recipType);
            }

            // RowId is the running index across all three lists and matches the number in the
            // storage name.
            PropRecipMailReTypeEle = PropRecipMailRePicEle.FindByTag(PropertyTag.RowId);
            if (PropRecipMailReTypeEle != null)
            {
                PropRecipMailReTypeEle.SetInt(recipID);
            }

            // X8 gives eight uppercase hex digits, so recipID 10 names the storage
            // __recip_version1.0_#0000000A.
            prop_recip.Name = String.Format("__recip_version1.0_#{0}", recipID.ToString("X8"));
            // Properties are saved on the copy before it joins root.Storages, which WriteStorages
            // later serializes.
            prop_recip.SaveProperties();
            root.Storages.Add(prop_recip);
        }

        /// <summary>
        /// Replaces every recipient storage with fresh ones built from the three lists, numbered
        /// across To, then CC, then BCC with types 1, 2 and 3. Two To, one CC and one BCC recipient
        /// get IDs 0 and 1 (type 1), 2 (type 2) and 3 (type 3), and a recipient count of 4.
        /// </summary>
        private void WriteRecipients()
        {
            // The first existing recipient storage is taken as the template before the removal
            // below deletes them all. The loaded message must contain at least one, or
            // AddRecipient receives null.
            OleStorage prop_recip = root.Storages.FindStorageByPrefix("__recip_version1.0");

            root.Storages.RemoveByPrefix("__recip_version1.0");

            int recipID = 0;

            string sentTo = "";

            for (int i = 0; i < toRecipients.Count; i++)
            {
                MailAddress recip = toRecipients[i] as MailAddress;

                AddRecipient(prop_recip, recip, 1, recipID);
                recipID++;

                // DisplayTo lists each name in single quotes, or the bare address when the name is
                // empty, each followed by "; ".
                sentTo += recip.Name.Length > 0 ? String.Format("'{0}'", recip.Name) : recip.Address;
                sentTo += "; ";
            }

            // Trim strips ';' and ' ' from both ends, so "'Ann'; b@y; " becomes "'Ann'; b@y".
            sentTo = sentTo.Trim("; ".ToCharArray());

            // With no To recipients, DisplayTo keeps its loaded value.
            if (sentTo.Length > 0)
            {
                // The text gets an explicit NUL before it is stored, and the record size is again
                // the stream size plus 2.
                sentTo += "\0";
                StreamEntry coll_item = root.FindByTag(PropertyTag.DisplayTo);
                if (coll_item != null)
                {
                    coll_item.StringValue = sentTo;
                    PropertyCollection ele_coll = root.GetProperties();
                    PropertyRecord ele = ele_coll.FindByTag(PropertyTag.DisplayTo);
                    if (ele != null)
                    {
                        ele.SetInt(coll_item.Size + 2);
                    }

                }
            }

            for (int i = 0; i < ccRecipients.Count; i++)
            {
                MailAddress recip = ccRecipients[i] as MailAddress;

                AddRecipient(prop_recip, recip, 2, recipID);
                recipID++;
            }

            for (int i = 0; i < bccRecipients.Count; i++)
            {
                MailAddress recip = bccRecipients[i] as MailAddress;

                AddRecipient(prop_recip, recip, 3, recipID);
                recipID++;
            }

            // The recipient total goes into the root __properties_version1.0 stream, which must
            // exist in the loaded storage.
            root.Streams.FindStream("__properties_version1.0").SetRecipientCount(recipID);
        }

        /// <summary>
        /// Writes preamble to the Body property and the ToRtfBytes output to RtfCompressed. Neither
        /// lookup is null-checked, so the loaded root must already hold both streams and their
        /// property records.
        /// </summary>
        public void WriteBody()
        {
            PropertyCollection ele_coll = root.GetProperties();

            StreamEntry coll_item = root.FindByTag(PropertyTag.Body);
            coll_item.StringValue = preamble;
            PropertyRecord ele = ele_coll.FindByTag(PropertyTag.Body);
            ele.SetInt(coll_item.Size + 2);

            coll_item = root.FindByTag(PropertyTag.RtfCompressed);

            byte[] bodyData = ToRtfBytes();
            // The RTF is stored uncompressed behind a 16-byte header. Bytes 0-3 hold length+12,
            // bytes 4-7 the raw length and bytes 8-11 the flag; bytes 12-15 stay zero from
            // allocation. For 100 bytes of RTF the header reads 112, 100, FLAG_UNCOMPRESSED, 0,
            // and the stream is 116 bytes.
            byte[] actuallybodyData = new byte[bodyData.Length + 16];
            Buffer.BlockCopy(bodyData, 0, actuallybodyData, 16, bodyData.Length);
            // BitConverter uses the machine's byte order; DecodeRtf reads these fields back as
            // little-endian through ToInt32.
            byte[] rtfLenth = BitConverter.GetBytes(bodyData.Length + 12);
            byte[] rtfrawLenth = BitConverter.GetBytes(bodyData.Length);
            byte[] rtfCompressedType = BitConverter.GetBytes(FLAG_UNCOMPRESSED);
            Buffer.BlockCopy(rtfLenth, 0, actuallybodyData, 0, rtfLenth.Length);
            Buffer.BlockCopy(rtfrawLenth, 0, actuallybodyData, 4, rtfrawLenth.Length);
            Buffer.BlockCopy(rtfCompressedType, 0, actuallybodyData, 8, rtfCompressedType.Length);
            coll_item.Data = actuallybodyData;
            ele = ele_coll.FindByTag(PropertyTag.RtfCompressed);
            // This is a binary property, so the record gets Size with no +2, unlike the string
            // properties.
            ele.SetInt(coll_item.Size);
        }
		
		/// <summary>
		/// Any meta tag containing "charset=", in any case, is replaced whole by a fixed UTF-8
		/// content-type tag; other meta tags pass through unchanged.
		/// </summary>
		private string NormalizeMetaTag(string e0)
        {
            if (e0.ToLower().IndexOf("charset=") != -1)
            {
                e0 = "<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8;\" />";
            }
            return e0;
        }

         private string EscapeText(string e9)
        {
            StringBuilder szRTFText = new StringBuilder();

            int offset = -1;

            int nStart = 0;

            // Each match copies the plain text before it, then handles one special character and
            // moves offset past whatever that character consumed.
            while ((offset = e9.IndexOfAny("\\{}&".ToCharArray(), nStart)) != -1)
            {
                if (offset > nStart)
                {
                    string str = e9.Substring(nStart, offset - nStart);
                    szRTFText.Append(str);
                }

         
                char cTagPrefix = e9[offset];

                if (cTagPrefix == '&')
                {
                    // remain is the rest of the token from the '&' onward; every entity check
                    // below compares case-insensitively against its start.
                    string remain = e9.Substring(offset);

                    if (String.Compare(remain, 0, "&#x", 0, "&#x".Length, true) == 0)
                    {
                        int pos = remain.IndexOf(';');
                        if (pos != -1)
                        {
                            string szHex = remain.Substring(3, pos - 3);
                            szRTFText.Append(String.Format("\\u{0}  ", Convert.ToInt32(szHex, 16)));
                            // offset moves by pos to reach the ';', then one more to pass it.
                            offset += pos;
                            offset++;
                        }
                        else
                        {
                            // Without a closing ';', the three characters are copied literally and
                            // scanning resumes after them.
                            szRTFText.Append("&#x");
                            offset += 3;
                        }
                    }
                    else
                    {
                        // toReplaced and replaceStr are parallel arrays: entry i of one maps to
                        // entry i of the other, so both must change together.
                        string[] toReplaced = new string[] {
                                                           "&lsquo;",
                                                           "&rsquo;",
                                                           "&ldquo;",
                                                           "&rdquo;",
                                                           "&bull;",
                                                           "&ndash;",
                                                           "&mdash;",
                                                           "&nbsp;",
                                                           "&shy;",
                                             };

                        string[] replaceStr = new string[] {
                                                           "\\lquote",
                                                           "\\rquote",
                                                           "\\ldblquote",
                                                           "\\rdblquote",
                                                           "\\bullet",
                                                           "\\endash",
                                                           "\\emdash",
                                                           "\\~",
                                                           "\\_",
                                             };

                        bool bToReplaced = false;

                        for (int i = 0; i < toReplaced.Length; i++)
                        {
                            if (String.Compare(remain, 0, toReplaced[i], 0, toReplaced[i].Length, true) == 0)
                            {
                                szRTFText.Append(replaceStr[i]);
                                // The space ends the RTF control word, so the text that follows is
                                // not read as part of it.
                                szRTFText.Append(" ");
                                bToReplaced = true;
                                offset += toReplaced[i].Length;
                                break;
                            }
                        }

                        if (!bToReplaced)
                        {
                            // An unknown entity keeps its '&', and the rest of it is copied as
                            // ordinary text on the next loop pass.
                            offset++;
                            szRTFText.Append("&");
                        }
                    }
                }
                else if (cTagPrefix == '\\')
                {
                    // In this method, backslash and both braces are escaped with a trailing space.
                    szRTFText.Append("\\\\ ");
                    offset++;
                }
                else if (cTagPrefix == '{')
                {
                    szRTFText.Append("\\{ ");
                    offset++;
                }
                else if (cTagPrefix == '}')
                {
                    szRTFText.Append("\\} ");
                    offset++;
                }
                nStart = offset;

                // nStart = -1 marks that the whole token was consumed, so no tail is appended
                // below.
                if (nStart >= e9.Length)
                {
                    nStart = -1;
                    break;
                }
            }

            if (nStart != -1)
            {
                szRTFText.Append(e9.Substring(nStart));
            }


            e9 = szRTFText.ToString();

            szRTFText = new StringBuilder();

            bool bIn = false;

            for (int i = 0; i < e9.Length; i++)
            {
                char c = e9[i];

                if ((int)c < 0x20 || c > '~')
                {
                    bIn = true;
                    szRTFText.Append(String.Format("\\u{0}", (short)c));
                    continue;
                }
                else
                {
                    // After a run of escapes, two spaces are written before the next printable
                    // character; escapes inside a run are not separated.
                    if (bIn)
                    {
                        szRTFText.Append("  ");
                    }
                    szRTFText.Append(c);
                    bIn = false;
                }
            }


            return szRTFText.ToString();
        }

        /// <summary>
        /// Wraps one HTML tag in an RTF {\*\htmltagN ...} destination, escaping RTF specials and
        /// line breaks inside it. It then appends a fixed {\*\htmltag0 \par } group.
        /// </summary>
        private string EncodeTag(string e9)
        {
            // Meta tags go through NormalizeMetaTag first, so a charset declaration is rewritten
            // before encoding.
            if (String.Compare(e9, 0, "<meta", 0, "<meta".Length, true) == 0)
            {

                e9 = NormalizeMetaTag(e9);
            }
            StringBuilder szRTFText = new StringBuilder();

            int offset = -1;

            int nStart = 0;

            // Keyword used when no prefix below matches.
            string htmlKeyword = "htmltag244";

            // strMapKeyword and strMapRTFKeyword are parallel, and a tag takes the keyword of the
            // first entry that is a case-insensitive prefix of it. Order matters: "<p" also
            // matches "<pre>", and "<BODY bgcolor=x>" yields htmltag50.
            string[] strMapKeyword = 
            {
                "<html",
                "</html",
                "<head",
                "</head",
                "<body",
                "</body",
                "<div",
                "</div",
                "<p",
                "</p",
                "<span",
                "</span",
                "<img",
                "<b>",
                "</b>",
                "<br"
            };

            string[] strMapRTFKeyword = 
            {
                "htmltag19",
                "htmltag27",
                "htmltag34",
                "htmltag41",
                "htmltag50",
                "htmltag58",
                "htmltag244",
                "htmltag244",
                "htmltag64",
                "htmltag72",
                "htmltag148",
                "htmltag156",
                "htmltag84",
                "htmltag84",
                "htmltag92",
                "htmltag116"
            };

            for (int i = 0; i < strMapKeyword.Length; i++)
            {
                if (String.Compare(strMapKeyword[i], 0, e9, 0, strMapKeyword[i].Length, true) == 0)
                {
                    htmlKeyword = strMapRTFKeyword[i];
                    break;
                }
            }

            szRTFText.Append("{\\*\\");
            szRTFText.Append(htmlKeyword);
            szRTFText.Append(" ");

            // Unlike EscapeText, this scan also handles CR, LF and tab, but it leaves '&' and
            // non-ASCII characters as they are.
            while ((offset = e9.IndexOfAny("\\{}\r\n\t".ToCharArray(), nStart)) != -1)
            {
                if (offset > nStart)
                {
                    string str = e9.Substring(nStart, offset - nStart);
                    szRTFText.Append(str);
                }
                char cTagPrefix = e9[offset];

                if (cTagPrefix == '\\')
                {
                    // Backslash gets no trailing space here, unlike in EscapeText.
                    szRTFText.Append("\\\\");
                    offset++;
                }
                else if (cTagPrefix == '{')
                {
                    szRTFText.Append("\\{ ");
                    offset++;
                }
                else if (cTagPrefix == '}')
                {
                    szRTFText.Append("\\} ");
                    offset++;
                }
                else if (cTagPrefix == '\t')
                {
                    szRTFText.Append("\\tab ");
                    offset++;
                }
                else if (cTagPrefix == '\r')
                {
                    // CR, LF and a CR-LF pair each become a single \par; an LF directly after a CR
                    // is consumed with it.
                    szRTFText.Append("\\par ");
                    offset++;
                    if (offset < e9.Length)
                    {
                        if (e9[offset] == '\n')
                        {
                            offset++;
                        }
                    }
                }
                else if (cTagPrefix == '\n')
                {
                    szRTFText.Append("\\par ");
                    offset++;
                }
                nStart = offset;

                if (nStart >= e9.Length)
                {
                    nStart = -1;
                    break;
                }
            }

            if (nStart != -1)
            {

                szRTFText.Append(e9.Substring(nStart));
            }

            // Closes the tag's group, then adds the htmltag0 paragraph group that follows every
            // tag.
            szRTFText.Append("}\r\n");
            szRTFText.Append("{\\*\\htmltag0 \\par }\r\n");

            return szRTFText.ToString();
        }

        /// <summary>
        /// Builds a complete RTF document from htmlBody. It writes a fixed header with \fromhtml1
        /// and a two-font table, converts each markup token with EncodeTag or EscapeText, then adds
        /// the closing brace.
        /// </summary>
        public byte[] ToRtfBytes()
        {
            StringBuilder szRTFText = new StringBuilder();
            szRTFText.Append("{\\rtf1\\ansi\\fromhtml1 \\fbidis \\deff0{\\fonttbl\r\n");
            szRTFText.Append("{\\f0\\fswiss \"Arial\";}\r\n");
            szRTFText.Append("{\\f1\\fmodern \"Courier New\";}}\r\n");
            szRTFText.Append("\\uc1\\pard\\plain\\deftab360 \\f0\\fs24 \r\n");

            string thtmlbody = htmlBody;
            
            int nStart = 0;
            int s = 0, e = 0;

            string node = "";
            
            // TryReadMarkupToken is called with nStart and fills node, s and e; each loop pass
            // resumes at e, and the loop ends when the call returns false.
            while (MimeCodec.TryReadMarkupToken(thtmlbody, nStart, ref s, ref e, ref node))
            {
                // Empty tokens produce no output; scanning simply advances to e.
                if (node.Length == 0)
                {
                    nStart = e;
                    continue;
                }

                // Tokens beginning with '<' are tags; all others are text.
                if (node[0] == '<')
                {
                    szRTFText.Append(EncodeTag(node));
                }
                else
                {
                    szRTFText.Append(EscapeText(node));
                }

                // Stops once e reaches the final index: for a 10-character body, an e of 9 or more
                // ends the loop.
                if (e >= thtmlbody.Length - 1)
                    break;

                nStart = e;
            }

            szRTFText.Append("\r\n}");

            return Encoding.Default.GetBytes(szRTFText.ToString());
        }

        /// <summary>
        /// Replaces all attachment storages with copies of two templates, one per attachment in
        /// list order, numbered from 0, and records the count. Both #00000000 and #00000001 must
        /// exist in the loaded message.
        /// </summary>
        public void WriteAttachments()
        {
            // Both templates are looked up before RemoveByPrefix deletes every attachment storage.
            OleStorage prop_a0 = root.Storages.FindStorageByPrefix("__attach_version1.0_#00000000");


            OleStorage prop_a1 = root.Storages.FindStorageByPrefix("__attach_version1.0_#00000001");

            root.Storages.RemoveByPrefix("__attach_version1.0");

            int attachLen = attachments.Count;

            int attachID = 0;

            for (int i = 0; i < attachLen; i++)
            {
                Attachment attach = attachments[i] as Attachment;

                // GetDisplayName is what ReadAttachments uses as the content ID, so the template
                // is chosen to match. An attachment with a ContentID uses #00000000 if that
                // template's display name is non-empty, otherwise #00000001. One without a
                // ContentID uses #00000000 only if its display name is empty.
                if (attach.ContentID.Length > 0)
                {
                    if (prop_a0.GetDisplayName().Length > 0)
                    {
                        WriteAttachment(prop_a0, attach, attachID);
                    }
                    else
                    {
                        WriteAttachment(prop_a1, attach, attachID);
                    }
                }
                else
                {
                    if (prop_a0.GetDisplayName().Length == 0)
                    {
                        WriteAttachment(prop_a0, attach, attachID);
                    }
                    else
                    {
                        WriteAttachment(prop_a1, attach, attachID);
                    }
                }

                // attachID counts every attachment, so IDs run from 0 to attachLen-1 whichever
                // template is chosen.
                attachID++;
            }//end for

            // The attachment total goes into the same root properties stream as the recipient
            // count.
            root.Streams.FindStream("__properties_version1.0").SetAttachmentCount(attachID);
        }

        /// <summary>
        /// Copies template t and fills the copy from attach. The three name properties get
        /// attach.Name, the binary data gets attach.Content, and the content ID is set or removed.
        /// The attachment number is set, and the copy is saved under root as __attach_version1.0_#
        /// plus eight hex digits.
        /// </summary>
        public void WriteAttachment(OleStorage t, Attachment attach, int attachID)
        {
            OleStorage attach_msg = t.Copy();

            PropertyCollection PropMailAttachEntryCollection = attach_msg.GetProperties();
            StreamEntry PropAttachEntryNameItem = attach_msg.FindByTag(PropertyTag.AttachFilename);

            PropertyRecord PropAttachCollectionEle1 = null;
            if (PropAttachEntryNameItem != null)
            {
                PropAttachEntryNameItem.StringValue = attach.Name;
                PropAttachCollectionEle1 = PropMailAttachEntryCollection.FindByTag(PropertyTag.AttachFilename);
                if (PropAttachCollectionEle1 != null)
                {
                    PropAttachCollectionEle1.SetInt(PropAttachEntryNameItem.Size + 2);
                }
            }

            PropAttachEntryNameItem = attach_msg.FindByTag(PropertyTag.AttachLongFilename);
            PropertyRecord PropAttachCollectionEle2 = null;
            if (PropAttachEntryNameItem != null)
            {
                PropAttachEntryNameItem.StringValue = attach.Name;
                PropAttachCollectionEle2 = PropMailAttachEntryCollection.FindByTag(PropertyTag.AttachLongFilename);
                if (PropAttachCollectionEle2 != null)
                {
                    PropAttachCollectionEle2.SetInt(PropAttachEntryNameItem.Size + 2);
                }
            }

            PropAttachEntryNameItem = attach_msg.FindByTag(PropertyTag.DisplayName);
            PropertyRecord PropAttachCollectionEle3 = null;
            if (PropAttachEntryNameItem != null)
            {
                PropAttachEntryNameItem.StringValue = attach.Name;
                PropAttachCollectionEle3 = PropMailAttachEntryCollection.FindByTag(PropertyTag.DisplayName);
                if (PropAttachCollectionEle3 != null)
                {
                    PropAttachCollectionEle3.SetInt(PropAttachEntryNameItem.Size + 2);
                }
            }


            // The binary data record gets Size itself, without the +2 the string properties get.
            PropAttachEntryNameItem = attach_msg.FindByTag(PropertyTag.AttachDataBinary);
            PropertyRecord PropAttachCollectionEle4 = null;
            if (PropAttachEntryNameItem != null)
            {
                PropAttachEntryNameItem.Data = attach.Content;
                PropAttachCollectionEle4 = PropMailAttachEntryCollection.FindByTag(PropertyTag.AttachDataBinary);
                if (PropAttachCollectionEle4 != null)
                {
                    PropAttachCollectionEle4.SetInt(PropAttachEntryNameItem.Size);
                }
            }

            PropAttachEntryNameItem = attach_msg.FindByTag(PropertyTag.AttachContentId);
            PropertyRecord PropAttachCollectionEle5 = null;
            if (PropAttachEntryNameItem != null)
            {
                // An empty ContentID removes the property from the copy instead of writing an
                // empty string.
                if (attach.ContentID.Length > 0)
                {
                    PropAttachEntryNameItem.StringValue = attach.ContentID;
                    PropAttachCollectionEle5 = PropMailAttachEntryCollection.FindByTag(PropertyTag.AttachContentId);
                    if (PropAttachCollectionEle5 != null)
                    {
                        PropAttachCollectionEle5.SetInt(PropAttachEntryNameItem.Size + 2);
                    }
                }
                else
                {
                    attach_msg.RemoveProperty(PropertyTag.AttachContentId);
                }
            }

            // AttachNumber matches the ID in the storage name: ID 3 gives
            // __attach_version1.0_#00000003.
            PropertyRecord PropAttachCollectionEle6 = PropMailAttachEntryCollection.FindByTag(PropertyTag.AttachNumber);
            if (PropAttachCollectionEle6 != null)
            {
                PropAttachCollectionEle6.SetInt(attachID);
            }

            attach_msg.Name = String.Format("__attach_version1.0_#{0}", attachID.ToString("X8"));
            attach_msg.SaveProperties();
            root.Storages.Add(attach_msg);
        }
        

		/// <summary>
		/// Pushes all public fields into root in a fixed order: header, body, recipients,
		/// attachments. A single root.SaveProperties call follows, after every record edit.
		/// </summary>
		public void Update()
        {
            UpdateHeader();

            WriteBody();

            WriteRecipients();

            WriteAttachments();

            root.SaveProperties();
        }

        /// <summary>
        /// Reduces the loaded message to a minimal template, then serializes it as GetMessageBytes
        /// does. The template has a placeholder subject and sender, a CR-LF body, one placeholder
        /// To recipient and a CR-LF first attachment. WriteAttachments is not called, so the
        /// attachment storages keep their names and number.
        /// </summary>
        public byte[] CreateTemplate()
        {
            subject = "MSG Template";

            sender.Name = "template sender";
            sender.Address = "template@sender";

            UpdateHeader();

            // The body text and the raw RTF are both just CR-LF. The RTF header follows
            // WriteBody's layout, giving lengths 14 and 2 and an 18-byte stream.
            preamble = "\r\n";
            if (preamble.Length > 0)
            {
                PropertyCollection ele_coll = root.GetProperties();

                StreamEntry coll_item = root.FindByTag(PropertyTag.Body);
                coll_item.StringValue = preamble;
                PropertyRecord ele = ele_coll.FindByTag(PropertyTag.Body);
                ele.SetInt(coll_item.Size + 2);

                coll_item = root.FindByTag(PropertyTag.RtfCompressed);

                byte[] bodyData = { (byte)0x0D, (byte)0x0A };
                byte[] actuallybodyData = new byte[bodyData.Length + 16];//add 16 pad bytes

                System.Buffer.BlockCopy(bodyData, 0, actuallybodyData, 16, bodyData.Length);
                byte[] rtfLenth = BitConverter.GetBytes(bodyData.Length + 12);
                byte[] rtfrawLenth = BitConverter.GetBytes(bodyData.Length);
                byte[] rtfCompressedType = BitConverter.GetBytes(FLAG_UNCOMPRESSED);
                Buffer.BlockCopy(rtfLenth, 0, actuallybodyData, 0, rtfLenth.Length);
                Buffer.BlockCopy(rtfrawLenth, 0, actuallybodyData, 4, rtfrawLenth.Length);
                Buffer.BlockCopy(rtfCompressedType, 0, actuallybodyData, 8, rtfCompressedType.Length);
                coll_item.Data = actuallybodyData;
                ele = ele_coll.FindByTag(PropertyTag.RtfCompressed);
                ele.SetInt(coll_item.Size);
            }

            // The lists are cleared so that WriteRecipients leaves exactly one recipient storage.
            toRecipients.Clear();
            ccRecipients.Clear();
            bccRecipients.Clear();

            toRecipients.Add(new MailAddress("template rcpt", "template@rcpt"));

            WriteRecipients();

            // Only the first attachment storage found by prefix is edited, in place, and its data
            // is replaced by CR-LF.
            OleStorage PropAttachEntryColleItem = root.Storages.FindStorageByPrefix("__attach_version1.0");
            if (PropAttachEntryColleItem != null)
            {
                
                PropertyCollection PropAttachMailAttachEleColle = PropAttachEntryColleItem.GetProperties();
                StreamEntry PropAttachAttachEntryItem = PropAttachEntryColleItem.FindByTag(PropertyTag.AttachDataBinary);

                if (PropAttachAttachEntryItem != null)
                {
                    PropAttachAttachEntryItem.Data = new byte[] { (byte)0x0D, (byte)0x0A };
                    PropertyRecord PropAttachAttachCollectionEle = PropAttachMailAttachEleColle.FindByTag(PropertyTag.AttachDataBinary);

                    if (PropAttachAttachCollectionEle != null)
                    {
                        PropAttachAttachCollectionEle.SetInt(PropAttachAttachEntryItem.Size);
                    }
                }
                PropAttachEntryColleItem.SaveProperties();
            }
            
            root.SaveProperties();
            byte[] txtData = new byte[0];
            SStorage.IStorage CompoundStorage = null;
            SStorage.ILockBytes fileStream = null;
            try
            {

                // The lock-bytes object is created over a new HGlobal with delete-on-release set,
                // so that memory is freed when fileStream is released in finally.
                SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out fileStream);
                // A new compound file is created on that memory with exclusive read-write access;
                // sub-storages are written before the root streams.
                SStorage.StgCreateDocfileOnILockBytes(fileStream,
                        SStorage.STGM.CREATE | SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, out CompoundStorage);

                WriteStorages(CompoundStorage, root.Storages);

                WriteStreams(CompoundStorage, root.Streams);

                // Commit and Flush run before Stat, so the reported size and the bytes read back
                // reflect the finished file.
                CompoundStorage.Commit(0);

                fileStream.Flush();
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                // Flag 1 is STATFLAG_NONAME, so Stat fills cbSize without allocating a name
                // string.
                fileStream.Stat(out stat, 1);

                // cbSize is the total size of the in-memory file, and all of it is read from
                // offset 0.
                byte[] buffer = new byte[stat.cbSize];
                // read the contents of the stream, starting at 0 bytes into the stream

                fileStream.ReadAt(0, buffer, buffer.Length, null);

                txtData = buffer;

            }
            finally
            {
                // Both COM objects are released whether or not serialization succeeded.
                if (CompoundStorage != null)
                {
                    Marshal.ReleaseComObject(CompoundStorage);
                }
 
                if (fileStream != null)
                    Marshal.ReleaseComObject(fileStream);
            }

            return txtData;
        }
        /// <summary>
        /// Recursively recreates a storage tree, depth-first. For each child it creates a storage
        /// of the same name (STGM.CREATE replaces an existing one), writes the child's streams,
        /// recurses into its children, then releases it.
        /// </summary>
        public void WriteStorages(SStorage.IStorage curStorage, StorageCollection subFolders)
        {
            for (int i = 0; i < subFolders.Count; i++)
            {
                OleStorage subFolder = subFolders[i];

                SStorage.IStorage newStorage = curStorage.CreateStorage(subFolder.Name,
                    SStorage.STGM.CREATE | SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, 0);

                WriteStreams(newStorage, subFolder.Streams);

                WriteStorages(newStorage, subFolder.Storages);

                Marshal.ReleaseComObject(newStorage);
            }
        }

        /// <summary>
        /// Creates one stream per entry and writes that entry's Data into it.
        /// </summary>
        public void WriteStreams(SStorage.IStorage curStorage, StreamCollection properties)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                StreamEntry propertyItem = properties[i];

                // Without STGM.CREATE, a second entry with the same name in one storage makes its
                // CreateStream call fail.
                IStream aStream = curStorage.CreateStream(propertyItem.Name,
                                SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE,
                                0, 0);
                byte[] bData = propertyItem.Data;

                // Empty data still creates the stream, which is left zero length.
                if (bData.Length > 0)
                {
                    
                    aStream.Write(bData, bData.Length, IntPtr.Zero);
                }

                Marshal.ReleaseComObject(aStream);
            }
        }//

        /// <summary>
        /// Sets the message flags, runs Update, and serializes root into a byte array the same way
        /// CreateTemplate does.
        /// </summary>
        public byte[] GetMessageBytes(bool setFlags)
        {
            PropertyCollection collectionEleItem = root.GetProperties();
            PropertyRecord ele_flags = collectionEleItem.FindByTag(PropertyTag.MessageFlags);
            // The flags value is replaced outright rather than OR-ed in, and only when the
            // MessageFlags record exists.
            if (ele_flags != null)
            {
                if (setFlags)
                {
                    //set MSGFLAG_UNSENT
                    ele_flags.SetInt(0x0000008);
                }
                else
                {
                    //set MSGFLAG_READ
                    ele_flags.SetInt(0x00000001);
                }
            }

            Update();
            byte[] textData = new byte[0];
            SStorage.IStorage CompoundStorage = null;
            SStorage.ILockBytes stream = null;
            try
            {
                SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out stream);
                SStorage.StgCreateDocfileOnILockBytes(stream,
                        SStorage.STGM.CREATE | SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, out CompoundStorage);

                WriteStorages(CompoundStorage, root.Storages);

                WriteStreams(CompoundStorage, root.Streams);

                CompoundStorage.Commit(0);

                stream.Flush();
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                stream.Stat(out stat, 1);

                byte[] buffer = new byte[stat.cbSize];
                // read the contents of the stream, starting at 0 bytes into the stream

                stream.ReadAt(0, buffer, buffer.Length, null);

                textData = buffer;
            }
            finally
            {
                if (CompoundStorage != null)
                {
                    Marshal.ReleaseComObject(CompoundStorage);
                }
                if (stream != null)
                    Marshal.ReleaseComObject(stream);
            }

            return textData;
        }

        /// <summary>
        /// Fills in fixed sample data, runs Update, and serializes the result. Only toRecipients is
        /// cleared first, so each call adds another CC and BCC entry to whatever those lists
        /// already hold.
        /// </summary>
        public byte[] CreateTestMessage()
        {
            subject = "test";
            sender.Name = "test name";
            sender.Address = "testaddress";

            toRecipients.Clear();
            toRecipients.Add(new MailAddress("userto <test1@testdomain>"));

            ccRecipients.Add(new MailAddress("usercc <test12@testdomain>"));

            toRecipients.Add(new MailAddress("usercc2 <test13@testdomain>"));

            ccRecipients.Add(new MailAddress("usercc1d2 <test133@testdomain>"));

            bccRecipients.Add(new MailAddress("userbcc <test122@testdomain>"));

            Update();
            byte[] textData = new byte[0];
            SStorage.IStorage CompoundStorage = null;
            SStorage.ILockBytes stream = null;
            try
            {
                SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out stream);
                SStorage.StgCreateDocfileOnILockBytes(stream,
                        SStorage.STGM.CREATE | SStorage.STGM.READWRITE | SStorage.STGM.SHARE_EXCLUSIVE, 0, out CompoundStorage);

                WriteStorages(CompoundStorage, root.Storages);

                WriteStreams(CompoundStorage, root.Streams);

                CompoundStorage.Commit(0);

                stream.Flush();
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                stream.Stat(out stat, 1);

                byte[] buffer = new byte[stat.cbSize];
                // read the contents of the stream, starting at 0 bytes into the stream

                stream.ReadAt(0, buffer, buffer.Length, null);

                textData = buffer;
            }
            finally
            {
                if (CompoundStorage != null)
                {
                    Marshal.ReleaseComObject(CompoundStorage);
                }
                if (stream != null)
                    Marshal.ReleaseComObject(stream);
            }

            return textData;
        }

        /// <summary>
        /// Disposes root and sets disposed when called with disposing true; with false it does
        /// nothing, and disposed stays false.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposing)
                {
                    if (this.root != null)
                    {
                        this.root.Dispose();
                        this.root = null;
                    }

                    // Note disposing has been done.
                    disposed = true;
                }
            }
        }

        /// <summary>
        /// Copies data into a new in-memory lock-bytes object and checks that it holds a compound
        /// file. It then opens that file for reading as root and reads header fields, body and
        /// attachments, in that order.
        /// </summary>
        public void Load(byte[] data)
        {
            SStorage.IStorage newStorage = null;

            SStorage.ILockBytes pLockBytes = null;

            try
            {
                SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out pLockBytes);
                pLockBytes.WriteAt(0, data, data.Length, null);

                // StgIsStorageILockBytes returns 0 (S_OK) only for a valid storage; any other
                // result, including S_FALSE, raises ArgumentException.
                if (SStorage.StgIsStorageILockBytes(pLockBytes) != 0)
                {
                    throw new System.ArgumentException("Invalid MSG Storage!");
                }

                // SHARE_DENY_WRITE with no access-mode flag opens the storage for reading, since
                // read access is the zero value.
                SStorage.StgOpenStorageOnILockBytes(pLockBytes, null,
                    SStorage.STGM.SHARE_DENY_WRITE, IntPtr.Zero, 0, out newStorage);

                root = new OleStorage("root", newStorage, MailPriority2.Root);

                // ReadBody runs before ReadAttachments, so any attachments from the RTF
                // conversion, and BODY.RTF, come ahead of stored attachments in the list.
                ReadHeaderFields();

                ReadBody();
                ReadAttachments();
            }
            catch (Exception ex)
            {
                // On failure, the lock-bytes object is released before the exception is rethrown.
                if (pLockBytes != null)
                    Marshal.ReleaseComObject(pLockBytes);

                throw ex;
            }
        }

        /// <summary>
        /// Opens a compound file by path for reading; a nonzero HRESULT becomes a Win32Exception
        /// carrying that code. It then reads the same fields as the byte-array overload.
        /// </summary>
        public void Load(string fileName)
        {

            SStorage.IStorage newStorage;

            int hr = SStorage.StgOpenStorage(fileName, null,
                SStorage.STGM.SHARE_DENY_WRITE, IntPtr.Zero, 0, out newStorage);

            if (hr != 0)
            {
                throw new System.ComponentModel.Win32Exception(hr);
            }

            root = new OleStorage("root", newStorage, MailPriority2.Root);

            ReadHeaderFields();

            ReadBody();
            ReadAttachments();
        }

        

        /// <summary>
        /// Reads Body into preamble and the Html property into htmlBody. When there is no HTML, the
        /// RTF body is decoded and converted to HTML. The converter's attachments are appended to
        /// attachments, followed by the raw RTF itself as BODY.RTF.
        /// </summary>
        private void ReadBody()
        {
            preamble = root.Streams.GetStringByTag(PropertyTag.Body);
            htmlBody = root.Streams.GetStringByTag(PropertyTag.Html);
            
            if (htmlBody.Length == 0)
            {
                String attachName = "BODY.RTF";
                byte[] attachData = GetRawBody();
                String contentId = "";

                RtfToHtmlConverter transferEncoding = new RtfToHtmlConverter();

                htmlBody = transferEncoding.ConvertToHtml(attachData);
                attachments.AddRange(transferEncoding.Attachments);
                String filename = MimeCodec.EncodeFileName(attachName, "utf-8", HeaderEncodingType.EncodingAuto);

                // Empty RTF is replaced by CR-LF, so this attachment is never empty.
                if (attachData.Length == 0)
                {
                    attachData = new byte[] { 0x0D, 0x0A };
                }

                // Headers are built as MIME text: a Content-Type with the encoded name, base64
                // transfer encoding, then either Content-ID or Content-Disposition, ending in a
                // blank line.
                String szHeaders = String.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", MimeCodec.GetContentTypebyFileName(attachName), filename);

                szHeaders += "Content-Transfer-Encoding: base64\r\n";

                if (contentId.Length > 0)
                {
                    szHeaders += String.Format("Content-ID: <{0}>\r\n\r\n", contentId);
                }
                else
                {
                    szHeaders += String.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"\r\n\r\n", filename);
                }

                // Content is base64-encoded in 76-character lines separated by CR-LF.
                byte[] base64Data = MimeCodec.EncodeBase64(attachData, 76, "\r\n");

                byte[] headersData = Encoding.UTF8.GetBytes(szHeaders);

                // m_data holds the headers followed by the encoded body, with m_index 0 and m_len
                // covering the whole buffer; the headers are parsed from the header bytes alone.
                byte[] actuallyData = new byte[headersData.Length + base64Data.Length];
                Buffer.BlockCopy(headersData, 0, actuallyData, 0, headersData.Length);
                Buffer.BlockCopy(base64Data, 0, actuallyData,
                    headersData.Length, base64Data.Length);

                Attachment attach = new Attachment();
                attach.m_data = actuallyData;
                attach.m_index = 0;
                attach.m_len = actuallyData.Length;
                attach.m_headerCollection = ParseHeaders(headersData, 0);

                attachments.Add(attach);
            }						
        }

        /// <summary>
        /// Turns each attachment-type sub-storage of root into an Attachment the same way ReadBody
        /// builds BODY.RTF, using the storage's display name as the content ID.
        /// </summary>
        private void ReadAttachments()
        {
            for (int i = 0, j = root.Storages.Count; i < j; i++)
            {
                OleStorage subFolder = root.Storages[i];
                if (subFolder.StorageType == MailPriority2.Attachment)
                {
                    String attachName = subFolder.GetFileName();
                    byte[] attachData = subFolder.GetContent(root);
                    String contentId = subFolder.GetDisplayName();
                    String contentType = MimeCodec.GetContentTypebyFileName(attachName);
                    String filename = MimeCodec.EncodeFileName(attachName, "utf-8", HeaderEncodingType.EncodingAuto);

                    if (attachData.Length == 0)
                    {
                        attachData = new byte[] { 0x0D, 0x0A };
                    }

                    String szHeaders = String.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", contentType, filename);

                    szHeaders += "Content-Transfer-Encoding: base64\r\n";

                    // A non-empty content ID gets a Content-ID header in angle brackets, such as
                    // Content-ID: <img1>, in place of a Content-Disposition header.
                    if (contentId.Length > 0)
                    {
                        szHeaders += String.Format("Content-ID: <{0}>\r\n\r\n", contentId);
                    }
                    else
                    {
                        szHeaders += String.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"\r\n\r\n", filename);
                    }

                    byte[] base64Data = MimeCodec.EncodeBase64(attachData, 76, "\r\n");

                    byte[] headersData = Encoding.UTF8.GetBytes(szHeaders);

                    byte[] actuallyData = new byte[headersData.Length + base64Data.Length];
                    Buffer.BlockCopy(headersData, 0, actuallyData, 0, headersData.Length);
                    Buffer.BlockCopy(base64Data, 0, actuallyData,
                        headersData.Length, base64Data.Length);

                    Attachment attach = new Attachment();
                    attach.m_data = actuallyData;
                    attach.m_index = 0;
                    attach.m_len = actuallyData.Length;
                    attach.m_headerCollection = ParseHeaders(headersData, 0);

                    attachments.Add(attach);
                }
            }
        }

        /// <summary>
        /// Splits raw header bytes into HeaderItem entries, joining folded continuation lines into
        /// the header above them. Input is capped at 1 MiB twice: once at the header end that
        /// FindBodyStart reports, then by the remaining length.
        /// </summary>
        private HeaderCollection ParseHeaders(byte[] data, int offset)
        {
            HeaderCollection headerCollection = new HeaderCollection();

            //read the headers
            

            ByteCursor header = (ByteCursor)data;

            header = ByteCursor.Advance(header, offset);

            ByteCursor boundaryPos = header.FindBodyStart();

            //max: 1M bytes
            int MAX_HEADER_LENGTH = 1024 * 1024;

            byte[] headers = null;

            if (boundaryPos != null)
            {
                // headerLen is the byte distance from the start to the header end; when it is 1
                // MiB or more, only the first 1 MiB is copied.
                int headerLen = ByteCursor.Distance(boundaryPos, header);

                if (headerLen >= MAX_HEADER_LENGTH)
                {
                    headerLen = MAX_HEADER_LENGTH;
                }

                headers = new byte[headerLen];

                Buffer.BlockCopy(data, header.Index, headers, 0, headerLen);

                header = (ByteCursor)headers;
            }
            
            if (header.Remaining > MAX_HEADER_LENGTH)
            {
                headers = new byte[MAX_HEADER_LENGTH];

                Buffer.BlockCopy(header.Buffer, header.Index, headers, 0, MAX_HEADER_LENGTH);

                header = (ByteCursor)headers;
            }
            
            ByteCursor headerItem = header.Copy();

            boundaryPos = headerItem.Copy();

            // SkipLine moves to the next line start. A line starting with a space or tab continues
            // the current header, so a folded "name=..." line after "Content-Type: x;" stays in
            // the same item.
            while ((boundaryPos = boundaryPos.SkipLine()) != null)
            {
                if (boundaryPos.CurrentByte != 32 && //space
                    boundaryPos.CurrentByte != 9)   //tab
                {
                    // The text from headerItem up to the new line start forms one header, trimmed
                    // of CR, LF, space and tab.
                    string szHeaderItem = headerItem.ToString(
                        ByteCursor.Distance(boundaryPos, headerItem)).Trim("\r\n \t".ToCharArray());

                    if (szHeaderItem.Length > 0)
                    {
                        int nColonPos = szHeaderItem.IndexOf(":");
                        if (nColonPos != -1)
                        {
                            // An item is kept only when it contains ':' at a position other than
                            // 0; a line with no name before the colon is dropped.
                            if (nColonPos != 0)
                            {
                                HeaderItem item = new HeaderItem(szHeaderItem);
                                headerCollection.Add(item);
                            }
                        }
                    }
                    // The next header begins at the current line.
                    headerItem = boundaryPos;
                }
            }

            // The last header has no following line start, so it runs from headerItem to the end
            // of the buffer.
            if (headerItem != null)
            {
                string szHeaderItem = headerItem.ToString().Trim("\r\n \t".ToCharArray());

                if (szHeaderItem.Length > 0)
                {
                    int nColonPos = szHeaderItem.IndexOf(":");
                    if (nColonPos != -1)
                    {
                        if (nColonPos != 0)
                        {
                            HeaderItem item = new HeaderItem(szHeaderItem);
                            headerCollection.Add(item);
                        }
                    }
                }
            }

            return headerCollection;

        }

        /// <summary>
        /// Fills subject, sender and messageId from root streams and appends one MailAddress per
        /// recipient sub-storage. Type 1 goes to To, 2 goes to CC, and any other value goes to BCC.
        /// </summary>
        private void ReadHeaderFields()
        {
            subject = root.Streams.GetStringByTag(PropertyTag.Subject);

            sender.Name = root.Streams.GetStringByTag(PropertyTag.SenderName);
            sender.Address = root.Streams.GetStringByTag(PropertyTag.SenderEmailAddress);

            messageId = root.Streams.GetStringByTag(PropertyTag.TransportMessageHeaders);

            for (int i = 0, j = root.Storages.Count; i < j; i++)
            {
                OleStorage subFolder = root.Storages[i];
                if (subFolder.StorageType == MailPriority2.Recipient)
                {
                    int recipientType = subFolder.Streams.GetIntByTag(PropertyTag.RecipientType);
                    string recipientAddress = subFolder.Streams.GetStringByTag(PropertyTag.EmailAddress);
                    string recipientName = subFolder.Streams.GetStringByTag(PropertyTag.DisplayName);
                    if (recipientType == 1)
                    {
                        toRecipients.Add(new MailAddress(recipientName, recipientAddress));

                    }
                    else if (recipientType == 2)
                    {
                        ccRecipients.Add(new MailAddress(recipientName, recipientAddress));
                    }
                    else
                    {
                        bccRecipients.Add(new MailAddress(recipientName, recipientAddress));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the uncompressed RTF body bytes, decoded by DecodeRtf from the RtfCompressed
        /// stream.
        /// </summary>
        public byte[] GetRawBody()
        {
            byte[] body = root.Streams.GetDataByTag(PropertyTag.RtfCompressed);

            return DecodeRtf((ByteCursor)body);
        }

        /// <summary>
        /// Copies len bytes from the cursor's position into b, or returns false without copying
        /// when fewer than len bytes remain.
        /// </summary>
        static bool ReadBytes(ByteCursor context, byte[] b, int len)
        {
            if (context.Remaining < len)
                return false;

            Buffer.BlockCopy(context.Buffer, context.Index, b, 0, len);
            context = ByteCursor.Advance(context, len);

            return true;
        }

        /// <summary>
        /// Little-endian decode: the bytes 0x10, 0, 0, 0 give 16.
        /// </summary>
        private static Int32 ToInt32(byte[] bytes)
        {
            return ((int)bytes[0]) | (((int)bytes[1]) << 8) | (((int)bytes[2]) << 16) | (((int)bytes[3]) << 24);
        }

        /// <summary>
        /// Parses the 16-byte header (total size, uncompressed size, flags and a fourth word) and
        /// returns the RTF bytes. They are copied directly for FLAG_UNCOMPRESSED and decompressed
        /// for FLAG_COMPRESSED. Any other flag, or input under 16 bytes, gives an empty array.
        /// </summary>
        private byte[] DecodeRtf(ByteCursor context)
        {
            if (context.Remaining < 16)
            {
                return new byte[] { };
            }

            uint uncompressedSize = 0;
            uint flags = 0;

            byte[] b = new byte[4];

            ReadBytes(context, b, 4);

            Int32 totalsize = ToInt32(b);

            ReadBytes(context, b, 4);

            uncompressedSize = (uint)ToInt32(b);

            ReadBytes(context, b, 4);

            flags = (uint)ToInt32(b);

            ReadBytes(context, b, 4);//0x00000000

            switch (flags)
            {
                case FLAG_UNCOMPRESSED:
                    // The size is clamped to the bytes left, so a header claiming more than the
                    // buffer holds yields only the bytes present.
                    if (uncompressedSize > (uint)context.Remaining)
                    {
                        uncompressedSize = (uint)context.Remaining;
                    }

                    if (uncompressedSize == 0)
                    {
                        return new byte[] { };
                    }

                    // One trailing zero byte is dropped, as DecompressRtf also does.
                    if (context.Buffer[context.Index + uncompressedSize - 1] == 0)
                    {
                        uncompressedSize -= 1;
                    }

                    byte[] uncompressedData = new byte[uncompressedSize];

                    Buffer.BlockCopy(context.Buffer, context.Index, uncompressedData, 0, (int)uncompressedSize);

                    return uncompressedData;
                case FLAG_COMPRESSED:
                    // a control byte followed by eight 2-byte references yields at most 8 output bytes per input byte
                    if (uncompressedSize > (long)context.Remaining * 8)
                    {
                        return new byte[] { };
                    }
                    return DecompressRtf(context, uncompressedSize);

            }

            return new byte[] { };
        }

        /// <summary>
        /// Expands compressed RTF into a buffer that starts with a fixed RTF prefix, so
        /// back-references can point into that prefix; the prefix is cut from the result. Decoding
        /// stops early when input runs out or a reference falls before the start of the buffer.
        /// </summary>
        private byte[] DecompressRtf(ByteCursor context, uint uncompressedSize)
        {
            string szRtf = "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}" +
                "{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript " +
                "\\fdecor MS Sans SerifSymbolArialTimes New RomanCourier" +
                "{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0" +
                "\\fs20\\b\\i\\u\\tab\\tx";
            byte[] preBufferData = Encoding.Default.GetBytes(szRtf);

            int preBufferLength = preBufferData.Length;

            int literalCount = 0;

            int replaceIndex = 0;

            // Capacity is the prefix plus uncompressedSize; the loop ends once that many output
            // bytes are written.
            byte[] actuallyBufferData = new byte[preBufferLength + uncompressedSize];
            System.Buffer.BlockCopy(preBufferData, 0, actuallyBufferData, 0, preBufferLength);

            int writeIndex = preBufferLength;
            int bitPointer;

            while (writeIndex < uncompressedSize + preBufferLength)
            {
                // Every ninth item reads a fresh control byte: literalCount values 0, 8, 16 and so
                // on give bitPointer 0. The other seven shift the byte right, so bit 0 always
                // describes the current item.
                bitPointer = literalCount++ % 8;//
                if (bitPointer == 0)
                {
                    //new control byte
                    if (context.Remaining < 1)
                    {
                        break;
                    }
                    replaceIndex = context.PeekByte();
                    context = ByteCursor.Next(context);
                }
                else
                {
                    //process next bit
                    replaceIndex >>= 1;
                }

                //copying flag
                //first bit is flag entry
                if ((replaceIndex & 0x1) == 1)
                {
                    //replace tuples
                    if (context.Remaining < 2)
                    {
                        break;
                    }
                    int chunkHigh = context.PeekByte();
                    context = ByteCursor.Next(context);
                    int chunkLow = context.PeekByte();
                    context = ByteCursor.Next(context);

                    int Offset = 0;

                    // Example: bytes 0x3A and 0x84 give offset 0x3A8 (936) and length 4 + 2 = 6.
                    chunkHigh = (chunkHigh << 4) | (chunkLow >> 4);//the top 12bit is the Offset
                    chunkLow = (chunkLow & 0xF)+2;//the low 4bit is the length, add 2bytes

                    // The 12-bit offset is a position within a 4096-byte window aligned to the
                    // output. It is placed in writeIndex's window and moved back one window if
                    // that spot is not yet written. At writeIndex 5000, offset 900 gives 4996,
                    // while offset 950 gives 5046 and becomes 950.
                    chunkHigh = (int)((writeIndex / 4096) << 12) + chunkHigh;
                    if (chunkHigh >= writeIndex)
                    {
                        chunkHigh -= 4096;
                    }

                    if (chunkHigh < 0)
                    {
                        break;
                    }

                    Offset = chunkHigh + chunkLow;
                    // The copy runs byte by byte, so a source overlapping the destination repeats
                    // bytes: a source of writeIndex-1 with length 6 writes the last byte six
                    // times. Writing also stops at the end of the buffer.
                    while (chunkHigh < Offset && writeIndex < actuallyBufferData.Length)
                    {
                        actuallyBufferData[writeIndex++] = actuallyBufferData[chunkHigh++];
                    }
                }
                else
                {
                    //copy literal char byte
                    if (context.Remaining < 1)
                    {
                        break;
                    }
                    actuallyBufferData[writeIndex++] = context.PeekByte();
                    context = ByteCursor.Next(context);
                }
            }//end while

            // outputLength excludes the prefix, and a final zero byte is dropped as in the
            // uncompressed path.
            int outputLength = writeIndex - preBufferLength;

            if (outputLength > 0 && actuallyBufferData[preBufferLength + outputLength - 1] == 0)
            {
                outputLength--;
            }

            byte[] sizedBufferData = new byte[outputLength];
            System.Buffer.BlockCopy(actuallyBufferData, preBufferLength, sizedBufferData, 0, outputLength);

            return sizedBufferData;

        }

    }
}
