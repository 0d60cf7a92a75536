/*
 * Provides a category list that ignores duplicate names regardless of letter case, a quote-aware
 * splitter that breaks MIME header values into name/value parameters, and a small JSON scanner
 * that returns raw text without building an object tree. The JSON methods share one scanning
 * pattern. IndexOfAny finds the next quote, bracket or comma, GetClosingQuote and GetClosingTag
 * jump over strings and nested brackets, and only a top-level comma ends an element. Results are
 * source text, so string values keep their quotes and a nested object can be passed into another
 * lookup.
 */
namespace EAGetMail
{
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

	/// <summary>
	/// Mail category collection object. 
	/// </summary>
	public sealed class CategoryCollection
	{
		/// <summary>
		/// Returns the number of objects in the collection
		/// </summary>
		public int Count
		{
			get
			{
				return m_ar.Count;
			}
		}

		/// <summary>
		/// Returns the number of objects in the collection
		/// </summary>
		public int Length
		{
			get
			{
				return m_ar.Count;
			}
		}

		/// <summary>
		/// Removes all objects from the collection
		/// </summary>
		public void Clear()
		{
			m_ar.Clear();
		}

		/// <summary>
		/// Returns a boolean value which indicate whether the collection contains the specified object
		/// </summary>
		public bool Exists(Category obj)
		{
			return (IndexOf(obj) != -1);
		}

		/// <summary>
		/// Adds an object to the collection
		/// </summary>
		public void Add(Category obj)
		{
			// A category whose name matches an existing one in any letter case is ignored, not
			// added twice.
			if(!Exists(obj))
				m_ar.Add(obj);
		}

		/// <summary>
		/// Removes an object form the collection
		/// </summary>
		public void Remove(Category obj)
		{
			int index = IndexOf(obj);
			if(index != -1)
				m_ar.RemoveAt(index);
		}

		/// <summary>
		/// Removes an object's index form the collection
		/// </summary>
		public void RemoveAt(int index)
		{
			m_ar.RemoveAt(index);
		}
        

		/// <summary>
		/// Returns the object at the specified index
		/// </summary>
		public Category this[int index]
		{
			get
			{
				return (Category)m_ar[index];
			}
		}
        
		// return the specified index in the collection
		private int IndexOf(Category c)
		{
            for(int i = 0; i < m_ar.Count; i++)
			{
				Category cv = (Category)m_ar[i];

				// Matching is by name only and ignores case; the first match wins, and -1 means
				// none.
				if( String.Compare(c.Name, cv.Name, true) == 0 )
					return i;
			}
			return -1;
		}			

		/// <summary>
		/// Only Add inserts, so every element is a Category and the casts in the indexer and
		/// IndexOf hold.
		/// </summary>
		private ArrayList m_ar = new ArrayList();
	}

	/// <summary>
	/// Mail object category object
	/// </summary>
	public sealed class Category
	{
		private string m_name = "";		
        
		/// <summary>
		/// Creates an instance of Category class
 		/// </summary>
		/// <param name="name">The name of category</param>
		public Category(string name)
		{
			m_name = name;
		}

		/// <summary>
		/// Gets or sets the name of category object
		/// </summary>
		public string Name
		{
			get
			{
				return m_name;
			}
			set
			{
				m_name = value;
			}
		}
	}

