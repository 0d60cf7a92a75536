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
    }
}
