/*
 * Parses a semicolon-separated parameter list into a name/value collection, splitting each item at
 * its first '=' and treating double quotes as grouping.
 */
using System;
using System.Collections.Specialized;

namespace EAGetMail
{
    class ParameterParser
    {
        public static NameValueCollection Parse(string As)
        {
            NameValueCollection items = new NameValueCollection();

            foreach (string s in ArgumentSplitter.SplitArguments(As, ';', '"'))
            {
                int eqPos = s.IndexOf('=');

                // An item without '=' is stored under X-Default. For example, text/plain;
                // charset="utf-8" gives X-Default=text/plain and charset=utf-8.
                string key = eqPos != -1 ? s.Substring(0, eqPos) : "X-Default";
                string val = eqPos != -1 ? s.Substring(eqPos + 1) : s;

                key = key.Trim(" \t\r\n".ToCharArray());
                val = val.Trim(" \t\r\n\"".ToCharArray());

                items.Add(key, val);
            }

            return items;
        }
    }
}