	internal class DelimitedSplitter
	{
		/// <summary>
		/// Splits text at separators outside quotes, trims spaces, tabs and separators from each
		/// piece, drops empty pieces and keeps the quote characters. Example with ';' and '"': a;
		/// b="x;y"; c gives a, b="x;y" and c, because the inner ';' lies inside quotes.
		/// </summary>
		public static string[] SplitQuoted(string text, char separator, char quote)
		{
			List<string> parts = new List<string>();

			StringBuilder current = new StringBuilder();

			char[] trimChars = new char[] {' ', '\t', separator};

			bool inQuote = false;

			for(int i=0; i<text.Length; i++)
			{
				char c = text[i];
				// A quote does not toggle when it is the final character; the final character
				// always takes the flush branch instead.
				if(c == quote && (i+1) != text.Length)
				{
					current.Append(c);
					// Inside a quoted run, a quote preceded by a backslash (past index 1) does not
					// end the run.
					if( !inQuote || i <= 1 || text[i-1] != '\\' )
					{
						inQuote = !inQuote;
					}
					
				}
				else if( !inQuote && c == separator || (i+1) == text.Length)
				{
					if( c != separator)
					{
						current.Append(c);
					}
					
					string s1 = current.ToString().Trim(trimChars);
					if(s1.Length > 0)					
						parts.Add(s1);
					current.Remove(0, current.Length);
				}
				else
				{
					current.Append(c);
				}
			}		

			if(current.Length > 0)
			{
				string s2 = current.ToString().Trim(trimChars);
				if(s2.Length > 0)
					parts.Add(s2);
			}
			
			return parts.ToArray();
		}
	}

	internal class HeaderParameterParser
	{
		/// <summary>
		/// Example: text/plain; charset="utf-8" yields X-Default=text/plain and charset=utf-8.
		/// Items without '=' go under X-Default, values lose whitespace and double quotes, and a
		/// repeated name is added to rather than replaced, as NameValueCollection.Add does.
		/// </summary>
		public static NameValueCollection Parse(string value)
		{
			NameValueCollection parameters = new NameValueCollection();

			string[] items = DelimitedSplitter.SplitQuoted(value, ';', '\"');

			foreach(string item in items)
			{
				// Only the first '=' splits, so a value may itself contain '='.
				int pos = item.IndexOf('=');
				string name = (pos != -1) ? item.Substring(0, pos) : "X-Default";
				string val = (pos != -1) ? item.Substring(pos + 1) : item;
				name = name.Trim(" \t\r\n".ToCharArray());
				val = val.Trim(" \t\r\n\"".ToCharArray());
				parameters.Add(name, val);
			}

			return parameters;
		}
	}


	/// <summary>
	/// SimpleJsonParser - a JSON data parser
	/// </summary>
	public sealed class SimpleJsonParser
	{
		/// <summary>
		/// Parse JSON array data
		/// </summary>
		/// <param name="s">JSON data</param>
		/// <returns>A string array</returns>
		public static string[] ParseArray(string s)
		{
			// Example: ["a", {"b":1}, [2,3]] gives "a" with its quotes, {"b":1} and [2,3]. Empty
			// input gives an empty array, and empty elements between commas are dropped.
			string[] arResult = new string[0];
			s = s.Trim(new char[]{'\r', '\n', '\t', ' '});

			if(s.Length == 0)
				return arResult;

			// Each bracket is stripped on its own, so input missing either one is still scanned.
			if(s[0] == '[')
				s = s.Substring(1);
			if(s.Length == 0)
				return arResult;

			if(s[s.Length - 1] == ']')
				s = s.Substring(0, s.Length - 1);

			char[] seps = { '\"', '[', '{', ',' };

			ArrayList al = new ArrayList();

			int nSectStart = 0;
			int nPos = 0;
			// Strings and nested brackets are skipped whole, so only top-level commas split. An
			// unterminated string or bracket stops the scan, leaving the rest as the last element.
			while((nPos = s.IndexOfAny(seps, nPos)) != -1)
			{
				char c = s[nPos];
				nPos++;

				if(c == '\"')
				{
					nPos = GetClosingQuote(ref s, nPos);
					if(nPos == -1)
						break;

					continue;
				}

				if(c == '{')
				{
					nPos = GetClosingTag(ref s, '{', '}', nPos);
					if(nPos == -1)
						break;

					continue;
				}

				if(c == '[')
				{
					nPos = GetClosingTag(ref s, '[', ']', nPos);
					if(nPos == -1)
						break;

					continue;
				}

				// c == ','
				string scur = s.Substring(nSectStart, nPos - nSectStart);
				scur = scur.Trim(new char[]{'\r', '\n', '\t', ' '});

				if(scur.Length > 0)
				{
					// The section runs through its comma, which is removed here.
					if(scur[scur.Length - 1] == ',')
						scur = scur.Substring(0, scur.Length - 1);

					al.Add(scur);
				}

				nSectStart = nPos;
			}

			string s1 = s.Substring(nSectStart);
			s1 = s1.Trim(new char[]{'\r', '\n', '\t', ' '});
			if(s1.Length > 0)
			{
				if(s1[s1.Length - 1] == ',')
					s1 = s1.Substring(0, s1.Length - 1);

				al.Add(s1);
			}

			string[] arTmp = new string[al.Count];

			for(int i=0; i<al.Count; i++)
			{
				arTmp[i] = al[i] as String;
			}
			return arTmp;
		}


