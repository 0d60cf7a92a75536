using System;
using System.IO;
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    public class TnefRtfTests
    {
        private const string Rtf = "{\\rtf1\\ansi{\\fonttbl{\\f0\\fswiss Arial;}}\\f0 Hello \\b bold\\b0  world\\par Second paragraph\\par}";

        [Fact]
        public void RtfToHtmlKeepsTextParagraphsAndBold()
        {
            string html = Mail.RTFToHTML(Encoding.ASCII.GetBytes(Rtf));
            Assert.Contains("Hello", html);
            Assert.Contains("Second paragraph", html);
            Assert.Matches("font-weight: bold;[^>]*>bold</span>", html);
            Assert.True(html.IndexOf("world") < html.IndexOf("Second paragraph"));
        }

        // TNEF attribute: level, id | type << 16, length, data, checksum
        private static void Attribute(BinaryWriter w, byte level, int id, int type, byte[] data)
        {
            w.Write(level);
            w.Write(id | (type << 16));
            w.Write(data.Length);
            w.Write(data);
            int sum = 0;
            foreach (byte b in data) sum += b;
            w.Write((ushort)sum);
        }

        // MAPI property list; values are int (PT_LONG) or byte[] (PT_BINARY) or string (PT_STRING8)
        private static byte[] MapiProps(params object[] idAndValue)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(idAndValue.Length / 2);
            for (int i = 0; i < idAndValue.Length; i += 2)
            {
                object v = idAndValue[i + 1];
                byte[] data = v is string ? Encoding.ASCII.GetBytes((string)v + "\0") : v as byte[];
                w.Write((ushort)(v is int ? 3 : v is string ? 30 : 258));
                w.Write((ushort)(int)idAndValue[i]);
                if (v is int)
                {
                    w.Write((int)v);
                    continue;
                }
                w.Write(1);
                w.Write(data.Length);
                w.Write(data);
                w.Write(new byte[(4 - data.Length % 4) % 4]);
            }
            return ms.ToArray();
        }

        internal static byte[] Winmail()
        {
            byte[] rtf = Encoding.ASCII.GetBytes(Rtf);
            MemoryStream compressed = new MemoryStream();
            BinaryWriter c = new BinaryWriter(compressed);
            c.Write(rtf.Length + 12);
            c.Write(rtf.Length);
            c.Write(0x414C454D); // "MELA": stored uncompressed
            c.Write(0);
            c.Write(rtf);

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0x223E9F78);
            w.Write((ushort)1);
            Attribute(w, 1, 0x9003, 6, MapiProps(0x1009, compressed.ToArray(), 0x0037, "Meeting notes"));
            Attribute(w, 2, 0x9002, 6, new byte[14]);
            Attribute(w, 2, 0x8010, 1, Encoding.ASCII.GetBytes("notes.txt\0"));
            Attribute(w, 2, 0x800F, 6, Encoding.ASCII.GetBytes("attached text"));
            Attribute(w, 2, 0x9005, 6, MapiProps(0x3705, 1, 0x3707, "notes.txt"));
            return ms.ToArray();
        }

        [Fact]
        public void ParseTnefReturnsAttachmentAndRtfBody()
        {
            Attachment[] atts = Mail.ParseTNEF(Winmail(), true);
            Assert.Equal("notes.txt", atts[0].Name);
            Assert.Equal("attached text", Encoding.ASCII.GetString(atts[0].Content));
            Assert.Equal(Rtf, Encoding.ASCII.GetString(atts[1].Content));
        }

        [Fact]
        public void DecodeTnefTurnsWinmailDatIntoAttachmentAndBody()
        {
            string eml =
                "From: a@example.org\r\nTo: b@example.org\r\nSubject: winmail\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
                "--b\r\nContent-Type: application/ms-tnef; name=\"winmail.dat\"\r\n" +
                "Content-Disposition: attachment; filename=\"winmail.dat\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                Convert.ToBase64String(Winmail()) + "\r\n--b--\r\n";
            Mail mail = new Mail("TryIt");
            mail.Load(Encoding.ASCII.GetBytes(eml));
            mail.DecodeTNEF();

            Assert.Single(mail.Attachments);
            Assert.Equal("notes.txt", mail.Attachments[0].Name);
            Assert.Equal("attached text", Encoding.ASCII.GetString(mail.Attachments[0].Content));
            Assert.Contains("Second paragraph", mail.HtmlBody);

            Mail converted = mail.TNEFToMail(Winmail());
            Assert.Equal("notes.txt", converted.Attachments[0].Name);
        }

        [Fact]
        public void ParseTnefRejectsDataWithoutSignature()
        {
            Exception e = Assert.Throws<Exception>(() => Mail.ParseTNEF(Encoding.ASCII.GetBytes("not a tnef stream"), true));
            Assert.Equal("Failed to find the TNEF signature.", e.Message);
        }
    }
}
