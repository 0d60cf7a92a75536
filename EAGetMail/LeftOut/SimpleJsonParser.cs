/*
 * Splits JSON text by scanning its characters rather than building a tree. ParseArray returns the
 * raw text of each top-level array element, and GetJsonValue walks a colon-separated key path by
 * calling ExeGetJsonValue once per step on the text returned by the previous step. Both scanners
 * share GetPositionOfClosingQuote and GetPositionOfClosing to jump over strings, objects and
 * arrays, so commas and colons inside them are ignored. Returned values are raw text, so strings
 * keep their quotes and nested objects stay unparsed.
 */
using System;
using System.Collections;

namespace EAGetMail
{
    
    /// <summary>
    /// Simple JSON parser
    /// </summary>
    public sealed class SimpleJsonParser
    {
        /// <summary>
        /// Parse JSON to Array
        /// </summary>
        /// <param name="s">JSON string</param>
        /// <returns>Items of the array</returns>
        public static string[] ParseArray(string s)
        {
            // Elements are returned as raw text, e.g. ["a", {"b":1}, 2] gives "a", {"b":1} and 2.
            // Empty elements are dropped, so [1,,2] gives 1 and 2. A null s throws
            // NullReferenceException.
            string []arItems = new string[0];
            s = s.Trim("\r\n\t ".ToCharArray());
            if( s.Length == 0 )
                return arItems;

            // Only one leading '[' and one trailing ']' are removed, and text without them is
            // still split on top-level commas.
            if( s[0] == '[' )
                s = s.Substring(1);

            if( s.Length == 0 )
                return arItems;

            if( s[s.Length-1] == ']' )
                s = s.Substring(0, s.Length - 1);

            string openChar = "\"[{,";
            char []szOpenSeps = openChar.ToCharArray();
            
            ArrayList arList = new ArrayList();
            
            int valueBegin = 0;
            int posOpenTag = 0;
            char opentag;

            string ssItem;

            // posOpenTag only moves forward. A quote, brace or bracket makes it jump past the
            // matching close, so only a top-level comma reaches the item-cutting code below.
            while ((posOpenTag = s.IndexOfAny(szOpenSeps, posOpenTag)) != -1)
            {
                opentag = s[posOpenTag];
                posOpenTag += 1;
                if (opentag == '\"')
                {
                    //Match double quote
                    posOpenTag = GetPositionOfClosingQuote(ref s, posOpenTag);
                    if( posOpenTag != -1 )
                        continue;

                    // An unterminated string, object or array stops the scan, and everything from
                    // valueBegin on then becomes the last element.
                    break;
                }
                else if (opentag == '{')
                {
                    //Match closing brace
                    posOpenTag = GetPositionOfClosing(ref s, '{', '}', posOpenTag);
                    if (posOpenTag != -1)
                        continue;

                    break;
                }
                else if (opentag == '[')
                {
                    //Match closing bracket
                    posOpenTag = GetPositionOfClosing(ref s, '[', ']', posOpenTag);
                    if (posOpenTag != -1)
                        continue;

                    break;
                }

                // posOpenTag is one past the comma here, so the cut includes the comma, which is
                // stripped after trimming.
                ssItem = s.Substring(valueBegin, posOpenTag - valueBegin);
                ssItem = ssItem.Trim("\r\n\t ".ToCharArray());

                if (ssItem.Length > 0)
                {
                    if (ssItem[ssItem.Length - 1] == ',')
                    {
                        ssItem = ssItem.Substring(0, ssItem.Length - 1);
                    }

                    arList.Add(ssItem);
                }

                valueBegin = posOpenTag;
            }

            // The text after the last top-level comma is the final element.
            ssItem = s.Substring(valueBegin);
            ssItem = ssItem.Trim("\r\n\t ".ToCharArray());
            if (ssItem.Length > 0)
            {
                if (ssItem[ssItem.Length - 1] == ',')
                {
                    ssItem = ssItem.Substring(0, ssItem.Length - 1);
                }
                
                arList.Add(ssItem);
            }
            

            string []ar = new string[arList.Count];

            for (int i = 0; i < arList.Count; i++)
            {
                ar[i] = arList[i] as string;
            }

            return ar;
        }

