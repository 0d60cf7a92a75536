/*
 * Splits a delimited string into trimmed items, keeping any splitter character that sits inside
 * quotes, so that a parameter list can be broken into its parts.
 */
using System;
using System.Text;
namespace EAGetMail
{
    class ArgumentSplitter
    {
        /// <summary>
        /// Quote characters stay in the items and empty items are dropped. For example, a;;b="x;y";
        /// c with splitter ';' and quote '"' gives a, b="x;y" and c. A null s throws
        /// NullReferenceException on s.Length.
        /// </summary>
        public static string []SplitArguments(string s, char splitter, char quote)
        {
            System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
            
            char[] ar = new char[3] { ' ', '\t', splitter};
            StringBuilder builder = new StringBuilder();
            bool bQuoted = false;
            
            int pos = 0;
            char ch;
            string sitem;
            
            while (pos < s.Length)
            {
                ch = s[pos];
                pos++;
                if (ch == quote && pos != s.Length)
                {
                    builder.Append(ch);
                    
                    // pos already points past ch, so s[pos - 2] is the character before it. An
                    // opening quote always toggles, but a closing quote preceded by a backslash
                    // does not, so it stays inside the quoted text.
                    if (!bQuoted || (pos <= 2 || s[pos - 2] != '\\'))
                        bQuoted = !bQuoted;
                }
                else if ((bQuoted || ch != splitter) && pos != s.Length)
                {
                    builder.Append(ch);
                }
                else
                {
                    // Reached for a splitter outside quotes or for the last character. The last
                    // character is kept unless it is the splitter, and then the item is flushed.
                    if (pos == s.Length && ch != splitter)
                        builder.Append(ch);
                    
                    sitem = builder.ToString().Trim(ar);
                    if (sitem.Length > 0)
                        items.Add(sitem);

                    builder.Remove(0, builder.Length);
                }
            }

            if (builder.Length > 0)
            {
                sitem = builder.ToString().Trim(ar);
                if( sitem.Length > 0 )
                    items.Add(sitem);
            }
            
            return items.ToArray();
        }
    }
}
