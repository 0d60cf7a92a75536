/*
 * Downloads messages from the connected mailbox and provides a few related IMAP4 and POP3
 * commands. ReadMailData is the shared reader. It hands Exchange EWS and WebDAV to their own
 * fetchers. For POP3 and IMAP4 it streams the server reply into a growing unmanaged buffer,
 * detects the end of the reply, reports progress through dataStreamHandler and raw traffic through
 * receiveResponseHandler, and returns the message bytes; GetMail and GetMailHeader wrap it.
 * u_GetMails sends one multi-UID FETCH and calls ReadFetchResponse once per message, carrying
 * surplus bytes from one call to the next in a leftover array. The readers hold connectionReady
 * true while a reply is drained, record the last command in m_previousCommand and append to
 * m_conversation and the log; a handler can stop a transfer by setting its ref flag, which raises
 * ClientTerminatedException.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace EAGetMail
{
    /// <summary>
    /// This object can be used to access the specified mailbox (POP3, IMAP4, WebDAV or EWS).
    /// </summary>
    public sealed partial class MailClient
    {
        /// <summary>
        /// Returns the raw bytes of one message, or only its header when headerOnly is true. For
        /// POP3 and IMAP4 the reply is collected in unmanaged memory whose size starts at info.Size
        /// plus 8192 bytes, so an accurate Size avoids reallocations. The buffer is freed on the
        /// success paths and in the catch block, and connectionReady is true from the send until
        /// the reply has been consumed.
        /// </summary>
        private byte[] ReadMailData(MailInfo info, bool headerOnly)
        {
            // EWS and WebDAV do not use the socket reader below; their fetchers receive the same
            // headerOnly flag.
            if (m_server.Protocol == ServerProtocol.ExchangeEWS)
            {
                return FetchMailItem(info, headerOnly);
            }
            if (m_server.Protocol == ServerProtocol.ExchangeWebDAV)
            {
                return GetMailData(info, headerOnly);
            }

            // Declared outside the try so the catch block can release whatever buffer is live when
            // an exception escapes.
            IntPtr ptrBuffer = IntPtr.Zero;
            try
            {
                int dataTransferred = 0;
                // Progress is reported against info.Size; if more bytes arrive than that, the
                // total is raised to match, so the transferred count passed to dataStreamHandler
                // never exceeds the total passed with it.
                int totalDataToTransfer = info.Size;

                if (m_server.Protocol == ServerProtocol.Pop3)
                {
                    // TOP n 0 asks for the header plus zero body lines, while RETR returns the
                    // whole message; both address the message by info.Index, its number in the
                    // current POP3 session.
                    if (headerOnly)
                    {
                        m_previousCommand = string.Format("TOP {0} 0\r\n", info.Index);
                    }
                    else
                    {
                        m_previousCommand = string.Format("RETR {0}\r\n", info.Index);
                    }
                    // The 8192 spare bytes cover the status line and terminator beyond the message
                    // size. A header-only read of a message over 256 KiB starts at 256 KiB
                    // instead, because only the header will be read; the loop below grows the
                    // buffer if that is still too small.
                    int bufferSize = info.Size + 8192;
                    if (headerOnly && info.Size > 262144)
                    {
                        bufferSize = 262144;
                    }
                    ptrBuffer = Marshal.AllocHGlobal(bufferSize);
                    int totalLen = 0;
                    Send(m_previousCommand);

                    // Marks the connection busy until the multi-line reply has been fully drained.
                    connectionReady = true;
                    byte[] bytes = ReceiveData();
                    // A POP3 success reply starts with '+' (byte 43). Anything else is logged,
                    // shown to receiveResponseHandler as a non-data block, and raised as
                    // MailServerException with the server text, unless the handler asks to stop,
                    // which throws ClientTerminatedException first.
                    if (bytes[0] != 43)
                    {
                        string str = Encoding.ASCII.GetString(bytes, 0, bytes.Length);
                        m_conversation.Append(str);
                        WriteLog(str);
                        connectionReady = false;
                        if (receiveResponseHandler != null)
                        {
                            bool flag = false;
                            receiveResponseHandler(this, bytes, false, ref flag);
                            if (flag)
                            {
                                throw new ClientTerminatedException();
                            }
                        }
                        throw new MailServerException("0", Encoding.Default.GetString(bytes, 0, bytes.Length));
                    }

                    // ll keeps the loop running until the terminator is seen or the idle wait
                    // gives up; pos is the offset of the LF ending the status line, -1 until that
                    // line has fully arrived.
                    bool ll = true;
                    int pos = -1;
                    while (ll)
                    {
                        // Non-zero only in the pass that first finds the status line, where it
                        // marks the first body byte so that pass reports only what follows the
                        // status line.
                        int indexNoStreamData = 0;
                        // Grows by 512 KiB at a time, or to exactly the needed size plus 1024 if
                        // one chunk is larger than that. Example: a 300 KiB buffer holding 290 KiB
                        // that receives a 20 KiB chunk grows to 812 KiB.
                        if (totalLen + bytes.Length >= bufferSize)
                        {
                            bufferSize += 524288;
                            if (bufferSize <= totalLen + bytes.Length)
                            {
                                bufferSize = totalLen + bytes.Length + 1024;
                            }
                            ptrBuffer = Marshal.ReAllocHGlobal(ptrBuffer, new IntPtr(bufferSize));
                        }
                        Marshal.Copy(bytes, 0, OffsetPointer(ptrBuffer, totalLen), bytes.Length);
                        totalLen += bytes.Length;

                        // The status line is searched for once it is complete; it may span chunks,
                        // so the search reruns over the whole buffer until a line end is found.
                        if (pos == -1)
                        {
                            pos = FindFirstNewLine(ptrBuffer, totalLen, null);
                            if (pos != -1)
                            {
                                indexNoStreamData = pos + 1;
                                byte[] valBytes = new byte[pos + 1];
                                Marshal.Copy(ptrBuffer, valBytes, 0, pos + 1);
                                string str = Encoding.ASCII.GetString(valBytes, 0, valBytes.Length);
                                m_conversation.Append(str);
                                WriteLog(str);

                                // The status line goes to the handler with the data flag false,
                                // keeping protocol text apart from message content.
                                if (receiveResponseHandler != null)
                                {
                                    bool flag = false;
                                    receiveResponseHandler(this, valBytes, false, ref flag);
                                    if (flag)
                                    {
                                        throw new ClientTerminatedException();
                                    }
                                }
                            }
                        }
                        // End check: with at least five body bytes and a buffer ending in LF, the
                        // last five bytes are compared with CR LF '.' CR LF, the POP3 end-of-data
                        // marker. Because the accumulated buffer is examined rather than the
                        // chunk, a marker split across two chunks is still found.
                        if (totalLen - pos - 1 >= 5 && pos != -1 && Marshal.ReadByte(ptrBuffer, totalLen - 1) == 10)
                        {
                            byte[] ptrB2 = new byte[5];
                            Marshal.Copy(OffsetPointer(ptrBuffer, totalLen - 5), ptrB2, 0, 5);
                            if (ptrB2[0] == 13 && ptrB2[1] == 10 && ptrB2[2] == 46 && ptrB2[3] == 13 && ptrB2[4] == 10)
                            {
                                ll = false;
                            }
                        }

                        // Progress counts body bytes only. It uses the whole chunk normally, the
                        // bytes after the status line in the pass that finds it, and five fewer in
                        // the final pass so the marker is left out. Example: a last chunk of 1000
                        // bytes ending in the marker adds 995.
                        if (dataStreamHandler != null && !headerOnly && pos != -1)
                        {
                            int readNum2 = bytes.Length;
                            if (indexNoStreamData != 0)
                            {
                                readNum2 = totalLen - indexNoStreamData;
                            }
                            if (!ll)
                            {
                                readNum2 -= 5;
                            }
                            if (readNum2 > 0)
                            {
                                dataTransferred += readNum2;
                                if (totalDataToTransfer < dataTransferred)
                                {
                                    totalDataToTransfer = dataTransferred;
                                }
                                bool flag = false;
                                dataStreamHandler(this, info, dataTransferred, totalDataToTransfer, ref flag);
                                if (flag)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                        }

                        // receiveResponseHandler gets the same body slice as raw bytes with the
                        // data flag true. In the pass that finds the status line the slice starts
                        // right after it; otherwise it is the newest chunk.
                        if (receiveResponseHandler != null && pos != -1)
                        {
                            int blen = bytes.Length;
                            if (indexNoStreamData != 0)
                            {
                                blen = totalLen - indexNoStreamData;
                            }
                            if (!ll)
                            {
                                blen -= 5;
                            }
                            if (blen > 0)
                            {
                                byte[] blenBytes = new byte[blen];
                                if (indexNoStreamData != 0)
                                {
                                    Marshal.Copy(OffsetPointer(ptrBuffer, indexNoStreamData), blenBytes, 0, blen);
                                }
                                else
                                {
                                    Marshal.Copy(OffsetPointer(ptrBuffer, totalLen - bytes.Length), blenBytes, 0, blen);
                                }
                                bool flag = false;
                                receiveResponseHandler(this, blenBytes, true, ref flag);
                                if (flag)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                            // At the end the log records a byte count, such as '[Data Stream
                            // 995]', in place of the message itself, and the marker is sent to the
                            // handler as non-data.
                            if (!ll)
                            {
                                m_conversation.Append(string.Format("[Data Stream {0}]\r\n.\r\n", totalLen - pos - 1 - 5));
                                WriteLog(string.Format("[Data Stream {0}]\r\n.\r\n", totalLen - pos - 1 - 5));
                                byte[] endBytes = Encoding.ASCII.GetBytes("\r\n.\r\n");
                                bool flag = false;
                                receiveResponseHandler(this, endBytes, false, ref flag);
                                if (flag)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                        }
                        // When a handler is set, the summary line was already logged in the block
                        // above, so it is not written a second time here.
                        if (!ll)
                        {
                            if (receiveResponseHandler != null)
                            {
                                break;
                            }
                            m_conversation.Append(string.Format("[Data Stream {0}]\r\n.\r\n", totalLen - pos - 1 - 5));
                            WriteLog(string.Format("[Data Stream {0}]\r\n.\r\n", totalLen - pos - 1 - 5));
                            break;
                        }
                        // Once at least info.Size body bytes are in without a marker, and neither
                        // the socket nor pendingBytes has anything, the loop polls every 100 ms
                        // and calls idleHandler on each poll. After 101 empty polls, about ten
                        // seconds, it treats the reply as ended; if data shows up first, reading
                        // continues.
                        if (totalLen - (pos + 1) >= info.Size)
                        {
                            int ctd2 = 0;
                            while (socket.Available <= 0 && pendingBytes.Length <= 0)
                            {
                                if (idleHandler != null)
                                {
                                    bool flagb = false;
                                    idleHandler(this, ref flagb);
                                    if (flagb)
                                    {
                                        throw new ClientTerminatedException();
                                    }
                                }
                                System.Threading.Thread.Sleep(100);
                                ctd2++;
                                if (ctd2 > 100)
                                {
                                    ll = false;
                                    break;
                                }
                            }
                        }
                        if (!ll)
                        {
                            break;
                        }
                        // Blocks for the next chunk; reached only while the reply is still
                        // incomplete.
                        bytes = ReceiveData();
                    }
                    // The result starts after the status line. Trailing bytes are compared
                    // backwards with CR LF '.' CR LF, and each match is dropped until the first
                    // mismatch, so a body 'Hi\r\n.\r\n' loses five bytes and leaves 'Hi'. After an
                    // idle timeout the tail may not match, and then nothing or only part of it is
                    // dropped.
                    int lastLen = totalLen - (pos + 1);
                    if (lastLen < 0)
                    {
                        lastLen = 0;
                    }
                    if (lastLen >= 5)
                    {
                        byte[] stop = new byte[5] { 13, 10, 46, 13, 10 };
                        for (int j = 0; j < 5; j++)
                        {
                            byte lastByte = Marshal.ReadByte(ptrBuffer, totalLen - j - 1);
                            if (lastByte != stop[4 - j])
                            {
                                break;
                            }
                            lastLen--;
                        }
                    }
                    // The trimmed body goes through ReadResponseBytes before the buffer is freed
                    // and connectionReady cleared.
                    byte[] array = ReadResponseBytes(OffsetPointer(ptrBuffer, pos + 1), lastLen);
                    Marshal.FreeHGlobal(ptrBuffer);
                    ptrBuffer = IntPtr.Zero;
                    connectionReady = false;
                    return array;
                }

                // IMAP4
                string tag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
                // ReadResponse fills str2 with the text whose first two characters are tested for
                // OK, and str3 with the response text used as the error message and scanned for
                // FETCH lines.
                string str2 = "";
                string str3 = "";
                // The folder is selected only when neither folderSelected nor folderSelected2 is
                // set, so later reads reuse the selection. With escapeBackslashes on, each
                // backslash in the quoted name is doubled, so a\b is sent as a\\b. A status not
                // starting with OK, in any case, raises MailServerException.
                if (!folderSelected && !folderSelected2)
                {
                    string @value = folderName;
                    if (escapeBackslashes)
                    {
                        m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, @value.Replace("\\", "\\\\"));
                    }
                    else
                    {
                        m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, @value);
                    }
                    Send(m_previousCommand);
                    str2 = "";
                    str3 = "";
                    ReadResponse(tag, ref str2, ref str3);
                    if (string.Compare(str2, 0, "OK", 0, "OK".Length, true) != 0)
                    {
                        throw new MailServerException("0", str3);
                    }
                    folderSelected2 = true;
                }

                ByteCursor startTag;
                // A full download with no known size first fetches the message's FLAGS by UID.
                // Lines are matched in an upper-cased copy, so 'FETCH ' and 'FLAGS ' are found in
                // any case, while the flags are cut from the original line and keep their case.
                // Example: '* 3 FETCH (FLAGS (\Seen) UID 9)' stores '(\Seen)' in
                // info.m_imap4flags; the scan stops at the first FETCH line or at the tagged line.
                if (!headerOnly && info.Size == 0)
                {
                    tag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
                    m_previousCommand = string.Format("{0} UID FETCH {1} (FLAGS)\r\n", tag, info.UIDL);
                    Send(m_previousCommand);
                    ReadResponse(tag, ref str2, ref str3);
                    if (string.Compare(str2, 0, "OK", 0, "OK".Length, true) != 0)
                    {
                        throw new MailServerException("0", str3);
                    }
                    startTag = (ByteCursor)str3;
                    string line = "";
                    while (ReadFirstLine(startTag, ref line))
                    {
                        if (string.Compare(line, 0, tag, 0, tag.Length, true) == 0)
                        {
                            break;
                        }
                        ByteCursor lst;
                        ByteCursor fetch;
                        ByteCursor pos2;
                        string ser;
                        lst = (ByteCursor)line.ToUpper();
                        fetch = ByteCursor.FindSequence(lst, "FETCH ");
                        if (fetch == null)
                        {
                            startTag = ByteCursor.Advance(startTag, line.Length);
                        }
                        else
                        {
                            pos2 = ByteCursor.Advance(fetch, "FETCH ".Length);
                            // Skips spaces, tabs and '(' after FETCH, so the FLAGS search starts
                            // at the first item of the parenthesised list.
                            for (; pos2.CurrentByte == 32 || pos2.CurrentByte == 9 || pos2.CurrentByte == 40; pos2 = ByteCursor.Next(pos2))
                            {
                            }
                            ByteCursor fl = ByteCursor.FindSequence(pos2, "FLAGS ");
                            if (fl == null)
                            {
                                break;
                            }
                            fl = ByteCursor.Advance(fl, "FLAGS ".Length);
                            ByteCursor clos = fl.IndexOf(')');
                            if (clos == null)
                            {
                                break;
                            }
                            // Takes the text between 'FLAGS ' and the first ')', trims outer
                            // parentheses and adds back one pair, so the stored value has exactly
                            // one enclosing pair.
                            ser = line.Substring(fl.Index, ByteCursor.Distance(clos, fl)).Trim("()".ToCharArray());
                            info.m_imap4flags = string.Format("({0})", ser);
                            break;
                        }
                    }
                }

                // BODY.PEEK[HEADER] returns only the header and BODY.PEEK[] the whole message; the
                // PEEK forms do not set the \Seen flag. The message is addressed by info.UIDL used
                // as its UID.
                tag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
                if (headerOnly)
                {
                    m_previousCommand = string.Format("{0} UID FETCH {1} (BODY.PEEK[HEADER])\r\n", tag, info.UIDL);
                }
                else
                {
                    m_previousCommand = string.Format("{0} UID FETCH {1} (BODY.PEEK[])\r\n", tag, info.UIDL);
                }
                // Buffer sizing matches the POP3 path: Size plus 8192, or 256 KiB for a
                // header-only read of a larger message.
                int bufferSize2 = info.Size + 8192;
                if (headerOnly && info.Size > 262144)
                {
                    bufferSize2 = 262144;
                }
                ptrBuffer = Marshal.AllocHGlobal(bufferSize2);
                int totalLen2 = 0;
                Send(m_previousCommand);
                connectionReady = true;
                byte[] bytes2 = ReceiveData();
                // The first reply byte must be '*' (byte 42), which starts the untagged FETCH
                // response. Any other reply is logged and raised with 'NO The specified message
                // uid is invalid; ' placed before the server text.
                if (bytes2[0] != 42)
                {
                    string str6 = Encoding.ASCII.GetString(bytes2, 0, bytes2.Length);
                    m_conversation.Append(str6);
                    WriteLog(str6);
                    connectionReady = false;
                    if (receiveResponseHandler != null)
                    {
                        bool flag = false;
                        receiveResponseHandler(this, bytes2, false, ref flag);
                        if (flag)
                        {
                            throw new ClientTerminatedException();
                        }
                    }
                    string str17 = "NO The specified message uid is invalid; ";
                    str17 += Encoding.Default.GetString(bytes2, 0, bytes2.Length);
                    throw new MailServerException("0", str17);
                }

                // dataSize is the byte length of the message literal; it starts at info.Size and
                // is replaced by the count the server announces.
                int dataSize = info.Size;
                bool bll = true;
                int pos3 = -1;
                while (bll)
                {
                    // Same growth rule as the POP3 loop.
                    if (totalLen2 + bytes2.Length >= bufferSize2)
                    {
                        bufferSize2 += 524288;
                        if (bufferSize2 <= totalLen2 + bytes2.Length)
                        {
                            bufferSize2 = totalLen2 + bytes2.Length + 1024;
                        }
                        ptrBuffer = Marshal.ReAllocHGlobal(ptrBuffer, new IntPtr(bufferSize2));
                    }
                    int indexNoStreamData2 = 0;
                    Marshal.Copy(bytes2, 0, OffsetPointer(ptrBuffer, totalLen2), bytes2.Length);
                    totalLen2 += bytes2.Length;
                    // When the first line is complete, the number between its first '{' and the
                    // following '}' is the literal length, so '* 1 FETCH (UID 5 BODY[] {2048}'
                    // gives dataSize 2048. If the braces are missing or the number does not parse,
                    // info.Size stays in use.
                    if (pos3 == -1)
                    {
                        pos3 = FindFirstNewLine(ptrBuffer, totalLen2, null);
                        if (pos3 != -1)
                        {
                            byte[] valBytes = new byte[pos3 + 1];
                            Marshal.Copy(ptrBuffer, valBytes, 0, valBytes.Length);
                            ByteCursor cx = (ByteCursor)valBytes;
                            ByteCursor c1 = cx.IndexOf('{');
                            if (c1 != null)
                            {
                                c1 = ByteCursor.Next(c1);
                                cx = c1.Copy();
                                c1 = cx.IndexOf('}');
                                if (c1 != null)
                                {
                                    string str8 = cx.ToString(ByteCursor.Distance(c1, cx)).Trim();
                                    try
                                    {
                                        dataSize = int.Parse(str8);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            indexNoStreamData2 = pos3 + 1;
                            // In this path the status line reaches the conversation log only when
                            // receiveResponseHandler is set.
                            if (receiveResponseHandler != null)
                            {
                                byte[] valBytes2 = new byte[pos3 + 1];
                                Marshal.Copy(ptrBuffer, valBytes2, 0, pos3 + 1);
                                string str13 = Encoding.ASCII.GetString(valBytes2, 0, valBytes2.Length);
                                m_conversation.Append(str13);
                                WriteLog(str13);
                                bool flag = false;
                                receiveResponseHandler(this, valBytes2, false, ref flag);
                                if (flag)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                        }
                    }
                    // End check: once the buffer ends in LF, the text after the line break before
                    // the final one is the last line. If that line begins with the command tag,
                    // compared case-insensitively, the tagged completion has arrived; a buffer
                    // ending ')\r\nA0008 OK FETCH completed\r\n' stops the loop for tag A0008.
                    if (totalLen2 - pos3 - 1 >= 1 && pos3 != -1 && Marshal.ReadByte(ptrBuffer, totalLen2 - 1) == 10)
                    {
                        int ctd5 = FindLastNewLine(ptrBuffer, totalLen2 - 1, null, null);
                        if (ctd5 != -1)
                        {
                            byte[] ptrB4 = new byte[totalLen2 - ctd5 - 1];
                            Marshal.Copy(OffsetPointer(ptrBuffer, ctd5 + 1), ptrB4, 0, ptrB4.Length);
                            string str15 = Encoding.ASCII.GetString(ptrB4, 0, ptrB4.Length);
                            if (string.Compare(str15, 0, tag, 0, tag.Length, true) == 0)
                            {
                                bll = false;
                            }
                        }
                    }
                    // Progress leaves out whatever follows the literal, such as the closing ')'
                    // and the tagged line, by subtracting the bytes past pos3 + 1 + dataSize.
                    // Example: dataSize 100 with 130 bytes after the status line, all in this
                    // chunk, reports 100; later chunks then give zero or less and are skipped.
                    if (dataStreamHandler != null && !headerOnly && pos3 != -1)
                    {
                        int readNum4 = bytes2.Length;
                        if (indexNoStreamData2 != 0)
                        {
                            readNum4 = totalLen2 - indexNoStreamData2;
                        }
                        if (totalLen2 - pos3 - 1 > dataSize)
                        {
                            readNum4 -= totalLen2 - pos3 - 1 - dataSize;
                        }
                        if (readNum4 > 0)
                        {
                            dataTransferred += readNum4;
                            if (totalDataToTransfer < dataTransferred)
                            {
                                totalDataToTransfer = dataTransferred;
                            }
                            bool flag = false;
                            dataStreamHandler(this, info, dataTransferred, totalDataToTransfer, ref flag);
                            if (flag)
                            {
                                throw new ClientTerminatedException();
                            }
                        }
                    }
                    // The handler receives this chunk's literal bytes with the data flag true,
                    // trimmed the same way as the progress count.
                    if (receiveResponseHandler != null && pos3 != -1)
                    {
                        int readNum5 = bytes2.Length;
                        if (indexNoStreamData2 != 0)
                        {
                            readNum5 = totalLen2 - indexNoStreamData2;
                        }
                        if (totalLen2 - pos3 - 1 > dataSize)
                        {
                            readNum5 -= totalLen2 - pos3 - 1 - dataSize;
                        }
                        if (readNum5 > 0)
                        {
                            byte[] blenBytes2 = new byte[readNum5];
                            if (indexNoStreamData2 != 0)
                            {
                                Marshal.Copy(OffsetPointer(ptrBuffer, indexNoStreamData2), blenBytes2, 0, readNum5);
                            }
                            else
                            {
                                Marshal.Copy(OffsetPointer(ptrBuffer, totalLen2 - bytes2.Length), blenBytes2, 0, readNum5);
                            }
                            bool flag = false;
                            receiveResponseHandler(this, blenBytes2, true, ref flag);
                            if (flag)
                            {
                                throw new ClientTerminatedException();
                            }
                        }
                        // At the end the log gets '[Data Stream n]' with the literal size, and
                        // every byte after the literal is logged and passed to the handler as
                        // non-data.
                        if (!bll)
                        {
                            readNum5 = totalLen2 - pos3 - 1 - dataSize;
                            m_conversation.Append(string.Format("[Data Stream {0}]\r\n", dataSize));
                            WriteLog(string.Format("[Data Stream {0}]\r\n", dataSize));
                            if (readNum5 > 0)
                            {
                                byte[] blenBytes3 = new byte[readNum5];
                                Marshal.Copy(OffsetPointer(ptrBuffer, pos3 + 1 + dataSize), blenBytes3, 0, readNum5);
                                bool flag = false;
                                string str18 = Encoding.ASCII.GetString(blenBytes3, 0, blenBytes3.Length);
                                m_conversation.Append(str18);
                                WriteLog(str18);
                                receiveResponseHandler(this, blenBytes3, false, ref flag);
                                if (flag)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                        }
                    }
                    if (!bll)
                    {
                        break;
                    }
                    bytes2 = ReceiveData();
                }
                // Only the literal is returned: the count after the status line is clamped to
                // between zero and dataSize, which drops the closing parenthesis and the tagged
                // line. The bytes are copied as they are, without ReadResponseBytes.
                int lastLen2 = totalLen2 - (pos3 + 1);
                if (lastLen2 < 0)
                {
                    lastLen2 = 0;
                }
                if (lastLen2 > dataSize)
                {
                    lastLen2 = dataSize;
                }
                byte[] retValue = new byte[lastLen2];
                Marshal.Copy(OffsetPointer(ptrBuffer, pos3 + 1), retValue, 0, retValue.Length);
                Marshal.FreeHGlobal(ptrBuffer);
                ptrBuffer = IntPtr.Zero;
                connectionReady = false;
                return retValue;
            }
            catch (Exception ex)
            {
                // On failure the unmanaged buffer is released before the exception is rethrown,
                // and connectionReady is cleared in the same block.
                if (ptrBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrBuffer);
                    ptrBuffer = IntPtr.Zero;
                    connectionReady = false;
                }
                throw ex;
            }
        }

        /// <summary>
        /// Reads one message from a multi-message UID FETCH whose command has already been sent and
        /// returns its literal bytes. leftover brings bytes read past the previous message into
        /// this call and hands bytes read past this one to the next. A null result means the tagged
        /// completion line came first, and that line is left in leftover; info supplies the
        /// starting buffer size and the fallback literal size.
        /// </summary>
        private byte[] ReadFetchResponse(bool headerOnly, MailInfo info, string tag, ref byte[] leftover)
        {
            IntPtr ptrBuffer = IntPtr.Zero;
            int dataTransferred = 0;
            int totalDataToTransfer = info.Size;
            try
            {
                int bufferSize = info.Size + 8192;
                if (headerOnly && info.Size > 262144)
                {
                    bufferSize = 262144;
                }
                ptrBuffer = Marshal.AllocHGlobal(bufferSize);
                int totalLen = 0;
                connectionReady = true;
                // Leftover bytes are used before the socket is read, and the reference is cleared
                // so the same bytes are not consumed twice.
                byte[] bytes = leftover;
                leftover = null;
                if (bytes == null)
                {
                    bytes = ReceiveData();
                }
                // Data not starting with '*' is either the tagged line ending the whole FETCH,
                // compared case-sensitively with the tag and handed back through leftover with a
                // null result, or an error reply, which is logged and raised as in ReadMailData.
                if (bytes[0] != 42)
                {
                    string str = Encoding.ASCII.GetString(bytes, 0, bytes.Length);
                    if (string.Compare(str, 0, tag, 0, tag.Length) == 0)
                    {
                        leftover = bytes;
                        Marshal.FreeHGlobal(ptrBuffer);
                        ptrBuffer = IntPtr.Zero;
                        return null;
                    }
                    m_conversation.Append(str);
                    WriteLog(str);
                    connectionReady = false;
                    if (receiveResponseHandler != null)
                    {
                        bool flag = false;
                        receiveResponseHandler(this, bytes, false, ref flag);
                        if (flag)
                        {
                            throw new ClientTerminatedException();
                        }
                    }
                    string str17 = "NO The specified message uid is invalid; ";
                    str17 += Encoding.Default.GetString(bytes, 0, bytes.Length);
                    throw new MailServerException("0", str17);
                }

                // dataSize and pos follow the same rules as in ReadMailData: the size comes from
                // '{n}' on the first line, falling back to info.Size.
                int dataSize = info.Size;
                bool bll = true;
                int pos = -1;
                while (bll)
                {
                    if (totalLen + bytes.Length >= bufferSize)
                    {
                        bufferSize += 524288;
                        if (bufferSize <= totalLen + bytes.Length)
                        {
                            bufferSize = totalLen + bytes.Length + 1024;
                        }
                        ptrBuffer = Marshal.ReAllocHGlobal(ptrBuffer, new IntPtr(bufferSize));
                    }
                    int indexNoStreamData = 0;
                    Marshal.Copy(bytes, 0, OffsetPointer(ptrBuffer, totalLen), bytes.Length);
                    totalLen += bytes.Length;
                    if (pos == -1)
                    {
                        pos = FindFirstNewLine(ptrBuffer, totalLen, null);
                        if (pos != -1)
                        {
                            byte[] valBytes = new byte[pos + 1];
                            Marshal.Copy(ptrBuffer, valBytes, 0, valBytes.Length);
                            ByteCursor cx = (ByteCursor)valBytes;
                            ByteCursor c1 = cx.IndexOf('{');
                            if (c1 != null)
                            {
                                c1 = ByteCursor.Next(c1);
                                cx = c1.Copy();
                                c1 = cx.IndexOf('}');
                                if (c1 != null)
                                {
                                    string str8 = cx.ToString(ByteCursor.Distance(c1, cx)).Trim();
                                    try
                                    {
                                        dataSize = int.Parse(str8);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            indexNoStreamData = pos + 1;
                            if (receiveResponseHandler != null)
                            {
                                byte[] valBytes2 = new byte[pos + 1];
                                Marshal.Copy(ptrBuffer, valBytes2, 0, pos + 1);
                                string str13 = Encoding.ASCII.GetString(valBytes2, 0, valBytes2.Length);
                                m_conversation.Append(str13);
                                WriteLog(str13);
                                bool flag2 = false;
                                receiveResponseHandler(this, valBytes2, false, ref flag2);
                                if (flag2)
                                {
                                    throw new ClientTerminatedException();
                                }
                            }
                        }
                    }
                    // The message is complete once more than one byte beyond the literal has
                    // arrived. Its dataSize bytes are copied out, the rest of the FETCH line is
                    // skipped through its LF, and what follows goes to leftover. Example: dataSize
                    // 50 with 60 bytes after the status line leaves ')\r\n' plus 7 bytes, and
                    // those 7 become leftover; if the tail has no LF, all of it is kept.
                    if (totalLen - pos - 1 >= 1 && pos != -1 && totalLen - pos - 1 - dataSize > 1)
                    {
                        byte[] blenBytes2 = new byte[dataSize];
                        Marshal.Copy(OffsetPointer(ptrBuffer, pos + 1), blenBytes2, 0, blenBytes2.Length);
                        int ctd5 = totalLen - pos - 1 - dataSize;
                        int ctd6 = pos + 1 + dataSize;
                        int idx3 = FindFirstNewLine(OffsetPointer(ptrBuffer, ctd6), ctd5, null);
                        if (idx3 != -1)
                        {
                            idx3++;
                            ctd5 -= idx3;
                            ctd6 += idx3;
                        }
                        if (ctd5 > 0)
                        {
                            leftover = new byte[ctd5];
                            Marshal.Copy(OffsetPointer(ptrBuffer, ctd6), leftover, 0, ctd5);
                        }
                        Marshal.FreeHGlobal(ptrBuffer);
                        return blenBytes2;
                    }
                    // Progress and handler reporting work as in the IMAP4 part of ReadMailData and
                    // count only bytes inside the literal.
                    if (dataStreamHandler != null && !headerOnly && pos != -1)
                    {
                        int readNum;
                        if (indexNoStreamData == 0)
                        {
                            readNum = bytes.Length;
                        }
                        else
                        {
                            readNum = totalLen - indexNoStreamData;
                        }
                        if (totalLen - pos - 1 > dataSize)
                        {
                            readNum -= totalLen - pos - 1 - dataSize;
                        }
                        if (readNum > 0)
                        {
                            dataTransferred += readNum;
                            if (totalDataToTransfer < dataTransferred)
                            {
                                totalDataToTransfer = dataTransferred;
                            }
                            bool flag2 = false;
                            dataStreamHandler(this, info, dataTransferred, totalDataToTransfer, ref flag2);
                            if (flag2)
                            {
                                throw new ClientTerminatedException();
                            }
                        }
                    }
                    // The handler gets this chunk's literal bytes with the data flag true; bytes
                    // after the literal are not passed to it here, because they move on through
                    // leftover.
                    if (receiveResponseHandler != null && pos != -1)
                    {
                        int readNum;
                        if (indexNoStreamData == 0)
                        {
                            readNum = bytes.Length;
                        }
                        else
                        {
                            readNum = totalLen - indexNoStreamData;
                        }
                        if (totalLen - pos - 1 > dataSize)
                        {
                            readNum -= totalLen - pos - 1 - dataSize;
                        }
                        if (readNum > 0)
                        {
                            byte[] blenBytes2 = new byte[readNum];
                            if (indexNoStreamData != 0)
                            {
                                Marshal.Copy(OffsetPointer(ptrBuffer, indexNoStreamData), blenBytes2, 0, readNum);
                            }
                            else
                            {
                                Marshal.Copy(OffsetPointer(ptrBuffer, totalLen - bytes.Length), blenBytes2, 0, readNum);
                            }
                            bool flag2 = false;
                            receiveResponseHandler(this, blenBytes2, true, ref flag2);
                            if (flag2)
                            {
                                throw new ClientTerminatedException();
                            }
                        }
                    }
                    // The loop ends only by returning the message above or by an exception.
                    bytes = ReceiveData();
                }
            }
            catch (Exception)
            {
                // Frees the buffer, clears connectionReady and rethrows with the original stack
                // trace.
                if (ptrBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrBuffer);
                    ptrBuffer = IntPtr.Zero;
                }
                connectionReady = false;
                throw;
            }
            return null;
        }

        /// <summary>
        /// Requests the envelope of the first message in the selected folder.
        /// </summary>
        public byte[] GetEnvelope()
        {
            // Works only over IMAP4. The folder is selected again on every call, whatever
            // folderSelected holds, and a SELECT reply containing ' 0 EXISTS' (matched
            // upper-cased) means an empty folder and returns null.
            if (m_server.Protocol != ServerProtocol.Imap4)
            {
                throw new Exception("POP3, WebDAV and EWS doesn't support this operation!");
            }
            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
            string inboxFolder = folderName;
            if (escapeBackslashes)
            {
                m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, inboxFolder.Replace("\\", "\\\\"));
            }
            else
            {
                m_previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, inboxFolder);
            }

            Send(m_previousCommand);
            string str = "";
            string str2 = "";
            ReadResponse(tag, ref str, ref str2);
            if (string.Compare(str, 0, "OK", 0, "OK".Length, true) != 0)
            {
                throw new MailServerException("0", str2);
            }

            string upper = str2.ToUpper();
            if (upper.IndexOf(" 0 EXISTS\r\n") != -1)
            {
                return null;
            }

            // Message 1 is addressed by sequence number, not UID, and fetched with its UID, size,
            // flags, internal date and envelope; this status check compares OK case-sensitively.
            tag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
            string itemQuery = "1";
            m_previousCommand = string.Format("{0} FETCH {1} (UID RFC822.SIZE FLAGS INTERNALDATE ENVELOPE)\r\n", tag, itemQuery);
            Send(m_previousCommand);
            str = "";
            str2 = "";
            ReadResponse(tag, ref str, ref str2);
            if (string.Compare(str, 0, "OK", 0, "OK".Length) != 0)
            {
                throw new MailServerException("0", str2);
            }

            // The response text is split into arguments. Element 3, trimmed of parentheses and
            // whitespace, is split again, and element 9 of that, trimmed the same way, is
            // converted by EnvelopeToMailData; a reply with fewer elements raises
            // IndexOutOfRangeException.
            string[] retValues = SplitArguments(str2);
            string envelop = retValues[3].Trim("() \t".ToCharArray());
            retValues = SplitArguments(envelop);
            envelop = retValues[9].Trim("() \t".ToCharArray());
            return EnvelopeToMailData(envelop);
        }

        /// <summary>
        /// Retrieve mails by specified list.
        /// </summary>
        public Mail[] u_GetMails(MailInfo[] info)
        {
            // IMAP4 only. The UIDs of all entries are joined with commas, so 4, 9 and 12 become
            // '4,9,12', and fetched with one UID FETCH using BODY.PEEK[], so all messages stream
            // back in one reply without setting \Seen.
            if (m_server.Protocol != ServerProtocol.Imap4)
            {
                throw new Exception("POP3, WebDAV and EWS doesn't support this operation!");
            }
            StringBuilder uids = new StringBuilder();
            for (int i = 0; i < info.Length; i++)
            {
                uids.Append(string.Format("{0},", info[i].UIDL));
            }
            string uidlList = uids.ToString();
            uidlList = uidlList.TrimEnd(",".ToCharArray());
            string tag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
            m_previousCommand = string.Format("{0} UID FETCH {1} (BODY.PEEK[])\r\n", tag, uidlList);
            Send(m_previousCommand);
            byte[] leftover = null;
            ArrayList mails = new ArrayList();
            // ReadFetchResponse is called once per entry, in array order, with a shared leftover
            // so bytes read ahead for the next message are kept. The n-th response is paired with
            // info[n], whose Size only seeds the buffer and the fallback length; a null result
            // means the tagged line came instead of a message and adds nothing.
            for (int i = 0; i < info.Length; i++)
            {
                byte[] mailData = ReadFetchResponse(false, info[i], tag, ref leftover);
                if (mailData != null)
                {
                    Mail cm = new Mail(charset);
                    cm.Load(mailData);
                    mails.Add(cm);
                }
                // When leftover begins with the tag, compared case-insensitively here, the FETCH
                // is over. If that line is incomplete, ReadUntil consumes the socket through the
                // next LF so the following command starts on a fresh reply, and the loop ends; the
                // result can therefore hold fewer mails than info has entries.
                if (leftover != null)
                {
                    string str = Encoding.ASCII.GetString(leftover, 0, leftover.Length);
                    if (string.Compare(str, 0, tag, 0, tag.Length, true) == 0)
                    {
                        if (str.IndexOf("\n") != -1)
                        {
                            break;
                        }
                        ReadUntil("\n");
                        break;
                    }
                }
            }
            // Copies the ArrayList into a typed array in arrival order.
            Mail[] array = new Mail[mails.Count];
            for (int i = 0; i < mails.Count; i++)
            {
                array[i] = mails[i] as Mail;
            }
            return array;
        }

        /// <summary>
        /// Retrieve a mail specified by MailInfo object.
        /// </summary>
        public Mail GetMail(MailInfo info)
        {
            // Downloads the full message, writes its actual byte length back to info.Size and
            // parses it with the client's charset.
            Mail cm = new Mail(charset);
            byte[] mailData = ReadMailData(info, false);
            info.Size = mailData.Length;
            cm.Load(mailData);
            return cm;
        }

        /// <summary>
        /// Queues a download task for the specified server to the local background service.
        /// </summary>
        public void GetMailsByQueue(MailServer server, string downloadFolder, bool leaveCopy)
        {
            // The download folder must exist or an Exception is thrown. The task is a text block
            // of 'Name: value' lines between BEGIN:PUSHTASK and END:PUSHTASK, with enums written
            // as their integer values and booleans as 1 or 0, encoded as UTF-8.
            if (!Directory.Exists(downloadFolder))
            {
                throw new Exception("downloadFolder doesn't exist");
            }
            string str = "BEGIN:PUSHTASK\r\n";
            str += string.Format("AuthType: {0}\r\n", (int)server.AuthType);
            str += string.Format("Password: {0}\r\n", server.Password);
            str += string.Format("Port: {0}\r\n", server.Port);
            str += string.Format("Protocol: {0}\r\n", (int)server.Protocol);
            str += string.Format("ProxyProtocol: {0}\r\n", (int)server.ProxyProtocol);
            str += string.Format("Server: {0}\r\n", server.Server);
            str += string.Format("SocksProxyServer: {0}\r\n", server.SocksProxyServer);
            str += string.Format("SocksProxyPort: {0}\r\n", server.SocksProxyPort);
            str += string.Format("SocksProxyUser: {0}\r\n", server.SocksProxyUser);
            str += string.Format("SocksProxyPassword: {0}\r\n", server.SocksProxyPassword);
            str += string.Format("SSLConnection: {0}\r\n", server.SSLConnection ? 1 : 0);
            str += string.Format("User: {0}\r\n", server.User);
            str += string.Format("Alias: {0}\r\n", server.Alias);
            str += string.Format("LeaveCopy: {0}\r\n", leaveCopy ? 1 : 0);
            str += string.Format("LocalFolder: {0}\r\n", downloadFolder);
            str += string.Format("LogFileName: {0}\r\n", LogFileName);
            str += "END:PUSHTASK\r\n";
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            // The pipe exchange follows a fixed order: read the service's first message, write a
            // 16-byte header and then the task bytes, read the reply, send it back with its type
            // set to Complete, and close.
            NamedPipeClient pipe = new NamedPipeClient();
            pipe.Connect();
            NamedPipeClient.PipeMessage pk = pipe.ReadMessage();
            // The header holds four 32-bit integers: this protocol constant, version 1, the
            // payload length plus 4, and the payload length. Converting with HostToNetworkOrder
            // before the native-order WriteInt32 puts them in big-endian byte order on any host; a
            // 200-byte task gives length fields of 204 and 200.
            int protocol = 61186;
            int hostProtocol = IPAddress.HostToNetworkOrder(protocol);
            int hostVersion = IPAddress.HostToNetworkOrder(1);
            int packetLength = bytes.Length;
            int networkLength = IPAddress.HostToNetworkOrder(4 + packetLength);
            int networkPacketLength = IPAddress.HostToNetworkOrder(packetLength);
            IntPtr ptrBuffer = Marshal.AllocHGlobal(16);
            Marshal.WriteInt32(ptrBuffer, hostProtocol);
            Marshal.WriteInt32(OffsetPointer(ptrBuffer, 4), hostVersion);
            Marshal.WriteInt32(OffsetPointer(ptrBuffer, 8), networkLength);
            Marshal.WriteInt32(OffsetPointer(ptrBuffer, 12), networkPacketLength);
            byte[] header = new byte[16];
            Marshal.Copy(ptrBuffer, header, 0, 16);
            Marshal.FreeHGlobal(ptrBuffer);
            pipe.WriteBytes(header, 0, header.Length);
            pipe.WriteBytes(bytes, 0, bytes.Length);
            pk = pipe.ReadMessage();
            pk.header.Type = NamedPipeClient.MessageKind.Complete;
            pipe.WriteMessage(pk);
            pipe.Close();
        }

        /// <summary>
        /// Send NOOP command.
        /// </summary>
        public void NOOP()
        {
            // POP3 sends an untagged NOOP and accepts any reply starting with '+'. IMAP4 sends a
            // tagged NOOP and requires an OK status, compared case-sensitively; other protocols
            // send nothing.
            string str;
            string str2;
            if (m_server.Protocol == ServerProtocol.Pop3)
            {
                m_previousCommand = string.Format("NOOP\r\n", new object[0]);
                Send(m_previousCommand);
                str = "";
                str2 = "";
                ReadResponse("", ref str, ref str2);
                if (str[0] != '+')
                {
                    throw new MailServerException("0", str2);
                }
            }
            else if (m_server.Protocol == ServerProtocol.Imap4)
            {
                string tag = string.Format("A{0}", NextCommandNumber().ToString("d4"));
                m_previousCommand = string.Format("{0} NOOP\r\n", tag);
                Send(m_previousCommand);
                str = "";
                str2 = "";
                ReadResponse(tag, ref str, ref str2);
                if (string.Compare(str, 0, "OK", 0, "OK".Length) != 0)
                {
                    throw new MailServerException("0", str2);
                }
            }
        }

        /// <summary>
        /// Retrieve mail header only.
        /// </summary>
        public byte[] GetMailHeader(MailInfo info)
        {
            // Takes the header-only path: TOP n 0 for POP3, BODY.PEEK[HEADER] for IMAP4, and the
            // headerOnly flag for the EWS and WebDAV fetchers. Unlike GetMail, it leaves info.Size
            // unchanged.
            return ReadMailData(info, true);
        }

        /// <summary>
        /// Get or set the previous command.
        /// </summary>
        public string PreviousCommand
        {
            // Returns the text of the last command sent, including its CRLF. The commands above
            // overwrite it, so a value set from outside lasts only until the next command.
            get { return m_previousCommand; }
            set { m_previousCommand = value; }
        }
    }
}
