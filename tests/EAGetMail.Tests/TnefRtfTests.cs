using System;
using System.IO;
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    public class TnefRtfTests
    {
        /// <summary>
        /// Bold is switched on by \b and off by \b0, and \par ends each paragraph; Winmail stores
        /// these bytes unchanged, so ParseTNEF must return them exactly.
        /// </summary>
        private const string Rtf = "{\\rtf1\\ansi{\\fonttbl{\\f0\\fswiss Arial;}}\\f0 Hello \\b bold\\b0  world\\par Second paragraph\\par}";

        [Fact]
        public void RtfToHtmlKeepsTextParagraphsAndBold()
        {
            string html = Mail.RTFToHTML(Encoding.ASCII.GetBytes(Rtf));
            Assert.Contains("Hello", html);
            Assert.Contains("Second paragraph", html);
            // The bold word must sit inside a span whose style includes bold.
            Assert.Matches("font-weight: bold;[^>]*>bold</span>", html);
            Assert.True(html.IndexOf("world") < html.IndexOf("Second paragraph"));

            // text and face names are escaped, a negative parameter stays with its word, hex escapes are read once
            html = Mail.RTFToHTML(Encoding.ASCII.GetBytes("{\\rtf1\\ansi{\\fonttbl{\\f0\\fswiss A\"><b>;}}\\f0\\fi-360 x<b>&{\\'e9\\'e8}y\\par}"));
            Assert.DoesNotContain("<b>", html);
            // Literal < and & come out as entities, and each hex escape yields one character; the
            // span closes where the group ends, so y follows outside it.
            Assert.Contains(">x&lt;b&gt;&amp;\u00e9\u00e8</span>y", html);
            // The hex picture data is split by a newline, and the picture must still become an img
            // tag pointing at a cid.
            Assert.Contains("<img src=\"cid:", Mail.RTFToHTML(Encoding.ASCII.GetBytes("{\\rtf1\\ansi{\\pict\\pngblip 8950\n4e47}}")));
        }

        [Fact]
        public void RtfToHtmlExtractsEncapsulatedHtmlAndUnderlines()
        {
            // The htmltag groups carry the original markup, while text between \htmlrtf and
            // \htmlrtf0, such as RTFONLY, exists only for RTF readers and must not reach the
            // output.
            string encapsulated = "{\\rtf1\\ansi\\ansicpg1252\\fromhtml1 \\deff0{\\fonttbl{\\f0\\fswiss Arial;}}\r\n" +
                "{\\*\\htmltag19 <html>}{\\*\\htmltag34 <body>}\r\n\\htmlrtf {\\htmlrtf0 {\\*\\htmltag64 <p>}Kept text{\\*\\htmltag72 </p>}" +
                "\\htmlrtf RTFONLY\\htmlrtf0 \r\n{\\*\\htmltag58 </body>}{\\*\\htmltag27 </html>}}";
            Assert.Equal("<html><body><p>Kept text</p></body></html>", Mail.RTFToHTML(Encoding.ASCII.GetBytes(encapsulated)).Trim());
            Assert.Equal("<p>a\u9019b</p>", Mail.RTFToHTML(Encoding.ASCII.GetBytes("{\\rtf1\\ansi\\fromhtml1 {\\*\\htmltag64 <p>}a\\u-28647 b{\\*\\htmltag72 </p>}}")).Trim());

            string html = Mail.RTFToHTML(Encoding.ASCII.GetBytes("{\\rtf1\\ansi{\\fonttbl{\\f0\\fswiss Arial;}}\\f0 Plain \\ul under\\ulnone  after\\par}"));
            Assert.Matches("text-decoration: underline;\" >under</span>", html);
            Assert.Matches("text-decoration: none;\" > after", html);
        }

        // TNEF attribute: level, id | type << 16, length, data, checksum
        private static void Attribute(BinaryWriter w, byte level, int id, int type, byte[] data)
        {
            w.Write(level);
            // The id fills the low word and the type the high word, so id 0x8010 with type 1 is
            // written as 0x00018010.
            w.Write(id | (type << 16));
            w.Write(data.Length);
            w.Write(data);
            // The byte sum is cut to 16 bits by the cast, so a sum of 70000 is written as 4464.
            int sum = 0;
            foreach (byte b in data) sum += b;
            w.Write((ushort)sum);
        }

        // MAPI property list; values are int (PT_LONG) or byte[] (PT_BINARY) or string (PT_STRING8);
        // an id above 0xFFFF is the named property with that id's low word as its LID
        private static byte[] MapiProps(params object[] idAndValue)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The property count is half the argument count, so arguments must come in id/value
            // pairs.
            w.Write(idAndValue.Length / 2);
            for (int i = 0; i < idAndValue.Length; i += 2)
            {
                object v = idAndValue[i + 1];
                int id = (int)idAndValue[i];
                // For int values data stays null, which is harmless because those values continue
                // before data is used.
                byte[] data = v is string ? Encoding.ASCII.GetBytes((string)v + "\0") : v as byte[];
                // The type codes are 3 for PT_LONG, 30 for PT_STRING8 and 258 for PT_BINARY.
                w.Write((ushort)(v is int ? 3 : v is string ? 30 : 258));
                w.Write((ushort)(id > 0xFFFF ? 0x8000 : id));
                if (id > 0xFFFF)
                {
                    // A named property is written with id 0x8000, followed by 16 GUID bytes, a
                    // kind of 0 and the low word as its LID.
                    w.Write(new byte[16]);
                    w.Write(0);
                    w.Write(id & 0xFFFF);
                }
                if (v is int)
                {
                    w.Write((int)v);
                    continue;
                }
                // Each variable-length value is written as a value count of one, then the byte
                // length, then the bytes.
                w.Write(1);
                w.Write(data.Length);
                w.Write(data);
                // This pads to a 4-byte boundary, and the outer % 4 keeps an aligned length from
                // adding 4; "notes.txt" plus its terminator is 10 bytes, so 2 bytes are added.
                w.Write(new byte[(4 - data.Length % 4) % 4]);
            }
            return ms.ToArray();
        }

        // PR_RTF_COMPRESSED: sizes, "MELA" (stored) or "LZFu" (compressed), CRC, data
        private static byte[] RtfCompressed(int magic, int rawSize, byte[] data)
        {
            MemoryStream compressed = new MemoryStream();
            BinaryWriter c = new BinaryWriter(compressed);
            // The first size counts the data plus the 12 bytes of raw size, magic and CRC that
            // follow it, but not itself.
            c.Write(data.Length + 12);
            c.Write(rawSize);
            c.Write(magic);
            // The CRC field is written as zero.
            c.Write(0);
            c.Write(data);
            return compressed.ToArray();
        }

        private static byte[] Tnef(Action<BinaryWriter> attributes)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The signature is written little-endian; ParseTNEF rejects input without it, as the
            // last test shows.
            w.Write(0x223E9F78);
            // A 16-bit key comes between the signature and the first attribute.
            w.Write((ushort)1);
            attributes(w);
            return ms.ToArray();
        }

        internal static byte[] Winmail()
        {
            byte[] rtf = Encoding.ASCII.GetBytes(Rtf);
            return Tnef(w =>
            {
                // At message level, the RTF is stored uncompressed with its raw size equal to its
                // length, next to the string property 0x0037.
                Attribute(w, 1, 0x9003, 6, MapiProps(0x1009, RtfCompressed(0x414C454D, rtf.Length, rtf), 0x0037, "Meeting notes"));
                Attribute(w, 2, 0x9002, 6, new byte[14]);
                // This type-1 attribute holds the NUL-terminated name that becomes the
                // attachment's Name.
                Attribute(w, 2, 0x8010, 1, Encoding.ASCII.GetBytes("notes.txt\0"));
                // These raw bytes become the attachment's Content.
                Attribute(w, 2, 0x800F, 6, Encoding.ASCII.GetBytes("attached text"));
                // The attachment properties set 0x3705 to 1 and 0x3707 to the file name.
                Attribute(w, 2, 0x9005, 6, MapiProps(0x3705, 1, 0x3707, "notes.txt"));
            });
        }

        [Fact]
        public void ParseTnefReturnsAttachmentAndRtfBody()
        {
            Attachment[] atts = Mail.ParseTNEF(Winmail(), true);
            // The file attachment comes before the RTF body in the returned array.
            Assert.Equal("notes.txt", atts[0].Name);
            Assert.Equal("attached text", Encoding.ASCII.GetString(atts[0].Content));
            Assert.Equal(Rtf, Encoding.ASCII.GetString(atts[1].Content));
        }

        [Fact]
        public void TnefBodiesComeFromCompressedRtfAndPrHtml()
        {
            // LZFu: 8 literals, then 12 bytes of the preset dictionary at 168 ("\r\n\par \pard"), then 3 literals
            MemoryStream lz = new MemoryStream();
            // Control byte 0 marks the next eight tokens as literals.
            lz.WriteByte(0);
            lz.Write(Encoding.ASCII.GetBytes("{\\rtf1 A"));
            // Control byte 1 marks only the first following token as a dictionary reference.
            lz.WriteByte(1);
            lz.WriteByte(168 >> 4);
            // A reference packs a 12-bit offset and a 4-bit length minus 2, so offset 168 gives
            // bytes 0x0A and 0x8A (8 << 4 | 10 = 138).
            lz.WriteByte((168 & 15) << 4 | (12 - 2));
            lz.Write(Encoding.ASCII.GetBytes(" B}"));
            byte[] winmail = Tnef(w => Attribute(w, 1, 0x9003, 6, MapiProps(
                0x1009, RtfCompressed(0x75465A4C, 23, lz.ToArray()), 0x1013, Encoding.ASCII.GetBytes("<p>Html body</p>"))));

            Attachment[] atts = Mail.ParseTNEF(winmail, true);
            Assert.Equal("{\\rtf1 A\r\n\\par \\pard B}", Encoding.ASCII.GetString(atts[0].Content));
            // The HTML body gets the generated name BODY000.HTM and comes after the RTF body.
            Assert.Equal("BODY000.HTM", atts[1].Name);
            Assert.Contains("<p>Html body</p>", Encoding.ASCII.GetString(atts[1].Content));
        }

        [Fact]
        public void ParseTnefRejectsDataWithoutSignature()
        {
            Exception e = Assert.Throws<Exception>(() => Mail.ParseTNEF(Encoding.ASCII.GetBytes("not a tnef stream"), true));
            // The exact exception message is checked, not only the type.
            Assert.Equal("Failed to find the TNEF signature.", e.Message);
        }
    }
}