        /// <summary>
        /// Get the json value according to specified key
        /// </summary>
        /// <param name="s">Json string</param>
        /// <param name="key">Key</param>
        /// <returns>Value of key</returns>
        public static string GetJsonValue(string s, string key)
        {
            // Each ':' in key separates one path step. For example, key a:b on {"a":{"b":1}} first
            // yields {"b":1} and then 1. A key with no ':' skips the loop and is looked up once
            // below. An empty path step returns "".
            int seppos;
            int lastseppos = 0;
            string pjson = s;
            while ((seppos = key.IndexOf(":", lastseppos)) != -1)
            {
                string pkey = key.Substring(lastseppos, seppos - lastseppos);
                
                pkey = pkey.Trim(" \t\r\n:".ToCharArray());

                if (pkey.Length == 0)
                {
                    return "";
                }

                bool bFound = false;
                string s2 = ExeGetJsonValue(pjson, pkey, out bFound).Trim(" \t\r\n".ToCharArray());
                // A missing step ends the walk. s2 is "" then, since ExeGetJsonValue returns ""
                // whenever bFound is false.
                if (!bFound)
                    return s2;

                
                pjson = s2;
                seppos++;

                // A key ending with ':' sets lastseppos to -1, so no final lookup is made and the
                // method returns "".
                if (seppos >= key.Length)
                {
                    lastseppos = -1;
                    break;
                }
                
                lastseppos = seppos;
            }

            if (lastseppos != -1)
            {
                string pkey = key.Substring(lastseppos);
                pkey = pkey.Trim(" \t\r\n:".ToCharArray());

                if (pkey.Length == 0)
                {
                    return "";
                }

                bool bFound = false;
                string s2 = ExeGetJsonValue(pjson, pkey, out bFound).Trim(" \t\r\n".ToCharArray());
                // Only whitespace is trimmed, so a string value comes back with both of its quote
                // characters, e.g. "abc".
                return s2;
            }

            return "";
        }

        /// <summary>
        /// Scans one object level for key/value pairs split at top-level commas. It returns the
        /// value text of the first pair whose key matches ignoring case, with bFound false and ""
        /// when none matches. For example, {"access_token":"abc","expires_in":3600} with key
        /// expires_in gives 3600.
        /// </summary>
        private static string ExeGetJsonValue(string s, string key, out bool bFound)
        {
            bFound = false;

            s = s.Trim("\r\n\t ".ToCharArray());
            if (s.Length == 0)
                return "";

            // The outer stripping and comma scan are the same as in ParseArray, but each item is
            // matched as a key/value pair as soon as it is cut.
            if (s[0] == '{')
                s = s.Substring(1);

            if (s.Length == 0)
                return "";

            if (s[s.Length - 1] == '}')
                s = s.Substring(0, s.Length - 1);

            string openChar = "\"[{,";
            char[] szOpenSeps = openChar.ToCharArray();

            int valueBegin = 0;
            int posOpenTag = 0;
            char opentag;

            string ssItem;
            string ss;
            string val;

            while ((posOpenTag = s.IndexOfAny(szOpenSeps, posOpenTag)) != -1)
            {
                opentag = s[posOpenTag];
                posOpenTag += 1;
                if (opentag == '\"')
                {
                    //Match double quote
                    posOpenTag = GetPositionOfClosingQuote(ref s, posOpenTag);
                    if (posOpenTag != -1)
                        continue;

                    break;
                }
                else if (opentag == '{')
                {
                    //Match closing brace
                    posOpenTag = GetPositionOfClosing(ref s, '{', '}', posOpenTag);
                    if (posOpenTag != -1)
                        continue;

                    break;
                }
                else if (opentag == '[')
                {
                    //Match closing bracket
                    posOpenTag = GetPositionOfClosing(ref s, '[', ']', posOpenTag);
                    if (posOpenTag != -1)
                        continue;

                    break;
                }

                ssItem = s.Substring(valueBegin, posOpenTag - valueBegin);
                ssItem = ssItem.Trim("\r\n\t ".ToCharArray());

                if (ssItem.Length > 0)
                {
                    if (ssItem[ssItem.Length - 1] == ',')
                    {
                        ssItem = ssItem.Substring(0, ssItem.Length - 1);
                    }
                }

                valueBegin = posOpenTag;

                ss = "";
                val = "";
                // Items without a colon outside quotes, such as a bare value, are skipped.
                if (ParseKeyValuePair(ssItem, ref ss, ref val))
                {
                    if (string.Compare(ss, key, true) == 0) 
                    {
                        bFound = true;
                        return val;
                    }
                }
            }

            ssItem = s.Substring(valueBegin);
            ssItem = ssItem.Trim("\r\n\t ".ToCharArray());
            if (ssItem.Length > 0)
            {
                if (ssItem[ssItem.Length - 1] == ',')
                {
                    ssItem = ssItem.Substring(0, ssItem.Length - 1);
                }
            }

            ss = "";
            val = "";
            if (ParseKeyValuePair(ssItem, ref ss, ref val))
            {
                if (string.Compare(ss, key, true) == 0)
                {
                    bFound = true;
                    return val;
                }
            }

            return "";
        }