		/// <summary>
		/// Retrieve the first JSON data value for the specified JSON key
		/// </summary>
		/// <param name="s">JSON data</param>
		/// <param name="key">Querying JSON key</param>
		/// <returns>JSON value</returns>
		public static string GetJsonValue(string s, string key)
		{
			// Walks a ':'-separated key path, searching each found value for the next key.
			// Example: {"user":{"name":"x"}} with "user:name" yields {"name":"x"} and then "x"
			// with its quotes. Keys match ignoring case; a missing key, an empty segment or a path
			// ending in ':' returns an empty string.
			int i = 0;
			int p = 0;
			string ss = s;
			while((i = key.IndexOf(":", p)) != -1)
			{
				string key1 = key.Substring(p, i - p);
				key1 = key1.Trim(new char[]{' ', '\t', '\r', '\n', ':'});
				if(key1.Length == 0)
					return "";

				bool bFound = false;
				string ss1 = GetJsonValueByKey(ss, key1, ref bFound);
				ss1 = ss1.Trim(new char[]{' ', '\t', '\r', '\n'});

				if(!bFound)
					return ss1;

				ss = ss1;
				i++;

				// A trailing ':' leaves no final key, so p = -1 leads to the empty result.
				if(i >= key.Length)
				{
					p = -1;
					break;
				}
				else
				{
					p = i;
					continue;
				}
			}

			if(p != -1)
			{
				string key1 = key.Substring(p);
				key1 = key1.Trim(new char[]{' ', '\t', '\r', '\n', ':'});
				if(key1.Length == 0)
					return "";

				bool bFound = false;
				string ss1 = GetJsonValueByKey(ss, key1, ref bFound);
				ss1 = ss1.Trim(new char[]{' ', '\t', '\r', '\n'});
				return ss1;
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Scans one object level as ParseArray scans an array and returns the value of the first
		/// member whose key equals key ignoring case. bFound separates a found empty value from a
		/// missing key.
		/// </summary>
		private static string GetJsonValueByKey(string s, string key, ref bool bFound)
		{
			bFound = false;
			s = s.Trim(new char[]{'\r', '\n', '\t', ' '});

			if(s.Length == 0)
				return "";

			if(s[0] == '{')
				s = s.Substring(1);
			if(s.Length == 0)
				return "";

			if(s[s.Length - 1] == '}')
				s = s.Substring(0, s.Length - 1);

			char[] seps = { '\"', '[', '{', ',' };

			int nSectStart = 0;
			int nPos = 0;
			while((nPos = s.IndexOfAny(seps, nPos)) != -1)
			{
				char c = s[nPos];
				nPos++;

				if(c == '\"')
				{
					nPos = GetClosingQuote(ref s, nPos);
					if(nPos == -1)
						break;

					continue;
				}

				if(c == '{')
				{
					nPos = GetClosingTag(ref s, '{', '}', nPos);
					if(nPos == -1)
						break;

					continue;
				}

				if(c == '[')
				{
					nPos = GetClosingTag(ref s, '[', ']', nPos);
					if(nPos == -1)
						break;

					continue;
				}

				// c == ','
				string scur = s.Substring(nSectStart, nPos - nSectStart);
				scur = scur.Trim(new char[]{'\r', '\n', '\t', ' '});
				if(scur.Length > 0)
				{
					if(scur[scur.Length - 1] == ',')
						scur = scur.Substring(0, scur.Length - 1);
				}

				nSectStart = nPos;

				string s1 = "";
				string s2 = "";

				if( SplitJsonKeyValuePair(scur, ref s1, ref s2) )
				{
					if(String.Compare(s1, key, true) == 0)
					{
						bFound = true;
						return s2;
					}
				}
			}

			// The last member has no trailing comma, so it is checked after the loop.
			string sfinal = s.Substring(nSectStart);
			sfinal = sfinal.Trim(new char[]{'\r', '\n', '\t', ' '});
			if(sfinal.Length > 0)
			{
				if(sfinal[sfinal.Length - 1] == ',')
					sfinal = sfinal.Substring(0, sfinal.Length - 1);
			}

			string sfkey = "";
			string sfvalue = "";

			if( SplitJsonKeyValuePair(sfinal, ref sfkey, ref sfvalue) )
			{
				if(String.Compare(sfkey, key, true) == 0)
				{
					bFound = true;
					return sfvalue;
				}
			}

			return "";
		}

		/// <summary>
		/// Splits at the first colon outside quotes, so a key "a:b" stays whole. The key loses
		/// quotes, tabs and spaces, and the value is the untrimmed rest. Returns false with no such
		/// colon or an unterminated quote.
		/// </summary>
		private static bool SplitJsonKeyValuePair(string s, ref string sk, ref string sv)
		{
			if(s.Length == 0)
				return false;

			// find colon ':'
			int p1 = 0;
			while( (p1 = s.IndexOfAny(new char[]{'\"', ':'}, p1)) != -1)
			{
				char c = s[p1];
				if(c == '\"')
				{
					p1++;
					p1 = GetClosingQuote(ref s, p1);
					if(p1 == -1)
						break;
				}
				else
				{
					sk = s.Substring(0, p1);
					sk = sk.Trim(new char[]{'\"', '\t', ' '});
					sv = s.Substring(p1 + 1);
					return true;
				}
			}		
	
			return false;
		}

		/// <summary>
		/// Returns the index just past the close that matches an open consumed before startPos, or
		/// -1. A nested open of the same kind recurses, and strings are skipped so their brackets
		/// do not count.
		/// </summary>
		private static int GetClosingTag(ref string s, char open, char close, int startPos)
		{
            char[] seps = {open, close, '\"'};

			int nPos = startPos;

			while( (nPos = s.IndexOfAny(seps, nPos)) != -1)
			{
				char c = s[nPos];
				nPos++;

				if(c == close)
				{
					return nPos;
				}

				if(c == '\"')
				{
					nPos = GetClosingQuote(ref s, nPos);
					if(nPos == -1)
						break;

					continue;
				}

				nPos = GetClosingTag(ref s, open, close, nPos);
				if(nPos == -1)
					break;
			}

			return -1;
		}

		/// <summary>
		/// Starts just after an opening quote and returns the index past the closing one; a
		/// backslash skips a following quote or backslash. Example: ab\"c"d from 0 skips the quote
		/// at 3 and returns 6. With no closing quote the loop leaves nPos at -1.
		/// </summary>
		private static int GetClosingQuote(ref string s, int startPos)
		{
			char[] seps = {'\\', '\"'};
			int nPos = startPos;

			while( (nPos = s.IndexOfAny(seps, nPos)) != -1)
			{
				char c = s[nPos];
				
				nPos++;
				
				if(c == '\"')
				{
					return nPos;
				}

				if(nPos < s.Length)
				{
					if(s[nPos] == '\"' || s[nPos] == '\\')
						nPos++;
				}				
			}

			return nPos;
		}
	}



}
