using System;
using System.Collections;
using System.Text;

namespace EAGetMail
{
	#region Internal class MailAddressList
	/// <summary>
	/// An ArrayList meant to hold only MailAddress items. Strings passed to Add, Insert or the
	/// indexer are parsed into MailAddress objects.
	/// </summary>
	internal class MailAddressList : System.Collections.ArrayList
	{
		public MailAddressList() : base()
		{
		}

		public MailAddressList( string value ) : base()
		{
			Add( value );
		}

		/// <summary>
		/// Domains compare case-insensitively. After a removal the scan resumes at the same index,
		/// since later items shift down, and it stops after a pass removes nothing.
		/// </summary>
		protected void RemoveAllByDomain(string str)
		{
			bool hasItem = false;
			int startIndex = 0;
			do 
			{
				hasItem = false;
				for( int i = startIndex; i < this.Count ; i++ )
				{
					MailAddress address = this[i] as MailAddress;
					if (String.Compare(str,address.GetAddressDomain(),true) == 0)
					{
						startIndex = i;
						RemoveAt( i );
						hasItem = true;
						break;
					}
				}
			} while (hasItem);
		}

		public void Remove( MailAddress address )
		{
			// Only the first address that matches case-insensitively is removed.
			for( int i = 0; i < this.Count ; i++ )
			{
				MailAddress l_address = this[i] as MailAddress;
				if (String.Compare(l_address.Address, address.Address,true) == 0)
				{
					RemoveAt( i );
					return;
				}
			}
		}

		public MailAddressList[] GroupByDomain()
		{
			ArrayList l_as = new ArrayList();
			
			// Grouping works on a copy, so this list is unchanged and the groups hold copied
			// addresses. Groups follow first appearance: a@x, b@y and c@X give [a@x, c@X] and
			// [b@y].
			MailAddressList bccopy = this.Copy();

			while( bccopy.Count > 0 )
			{
				MailAddressList bccopySameGroup = new MailAddressList();
				
				MailAddress bcaddress = (MailAddress)bccopy[0];
				bccopySameGroup.Add( bcaddress );
				bccopy.RemoveAt( 0 );
				
				string domain = bcaddress.GetAddressDomain();
				
				for( int i = 0; i < bccopy.Count; i++ )
				{
					MailAddress l_address = (MailAddress)bccopy[i];
					
					if (String.Compare(domain,l_address.GetAddressDomain(),true) == 0)
					{
						//same domain
						bccopySameGroup.Add( l_address );
					}
				}
				
				bccopy.RemoveAllByDomain(domain);
				
				l_as.Add( bccopySameGroup );
			}

			MailAddressList[] groups = new MailAddressList[l_as.Count];
			for( int i = 0; i < l_as.Count ; i++ )
			{
				groups[i] = l_as[i] as MailAddressList;
			}
			
			return groups;
		}
		
		/// <summary>
		/// Add MailAddress by specified string, always return the last position of collection.
		/// </summary>
		/// <param name="value">The value which is a string with a list of email address, separated with ',', ';'</param>
		/// <returns>Returns the last position of collection</returns>
		protected new int Add( string value )
		{
			// Splits on ',', ';' and newline except inside double quotes, then trims quotes, angle
			// brackets and white space from each piece. For example, "\"Doe, J\" <j@x>; k@y" gives
			// two addresses. Empty pieces are skipped, and if none is added the result is Count,
			// one past the last item.
			int base_index = 0;
			int index = 0;

			string str	 = "";
			string splitSeparators = ",;\n\"";
			string trimChars = "\"<> \t\r\n";
			
			bool leftQMark = false;

			char[] arr_splitSeparators = splitSeparators.ToCharArray();
			char[] arr_trimChars = trimChars.ToCharArray();
			
			int lastindex = this.Count ;
			
			while (true)
			{
				index = value.IndexOfAny( arr_splitSeparators, index );
				
				if( index == -1 )
				{
					//last address
					str = value.Substring(base_index);
					str = str.Trim(arr_trimChars);
					if ( str.Length > 0)
					{
						lastindex = base.Add( new MailAddress(str) );
					}
					break;
				}
				
				char c = value[index];

				if( c == '\"' )
				{
					leftQMark = !leftQMark;
				}
				
				// A quote char only toggles quoting and never ends an entry.
				if( (!leftQMark) && c != '\"' )
				{
					str = value.Substring(base_index, index - base_index);
					str = str.Trim( arr_trimChars );
					
					if( str.Length > 0 )
					{
						lastindex = base.Add(new MailAddress(str));
					}
					
					index ++;
					base_index = index;

				}
				else
				{
					index ++;
				}
			}

			return lastindex;
		}
		
		public static implicit operator MailAddressList( string value )
		{
			MailAddressList l_a = new MailAddressList();
			l_a.Add(value);
			return l_a;
		}

		/// <summary>
		/// Add MailAddress, always return the last position of collection.
		/// </summary>
		/// <param name="value"></param>
		/// <returns>Returns the last position of collection</returns>
		public new int Add( MailAddress value )
		{
			return base.Add( value );
		}

