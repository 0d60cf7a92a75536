namespace EAGetMail
{
	using System;
	using System.Collections;

	/// <summary>
	///  Class Imap4Folder.
	/// </summary>
	public class Imap4Folder
	{
		
		/// <summary>
		///  Specify whether the folder is subscribed.
		/// </summary>
		protected internal bool m_subscribed;

		/// <summary>
		///  NoSelect
		/// </summary>
		protected internal bool m_noselect;

		/// <summary>
		///  Specify if it is a EWS public folder.
		/// </summary>
		protected internal bool m_ewspublicfolder;

        /// <summary>
        ///  Specify the folder name.
        /// </summary>
        protected internal string m_name = "";

        /// <summary>
        ///  Specify the folder full path in Exchange Web Service or IMAP4.
        /// </summary>
        protected internal string m_fullpath = "";

        /// <summary>
        ///  Specify the folder server path used in Existchange Web Service or IMAP4.
        /// </summary>
        protected internal string m_serverpath = "";

        /// <summary>
        ///  Specify the folder delimiter (path separator)
        /// </summary>
        protected internal char m_delimiter = '/';

        /// <summary>
        ///  Specify an array of child folder.
        /// </summary>
        protected internal ArrayList subFolderList = new ArrayList();
		
		/// <summary>
		///  Specify the IMAP4 flags of this folder.
		/// </summary>
		protected internal string m_imap4flags = "()";

		/// <summary>
		///  Specify the uid of public folder in Exchange 2007 or later.
		/// </summary>
        protected internal string m_uid = "";

		/// <summary>
		///  Specify the change key of public folder in Exchange 2007 or later.
		/// </summary>
        protected internal string m_changekey = "";
        


		/// <summary>
		///  Initialize an instance of the Imap4Folder.
		/// </summary>
		public Imap4Folder()
		{   
		}

		/// <summary>
		///  Initialize an instance of the Imap4Folder.
		/// </summary>
		/// <param name="ServerPath">Server Path of Folder.</param>
		public Imap4Folder(string ServerPath)
		{
			// Both paths start equal; the name stays empty.
			m_serverpath = ServerPath; 
			m_fullpath = ServerPath;
		}

		/// <summary>
		///  Specify the public folder root path in Exchange 2007 or later.
		/// </summary>
		public static Imap4Folder EWSPublicRoot 
		{
			get{
				// Each read returns a new instance, so two reads never compare equal by reference.
				return new Imap4Folder("ews_publicfoldersroot");
			}
		}

		/// <summary>
		///  Specify whether the folder is a non-selectable.
		/// </summary>
		public bool NoSelect
		{
			get
			{
				return m_noselect;
			}
			set
			{
				m_noselect = value;
			}
		}

		/// <summary>
		///  Specify whether the folder is a EWS public.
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
		///  The method is deprecated, please use FindChild instead.
		/// </summary>
        /// <param name="folders">An array of folders.</param>
        /// <param name="name">A sub folder name.</param>
        /// <returns>The found folder object.</returns>
		public static Imap4Folder Find(Imap4Folder[] folders, string name)
		{
			// Searches every root and its descendants, unlike FindChild, which starts from one
			// folder's children.
			return FindSubFolder(folders, name);
		}

        /// <summary>
        ///  Find a child folder by the name
        /// </summary>
        /// <param name="name">Folder name</param>
        /// <returns>The found folder object.</returns>
        public Imap4Folder FindChild(string name)
        {
            return FindSubFolder(this.SubFolders, name);
        }

        private static Imap4Folder FindSubFolder(Imap4Folder[] folders, string name)
        {
            for (int i = 0; i < folders.Length; i++)
            {
                Imap4Folder folder = folders[i];
                // The name is matched against LocalPath, so it must use backslashes, e.g.
                // "INBOX\Sent" for full path "INBOX/Sent"; case is ignored.
                if (string.Compare(name, folder.LocalPath, true) == 0)
                {
                    return folder;
                }

                // Depth-first: a folder's whole subtree is searched before its next sibling, so
                // the first match in that order wins.
                folder = FindSubFolder(folder.SubFolders, name);
                if (folder != null)
                {
                    return folder;
                }
            }

            // Null when no folder at any depth matches, including when the array is empty.
            return null;
        }
		
		/// <summary>
		///  Specify folder full path in Exchange WebDAV or IMAP4.
		/// </summary>
		public string FullPath
		{
			get
			{
				return m_fullpath;
			}
		}

		/// <summary>
		///  Specify folder server path used to index folder in Exchange WebDAV or IMAP4. 
		/// </summary>
		public string ServerPath
		{
			get
			{
				return m_serverpath;
			}
		}

		/// <summary>
		///  Specify folder local path which could be used to create folder in local.
		/// </summary>
		public string LocalPath
		{
			get
			{
				string path = m_fullpath;
                // Every delimiter becomes a backslash, e.g. delimiter '.' turns "INBOX.Drafts"
                // into "INBOX\Drafts".
                path = path.Replace(m_delimiter, '\\');
				return path;
			}
		}

		/// <summary>
		///  Specify folder name.
		/// </summary>
		public string Name
		{
			get
			{
				return m_name;  
			}
		}

		/// <summary>
		///  Specify if it is a subscribed folder.
		/// </summary>
		public bool Subscribed
		{
			get
			{
				return m_subscribed;
			}
		} 
		
		/// <summary>
		///  Specify all child folders.
		/// </summary>
		public Imap4Folder[] SubFolders
		{
			get
			{
                // A new array is built on every read, so changing the returned array never changes
                // subFolderList, and each search step allocates one.
                int size = subFolderList.Count;
				Imap4Folder[] subFolders = new Imap4Folder[size];
				for( int i = 0; i< size; i++ )
				{
					// Entries that are not Imap4Folder come out as null.
					subFolders[i] = subFolderList[i] as Imap4Folder;
				}

				return subFolders;
			}
		}

		/// <summary>
		///  Specify folder uid in Exchange 2007 or later.
		/// </summary>
		public string UID
		{
			get
			{
				return m_uid;
			}
		}

		/// <summary>
		///  Specify IMAP4 folder flags
		/// </summary>
		public string IMAP4FolderFlags
		{
			get
			{
				return m_imap4flags;
			}

		}
	}
}
