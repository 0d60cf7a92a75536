using System;
using System.Text;
using EAGetMail;
using Xunit;

namespace EAGetMail.Tests
{
    public class MailParseTests
    {
        internal static byte[] MultipartMail()
        {
            string eml =
                "From: \"Alice Sender\" <alice@example.org>\r\n" +
                "To: Bob <bob@example.org>\r\n" +
                "Subject: Quarterly report\r\n" +
                "Date: Tue, 01 Dec 2026 10:00:00 +0000\r\n" +
                "MIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"outer\"\r\n" +
                "\r\n" +
                "--outer\r\n" +
                "Content-Type: multipart/alternative; boundary=\"inner\"\r\n" +
                "\r\n" +
                "--inner\r\n" +
                "Content-Type: text/plain; charset=utf-8\r\n" +
                "Content-Transfer-Encoding: 7bit\r\n" +
                "\r\n" +
                "Plain body text\r\n" +
                "--inner\r\n" +
                "Content-Type: text/html; charset=utf-8\r\n" +
                "Content-Transfer-Encoding: quoted-printable\r\n" +
                "\r\n" +
                "<p>Html =3D body</p>\r\n" +
                "--inner--\r\n" +
                "\r\n" +
                "--outer\r\n" +
                "Content-Type: application/octet-stream; name=\"data.bin\"\r\n" +
                "Content-Disposition: attachment; filename=\"data.bin\"\r\n" +
                "Content-Transfer-Encoding: base64\r\n" +
                "\r\n" +
                Convert.ToBase64String(new byte[] { 1, 2, 3, 250, 251 }) + "\r\n" +
                "--outer--\r\n";
            return Encoding.ASCII.GetBytes(eml);
        }

        [Fact]
        public void LoadParsesHeadersBodiesAndAttachment()
        {
            Mail mail = new Mail("TryIt");
            mail.Load(MultipartMail());

            Assert.Equal("Quarterly report", mail.Subject);
            Assert.Equal("alice@example.org", mail.From.Address);
            Assert.Equal("Alice Sender", mail.From.Name);
            Assert.Single(mail.To);
            Assert.Equal("bob@example.org", mail.To[0].Address);
            Assert.Equal("Plain body text", mail.TextBody.Trim());
            Assert.Contains("<p>Html = body</p>", mail.HtmlBody);
            Assert.Single(mail.Attachments);
            Assert.Equal("data.bin", mail.Attachments[0].Name);
            Assert.Equal(new byte[] { 1, 2, 3, 250, 251 }, mail.Attachments[0].Content);
        }
    
        internal static Mail Load(string eml)
        {
            Mail mail = new Mail("TryIt");
            mail.Load(Encoding.ASCII.GetBytes(eml));
            return mail;
        }