        /// <summary>
        /// Splits at the first colon outside quotes. The key loses surrounding quotes, spaces and
        /// tabs, while val keeps everything after the colon for the caller to trim. Returns false
        /// for an empty item, for one with no such colon, or for one with an unterminated quote.
        /// </summary>
        private static bool ParseKeyValuePair(string item, ref string key, ref string val)
        {
            if( item.Length == 0 )
                return false;

            int posOpenTag = 0;
            char opentag;

            while ((posOpenTag = item.IndexOfAny("\":".ToCharArray(), posOpenTag)) != -1)
            {
                opentag = item[posOpenTag];
                if (opentag == '\"')
                {
                    posOpenTag += 1;
                    posOpenTag = GetPositionOfClosingQuote(ref item, posOpenTag);
                    if (posOpenTag != -1)
                        continue;

                    break;
                }

                key = item.Substring(0, posOpenTag);

                key = key.Trim("\"\t ".ToCharArray());
                val = item.Substring(posOpenTag + 1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the index just past the close that balances an already consumed open, or -1 if
        /// none. Strings are skipped and nested opens recurse. For example, s = {a:{b}} with start
        /// 1 finds the inner brace at 3, the recursion returns 6, and the outer close gives 7.
        /// </summary>
        private static int GetPositionOfClosing(ref string s, char open, char close, int start)
        {
            char []ar = new char[3]{open, close, '"'};
            
            int begin = start;
            char ch;
            while( (begin = s.IndexOfAny(ar, begin)) != -1 )
            {
                ch = s[begin];
                begin++;

                if( ch == close)
                {
                    return begin;
                }
                else if( ch == '\"')
                {
                    begin = GetPositionOfClosingQuote(ref s, begin);
                    if( begin != -1 )
                        continue;
                    break;
                }
                
                begin = GetPositionOfClosing(ref s, open, close, begin);
                if (begin == -1)
                    break;
            }

            return -1;
        }

        /// <summary>
        /// Returns the index just past the next unescaped double quote, or -1 when the string is
        /// unterminated.
        /// </summary>
        private static int GetPositionOfClosingQuote(ref string s, int start)
        {
            int begin = start;

            while ((begin = s.IndexOfAny("\\\"".ToCharArray(), begin)) != -1)
            {
                char ch = s[begin];
                begin += 1;
                if (ch == '\"')
                {
                    return begin;
                }
                else if (begin < s.Length)
                {
                    // A backslash followed by a quote or a backslash consumes that character too,
                    // so \" and \\ never end the string. Other escapes such as \n need no skip.
                    if (s[begin] == '\"' || s[begin] == '\\')
                        begin += 1;
                }
            }

            return begin;
        }
    }
}
