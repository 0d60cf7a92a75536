/*
 * Keeps a list of UIDLItem records in memory and persists them as a UTF-8 text file with one
 * comma-separated, quoted line per record. Load reads the whole file, splits it into lines and
 * parses each into five fields; Update rewrites the file from the list. Records are keyed by a
 * lowercased "server#user" string plus the UIDL. SyncUIDL prunes the current account's records
 * against the server's list, while the add, remove and find methods change only memory. Update
 * writes to the name given to the last Load, so Load comes first and Update must follow any change
 * that should be saved.
 */
using System;
using System.Collections;
using System.Text;
using System.Globalization;

namespace EAGetMail
{
	/// <summary>
	/// UIDLManager
	/// </summary>
	public class UIDLManager
	{
		/// <summary>
		/// Holds UIDLItem objects; Update writes them in this order and the indexer and RemoveAt
		/// use these positions.
		/// </summary>
		private ArrayList m_ar = new ArrayList();

		
		private string m_fileName = "";
		public UIDLManager()
		{
		}

		public void Load(string fileName)
		{
			m_fileName = fileName;
			m_ar.Clear();

			string strAll = "";
			// Any error, including a missing file, is swallowed, leaving strAll empty so the list
			// starts empty.
			try
			{
				System.IO.FileStream fs = new System.IO.FileStream(m_fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);

				byte[] bytes = new byte[fs.Length];
				fs.Seek(0, System.IO.SeekOrigin.Begin);
				int byteLen = (int)fs.Length;
				int offset = 0;
				int n = 0;
				do
				{
					n = 0;

					// read all file remain data once until all data is read
					n = fs.Read(bytes, offset, byteLen);

					// Loops until the whole length is read or Read returns 0 at end of stream.
					offset += n;
					byteLen -= n;
				} while(n > 0 && byteLen > 0);

				fs.Close();

				strAll = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
			}
			catch(System.Exception)
			{
			}

			// Update ends lines with \r\n; splitting on \n and trimming removes the \r, and blank
			// lines are skipped by DealUIDLRecord.
			string[] infos = strAll.Split("\n".ToCharArray());
			foreach(string item in infos)
			{
				// fill our data structure
				string strItem = item.Trim(" \r\n\t".ToCharArray());
				DealUIDLRecord(strItem);
			}
		}

		/// <summary>
		/// Splits a line on commas or semicolons that lie outside double quotes and trims quotes
		/// and spaces from each field; for example "pop#me","u1","f.eml","&lt;time&gt;", 0 gives
		/// pop#me, u1, f.eml, the time text and 0. Fields after the fifth are ignored.
		/// </summary>
		private void DealUIDLRecord(string strInfo)
		{
			if(strInfo.Length == 0)
				return;

			int argc = 0;
			int iStart = 0;
			int iEnd = 0;
			string strKeyword = "";
			string strDelimiter = ",;\"";
			string strTrim = "\" \t\r\n";
			bool bQuote = false;
			char[] delimiter = strDelimiter.ToCharArray();
            char[] trim = strTrim.ToCharArray();

			string[] argv = new string[5];
			while(true)
			{
				if(argc >= 5)
					break;

				// Double quotes are also matched here so the quote state can be toggled; only a
				// comma or semicolon outside quotes ends a field.
				iEnd = strInfo.IndexOfAny(delimiter, iEnd);
				if(iEnd == -1)
				{
					strKeyword = strInfo.Substring(iStart);
					strKeyword = strKeyword.Trim(trim);

					argv[argc] = strKeyword;
					argc++;

					break;
				}

				char delchar = strInfo[iEnd];

				// skip the deliter if current is double quote.
				if( delchar == '"' )
					bQuote = !bQuote;

				if( bQuote == false && delchar != '"' )
				{
					strKeyword = strInfo.Substring(iStart, iEnd - iStart);
					strKeyword = strKeyword.Trim(trim);

					argv[argc] = strKeyword;
					argc++;
					iEnd++;
					iStart = iEnd;
				}
				else
				{
					iEnd++;
				}
			}

			// A line with fewer than five fields is dropped without error.
			if(argc < 5)
				return;
			try
			{
				UIDLItem item = new UIDLItem();;
				item.m_server = argv[0];
				item.uidlText = argv[1];
				item.localFile = argv[2];
				
				string strDate = argv[3];

				try
				{
					// An unparsable date falls back to the current time instead of dropping the
					// record.
					item.downloadTime = DateTime.Parse(strDate, new CultureInfo("en-US"));
				}
				catch
				{
					item.downloadTime = DateTime.Now;
				}

				// A non-integer flag field throws, and the catch below drops the whole record.
				item.flagBits = int.Parse(argv[4]);
				m_ar.Add(item);
			}
			catch(System.Exception)
			{}
		}


        /// <summary>
        /// FileMode.Create truncates the file, so it ends up holding only the current list, in the
        /// format DealUIDLRecord parses; the invariant date format reads back with the en-US parse
        /// in Load.
        /// </summary>
        public void Update()
		{
			int nCount = m_ar.Count;
			StringBuilder sb = new StringBuilder( nCount * 256);
			for(int i=0; i<nCount; i++)
			{
				UIDLItem item = m_ar[i] as UIDLItem;
				string strLine = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\", {4}\r\n", 
				item.ServerUser, item.UIDL, item.FileName, item.DownloadTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), item.flagBits);

				sb.Append(strLine);
			}

			// flush the UIDL file
			string strAll = sb.ToString();		

