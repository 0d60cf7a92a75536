namespace EAGetMail
{
    /// <summary>
    /// The numbering has gaps, so do not assume a value between two members is named.
    /// </summary>
    internal enum ResponseCode
    {
        Code0 = 0,
        Code1 = 1,
        Code2 = 2,
        Code3 = 3,
        Code4 = 4,
        Code5 = 5,
        Code6 = 6,
        Code7 = 7,
        Code10 = 10,
        Code11 = 11,
        Code13 = 13,
        Code20 = 20,
        Code30 = 30,
        Code31 = 31,
        Code64 = 64,
        Code72 = 72,
        Code258 = 258,
    }

    /// <summary>
    /// The members are numbered differently from HeaderEncodingType (EncodingNone is 0 here and 3
    /// there), so values must not be cast from one enum to the other.
    /// </summary>
    internal enum TransferEncoding
    {
        /// <summary>
        /// Being 0, this is the value of an uninitialised field of this type.
        /// </summary>
        EncodingNone = 0,

        EncodingDefault = 1,

        EncodingQuotedPrintable = 2,

        EncodingBase64 = 3
    }

    internal enum OptionLevel
    {
        Option0 = 0,
        Option1 = 1,
        Option2 = 2,
    }

    internal enum ChoiceLevel
    {
        Choice0 = 0,
        Choice1 = 1,
        Choice2 = 2
    }

    /// <summary>
    /// No member is 0, so an uninitialised field of this type holds a value that matches no member.
    /// </summary>
    internal enum SecurityLevel
    {
        Kind1 = 1,
        Kind2 = 2,
        Kind3 = 3,
        Kind4 = 4,
        Kind5 = 5
    }
    
    /// <summary>
    /// Members are not in numeric order and the numbering has gaps. C# accepts two members with the
    /// same value without error, so check that a new value is not already used before adding it.
    /// </summary>
    internal enum PropertyTag
    {
        Tag1 = 1,
        Tag2 = 2,
        Tag3 = 3,
        Tag4 = 4,
        Tag5 = 5,
        Tag6 = 6,
        Tag7 = 7,
        Tag8 = 8,
        Tag9 = 9,
        Tag10 = 10,
        Tag11 = 11,
        Tag12 = 12,
        Tag13 = 13,
        Tag14 = 14,
        Tag15 = 15,
        Tag16 = 16,
        Tag17 = 17,
        Tag18 = 18,
        Tag19 = 19,
        Tag20 = 20,
        Tag21 = 21,
        Tag22 = 22,
        Tag23 = 23,
        Tag24 = 24,
        Tag25 = 25,
        Tag26 = 26,
        Tag27 = 27,
        Tag30 = 30,
        Tag31 = 31,
        Tag32 = 32,
        Tag33 = 33,
        Tag34 = 34,
        Tag35 = 35,
        Tag36 = 36,
        Tag37 = 37,
        Tag38 = 38,
        Tag39 = 39,
        Tag40 = 40,
        Tag41 = 41,
        Tag42 = 42,
        Tag43 = 43,
        Tag44 = 44,
        Tag45 = 45,
        Tag46 = 46,
        Tag47 = 47,
        Tag48 = 48,
        Tag49 = 49,
        Tag50 = 50,
        Tag51 = 51,
        Tag52 = 52,
        Tag53 = 53,
        Tag54 = 54,
        Tag55 = 55,
        Tag56 = 56,
        Tag57 = 57,
        Tag58 = 58,
        Tag59 = 59,
        Tag60 = 60,
        Tag61 = 61,
        Tag62 = 62,
        Tag63 = 63,
        Tag64 = 64,
        Tag65 = 65,
        Tag66 = 66,
        Tag67 = 67,
        Tag68 = 68,
        Tag69 = 69,
        Tag70 = 70,
        Tag71 = 71,
        Tag72 = 72,
        Tag73 = 73,
        Tag74 = 74,
        Tag75 = 75,
        Tag76 = 76,
        Tag77 = 77,
        Tag78 = 78,
        Tag79 = 79,
        Tag80 = 80,
        Tag81 = 81,
        Tag82 = 82,
        Tag83 = 83,
        Tag84 = 84,
        Tag85 = 85,
        Tag86 = 86,
        Tag87 = 87,
        Tag88 = 88,
        Tag89 = 89,
        Tag90 = 90,
        Tag91 = 91,
        Tag92 = 92,
        Tag93 = 93,
        Tag94 = 94,
        Tag95 = 95,
        Tag96 = 96,
        Tag97 = 97,
        Tag98 = 98,
        Tag99 = 99,
        Tag100 = 100,
        Tag101 = 101,
        Tag102 = 102,
        Tag103 = 103,
        Tag104 = 104,
        Tag105 = 105,
        Tag112 = 112,
        Tag113 = 113,
        Tag114 = 114,
        Tag115 = 115,
        Tag116 = 116,
        Tag117 = 117,
        Tag118 = 118,
        Tag119 = 119,
        Tag120 = 120,
        Tag121 = 121,
        Tag122 = 122,
        Tag123 = 123,
        Tag124 = 124,
        Tag125 = 125,
        Tag126 = 126,
        Tag127 = 127,
        Tag4096 = 4096,
        Tag4097 = 4097,
        Tag4098 = 4098,
        Tag4099 = 4099,
        Tag4100 = 4100,
        Tag4102 = 4102,
        Tag4103 = 4103,
        Tag4104 = 4104,
        Tag4105 = 4105,
        Tag4112 = 4112,
        Tag4113 = 4113,
        Tag4114 = 4114,
        Tag4115 = 4115,
        Tag3072 = 3072,
        Tag3073 = 3073,
        Tag3074 = 3074,
        Tag3075 = 3075,
        Tag3076 = 3076,
        Tag3077 = 3077,
        Tag3078 = 3078,
        Tag3079 = 3079,
        Tag3080 = 3080,
        Tag3081 = 3081,
        Tag3082 = 3082,
        Tag3083 = 3083,
        Tag3084 = 3084,
        Tag3085 = 3085,
        Tag3086 = 3086,
        Tag3087 = 3087,
        Tag3088 = 3088,
        Tag3089 = 3089,
        Tag3090 = 3090,
        Tag3091 = 3091,
        Tag3092 = 3092,
        Tag3093 = 3093,
        Tag3094 = 3094,
        Tag3095 = 3095,
        Tag3096 = 3096,
        Tag3097 = 3097,
        Tag3098 = 3098,
        Tag3099 = 3099,
        Tag3100 = 3100,
        Tag3101 = 3101,
        Tag3102 = 3102,
        Tag3103 = 3103,
        Tag3584 = 3584,
        Tag3585 = 3585,
        Tag3586 = 3586,
        Tag3587 = 3587,
        Tag3588 = 3588,
        Tag3589 = 3589,
        Tag3590 = 3590,
        Tag3591 = 3591,
        Tag3592 = 3592,
        Tag3593 = 3593,
        Tag3594 = 3594,
        Tag3596 = 3596,
        Tag3597 = 3597,
        Tag3598 = 3598,
        Tag3599 = 3599,
        Tag3600 = 3600,
        Tag3601 = 3601,
        Tag3602 = 3602,
        Tag3603 = 3603,
        Tag3604 = 3604,
        Tag3605 = 3605,
        Tag3606 = 3606,
        Tag3607 = 3607,
        Tag3608 = 3608,
        Tag3609 = 3609,
        Tag3610 = 3610,
        Tag3611 = 3611,
        Tag3612 = 3612,
        Tag3613 = 3613,
        Tag3615 = 3615,
        Tag3616 = 3616,
        Tag3617 = 3617,
        Tag3618 = 3618,
        Tag3621 = 3621,
        Tag3622 = 3622,
        /// <summary>
        /// The one member whose name does not carry its value; it is 4095, just above Tag4094.
        /// </summary>
        PR_ENTRYID = 4095,
        Tag4094 = 4094,
        Tag4093 = 4093,
        Tag4092 = 4092,
        Tag4091 = 4091,
        Tag4090 = 4090,
        Tag4089 = 4089,
        Tag4088 = 4088,
        Tag4087 = 4087,
        Tag4086 = 4086,
        Tag4085 = 4085,
        Tag4084 = 4084,
        Tag12288 = 12288,
        Tag12289 = 12289,
        Tag12290 = 12290,
        Tag12291 = 12291,
        Tag12292 = 12292,
        Tag12293 = 12293,
        Tag12294 = 12294,
        Tag12295 = 12295,
        Tag12296 = 12296,
        Tag12297 = 12297,
        Tag12298 = 12298,
        Tag12299 = 12299,
        Tag12300 = 12300,
        Tag12301 = 12301,
        Tag13057 = 13057,
        Tag13058 = 13058,
        Tag13059 = 13059,
        Tag13060 = 13060,
        Tag13061 = 13061,
        Tag13062 = 13062,
        Tag13063 = 13063,
        Tag13064 = 13064,
        Tag13065 = 13065,
        Tag13066 = 13066,
        Tag13312 = 13312,
        Tag13325 = 13325,
        Tag13326 = 13326,
        Tag13328 = 13328,
        Tag13329 = 13329,
        Tag13330 = 13330,
        Tag13331 = 13331,
        Tag13332 = 13332,
        Tag13333 = 13333,
        Tag13791 = 13791,
        Tag13792 = 13792,
        Tag13794 = 13794,
        Tag13795 = 13795,
        Tag13796 = 13796,
        Tag13797 = 13797,
        Tag13798 = 13798,
        Tag13799 = 13799,
        Tag13824 = 13824,
        Tag13825 = 13825,
        Tag13826 = 13826,
        Tag13827 = 13827,
        Tag13828 = 13828,
        Tag13829 = 13829,
        Tag13831 = 13831,
        Tag13833 = 13833,
        Tag13834 = 13834,
        Tag13835 = 13835,
        Tag13836 = 13836,
        Tag13837 = 13837,
        Tag13838 = 13838,
        Tag13839 = 13839,
        Tag13840 = 13840,
        Tag13841 = 13841,
        Tag13842 = 13842,
        Tag13843 = 13843,
        Tag13844 = 13844,
        Tag13845 = 13845,
        Tag13846 = 13846,
        Tag13847 = 13847,
        Tag14080 = 14080,
        Tag14081 = 14081,
        Tag14082 = 14082,
        Tag14083 = 14083,
        Tag14084 = 14084,
        Tag14085 = 14085,
        Tag14087 = 14087,
        Tag14088 = 14088,
        Tag14089 = 14089,
        Tag14090 = 14090,
        Tag14091 = 14091,
        Tag14092 = 14092,
        Tag14093 = 14093,
        Tag14094 = 14094,
        Tag14095 = 14095,
        Tag14098 = 14098,
        Tag14100 = 14100,
        Tag14592 = 14592,
        Tag14594 = 14594,
        Tag14596 = 14596,
        Tag14847 = 14847,
        Tag14848 = 14848,
        Tag14849 = 14849,
        Tag14850 = 14850,
        Tag14851 = 14851,
        Tag14852 = 14852,
        Tag14853 = 14853,
        Tag14854 = 14854,
        Tag14855 = 14855,
        Tag14856 = 14856,
        Tag14857 = 14857,
        Tag14858 = 14858,
        Tag14859 = 14859,
        Tag14860 = 14860,
        Tag14861 = 14861,
        Tag14862 = 14862,
        Tag14863 = 14863,
        Tag14864 = 14864,
        Tag14865 = 14865,
        Tag14866 = 14866,
        Tag14867 = 14867,
        Tag14868 = 14868,
        Tag14869 = 14869,
        Tag14870 = 14870,
        Tag14871 = 14871,
        Tag14872 = 14872,
        Tag14873 = 14873,
        Tag14874 = 14874,
        Tag14875 = 14875,
        Tag14876 = 14876,
        Tag14877 = 14877,
        Tag14878 = 14878,
        Tag14879 = 14879,
        Tag14880 = 14880,
        Tag14881 = 14881,
        Tag14882 = 14882,
        Tag14883 = 14883,
        Tag14884 = 14884,
        Tag14885 = 14885,
        Tag14886 = 14886,
        Tag14887 = 14887,
        Tag14888 = 14888,
        Tag14889 = 14889,
        Tag14890 = 14890,
        Tag14891 = 14891,
        Tag14892 = 14892,
        Tag14893 = 14893,
        Tag14894 = 14894,
        Tag14895 = 14895,
        Tag14896 = 14896,
        Tag14912 = 14912,
        Tag14913 = 14913,
        Tag14914 = 14914,
        Tag14915 = 14915,
        Tag14916 = 14916,
        Tag14917 = 14917,
        Tag14918 = 14918,
        Tag14919 = 14919,
        Tag14920 = 14920,
        Tag14921 = 14921,
        Tag14922 = 14922,
        Tag14923 = 14923,
        Tag14924 = 14924,
        Tag14925 = 14925,
        Tag14926 = 14926,
        Tag14927 = 14927,
        Tag14928 = 14928,
        Tag14929 = 14929,
        Tag14930 = 14930,
        Tag14931 = 14931,
        Tag14932 = 14932,
        Tag14933 = 14933,
        Tag14934 = 14934,
        Tag14935 = 14935,
        Tag14936 = 14936,
        Tag14937 = 14937,
        Tag14938 = 14938,
        Tag14939 = 14939,
        Tag14940 = 14940,
        Tag14941 = 14941,
        Tag14942 = 14942,
        Tag14943 = 14943,
        Tag14944 = 14944,
        Tag14945 = 14945,
        Tag14946 = 14946,
        Tag14947 = 14947,
        Tag14948 = 14948,
        Tag15616 = 15616,
        Tag15617 = 15617,
        Tag15618 = 15618,
        Tag15620 = 15620,
        Tag15621 = 15621,
        Tag15622 = 15622,
        Tag15623 = 15623,
        Tag15624 = 15624,
        Tag15625 = 15625,
        Tag15626 = 15626,
        Tag15627 = 15627,
        Tag15628 = 15628,
        Tag15629 = 15629,
        Tag15630 = 15630,
        Tag15631 = 15631,
        Tag15632 = 15632,
        Tag15633 = 15633,
        Tag15634 = 15634,
        Tag15872 = 15872,
        Tag15873 = 15873,
        Tag15874 = 15874,
        Tag15875 = 15875,
        Tag15876 = 15876,
        Tag15877 = 15877,
        Tag15878 = 15878,
        Tag15879 = 15879,
        Tag15880 = 15880,
        Tag15881 = 15881,
        Tag15882 = 15882,
        Tag15883 = 15883,
        Tag15884 = 15884,
        Tag15885 = 15885,
        Tag16128 = 16128,
        Tag16129 = 16129,
        Tag16130 = 16130,
        Tag16131 = 16131,
        Tag16132 = 16132,
        Tag16133 = 16133,
        Tag16134 = 16134,
        Tag16135 = 16135,
        Tag16136 = 16136,
        Tag26608 = 26608,
        Tag26623 = 26623,
        Tag24566 = 24566,
        Tag24577 = 24577,
        Tag24573 = 24573,
        Tag32770 = 32770,
    }

    /// <summary>
    /// Determine body text format
    /// </summary>
    public enum BodyTextFormat
    {
        /// <summary>
        /// No body text
        /// </summary>
        NoBodyText = 0,
        /// <summary>
        /// Text format body only
        /// </summary>
        TextBodyOnly = 1,
        /// <summary>
        /// HTML format body only
        /// </summary>
        HtmlBodyOnly = 2,
        /// <summary>
        /// Both of text and html format body
        /// </summary>
        TextAndHtmlBody = 3
    }

    /// <summary>
    /// Specifies the type of the DeliveryReport
    /// </summary>
    public enum DeliveryReportType
    {
        /// <summary>
        /// Failure Report, recipient is failed to receive the email
        /// </summary>
        FailureReport = 0,
        /// <summary>
        /// Delivery Receipt, recipient successfully receepted the email
        /// </summary>
        DeliveryReceipt = 1,
        /// <summary>
        /// Read Receipt, recipient already read the email
        /// </summary>
        ReadReceipt = 2,
        /// <summary>
        /// Email deleted
        /// </summary>
        Deleted = 3,
    }

    /// <summary>
    /// GetMailInfosOptionType to filter the MailInfos you want to retrieve from IMAP server
    /// </summary>
    public enum GetMailInfosOptionType
    {
        /// <summary>
        /// Get all email information
        /// </summary>
        All = 0x00000001,
        /// <summary>
        /// Get new or unread email information
        /// </summary>
        NewOnly = 0x00000002,
        /// <summary>
        /// Get read email only
        /// </summary>
        ReadOnly = 0x00000004,
        /// <summary>
        /// Get email information with specified sequence number range
        /// </summary>
        SeqRange = 0x00000008,
        /// <summary>
        /// Get email information with specified uid range
        /// </summary>
        UIDRange = 0x00000010,
        
        /// <summary>
        /// Get email information by specified PR_ENTRYID array
        /// </summary>
        PR_ENTRYID = 0x00000020,
        /// <summary>
        /// Get email information by specified date and time range
        /// </summary>
        /// <remarks>
        /// This option filter mails according to the email sent date/time of the RFC standard specification
        /// </remarks>
        DateRange = 0x00000040,

        /// <summary>
        /// Get email information by order by date and time
        /// </summary>
        OrderByDateTime = 0x00000080,

        /// <summary>
        /// Get email info category info
        /// </summary>
        GetCategories = 0x00000100
    }

    /// <summary>
    /// Determine the header encoding method
    /// </summary>
    public enum HeaderEncodingType
    {
        /// <summary>
        /// Auto detect header from quoted-printable or base64 encoding
        /// </summary>
        EncodingAuto = 0,
        /// <summary>
        /// Quoted-Printable encoding
        /// </summary>
        EncodingQuotedPrintable = 1,
        /// <summary>
        /// Base64 encoding
        /// </summary>
        EncodingBase64 = 2,
        /// <summary>
        /// No encoding
        /// </summary>
        EncodingNone = 3
    }

    /// <summary>
    /// The MailFlagsType to filter the MailInfos you want to retrieve from IMAP server
    /// </summary>
    /// <remarks>You can combine MailFlagsType with | operator. For example, to search for Answered or Flagged, use "MailFlagsType.Flagged|MailFlagsType.Answered"</remarks>
    public enum MailFlagsType
    {
        /// <summary>
        /// None, get all mails
        /// </summary>
        None = 0x00000001,

        /// <summary>
        /// Get mail information with Seen flag
        /// </summary>
        Seen = 0x00000002,

        /// <summary>
        /// Get mail information with Flagged flag
        /// </summary>
        Flagged = 0x00000004,

        /// <summary>
        /// Get mail information with Draft flag
        /// </summary>
        Draft = 0x00000008,

        /// <summary>
        /// Get mail information with Answered flag
        /// </summary>
        Answered = 0x00000010,

        /// <summary>
        /// Get mail information with Forwarded flag
        /// </summary>
        Forwarded = 0x00000020,

        /// <summary>
        /// Get mail information with Deleted flag
        /// </summary>
        Deleted = 0x00000040
    }

    /// <summary>
    /// MailPriority defines the mail priority
    /// </summary>
    public enum MailPriority
    { 
        /// <summary>
        /// Normal priority
        /// </summary>
        Normal = 0,
        
        /// <summary>
        /// High priority
        /// </summary>
        High = 1,
        
        /// <summary>
        /// Low priority
        /// </summary>
        Low = 2       
    }

    /// <summary>
    /// SSLConnectType defines SSL connect type
    /// </summary>
    public enum SSLConnectType
    {
        /// <summary>
        /// Detect SSL connection type automatically
        /// </summary>
        ConnectSSLAuto = 0,
       
        /// <summary>
        /// Use implicit SSL connection (normally port is 995)
        /// </summary>
        ConnectSSL = 1,

        /// <summary>
        /// Use explicit SSL connection (STARTTLS)
        /// </summary>
        ConnectTLS = 2,
    }

    /// <summary>
    /// ServerAuthType defines server authentication type for SMTP/POP3 server
    /// </summary>
    /// <remarks>Normally SMTP Server requires AuthLogin authentication type</remarks>
    public enum ServerAuthType
    {
        /// <summary>
        /// Use user/password to login server
        /// </summary>
        AuthLogin = 0,
        /// <summary>
        /// Use CRAM-MD5 Challenge to login server
        /// </summary>
        AuthCRAM5 = 1,
        /// <summary>
        /// Use NTLM Challenge to login server
        /// </summary>
        AuthNTLM = 2,
        /// <summary>
        /// Use XOAUTH2 to authenticate server
        /// </summary>
        AuthXOAUTH2 = 3
    }

    /// <summary>
    /// ServerProtocol defines protocol used by MailServer.
    /// </summary>
    /// <remarks>
    /// Normally POP3 and IMAP server use Pop3 and Imap4 protocol property. Exchange EWS and WebDAV use ExchangeEWS and ExchangeWebDAV protocol respectively.
    /// </remarks>
    public enum ServerProtocol
    {
        /// <summary>
        /// Use Pop3 protocol
        /// </summary>
        Pop3 = 0,
        /// <summary>
        /// Use Imap4 protocol
        /// </summary>
        Imap4 = 1,
        /// <summary>
        /// Use Exchange EWS protocol
        /// </summary>
        ExchangeEWS = 2,
        /// <summary>
        /// Use Exchange WebDAV protocol
        /// </summary>
        ExchangeWebDAV = 3
    }

    /// <summary>
    /// SocksProxyProtocol defines proxy Type of SocksProxy property
    /// </summary>
    public enum SocksProxyProtocol
    {
        /// <summary>
        /// Using Socks4 proxy
        /// </summary>
        Socks4 = 0,
        /// <summary>
        /// Using Socks5 proxy
        /// </summary>
        Socks5 = 1,
        /// <summary>
        /// Using Http proxy
        /// </summary>
        Http = 2
    }
}