        [Fact]
        public void LoadDecodesEncodedWordsCharsetsAndAddressLists()
        {
            Mail mail = Load(
                "From: =?utf-8?B?SsO8cmdlbiBNw7xsbGVy?= <juergen@example.org>\r\n" +
                "To: \"Ann\" <ann@example.org>, bob@example.org,\r\n =?iso-8859-2?Q?=A9imon?= <simon@example.org>\r\n" +
                "Cc: Carl <carl@example.org>; Dora <dora@example.org>\r\n" +
                "Subject: =?iso-8859-2?Q?P=F8=EDli=B9_=BElu=BBou=E8k=FD?=\r\n" +
                "Date: Wed, 02 Dec 2026 13:14:15 +0100\r\n" +
                "X-Priority: 1\r\n" +
                "X-Custom: custom value\r\n" +
                "Content-Type: text/plain; charset=iso-8859-2\r\n" +
                "Content-Transfer-Encoding: quoted-printable\r\n" +
                "\r\n" +
                "=A9koda =E8esk=E1 soft=\r\nware\r\n");

            Assert.Equal("Příliš žluťoučký", mail.Subject);
            Assert.Equal("Jürgen Müller", mail.From.Name);
            Assert.Equal(new string[] { "ann@example.org", "bob@example.org", "simon@example.org" }, Array.ConvertAll(mail.To, a => a.Address));
            Assert.Equal("Šimon", mail.To[2].Name);
            Assert.Equal(new string[] { "carl@example.org", "dora@example.org" }, Array.ConvertAll(mail.Cc, a => a.Address));
            Assert.Equal("Škoda česká software", mail.TextBody.Trim());
            Assert.Equal(new DateTime(2026, 12, 2, 12, 14, 15, DateTimeKind.Utc), mail.SentDate.ToUniversalTime());
            Assert.Equal(new DateTime(2026, 12, 8, 13, 5, 9, DateTimeKind.Utc),
                Load("From: a@example.org\r\nDate: Tue, 08 Dec 2026 07:05:09 CST\r\n\r\nx\r\n").SentDate.ToUniversalTime());
            Assert.Equal(MailPriority.High, mail.Priority);
            Assert.Equal("custom value", mail.Headers.GetValueOfKey("x-custom"));
            Assert.Equal("", mail.Headers.GetValueOfKey("X-Missing"));
            Assert.Contains("iso-8859-2", mail.BodyHeaders.GetValueOfKey("Content-Type"));
        }

        [Fact]
        public void LoadFindsInlineImageAndBase64Gb2312Html()
        {
            byte[] html = Encoding.GetEncoding("gb2312").GetBytes("<html><body><b>中文</b><img src=\"cid:logo@x\"></body></html>");
            Mail mail = Load(
                "From: a@example.org\r\nSubject: related\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/related; boundary=\"rel\"\r\n\r\n" +
                "--rel\r\nContent-Type: text/html; charset=gb2312\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                Convert.ToBase64String(html) + "\r\n" +
                "--rel\r\nContent-Type: image/png\r\nContent-ID: <logo@x>\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                Convert.ToBase64String(new byte[] { 137, 80, 78, 71 }) + "\r\n--rel--\r\n");

            Assert.Contains("<b>中文</b>", mail.HtmlBody);
            Assert.Equal("中文", mail.TextBody.Trim());
            Assert.Single(mail.Attachments);
            Assert.Equal("logo@x", mail.Attachments[0].ContentID);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, mail.Attachments[0].Content);
        }

        [Fact]
        public void LoadDecodesUuencodedMail()
        {
            Mail mail = Load(
                "From: a@example.org\r\nSubject: uu\r\n\r\n" +
                "See the file.\r\n\r\n" +
                "begin 644 hi.txt\r\n" +
                "%:&5L;&\\`\r\n" +
                "`\r\n" +
                "end\r\n");

            Assert.Single(mail.Attachments);
            Assert.Equal("hi.txt", mail.Attachments[0].Name);
            Assert.Equal("hello", Encoding.ASCII.GetString(mail.Attachments[0].Content));
            Assert.Contains("See the file.", mail.TextBody);
        }

        [Fact]
        public void Html2TextAndGuessOriginalTextStripMarkupAndQuotes()
        {
            Assert.Equal("Hello\r\nWorld & more", Mail.Html2Text("<p>Hello</p><p>World &amp; more</p>").Trim());

            Mail reply = Load(
                "From: a@example.org\r\nSubject: Re: hi\r\n\r\n" +
                "My answer.\r\n\r\n" +
                "-----Original Message-----\r\n" +
                "From: Bob\r\nSent: Tuesday, December 1, 2026\r\nTo: Ann\r\nSubject: hi\r\n\r\n" +
                "the question\r\n");
            string answer = reply.GuessOriginalText(false);
            Assert.Contains("My answer.", answer);
            Assert.DoesNotContain("the question", answer);
            Assert.Contains("the question", reply.GuessOriginalText(true));
        }

