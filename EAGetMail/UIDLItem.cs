/*
 * Read-only record of one downloaded message; UIDLManager fills the internal fields when it parses
 * a file line or adds an entry.
 */
using System;

namespace EAGetMail
{
	/// <summary>
	/// UIDLItem
	/// </summary>
	public class UIDLItem
	{
		internal int m_index;
		internal string uidlText = "";
		internal string localFile = "";
		internal string m_server = "";
		internal DateTime downloadTime = DateTime.Now;
		internal int flagBits = 0;

		public UIDLItem()
		{
		}
		public string UIDL
		{
			get
			{
				return uidlText;
			}
		}

		public string ServerUser
		{
			get
			{
				return m_server;
			}
		}

		public string FileName
		{
			get
			{
				return localFile;
			}
		}

		public DateTime DownloadTime
		{
			get
			{
				return downloadTime;
			}
		}
					
		public int Flags
		{
			get
			{
				return flagBits;
			}
		}

		/// <summary>
		/// Set only by UIDLManager's find methods, so it holds the position at the last find and
		/// can be out of date after removals.
		/// </summary>
		public int Index
		{
			get
			{
				return m_index;
			}
		}
	}
}
