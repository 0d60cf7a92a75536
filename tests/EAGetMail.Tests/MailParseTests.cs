/*
 * Tests Mail's static MIME helpers (file-name and header encoding, Base64, content-type lookup and
 * HTML-to-text) and MailClient's conversion of an IMAP ENVELOPE list into raw header text. It also
 * checks that the Mail and MailClient constructors throw when given the code from
 * TrialCode.Placeholder().
 */
using System;
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    public class MailParseTests
    {
        [Fact]
        public void MimeHelpersEncode()
        {
            Assert.Equal("=?utf-8?B?w6TDtsO8LnR4dA==?=", Mail.EncodeFileName("äöü.txt", "utf-8", HeaderEncodingType.EncodingBase64));
            Assert.Equal("plain.txt", Mail.EncodeFileName("plain.txt", "utf-8", HeaderEncodingType.EncodingAuto));
            // Q encoding turns "?" into =3F and the space into "_", and writes the two-byte UTF-8
            // form of é as =C3=A9.
            Assert.Equal("=?utf-8?Q?a=3Fb_=C3=A9.txt?=", Mail.EncodeFileName("a?b \u00e9.txt", "utf-8", HeaderEncodingType.EncodingQuotedPrintable));
            // Five bytes give eight characters with one "=" pad, shorter than the 76-character
            // line, so no separator is inserted.
            Assert.Equal("aGVsbG8=", Encoding.ASCII.GetString(Mail.EncodeBase64(Encoding.ASCII.GetBytes("hello"), 76, "\r\n")));
            Assert.Equal("=?utf-8?B?w6TDtsO8?=", Mail.EncodeBase64Header("äöü"));
            Assert.Equal("application/pdf", Mail.GetContentTypebyFileName("report.PDF"));
            Assert.Equal("image/png", Mail.GetContentTypebyFileName("logo.png"));
            Assert.Equal("Hello\r\nWorld & more", Mail.Html2Text("<p>Hello</p><p>World &amp; more</p>").Trim());

            // The list follows the IMAP ENVELOPE field order; NIL sender, reply-to, cc and bcc
            // yield no header lines, a NIL display name drops the quoted name, and the second To
            // address is folded onto a tab-indented line.
            string header = Encoding.UTF8.GetString(MailClient.EnvelopeToMailData(
                "(\"Tue, 01 Dec 2026 10:00:00 +0000\" \"gamma report\" ((\"Bob\" NIL \"bob\" \"example.org\")) NIL NIL " +
                "((NIL NIL \"ann\" \"example.org\") (\"Carl\" NIL \"carl\" \"example.org\")) NIL NIL NIL \"<id@example.org>\")"));
            Assert.Equal("Date: Tue, 01 Dec 2026 10:00:00 +0000\r\nSubject: gamma report\r\nFrom: \"Bob\" <bob@example.org>\r\n" +
                "To: <ann@example.org>,\r\n\t\"Carl\" <carl@example.org>\r\nMessage-ID: <id@example.org>\r\nMIME-Version: 1.0\r\n\r\n", header);
        }

        [Fact]
        public void MailAndMailClientRefuseThePlaceholderCode()
        {
            // Assert.Throws matches the exact type Exception, and the stack trace must show the
            // throw passing through CheckTrialExpiry.
            Assert.Contains("CheckTrialExpiry", Assert.Throws<Exception>(() => new Mail(TrialCode.Placeholder())).StackTrace);
            Assert.Contains("CheckTrialExpiry", Assert.Throws<Exception>(() => new MailClient(TrialCode.Placeholder())).StackTrace);
        }
    }
}
