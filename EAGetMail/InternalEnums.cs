/*
 * Declares internal enumerations with no logic of their own: a transfer-encoding kind, a
 * single-bit flag set, a content kind, a parse state and a numbered priority set.
 */
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;

namespace EAGetMail
{
    internal enum TransferEncoding
    {
        None = 0,
        Unknown,
        EncodingQuotedPrintable,
        EncodingBase64
    }

    internal enum AttachmentOption
    {
        /// <summary>
        /// Each member is a distinct bit from 1 to 512, so members combine with OR and are tested
        /// with AND.
        /// </summary>
        Flag1 = (1 << 0),
        Flag2 = (1 << 1),
        Flag4 = (1 << 2),
        Flag8 = (1 << 3),
        Flag16 = (1 << 4),
        Flag32 = (1 << 5),
        Flag64 = (1 << 6),
        Flag128 = (1 << 7),
        Flag256 = (1 << 8),
        Flag512 = (1 << 9),
    }

    internal enum ContentKind
    {
        AddrSpecMessageID = 0,
        MD5MessageID,
        Uid
    };

    internal enum ParseState
    {
        Mail = 0,
        Header,
        Done
    };

    internal enum MailPriority2
    {
        NameId = 1,
        Root = 2,
        Attachment = 3,
        Recipient,
        EmbeddedMessage
    }    
}