		/// <summary>
		/// Add MailAddress or string, always return the last position of collection.
		/// </summary>
		/// <param name="value"></param>
		/// <returns>Returns the last position of collection</returns>
		public override int Add( object value )
		{
			// The check uses the exact runtime type name, so subclasses of MailAddress are
			// rejected. A null value throws NullReferenceException.
			string l_class_type = value.GetType().ToString();
			int index = -1;
			
			if ( String.Compare( l_class_type, "EAGetMail.MailAddress" ) == 0 )
			{
				index = base.Add(value);
			}
			else if ( String.Compare( l_class_type, "System.String" ) == 0 )
			{
				// A string may add several addresses, and the index of the last one added is
				// returned.
				index = this.Add( value as string );
			}
			else // invalid class type
			{
				throw new System.InvalidCastException("Parameter is invalid class type, object type must be MailAddress or String.");
			}

			return index;
		}

		public override object this[int index]
		{
			get
			{
				return base[index];
			}
			set
			{
				string l_class_type = value.GetType().ToString();

				if ( String.Compare( l_class_type, "EAGetMail.MailAddress" ) == 0 )
				{
					base[index] = value;
				}
				else if ( String.Compare( l_class_type, "System.String" ) == 0 )
				{
					base[index] = new MailAddress(value as string);
				}
				else // invalid class type
				{
					throw new System.InvalidCastException("Parameter is invalid class type, object type must be MailAddress or String.");
				}
			}
		}

		/// <summary>
		/// Inserts a MailAddress or the addresses of a string at the index.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="value"></param>
		public override void Insert( int index, object value )
		{
			string l_class_type = value.GetType().ToString();

			if ( String.Compare( l_class_type, "EAGetMail.MailAddress" ) == 0 )
			{
				base.Insert( index, value );
			}
			else if ( String.Compare( l_class_type, "System.String" ) == 0 )
			{
				// The string is parsed first, and all its addresses are inserted together starting
				// at index.
				MailAddressList l_a = (MailAddressList)(value as string);
				this.InsertRange( index, l_a );
			}
			else // invalid class type
			{
				throw new System.InvalidCastException("Parameter is invalid class type, object type must be MailAddress or String.");
			}
		}
		
		/// <summary>
		/// Adds a collection of MailAddress.
		/// </summary>
		/// <param name="c"></param>
		public override void AddRange( System.Collections.ICollection c )
		{
			// Every item is checked before any is added, so one bad item leaves the list
			// unchanged.
			string l_class_type;

			// check data type
			foreach( object o in c )
			{
				l_class_type = o.GetType().ToString();
				
				if ( String.Compare( l_class_type, "EAGetMail.MailAddress" ) != 0 )
				{
					// invalid class type
					throw new System.InvalidCastException("Parameter is invalid class type, object type must be MailAddress.");
				}
			}
			
			base.AddRange( c );
		}

		/// <summary>
		/// Inserts a collection of MailAddress at the index.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="c"></param>
		public override void InsertRange( int index, System.Collections.ICollection c )
		{
			string l_class_type;

			// check data type
			foreach( object o in c )
			{
				l_class_type = o.GetType().ToString();
				
				if ( String.Compare( l_class_type, "EAGetMail.MailAddress" ) != 0 )
				{
					// invalid class type
					throw new System.InvalidCastException("Parameter is invalid class type, object type must be MailAddress.");
				}
			}
			
			base.InsertRange( index, c );
		}
		
		/// <summary>
		/// Replaces the items from the index with a collection of MailAddress.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="c"></param>
		public override void SetRange( int index, System.Collections.ICollection c )
		{
			string l_class_type;

			// check data type
			foreach( object o in c )
			{
				l_class_type = o.GetType().ToString();
				
				if ( String.Compare( l_class_type, "EAGetMail.MailAddress" ) != 0 )
				{
					// invalid class type
					throw new System.InvalidCastException("Parameter is invalid class type, object type must be MailAddress.");
				}
			}
			
			base.SetRange( index, c );
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			for ( int i = 0, c = this.Count ; i < c ; i++ )
			{
				MailAddress address = (MailAddress)this[i];
				sb.Append(address.ToString());
				
				// Items are joined by a comma and MimeCodec.LineBreakWithTab, with nothing after
				// the last one.
				if ( i < c - 1 )
				{
					sb.Append(",");
					sb.Append( MimeCodec.LineBreakWithTab );
				}
			}
			return sb.ToString();
		}

		public string ToString(int startIndex, int endIndex)
		{
			StringBuilder sb = new StringBuilder();
			// endIndex is exclusive, and items are joined by LineBreakWithTab alone, without a
			// comma.
			for ( int i = startIndex ; i < endIndex ; i++ )
			{
				MailAddress address = (MailAddress)this[i];				
				sb.Append(address.ToString());
				if ( i < endIndex - 1 )
				{
					sb.Append( MimeCodec.LineBreakWithTab );
				}
			}
			return sb.ToString();
		}

		public string ToEncodedString(HeaderEncodingType encodingType, string charset)
		{
			StringBuilder sb = new StringBuilder();
			for ( int i = 0, c = this.Count ; i < c ; i++ )
			{
				MailAddress address = (MailAddress)this[i];
				sb.Append(address.ToEncodedString(encodingType, charset));

				if ( i < c - 1 )
				{
					sb.Append(",");
					sb.Append( MimeCodec.LineBreakWithTab );
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns a copy of the list with copied addresses.
		/// </summary>
		/// <returns></returns>
		public MailAddressList Copy()
		{
			// Each item in the new list is the result of that MailAddress's own Copy().
			int i; 
			int c = this.Count;
			
			MailAddressList address = new MailAddressList();

			for ( i = 0 ; i < c ; i++ )
			{
				MailAddress l_address = (MailAddress)this[i];
				address.Add( l_address.Copy() );
			}
			return address;
		}
	}
	#endregion
}