        [Fact]
        public void SaveAsAndChangesRoundTrip()
        {
            Mail mail = new Mail("TryIt");
            mail.Load(MultipartMail());
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            string eml = System.IO.Path.Combine(dir, "saved.eml");
            mail.SaveAs(eml, true);
            mail.Attachments[0].SaveAs(System.IO.Path.Combine(dir, "data.bin"), true);
            Assert.Equal(new byte[] { 1, 2, 3, 250, 251 }, System.IO.File.ReadAllBytes(System.IO.Path.Combine(dir, "data.bin")));

            Mail again = new Mail("TryIt");
            again.Load(eml, false);
            Assert.Equal("Quarterly report", again.Subject);
            Assert.Equal("Plain body text", again.TextBody.Trim());
            Assert.Equal("data.bin", again.Attachments[0].Name);

            again.Headers.ReplaceHeader("Subject", "Changed subject");
            again.UpdateHeader();
            Assert.Equal("Changed subject", again.Subject);
            again.RemoveAttachment(again.Attachments[0]);
            Assert.Empty(again.Attachments);
            Assert.Equal("Plain body text", again.TextBody.Trim());
            Assert.Equal("Changed subject", again.Subject);
            System.IO.Directory.Delete(dir, true);
        }

        [Fact]
        public void UpdateHeaderAndUpdateKeepTheEditsOfAWindows1252Mail()
        {
            string eml = "From: Ann <ann@example.org>\r\nTo: bob@example.org\r\nSubject: Caf\u00e9\r\nX-Old: old\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\n" +
                "Content-Type: text/plain; charset=windows-1252\r\n\r\nCaf\u00e9 au lait\r\n--b--\r\n";
            Mail mail = new Mail("TryIt");
            mail.Load(Encoding.GetEncoding("windows-1252").GetBytes(eml));
            mail.Headers.ReplaceHeader("Subject", "Changed");
            mail.Headers.Add("X-New", "new");
            mail.Headers.RemoveKey("X-Old");
            mail.UpdateHeader();
            Assert.Equal("Changed", mail.Subject);
            Assert.Equal("new", mail.Headers.GetValueOfKey("X-New"));
            Assert.Equal("", mail.Headers.GetValueOfKey("X-Old"));
            Assert.Equal("Caf\u00e9 au lait", mail.TextBody.Trim());

            Mail fresh = new Mail("TryIt");
            fresh.Load(Encoding.GetEncoding("windows-1252").GetBytes(eml));
            fresh.Update();
            Assert.Equal("ann@example.org", fresh.From.Address);
            Assert.Equal("Caf\u00e9 au lait", fresh.TextBody.Trim());
        }

