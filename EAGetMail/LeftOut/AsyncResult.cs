/*
 * Holds the state of one asynchronous HTTP exchange: the request and the payload bytes to send,
 * the response and its streams, a receive buffer, the client and mail info it belongs to, and a
 * manual-reset event that signals completion. Received bytes sit at the start of Buffer, and
 * BytesRead says how many are valid. ResponseText and Data both expose only that valid prefix, so
 * whoever fills Buffer must keep BytesRead in step with it.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;


namespace EAGetMail
{
    internal class HttpDownloadState
    {
        public const int ReadChunkSize = 8192;
        public HttpWebResponse Response;
        public HttpWebRequest Request;
        public byte[] m_data;
        public Stream ResponseStream;
        public Stream RequestStream;
        public int BufferCapacity = 16 * 1024;
        /// <summary>
        /// Starts empty. Any array put here may be longer than BytesRead, and the bytes past
        /// BytesRead are ignored.
        /// </summary>
        public byte[] Buffer = new byte[0];
        public int BytesRead;

        protected internal ManualResetEvent DoneEvent = new ManualResetEvent(false);
        protected internal Exception Error;
        public MailClient Client = null;
        public int startIndex = 0;
        public int TotalBytes = 0;

        public MailInfo Info = null;
        public bool IsFinished = false;
        public bool IsCancelled = false;

        public HttpDownloadState(MailClient oClient, HttpWebRequest request, byte[] data)
        {
            Request = request;
            m_data = data;
            Client = oClient;
        }

        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {
                return DoneEvent;
            }
        }

        public string ResponseText
        {
            get
            {
                if (Buffer == null)
                {
                    return "";
                }

                // Decodes only the first BytesRead bytes: a 16384-byte buffer with BytesRead 5
                // gives the text of those 5 bytes.
                return System.Text.Encoding.UTF8.GetString(Buffer, 0, BytesRead);
            }

        }

        public byte[] Data
        {
            get
            {
                // Copies into a new array exactly BytesRead long, so the caller gets no unused
                // buffer tail.
                byte[] bytes = new byte[BytesRead];
                System.Buffer.BlockCopy(Buffer, 0, bytes, 0, BytesRead);

                return bytes;
            }
        }
    }
}
