using System.Net.Sockets;
using System.Net.Security;
using System.Threading;

namespace EAGetMail
{
    internal enum ErrorCode
    {
        Success = 0,
        Warning,
        Failure,
        Timeout,
        InvalidArgument,
        NotFound,
        AccessDenied,
        Busy,
        Closed = 10,
        Cancelled,
        Unsupported = 13,
        Incomplete = 20,
        Overflow = 30,
        InvalidFormat = 31,
        Authentication = 64,
        Connection = 72,
        Unknown = 258,		
    }    

    internal enum TransferEncoding
    {
        None = 0,
        SevenBit,
        EncodingQuotedPrintable,
        EncodingBase64
    }

    internal enum AttachmentOption
    {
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
        Normal = 0,
        Inline,
        Attachment
    };

    internal enum ParseState
    {
        Idle = 0,
        Reading,
        Done
    };

    internal enum MailPriority2
    {
        Low = 1,
        Normal = 2,
        High = 3,
        Urgent,
        Critical
    }    
}
