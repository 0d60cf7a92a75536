namespace EAGetMail
{
    using System;

	/// <summary>
	/// The filter that GetMailInfos applies; every setter sets ValueChanged.
	/// </summary>
    public class GetMailInfosParamType
    {
        private GetMailInfosOptionType m_options = GetMailInfosOptionType.All;
        /// <summary>
        /// Empty strings are the defaults. The setters do not check for null, so a null can still
        /// be stored.
        /// </summary>
        private string m_senderContains = "";
        private string m_subjectContains = "";
        private string m_toContains = "";
        private string m_ccContains = "";
        private string m_toOrCcContains = "";
        private string m_seqRange = "";
        private string m_uidRange = "";
        private DateRangeType m_dateRange;
        /// <summary>
        /// The defaults count as unchanged, and the constructor leaves this false.
        /// </summary>
        private bool m_valueChanged = false;

        /// <summary>
        /// Initialize an instance of GetMailInfosParamType Class.
        /// </summary>
        public GetMailInfosParamType()
        {
            // The range keeps this owner so that its SINCE and BEFORE setters also raise
            // ValueChanged. DateRange has no setter, so this one instance serves the object's
            // whole life.
            m_dateRange = new DateRangeType(this);
        }

        /// <summary>
        /// Options, combined as flags.
        /// </summary>
        public GetMailInfosOptionType GetMailInfosOptions
        {
            get { return m_options; }
            // The flag is raised on every assignment, even when the new value equals the old one.
            set { m_options = value; m_valueChanged = true; }
        }

        /// <summary>
        /// Only mails whose sender contains this text (Exchange).
        /// </summary>
        public string SenderContains
        {
            get { return m_senderContains; }
            set { m_senderContains = value; m_valueChanged = true; }
        }

        /// <summary>
        /// Only mails whose subject contains this text (Exchange).
        /// </summary>
        public string SubjectContains
        {
            get { return m_subjectContains; }
            set { m_subjectContains = value; m_valueChanged = true; }
        }

        /// <summary>
        /// Only mails whose To contains this text (Exchange WebDAV).
        /// </summary>
        public string ToContains
        {
            get { return m_toContains; }
            set { m_toContains = value; m_valueChanged = true; }
        }

        /// <summary>
        /// Only mails whose Cc contains this text (Exchange WebDAV).
        /// </summary>
        public string CcContains
        {
            get { return m_ccContains; }
            set { m_ccContains = value; m_valueChanged = true; }
        }

        /// <summary>
        /// Only mails whose To or Cc contains this text (Exchange WebDAV).
        /// </summary>
        public string ToOrCcContains
        {
            get { return m_toOrCcContains; }
            set { m_toOrCcContains = value; m_valueChanged = true; }
        }

        /// <summary>
        /// IMAP4 sequence set such as "1:10", used with GetMailInfosOptionType.SeqRange.
        /// </summary>
        public string SeqRange
        {
            get { return m_seqRange; }
            set { m_seqRange = value; m_valueChanged = true; }
        }

        /// <summary>
        /// IMAP4 UID set such as "100:*", used with GetMailInfosOptionType.UIDRange.
        /// </summary>
        public string UIDRange
        {
            get { return m_uidRange; }
            set { m_uidRange = value; m_valueChanged = true; }
        }

        /// <summary>
        /// Date range, used with GetMailInfosOptionType.DateRange.
        /// </summary>
        public DateRangeType DateRange
        {
            get { return m_dateRange; }
        }

        /// <summary>
        /// Set by every setter; the client lists the folder again when it is set.
        /// </summary>
        public bool ValueChanged
        {
            get { return m_valueChanged; }
            // Public so the flag can be cleared, for example after a listing. Clearing it leaves
            // every filter value as it is.
            set { m_valueChanged = value; }
        }

        /// <summary>
        /// A date range: SINCE is DateTime.MinValue and BEFORE DateTime.MaxValue when not set.
        /// </summary>
        public class DateRangeType
        {
            private GetMailInfosParamType m_owner;
            /// <summary>
            /// MinValue and MaxValue stand for an open end. Nothing checks that SINCE comes before
            /// BEFORE.
            /// </summary>
            private DateTime m_since = DateTime.MinValue;
            private DateTime m_before = DateTime.MaxValue;

            internal DateRangeType(GetMailInfosParamType owner)
            {
                m_owner = owner;
            }

            /// <summary>
            /// Mails received on or after this date.
            /// </summary>
            public DateTime SINCE
            {
                get { return m_since; }
                // A nested class may write the owner's private field. A date change therefore
                // marks the whole filter as changed, just as the outer setters do.
                set { m_since = value; m_owner.m_valueChanged = true; }
            }

            /// <summary>
            /// Mails received before this date.
            /// </summary>
            public DateTime BEFORE
            {
                get { return m_before; }
                set { m_before = value; m_owner.m_valueChanged = true; }
            }
        }
    }
}