        [Fact]
        public void DeliveryReportsAreRead()
        {
            Mail dsn = Load(
                "From: MAILER-DAEMON@example.org\r\nTo: sender@example.org\r\nSubject: Undelivered Mail\r\n" +
                "Content-Type: multipart/report; report-type=delivery-status; boundary=\"b\"\r\n\r\n" +
                "--b\r\nContent-Type: text/plain\r\n\r\nI could not deliver your message.\r\n" +
                "--b\r\nContent-Type: message/delivery-status\r\n\r\n" +
                "Reporting-MTA: dns; mx.example.org\r\n\r\n" +
                "Original-Recipient: rfc822;nobody@example.net\r\nFinal-Recipient: rfc822;nobody@example.net\r\n" +
                "Action: failed\r\nStatus: 5.1.1\r\nDiagnostic-Code: smtp; 550 5.1.1 User unknown\r\n" +
                "--b\r\nContent-Type: text/rfc822-headers\r\n\r\n" +
                "Message-ID: <orig@example.org>\r\nSubject: Lunch\r\n" +
                "--b--\r\n");
            Assert.True(dsn.IsReport);
            MailReport report = dsn.GetReport();
            Assert.Equal(DeliveryReportType.FailureReport, report.ReportType);
            Assert.Equal("nobody@example.net", report.OriginalRecipient);
            Assert.Contains("550 5.1.1 User unknown", report.ErrDescription);
            Assert.Equal("Lunch", report.OriginalSubject);

            MailReport qmail = Load(
                "From: MAILER-DAEMON@mx.example.org\r\nTo: sender@example.org\r\nSubject: failure notice\r\n\r\n" +
                "Hi. This is the qmail-send program at mx.example.org.\r\n" +
                "I'm afraid I wasn't able to deliver your message to the following addresses.\r\n\r\n" +
                "<nobody@example.net>:\r\n192.0.2.25 does not like recipient.\r\n" +
                "Remote host said: 550 5.1.1 <nobody@example.net>... User unknown\r\nGiving up on 192.0.2.25.\r\n\r\n" +
                "--- Below this line is a copy of the message.\r\n").GetReport();
            Assert.Equal("550 5.1.1 <nobody@example.net>... User unknown", qmail.ErrDescription);
            Assert.Equal("550", qmail.ErrCode);

            Mail receipt = Load(
                "From: reader@example.org\r\nTo: sender@example.org\r\nSubject: Read: Lunch\r\n" +
                "Content-Type: multipart/report; report-type=disposition-notification; boundary=\"b\"\r\n\r\n" +
                "--b\r\nContent-Type: text/plain\r\n\r\nYour message was read.\r\n" +
                "--b\r\nContent-Type: message/disposition-notification\r\n\r\n" +
                "Reporting-UA: reader.example.org; Mail\r\nOriginal-Recipient: rfc822;reader@example.org\r\n" +
                "Disposition: manual-action/MDN-sent-manually; displayed\r\n" +
                "--b--\r\n");
            Assert.True(receipt.IsReport);
            Assert.Equal(DeliveryReportType.ReadReceipt, receipt.GetReport().ReportType);

            Mail plain = new Mail("TryIt");
            plain.Load(MultipartMail());
            Assert.False(plain.IsReport);
            Assert.Throws<Exception>(() => plain.GetReport());
        }

        [Fact]
        public void MimeHelpersEncode()
        {
            Assert.Equal("=?utf-8?B?w6TDtsO8LnR4dA==?=", Mail.EncodeFileName("äöü.txt", "utf-8", HeaderEncodingType.EncodingBase64));
            Assert.Equal("plain.txt", Mail.EncodeFileName("plain.txt", "utf-8", HeaderEncodingType.EncodingAuto));
            Assert.Equal("aGVsbG8=", Encoding.ASCII.GetString(Mail.EncodeBase64(Encoding.ASCII.GetBytes("hello"), 76, "\r\n")));
            Assert.Equal("=?utf-8?B?w6TDtsO8?=", Mail.EncodeBase64Header("äöü"));
            Assert.Equal("application/pdf", Mail.GetContentTypebyFileName("report.PDF"));
            Assert.Equal("image/png", Mail.GetContentTypebyFileName("logo.png"));
        }

        [Fact]
        public void OnlyTheTrialCodePassesTheLicenceCheck()
        {
            Assert.ThrowsAny<Exception>(() => new Mail("NotACode"));
            Assert.ThrowsAny<Exception>(() => new MailClient("NotACode"));
        }

        [Fact]
        public void SmimeSignedAndEncryptedMailAreDetected()
        {
            Mail signed = new Mail("TryIt");
            signed.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "data", "signed.eml"), false);
            Assert.True(signed.IsSigned);
            Assert.False(signed.IsEncrypted);
            if (!OperatingSystem.IsWindows())
                Assert.Throws<DllNotFoundException>(() => signed.VerifySignature()); // reaches crypt32

            Mail encrypted = new Mail("TryIt");
            encrypted.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "data", "encrypted.eml"), false);
            Assert.True(encrypted.IsEncrypted);
            Assert.False(encrypted.IsSigned);

            Mail plain = new Mail("TryIt");
            plain.Load(MultipartMail());
            Assert.False(plain.IsSigned);
            Assert.False(plain.IsEncrypted);
        }
    }
}