			System.IO.FileStream fs = new System.IO.FileStream(m_fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
			try
			{
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(strAll);
				fs.Write(bytes, 0, bytes.Length);
				fs.Close();
			}
			catch(System.Exception ex)
			{
                fs.Close();
				throw ex;
			}
		}


		/// <summary>
		/// Records of other accounts are kept as they are; for this account only records whose UIDL
		/// is in infos survive. For example, with server UIDLs u1 and u2 and stored u1 and u3, u3
		/// is removed.
		/// </summary>
		public void SyncUIDL(MailServer oServer, MailInfo[] infos)
		{
			string strServerUser = string.Format("{0}#{1}", oServer.Server.ToLower(), oServer.User.ToLower());
			// Double quotes become single quotes so the key can sit inside a quoted field of the
			// file.
			strServerUser = strServerUser.Replace('"', '\'');

			// build a fast hashtable
			System.Collections.Hashtable ht = new System.Collections.Hashtable(infos.Length + 1);
			int nCount = infos.Length;

			for(int i=0; i<nCount; i++)
			{
				// Duplicate UIDLs in infos are added once, since Hashtable.Add throws on a
				// repeated key.
				if(!ht.ContainsKey(infos[i].UIDL))
				{
					ht.Add(infos[i].UIDL, "");
				}
			}

			ArrayList newList = new ArrayList();

			nCount = m_ar.Count;
			for(int i=0; i<nCount; i++)
			{
				UIDLItem item = m_ar[i] as UIDLItem;

				// not belong to the server and user that mail proxy logined.
				if(string.Compare(item.ServerUser, strServerUser, true) != 0 )
				{
					newList.Add(item);
				}
				else
				{
					string strUIDL = item.UIDL;
					if(ht.ContainsKey(strUIDL))
					{
						newList.Add(item);
					}
				}
			}

			m_ar.Clear();
			m_ar = newList;
		}


		public UIDLItem AddUIDL(MailServer oServer, string UIDL, string LocalFile)
		{
			return AddUIDL(oServer, UIDL, LocalFile, 0);
		}

		/// <summary>
		/// Appends without checking for an existing record, so call FindUIDL first to avoid two
		/// entries for one message; the download time is when the item was created.
		/// </summary>
		public UIDLItem AddUIDL(MailServer oServer, string UIDL, string LocalFile, int Flags)
		{
			string strServerUser = string.Format("{0}#{1}", oServer.Server.ToLower(), oServer.User.ToLower());
			strServerUser = strServerUser.Replace('"', '\'');

			UIDLItem item = new UIDLItem();
			item.localFile = LocalFile.Replace('"', '\'');
			item.uidlText = UIDL.Replace('"', '\'');;
			item.m_server = strServerUser.Replace('"', '\'');;
			item.flagBits = Flags;

			m_ar.Add( item );

			return item;
		}

				
		/// <summary>
		/// Removes only the first record whose UIDL matches case-sensitively and whose key matches
		/// ignoring case.
		/// </summary>
		public void RemoveUIDL( UIDLItem item )
		{
			int nCount = m_ar.Count;

			for(int i=0; i<nCount; i++)
			{
				UIDLItem t = m_ar[i] as UIDLItem;
				if( string.Compare( t.uidlText, item.uidlText, false) == 0 &&
					string.Compare( t.m_server, item.m_server, true) == 0)
				{
					m_ar.RemoveAt(i);
					break;
				}
			}
		}

		/// <summary>
		/// Same match as above, but with the key built from oServer.
		/// </summary>
		public void RemoveUIDL(MailServer oServer, string UIDL)
		{
			string strServerUser = string.Format("{0}#{1}", oServer.Server.ToLower(), oServer.User.ToLower());
			strServerUser = strServerUser.Replace('"', '\'');

			int nCount = m_ar.Count;

			for(int i=0; i<nCount; i++)
			{
				UIDLItem t = m_ar[i] as UIDLItem;
				if( string.Compare( t.uidlText, UIDL, false) == 0 &&
					string.Compare( t.m_server, strServerUser, true) == 0)
				{
					m_ar.RemoveAt(i);
					break;
				}
			}
		}


		/// <summary>
		/// Throws, as ArrayList does, when index is out of range.
		/// </summary>
		public void RemoveAt(int index)
		{
			m_ar.RemoveAt(index);
		}


		public void Clear()
		{
			m_ar.Clear();
		}


		public int Count
		{
			get
			{
				return m_ar.Count;
			}
		}
		
		public UIDLItem this[int index]
		{
			get
			{
				return m_ar[index] as UIDLItem;
			}
		}

		
		/// <summary>
		/// Returns the first match and records its position in Index, or null when nothing matches.
		/// </summary>
		public UIDLItem FindUIDL(MailServer oServer, string UIDL)
		{
			string strServerUser = string.Format("{0}#{1}", oServer.Server.ToLower(), oServer.User.ToLower());
			int nCount = m_ar.Count;
			for(int i=0; i<nCount; i++)
			{
				UIDLItem item = m_ar[i] as UIDLItem;

				if( string.Compare( UIDL, item.uidlText, false) == 0 && 
					string.Compare( strServerUser, item.m_server, true) == 0 )
				{
					item.m_index = i;
					return item;					
				}
			}

			return null;
		}

		/// <summary>
		/// Matches the stored local file name ignoring case and records the position in Index.
		/// </summary>
		public UIDLItem FindLocalFile(string fileName)
		{
			int nCount = m_ar.Count;
			for(int i=0; i<nCount; i++)
			{
				UIDLItem item = m_ar[i] as UIDLItem;

				if( string.Compare( fileName, item.localFile, true) == 0 )
				{
					item.m_index = i;

					return item;					
				}
			}

			return null;
		}


	}
}
