namespace EAGetMail
{
    using System;
    using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// summary MailInfo
	/// </summary>
    public class MailInfo
    {
        /// <summary>
        /// Index and Size are stored as given, without range checks.
        /// </summary>
        private int m_index;
        private int m_size;
		protected bool m_read;
		protected bool m_deleted;
		protected bool m_postitem;
		protected bool m_ewspublicfolder;
		private string m_uidl = "";
		/// <summary>
		/// Stays null until set. PR_ENTRYID returns and stores this array itself, without copying
		/// it.
		/// </summary>
		private byte[] m_entryid;
			
        /// <summary>
        /// "()" is an empty IMAP flag list. The field is only readable from outside, through
        /// IMAP4MailFlags, and is set inside the assembly or by subclasses.
        /// </summary>
        protected internal string m_imap4flags = "()";
        protected internal string m_changeKey = "";
        private string m_enve = "";
        private MailFlagsType m_flags;
        /// <summary>
        /// Created once and never replaced, so callers fill this same instance.
        /// </summary>
        private CategoryCollection m_categories = new CategoryCollection();


        /// <summary>
        /// Initialize an instance of MailInfo Class. 
        /// </summary>
        public MailInfo()
        {
        }

        /// <summary>
        /// Specify if EmailMessage object has been readed by authorized user for POP3 Server
        /// </summary>
        public bool Read
        {
            get
            {
                return m_read;
            }

            set
            {        
                m_read = value;
            }
        }

        /// <summary>
        /// Specify the email is an Exchange Post Item for public folder item
        /// </summary>
        public bool PostItem
        {
            get
            {
                return m_postitem;
            }

            set
            {
                m_postitem = value;
            }
        }

		/// <summary>
		///  Specify if the email is an EWS public folder item in Exchange 2007 or later.
		/// </summary>
		public bool EWSPublicFolder
		{
			get
			{
				return m_ewspublicfolder;
			}

			set
			{
				m_ewspublicfolder = value;
			}
		}
		
		
        /// <summary>
        ///  Specify if EmailMessage Object has been deleted for POP3 Account
        /// </summary>
        public bool Deleted
        {
            get
            {
                return m_deleted;
            }

            set
            {        
                m_deleted = value;
            }
        }
        
        /// <summary>
        ///  Specify UIDL code for POP3 Account
        /// </summary>    
        public string UIDL
        {
            get
            {
                return m_uidl;
            }

            set
            {
                m_uidl = value;
            }
        }

 
        /// <summary>
        /// Specify Index number for POP3/IMAP4 Accout.
        /// </summary>
        public int Index
        {
            get
            {
                return m_index;
            }

            set
            {
                m_index = value;
            }
        }

        /// <summary>
        ///  Specify the size of email message object for POP3/IMAP4 Account.
        /// </summary>    
        public int Size
        {
            get
            {
                return m_size;
            }

            set
            {
                m_size = value;
            }
        }

        /// <summary>
        ///  Specify IMAP4 flags for email message object.
        /// </summary>
        public string IMAP4MailFlags
        {
            // There is no setter here. The value changes only through m_imap4flags.
            get
            {
                return m_imap4flags;
            }
        }


        /// <summary>
        ///  Specify the IMAP4 Envelope uesd internally.
        /// </summary>
        public string Envelope
        {
            get
            {
                return m_enve;
            }

            set
            {
                m_enve = value;
            }
        }

		/// <summary>
		/// Flags of the email (Seen, Draft, Answered, Forwarded, Flagged) for Exchange EWS Account.
		/// </summary>
		public MailFlagsType Flags
		{
			get
			{
				return m_flags;
			}

			set
			{
				m_flags = value;
			}
		}

		/// <summary>
		/// Categories of the email for Exchange EWS Account, with GetMailInfosOptionType.GetCategories.
		/// </summary>
		public CategoryCollection Categories
		{
			get
			{
				return m_categories;
			}
		}

		/// <summary>
		/// ENTRYID properties in MAPI Tag: PR_ENTRYID(0x0FFF).
		/// </summary>
		public byte[] PR_ENTRYID
		{
			get
			{
				return m_entryid;
			}

			set
			{
				m_entryid = value;
			}
		}
    }
}
