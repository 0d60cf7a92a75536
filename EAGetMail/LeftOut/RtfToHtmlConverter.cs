/*
 * Converts RTF bytes into an HTML string. ConvertToHtml parses the bytes into a tree of RtfNode
 * groups, control words and text runs, and requires exactly one top-level group. It then reads the
 * code page, font table, color table and fromhtml flag from that group, removing the two table
 * groups from the tree. For a fromhtml document, ExtractHtml concatenates the tree's text,
 * skipping starred groups other than htmltag ones; otherwise BuildHtmlDocument wraps
 * ConvertGroup's output in an HTML page, with ConvertControls turning formatting controls into
 * span and div markup. Shared state lives in instance fields (current style, code page, pending
 * closing tags) that ConvertToHtml does not reset, so the read steps must run before conversion.
 */
using System;
using System.Collections;
using System.Text;
using System.Globalization;

namespace EAGetMail
{
    /// <summary>
    /// Holds all conversion state in instance fields; the nested private types model the parse
    /// tree, the font table and the text style.
    /// </summary>
    internal class RtfToHtmlConverter
    {
        public RtfToHtmlConverter()
        {
        }

        /// <summary>
        /// Scans m_items for a node whose Tag is "deff" and makes the font keyed "f" plus its Param
        /// the default. With several matches the last wins; with none, defFont keeps its
        /// constructed value. Because FindFont returns defFont itself for a missing key, an unknown
        /// font leaves the default unchanged.
        /// </summary>
        private void SetDefaultFont()
        {
            for (int i = 0; i < m_items.Count; i++)
            {
                RtfNode fi = m_items[i];
                if (String.Compare(fi.Tag, "deff", true) == 0)
                {
                    defFont = FindFont(string.Format("f{0}", fi.Param));
                }
            }
        }

        /// <summary>
        /// Linear, case-insensitive search of items by Tag, returning the first match or null.
        /// Because Tag drops the numeric part, a key like "fs" matches a node "fs24".
        /// </summary>
        private static RtfNode FindNode(RtfNodeList items, string sKey)
        {
            for (int i = 0; i < items.Count; i++)
            {
                RtfNode fi = items[i];
                string sName = fi.Tag;
                if (String.Compare(sKey, sName, true) == 0)
                {
                    return items[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one RtfFont from the children of a font-table entry group and appends it to
        /// m_fonts; entries with fewer than three nodes are ignored. For an entry parsed as f1,
        /// fswiss, fcharset0 and the text "Arial;", Name becomes "f1", FontFamily "fswiss", Charset
        /// "fcharset0" and FontName "Arial".
        /// </summary>
        private void ReadFont(RtfNodeList items)
        {
            if (items.Count < 3)
            {
                return;
            }

            RtfFont font = new RtfFont();
            int start = 0;
            
            // A first node with an empty Tag (text, or a control with no digits) is skipped by
            // starting one later; if the second node is also Tag-less the entry is dropped.
            if (items[0].Tag.Length == 0)
            {
                if (items[1].Tag.Length == 0)
                {
                    return;
                }
                start = 1;
            }
            
            // Name keeps its digits because it is the key FindFont compares against f controls.
            font.Name = items[start].Name;
            font.FontFamily = items[start + 1].Name;

            // Starts at start + 1, so the family node is also checked, and a later text node
            // overwrites an earlier FontName. Charset keeps the full control text such as
            // "fcharset0", the form GetCharset looks up.
            for (int i = start + 1; i < items.Count; i++)
            {                
                if (items[i].Type == RtfNodeType.Control)
                {
                    if (String.Compare(items[i].Tag, "fcharset", true) == 0)
                    {
                        font.Charset = items[i].Name;
                    }
                }
                else
                if (items[i].Type == RtfNodeType.Text)
                {
                    // Text is decoded with code page 0, and the trailing semicolons that end each
                    // entry are trimmed.
                    font.FontName = items[i].GetText(0).TrimEnd(";".ToCharArray());	
                }
            }
            m_fonts.Add(font);
        }       

        /// <summary>
        /// Finds the first root child group whose Name starts with "fonttbl" (a group's Name is its
        /// first child's Name) and reads each of its children as a font entry. It then removes that
        /// group from the root, so ConvertGroup and ExtractHtmlGroup never emit it. Children that
        /// are not groups have no children and fail ReadFont's count check.
        /// </summary>
        private void ReadFontTable()
        {
            m_fonts.Clear();
            RtfNodeList list = token.Children;            
            for (int i = 0; i < list.Count; i++)
            {
                RtfNode fi = list[i];                
                if (fi.Type == RtfNodeType.Group)
                {   
                    string sName = fi.Name;                    
                    if (String.Compare(sName, 0, "fonttbl", 0, "fonttbl".Length, true) == 0)
                    {                        
                        RtfNodeList ft = fi.Children;
                        for (int j = 0; j < ft.Count; j++)
                        {
                            RtfNode f = ft[j];
                            ReadFont(f.Children);    
                        }
                        // Removal happens just before break, so the shifted indices of list are
                        // never used afterwards.
                        list.RemoveAt(i);
                        break;
                    }
                }
            }
            // Runs after the table is filled so the deff lookup can find its font.
            SetDefaultFont();
        }

        /// <summary>
        /// Matches a key such as "f2" case-insensitively against each font's Name. An empty table
        /// or a missing key yields defFont, so callers get a font object rather than null.
        /// </summary>
        private RtfFont FindFont(string sKey)
        {
            if (m_fonts.Count == 0)
            {
                return defFont;
            }
            for (int i = 0; i < m_fonts.Count; i++)
            {                
                RtfFont font = m_fonts[i];
                string sName = font.Name;
                               
                if (String.Compare(sName, sKey, true) == 0)
                {                    
                    return font;
                }
            }
            return defFont;
        }

        /// <summary>
        /// Maps a cf index to its "#rrggbb" string. An empty table gives "#000000", and an index
        /// outside the table gives entry 0: with two entries, index 2 returns entry 0's color.
        /// </summary>
        string GetRGBColor(int index)
        {
            if (m_arColor.Count == 0)
            {
                return "#000000";
            }

            if (index < 0 || index >= m_arColor.Count)
            {
                return m_arColor[0] as string;
            }

            return m_arColor[index] as string;
        }

        /// <summary>
        /// Accumulates red, green and blue parameters. At each node whose Name ends with a
        /// semicolon, it appends "#rrggbb" built from two-digit lowercase hex and resets the
        /// components. For red255, green128, blue0 followed by ";" the entry is "#ff8000". A bare
        /// leading ";" yields "#000000" and keeps its place at index 0; components an entry omits
        /// stay 0.
        /// </summary>
        private void ReadColors(RtfNodeList items)
        {
            int mCount = items.Count;

            int r = 0;
            int g = 0;
            int b = 0;

            for (int i = 0; i < mCount; i++)
            {
                RtfNode fi = items[i];
                if (String.Compare(fi.Tag, "red", true) == 0)
                {
                    r = fi.Param;
                }
                else
                if (String.Compare(fi.Tag, "green", true) == 0)
                {
                    g = fi.Param;
                }
                else
                if (String.Compare(fi.Tag, "blue", true) == 0)
                {
                    b = fi.Param;
                }
                
                string sText = fi.Name;
                // In parsed input the semicolon arrives as a separate text node, because
                // ParseGroup ends a control word at the first byte that is not a letter or digit.
                if (sText.Length > 0 && (sText[sText.Length - 1]) == ';')
                {
                    string sColor = string.Format("#{0}{1}{2}", r.ToString("x2"), g.ToString("x2"), b.ToString("x2"));                                       
                    m_arColor.Add(sColor);

                    r = 0;
                    g = 0;
                    b = 0;
                }                
            }
        }

        /// <summary>
        /// Mirrors ReadFontTable: reads the first root group whose Name starts with "colortbl",
        /// then removes it from the tree so its contents are not converted as text.
        /// </summary>
        private void ReadColorTable()
        {            
            m_arColor.Clear();
            RtfNodeList list = token.Children;
            for (int i = 0; i < list.Count; i++)
            {
                RtfNode fi = list[i];
                if (fi.Type == RtfNodeType.Group)
                {                    
                    string sName = fi.Name;                    
                    if (String.Compare(sName, 0, "colortbl", 0, "colortbl".Length, true) == 0)
                    {
                        ReadColors(fi.Children);
                        list.RemoveAt(i);
                        return;
                    }
                }
            }
        }       
        
        /// <summary>
        /// Ampersands are replaced first, so the entities added by the later replacements are not
        /// escaped a second time. Single quotes are left unchanged.
        /// </summary>
        private static string EncodeHtml(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Builds an opening span tag whose inline CSS carries the whole style; the callers queue
        /// the matching "&lt;/span&gt;" on outputInline. font-family uses FontName and falls back
        /// to FontFamily when FontName is empty.
        /// </summary>
        private string GetSpanStyle(RtfTextStyle info)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<span style=\"");
            sb.Append(string.Format("font-family: {0}; ", EncodeHtml((info.Font.FontName.Length == 0) ? info.Font.FontFamily : info.Font.FontName)));
            sb.Append(string.Format("font-size: {0}pt; ", info.FontSize));
            sb.Append(string.Format("color: {0};", info.Color));
            sb.Append(string.Format("font-weight: {0};", (info.Bold ? "bold" : "normal")));
            sb.Append(string.Format("font-style: {0};", (info.Italic ? "italic" : "normal"))); 
            
            // Only one text-decoration is written and Strikeout decides which: a run that is both
            // struck and underlined shows only line-through.
            if(!info.Strikeout)
            sb.Append(string.Format("text-decoration: {0};", (info.Underline ? "underline" : "none")));
            else
            sb.Append(string.Format("text-decoration: {0};", (info.Strikeout ? "line-through" : "none")));
            sb.Append("\" >");            
            return sb.ToString();
        }
        
        /// <summary>
        /// Converts the run of consecutive control nodes starting at index j into markup, updating
        /// StyleInfo, defCharset, outputInline and outputDiv along the way. bDiv means a div's
        /// style attribute is still open for alignment declarations; bFont means the style changed
        /// and a span must be opened before the next content. On return, j is the last node
        /// consumed, so the caller's loop increment lands on the node that stopped the run.
        /// </summary>
        private string ConvertControls(RtfNodeList items, ref int j)
        {
            StringBuilder sb = new StringBuilder();

            int mCount = items.Count;

            const string strSpanEnd = "</span>";

            bool bFont = false;
            bool bDiv = false;

            for (int i = j; i < mCount; i++)
            {
                RtfNode fi = items[i];

                // A text or group node ends the run. The pending span is emitted and its close
                // queued, and any open div style attribute is closed, so the content that follows
                // lands inside both.
                if ((fi.Type != RtfNodeType.Control))
                {             
                    j = i;
                    j--;
                    if (bFont)
                    {
                        sb.Append(GetSpanStyle(StyleInfo));
                        bFont = false;
                        outputInline += strSpanEnd;
                    }
                    if (bDiv)
                    {
                        sb.Append("\">");
                    }
                    return sb.ToString();
                }
                               
                // A hex escape also ends the run; it is left for DecodeHexChars, which the caller
                // runs next.
                if (String.Compare(fi.Name, 0, "'", 0, "'".Length, true) == 0)
                {
                    j = i;
                    j--;
                    if (bFont)
                    {
                        sb.Append(GetSpanStyle(StyleInfo));
                        bFont = false;
                        outputInline += strSpanEnd;
                    }
                    if (bDiv)
                    {
                        sb.Append("\">\r\n");
                    }
                    return sb.ToString();
                }               

                // Controls matched by none of the cases below are consumed without producing
                // output.
                string strTag = fi.Tag;
                string strValue = fi.Name;

                // Paragraph reset: emits span closings still queued and then, unless a div is
                // already open in this run, closes the previous paragraph's div and opens a new
                // one, storing its closing tag in outputDiv. The alignment cases below do the same
                // before adding their declaration, so "pard" followed by "qc" yields one div with
                // text-align: center.
                if (String.Compare(strValue, "pard", true) == 0)
                {
                    sb.Append(outputInline);
                    outputInline = "";
                    if (!bDiv)
                    {
                        sb.Append(outputDiv);
                        sb.Append("\r\n<div style=\"");
                        bDiv = true;
                        outputDiv = "</div>\r\n";
                    }
                }
                else
                if (String.Compare(strValue, "ql", true) == 0)
                {
                    sb.Append(outputInline);
                    outputInline = "";
                    if (!bDiv)
                    {
                        sb.Append(outputDiv);
                        sb.Append("\r\n<div style=\"");
                        bDiv = true;
                        outputDiv = "</div>\r\n";
                    }
                    sb.Append("text-align: left; ");
                }
                else
                if (String.Compare(strValue, "qc", true) == 0)
                {
                    sb.Append(outputInline);
                    outputInline = "";
                    if (!bDiv)
                    {
                        sb.Append(outputDiv);
                        sb.Append("\r\n<div style=\"");
                        bDiv = true;
                        outputDiv = "</div>\r\n";
                    }
                    sb.Append("text-align: center; ");
                }
                else
                if (String.Compare(strValue, "qr", true) == 0)
                {
                    sb.Append(outputInline);
                    outputInline = "";
                    if (!bDiv)
                    {
                        sb.Append(outputDiv);
                        sb.Append("\r\n<div style=\"");
                        bDiv = true;
                        outputDiv = "</div>\r\n";
                    }
                    sb.Append("text-align: right; ");
                }   
                else
                if (String.Compare(strTag, "fs", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }

                    int size = fi.Param;
                    // The parameter is in half-points: fs24 gives 12pt, and fs21 gives 10pt by
                    // integer division.
                    StyleInfo.FontSize = size/2;
                }
                else
                if (String.Compare(strTag, "f", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }

                    int f = fi.Param;
                    // Looks up the font by the full control text, such as "f1", which matches
                    // RtfFont.Name. It also switches defCharset to that font's code page, so the
                    // text and hex escapes that follow decode with it.
                    RtfFont font = FindFont(fi.Name);

                    defCharset = GetCharset(font);
                    StyleInfo.Font = font;                    
                }
                else
                if (String.Compare(strTag, "cf", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }

                    int cf = fi.Param;
                    // The parameter indexes m_arColor; out-of-range values fall back as
                    // GetRGBColor describes.
                    string RGBColor = GetRGBColor(cf);
                    StyleInfo.Color = RGBColor;                    
                }
                else
                if (String.Compare(strValue, "b", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }
                    StyleInfo.Bold = true;
                }
                else
                if (String.Compare(strValue, "b0", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }
                    StyleInfo.Bold = false;
                }
                else
                if (String.Compare(strValue, "i", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }
                    StyleInfo.Italic = true;
                }
                else
                if (String.Compare(strValue, "i0", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }
                    StyleInfo.Italic = false;
                }
                else
                if (String.Compare(strValue, "ul", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }
                    StyleInfo.Underline = true;
                }
                else
                if (String.Compare(strValue, "ulnone", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }
                    StyleInfo.Underline = false;
                }
                else
                if (String.Compare(strValue, "strike", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }
                    StyleInfo.Strikeout = true;                    
                }
                else
                if (String.Compare(strValue, "strike0", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (!bFont)
                    {
                        sb.Append(outputInline);
                        outputInline = "";
                        bFont = true;
                    }
                    StyleInfo.Strikeout = false;                    
                }
                else
                if (String.Compare(strValue, "par", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }

                    if (bFont)
                    {
                        sb.Append(GetSpanStyle(StyleInfo));
                        bFont = false;
                        outputInline += strSpanEnd;
                    }
                    sb.Append("<br/>");
                }
                else
                if (String.Compare(strValue, "tab", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (bFont)
                    {
                        sb.Append(GetSpanStyle(StyleInfo));
                        bFont = false;
                        outputInline += strSpanEnd;
                    }
                    // A tab is rendered as four non-breaking spaces.
                    sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
                }
                else
                if (String.Compare(strValue, "rdblquote", true) == 0)
                {
                    if (bDiv)
                    {
                        sb.Append("\">");
                        bDiv = false;
                    }
                    if (bFont)
                    {
                        sb.Append(GetSpanStyle(StyleInfo));
                        bFont = false;
                        outputInline += strSpanEnd;
                    }
                    sb.Append("\"");
                }                
            }

            // At the end of items, an open div attribute is closed and the pending span emitted. j
            // is set past the end so the caller's loop stops too.
            if (bDiv)
            {
                sb.Append("\">");
                bDiv = false;
            }

            j = mCount;
            
            if (bFont)
            {
                sb.Append(GetSpanStyle(StyleInfo));
                bFont = false;
                outputInline += strSpanEnd;
            }
            return sb.ToString();            
        }        

        /// <summary>
        /// Converts one group's children to HTML on the non-fromhtml path. Groups with at least two
        /// children are dropped when the first child is "*" and the second child's Tag is not
        /// "htmltag", which includes mhtmltag groups. Groups led by stylesheet, info or pict are
        /// dropped as well, so their content never reaches the output.
        /// </summary>
        private string ConvertGroup(RtfNodeList items)
        {            
            int mCount = items.Count;
            StringBuilder sb = new StringBuilder();
            
            if (mCount > 1)
            {
                RtfNode fi = items[0];  

                if ((fi.Type == RtfNodeType.Control))
                {                
                    // Tag drops the number, so a second child "htmltag64" compares as "htmltag".
                    if(String.Compare(fi.Name, "*", true) == 0
                    && String.Compare(items[1].Tag, "mhtmltag", true) == 0)
                    {
                        // Mime HTML
                        return sb.ToString();
                    }
                    else if (String.Compare(fi.Name, "*", true) == 0
                    && String.Compare(items[1].Tag, "htmltag", true) != 0)
                    {
                        // Word HTML
                        return sb.ToString();
                    }
                    else if (String.Compare(fi.Name, "stylesheet", true) == 0)
                    {
                        return sb.ToString();
                    }
                    else if (String.Compare(fi.Name, "info", true) == 0)
                    {
                        return sb.ToString();
                    }
                    else if (String.Compare(fi.Name, "pict", true) == 0)
                    {
                        //omit image
                        return sb.ToString();
                    }                    
                }
            }
            
            // Hex escapes and control runs advance i through their ref parameter. Text is decoded
            // with the current defCharset and then HTML-encoded.
            for (int i = 0; i < mCount; i++)
            {
                RtfNode fi = items[i];

                if (fi.Type == RtfNodeType.Control)
                {
                    string sText = fi.Name;                    
                                        
                    if (String.Compare(sText, 0, "'", 0, "'".Length, true) == 0)
                    {
                        sb.Append(EncodeHtml(DecodeHexChars(items, ref i)));
                        continue;
                    }

                    // Any other control starts a run that ConvertControls consumes, leaving i on
                    // the run's last node.
                    sb.Append(ConvertControls(items, ref i));
                }
                else
                if (fi.Type == RtfNodeType.Text)
                {
                    sb.Append(EncodeHtml(fi.GetText(defCharset)));                    
                }                
                else
                if (fi.Type == RtfNodeType.Group)
                {
                    sb.Append(ConvertGroup(fi.Children));
                    // After every nested group the style becomes a fresh RtfTextStyle, so text
                    // after the group starts from the defaults: 12pt, black, default font.
                    StyleInfo = new RtfTextStyle();
                }
            }
            
            // Span closings still queued are emitted at the end of each group, so they stay inside
            // it.
            sb.Append(outputInline);
            outputInline = "";
            return sb.ToString();            
        }

        /// <summary>
        /// Wraps the converted root group in a fixed HTML shell: a UTF-8 meta tag, then a body
        /// styled with defFont at 12pt. outputDiv is appended afterwards to close the last
        /// paragraph div opened during conversion. It must run after the font and color tables are
        /// read.
        /// </summary>
        private string BuildHtmlDocument()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<!doctype html>\r\n");
            sb.Append("<html><head>\r\n");
            sb.Append("<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\" />\r\n");
            sb.Append("</head>\r\n");

            RtfFont font = defFont;
            sb.Append(string.Format("<body style=\"font-family: {0};font-size:12pt;\" >", EncodeHtml((font.FontName.Length == 0) ? font.FontFamily : font.FontName)));
            sb.Append(ConvertGroup(token.Children));
            sb.Append(outputDiv);
            sb.Append("</body>\r\n</html>\r\n");

            return sb.ToString();            
        }

        /// <summary>
        /// The fromhtml path returns the text of the root group's children without adding a page
        /// wrapper.
        /// </summary>
        private string ExtractHtml()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(ExtractHtmlGroup(token.Children));
            return sb.ToString();            
        }       

        /// <summary>
        /// Maps one control node to text for the fromhtml path. par becomes CRLF, tab a tab
        /// character and "~" a non-breaking-space entity. An f control switches defCharset to that
        /// font's code page and yields nothing, and u yields one UTF-16 unit. Every other control
        /// yields an empty string.
        /// </summary>
        private string ConvertControlToText(RtfNode fi)
        {                        
            string sText = "";            
            string sTag = fi.Name;

            if (String.Compare(sTag, "par", true) == 0)
            {
                sText = "\r\n";
            }
            else
            if (String.Compare(sTag, "tab", true) == 0)
            {
                sText = "\t";
            }
            else
            if (String.Compare(sTag, "~", true) == 0)
            {
                sText = "&nbsp;";
            }            
            else
            if (String.Compare(fi.Tag, "f", true) == 0)
            {
                int f = fi.Param;
                RtfFont font = FindFont(fi.Name);
                defCharset = GetCharset(font);                
            }
            else
            if (String.Compare(fi.Tag, "u", true) == 0)
            {
                char c;
                try
                {
                    // u parameters are signed 16-bit, so negative values are shifted up by 65536:
                    // u-3913 becomes 61623. A value outside 0 to 65535 makes Convert.ToChar throw
                    // OverflowException, and the control then yields nothing.
                    c = Convert.ToChar(fi.Param < 0 ? fi.Param + 65536 : fi.Param);
                }
                catch (Exception)
                {
                    return sText;
                }
                sText += c;
            }            

            return sText;
        }

        /// <summary>
        /// Collects the consecutive hex-escape nodes starting at j and joins their two-digit codes
        /// into one byte array, so a multi-byte character split across escapes decodes as one.
        /// Bytes are decoded with defCharset, or with Encoding.Default when it is 0. Letters and
        /// digits after an escape are parsed into the same control word: a node "'e9ab" contributes
        /// byte e9, ends the run, and its remainder "ab" is appended as literal text.
        /// </summary>
        private string DecodeHexChars(RtfNodeList items, ref int j)
        {                        
            StringBuilder sb = new StringBuilder();
            int mCount = items.Count;

            string sRem = "";
            string sUnicodeString = "";

            int i;
            for (i = j; i < mCount; i++)
            {
                RtfNode fi = items[i];

                // Stops before a node that is not a hex escape; j is set one back so the caller's
                // increment lands on that node.
                if ((fi.Type != RtfNodeType.Control))
                {
                    j = i;
                    j--;
                    break;
                }

                string sValue = fi.Name;
                if (String.Compare(sValue, 0, "'", 0, "'".Length, true) != 0)
                {
                    j = i;
                    j--;
                    break;
                }

                // A value too short to hold two hex digits is appended unchanged after the decoded
                // bytes.
                if (sValue.Length < 3)
                {
                    j = i;
                    sRem = sValue;
                    j++;
                    break;
                }

                sb.Append(sValue.Substring(1, 2));
                if (sValue.Length > 3)
                {
                    j = i;
                    sRem = sValue.Substring(3);
                    break;
                }
                
            }

            // The run reached the end of items, so j is set to the last index and the caller's
            // loop finishes.
            if (i == mCount)
            {
                j = mCount - 1;
            }

            if (sb.Length > 0)
            {                
                string sHex = sb.ToString();
                byte[] bytes = new byte[sb.Length / 2];
                int j2;
                
                for (j2 = 0; j2 < bytes.Length; j2++)
                {
                    // A pair that is not hex makes byte.Parse throw FormatException, which is not
                    // caught here.
                    bytes[j2] = byte.Parse(sHex.Substring(j2 * 2, 2), NumberStyles.HexNumber);
                }

                Encoding encoding = Encoding.Default;
                if (defCharset != 0)
                {
                    encoding = Encoding.GetEncoding(defCharset);
                }
                sUnicodeString = encoding.GetString(bytes, 0, bytes.Length);
            }

            sUnicodeString = sUnicodeString + sRem;

            return sUnicodeString;            
        }

        /// <summary>
        /// Extracts text for the fromhtml path, recursing into groups. Starred groups with at least
        /// two children are skipped unless the second child's Tag is "htmltag". Unlike
        /// ConvertGroup, text and decoded hex bytes are appended without HTML encoding.
        /// </summary>
        private string ExtractHtmlGroup(RtfNodeList items)
        {
            // The local copy saves the code page on entry. It is restored after each nested group,
            // so an f control inside a group does not change decoding after that group.
            int defCharset = this.defCharset;
            
            StringBuilder sb = new StringBuilder();
            int mCount = items.Count;

            if (mCount > 1)
            {
                RtfNode fi = items[0];  

                if ((fi.Type == RtfNodeType.Control))
                {
                    string sVal = items[1].Tag;

                    if (String.Compare(fi.Name, "*", true) == 0
                    && String.Compare(sVal, "htmltag", true) != 0)
                    {
                        // Not HTML
                        return sb.ToString();
                    }
                }
            }

            for (int i = 0; i < mCount; i++)
            {
                RtfNode fi = items[i];

                if (fi.Type == RtfNodeType.Control)
                {
                    string sText = fi.Name;

                    if (String.Compare(sText, 0, "'", 0, "'".Length, true) == 0)
                    {
                        sb.Append(DecodeHexChars(items, ref i));
                        continue;
                    }

                    sb.Append(ConvertControlToText(fi));
                }
                else
                if (fi.Type == RtfNodeType.Text)
                {
                    // Uses the field, which f controls earlier in this group may have changed, not
                    // the saved local.
                    sb.Append(fi.GetText(this.defCharset));
                }
                else
                if (fi.Type == RtfNodeType.Group)
                {
                    sb.Append(ExtractHtmlGroup(fi.Children));
                    this.defCharset = defCharset;
                }
            }
            return sb.ToString();            
        }       

        /// <summary>
        /// Sets isHTML when a control whose text starts with "fromhtml" appears among the root's
        /// direct controls before any control starting with "deff". Text and group children are
        /// skipped.
        /// </summary>
        private void ReadHtmlFlag()
        {                        
            int mCount = token.Children.Count;
            
            for (int i = 0; i < mCount; i++)
            {                
                RtfNode fi = token.Children[i];
                if (fi.Type == RtfNodeType.Text || fi.Type == RtfNodeType.Group)
                {
                    continue;
                }

                string sText = fi.Name;
                if (String.Compare(sText, 0, "deff", 0, "deff".Length, true) == 0)
                {                    
                    return;
                }

                if (String.Compare(sText, 0, "fromhtml", 0, "fromhtml".Length, true) == 0)
                {
                    isHTML = true;
                    return;
                }
            }            
        }

        /// <summary>
        /// Reads the document code page from the first root control starting with "ansicpg",
        /// provided it comes before any control starting with "deff": "ansicpg1252" sets defCharset
        /// to 1252. A bare "ansicpg" with no number makes Int32.Parse throw FormatException.
        /// </summary>
        private void ReadCodePage()
        {            
            int mCount = token.Children.Count;
            
            for (int i = 0; i < mCount; i++)
            {                
                RtfNode fi = token.Children[i];
                if (fi.Type == RtfNodeType.Text || fi.Type == RtfNodeType.Group)
                {
                    continue;
                }

                string sText = fi.Name;
                if (String.Compare(sText, 0, "deff", 0, "deff".Length, true) == 0)
                {                    
                    return;
                }

                if (String.Compare(sText, 0, "ansicpg", 0, "ansicpg".Length, true) == 0)
                {
                    defCharset = Int32.Parse(sText.Substring("ansicpg".Length));
                    return;
                }
            }
        }

        /// <summary>
        /// Parses the top-level groups of the data into items. Each opening brace found starts a
        /// group node that ParseGroup fills, and the search resumes at the cursor ParseGroup
        /// returns. Bytes outside top-level groups are ignored. A null from ParseGroup, meaning the
        /// data ended inside a group, stops parsing and keeps the partial group.
        /// </summary>
        private void ParseDocument(RtfNodeList items, ByteCursor lex)
        {
            ByteCursor lex1 = lex.Copy();
            ByteCursor lex2 = null;
            
            while ((lex2 = lex1.IndexOf('{')) != null)
            {
                RtfNode fi = new RtfNode();                
                fi.kind = RtfNodeType.Group;
                items.Add(fi);

                // Steps past the opening brace so ParseGroup sees only the group's contents.
                lex2 = ByteCursor.Next(lex2);

                lex2 = ParseGroup(fi.Children, lex2);                
                if (lex2 == null)
                {
                    return;
                }
                
                lex1 = lex2.Copy();
            }
        }

        /// <summary>
        /// Parses the contents of one group into items, starting just after its opening byte. It
        /// returns a cursor past the closing byte, or null when the data ends first. escchar holds
        /// the three delimiter bytes handled below: the byte that starts a control, and the
        /// group-open and group-close bytes.
        /// </summary>
        private ByteCursor ParseGroup(RtfNodeList items, ByteCursor lex)
        {
            ByteCursor lex1 = lex.Copy();
            ByteCursor lex2 = null;
            byte[] escchar = new byte[] { 0x5c, 0x7b, 0x7d };			

            while ((lex2 = lex1.IndexOfAny(escchar)) != null)
            {                    
                // The bytes between the current position and the next delimiter become a text node
                // once leading and trailing CR and LF bytes are trimmed: "\r\nHello \r\n" yields
                // "Hello ". Spaces and tabs are kept, so a whitespace-only run still produces a
                // node.
                ByteCursor lex3 = lex1.Copy();

                for (; lex3 < lex2; lex3 = ByteCursor.Next(lex3))
                {                        
                    if (lex3.CurrentByte != 13 && lex3.CurrentByte != 10)
                    {
                        break;
                    }
                }

                ByteCursor lex4 = lex2.Copy();

                // Walks back over trailing line breaks. lex3 is a non-break byte here, so the loop
                // stops at or after it, and the final Next makes lex4 an exclusive end.
                if (lex4 > lex3)
                {
                    lex4 = ByteCursor.Previous(lex4);

                    for (; lex4 > lex3; lex4 = ByteCursor.Previous(lex4))
                    {
                        if (lex4.CurrentByte != 13 && lex4.CurrentByte != 10)
                        {
                            break;
                        }
                    }

                    lex4 = ByteCursor.Next(lex4);
                }

                int v = ByteCursor.Distance(lex4, lex3);
                if (v > 0)
                {
                    RtfNode fi = new RtfNode();
                    fi.kind = RtfNodeType.Text;
                    items.Add(fi);
                    fi.m_data = new byte[v];
                    Buffer.BlockCopy(lex3.Buffer, lex3.Index, fi.m_data, 0, v);
                }

                // A nested group recurses; a null result means the data ended inside it, and that
                // null is passed up.
                if (lex2.CurrentByte == 0x7b)
                {
                    RtfNode fi = new RtfNode();
                    fi.kind = RtfNodeType.Group;
                    items.Add(fi);
                    lex2 = ByteCursor.Next(lex2);

                    lex2 = ParseGroup(fi.Children, lex2);
                    if (lex2 == null)
                        return lex2;
                }
                else if (lex2.CurrentByte == 0x7d)
                {
                    lex2 = ByteCursor.Next(lex2);
                    return lex2;
                }
                else if (lex2.CurrentByte == 0x5c)
                {
                    // The node starts as a control and becomes text below when the escape precedes
                    // a delimiter byte.
                    RtfNode fi = new RtfNode();
                    fi.kind = RtfNodeType.Control;
                    items.Add(fi);
                    lex2 = ByteCursor.Next(lex2);

                    // An escaped delimiter becomes a one-byte text node holding that literal byte.
                    if (lex2.CurrentByte == 0x7b || lex2.CurrentByte == 0x5c || lex2.CurrentByte == 0x7d)
                    {
                        fi.kind = RtfNodeType.Text;
                        fi.m_data = new byte[1];
                        fi.m_data[0] = lex2.CurrentByte;
                        lex2 = ByteCursor.Next(lex2);
                    }
                    else
                    {
                        lex3 = lex2.Copy();
                        lex2 = lex3.Copy();
                            
                        // A control word runs over letters and digits. "*", an apostrophe or "~"
                        // are accepted only as its first character, and "-" only right after a
                        // letter, so "u-3913" stays one word and "'e9" stays one node for
                        // DecodeHexChars.
                        while (true)
                        {
                            if (lex2.IsAtEnd)
                            {
                                break;
                            }

                            byte c = lex2.CurrentByte;

                            if ((c >= (byte)'a' && c <= (byte)'z')
                                || (c >= (byte)'A' && c <= (byte)'Z')
                                || (c >= (byte)'0' && c <= (byte)'9')
                                || ((c == (byte)'*') && lex2.Index == lex3.Index)
                                || ((c == (byte)'\'') && lex2.Index == lex3.Index)
                                || ((c == (byte)'~') && lex2.Index == lex3.Index)
                                )
                            {
                                lex2 = ByteCursor.Next(lex2);
                                continue;
                            }
                            
                            if (c == (byte)'-'
                                    && lex2.Index > lex3.Index && char.IsLetter((char)lex2.Buffer[lex2.Index - 1])
                                    )
                            {
                                lex2 = ByteCursor.Next(lex2);
                                continue;                                    
                            }

                            break;
                        }

                        // Data ending inside a control word aborts the whole parse with null.
                        if (lex2.IsAtEnd)
                        {
                            return null;                                
                        }
                            
                        // Copies the word bytes into m_data, without the leading escape byte.
                        int v2 = ByteCursor.Distance(lex2, lex3);
                        fi.m_data = new byte[v2];
                        Buffer.BlockCopy(lex3.Buffer, lex3.Index, fi.m_data, 0, v2);

                        // Consumes whitespace after a control word. CR, LF and tab bytes are all
                        // skipped; a space is skipped but stops the loop when another space
                        // follows, so "b  x" leaves " x" as text. Hex escapes are exempt, so
                        // whitespace after them stays as text.
                        while (!fi.IsQuoted && (lex2.CurrentByte == 13 || lex2.CurrentByte == 10 || lex2.CurrentByte == 9 || lex2.CurrentByte == 32))
                        {
                            byte b = lex2.CurrentByte;
                            lex2 = ByteCursor.Next(lex2);
                            if (b == 32 && lex2.CurrentByte == 32)
                                break;
                        }
                    }
                }

                lex1 = lex2.Copy();
            }
            // No delimiter remained, so the group was never closed.
            return null;
        } 

        /// <summary>
        /// Entry point. Returns an empty string unless the data parses into exactly one top-level
        /// group. The read steps then run in order: the code page seeds defCharset, and the font
        /// and color tables are read and removed so conversion can resolve f and cf controls
        /// without emitting the tables. Finally, the fromhtml flag picks ExtractHtml or
        /// BuildHtmlDocument.
        /// </summary>
        public string ConvertToHtml(byte[] data)
        {
            ParseDocument(m_items, (ByteCursor)data);
            if (m_items.Count != 1)
            {
                return "";
            }

            token = m_items[0];
            ReadCodePage();
            ReadFontTable();
            ReadColorTable();
            ReadHtmlFlag();            
            if (isHTML)
            {
                return ExtractHtml();
            }
            else
            {
                return BuildHtmlDocument();
            }            
        }

        /// <summary>
        /// Looks up font.Charset, such as "fcharset0", case-insensitively in the first column of
        /// defCharsetMap and returns the second column as a code page number. An unmatched name
        /// returns 0, which DecodeHexChars treats as Encoding.Default.
        /// </summary>
        private int GetCharset(RtfFont font)
        {
            int i;
            for (i = 0; i < defCharsetMap.GetLength(0); i++)
            {
                if (String.Compare(font.Charset, defCharsetMap[i, 0], true) == 0)
                {
                    break;
                }
            }
            int c = 0;
            if (i < defCharsetMap.GetLength(0))
            {
                c = Int32.Parse(defCharsetMap[i, 1]);
            }
            return c;
        }

        /// <summary>
        /// Root group of the parsed document, set by ConvertToHtml before any read step.
        /// </summary>
        RtfNode token;
        /// <summary>
        /// Code page used to decode text and hex escapes, where 0 means the default encoding. Set
        /// from ansicpg and changed by f controls.
        /// </summary>
        int defCharset;
        /// <summary>
        /// Set by ReadHtmlFlag; selects the extraction path instead of building a new page.
        /// </summary>
        bool isHTML;
        /// <summary>
        /// Top-level nodes from ParseDocument; ConvertToHtml requires exactly one.
        /// </summary>
        RtfNodeList m_items = new RtfNodeList();
        RtfFontCollection m_fonts = new RtfFontCollection();
        /// <summary>
        /// "#rrggbb" strings in table order, indexed by cf parameters.
        /// </summary>
        ArrayList m_arColor = new ArrayList();
        
        /// <summary>
        /// Current character format, changed by ConvertControls and replaced after each nested
        /// group in ConvertGroup.
        /// </summary>
        RtfTextStyle StyleInfo = new RtfTextStyle();
        ArrayList m_arSpanEndArray = new ArrayList();
        /// <summary>
        /// Closing span tags owed for spans already opened. They are emitted before a new span
        /// starts, at pard and alignment controls, and at the end of each group.
        /// </summary>
        string outputInline = "";
        /// <summary>
        /// Closing tag for the currently open paragraph div, emitted when the next div opens and at
        /// the end of the body.
        /// </summary>
        string outputDiv = "";
        /// <summary>
        /// Fallback font for FindFont and the body font, replaced when the deff lookup finds a
        /// font.
        /// </summary>
        RtfFont defFont = new RtfFont();
        /// <summary>
        /// Pairs fcharset control text with a code page number stored as text, which GetCharset
        /// parses for Encoding.GetEncoding.
        /// </summary>
        static string[,] defCharsetMap = new string[31, 2] {	{"fcharset0", "1252"},
															{"fcharset1", "0"},
															{"fcharset2", "0"},
															{"fcharset77", "10000"},
															{"fcharset78", "10001"},
															{"fcharset79", "10003"},
															{"fcharset80", "10008"},
															{"fcharset81", "10002"},
															{"fcharset83", "10005"},
															{"fcharset84", "10004"},
															{"fcharset85", "10006"},
															{"fcharset86", "10081"},
															{"fcharset87", "10021"},
															{"fcharset88", "10029"},
															{"fcharset89", "10007"},
															{"fcharset128", "932"},
															{"fcharset129", "949"},
															{"fcharset130", "1361"},
															{"fcharset134", "936"},
															{"fcharset136", "950"},
															{"fcharset161", "1253"},
															{"fcharset162", "1254"},
															{"fcharset163", "1258"},
															{"fcharset177", "1255"},
															{"fcharset178", "1256"},
															{"fcharset186", "1257"},
															{"fcharset204", "1251"},
															{"fcharset222", "874"},
															{"fcharset238", "1250"},
															{"fcharset254", "437"},
															{"fcharset255", "850"}};       

        /// <summary>
        /// Character formatting used to build spans. A new instance means not bold, italic,
        /// underlined or struck, 12pt, black, with the default RtfFont.
        /// </summary>
        private class RtfTextStyle
        {            
            public bool Bold;
            public bool Italic;
            public bool Underline;
            public bool Strikeout;

            public RtfFont Font = new RtfFont();
            public int FontSize = 12;
            public string Color = "#000000";
        }

        /// <summary>
        /// One font-table entry. Name is the key matched by f controls, FontName is the CSS font
        /// name with FontFamily as fallback when it is empty, and Charset is the text GetCharset
        /// looks up.
        /// </summary>
        private class RtfFont
        {
            public string Name = "f0";
            public string FontName = "Arial";
            public string FontFamily = "fnil";

            public string Charset = "fcharset0";
            public int CodePage = 1251;
        }        

        /// <summary>
        /// Typed wrapper over an ArrayList of RtfFont, kept in insertion order.
        /// </summary>
        private class RtfFontCollection
        {
            public void Add(RtfFont font)
            {
                m_ar.Add(font);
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

            public RtfFont this[int index]
            {
                get
                {                    
                    return m_ar[index] as RtfFont;
                }
            }

            ArrayList m_ar = new ArrayList();
        }

        /// <summary>
        /// One parse-tree node: a group with Children, a control word whose m_data holds the word
        /// without its escape byte, or a text run whose m_data holds raw bytes.
        /// </summary>
        private class RtfNode
        {
            public byte[] m_data;

            string m_tag;
            int m_param;

            public RtfNodeType Type
            {
                get
                {
                    return kind;
                }
            }

            /// <summary>
            /// True for hex-escape controls, whose text starts with an apostrophe; ParseGroup
            /// leaves the whitespace after them unconsumed.
            /// </summary>
            public bool IsQuoted
            {
                get
                {
                    if (this.m_data == null)
                    {
                        return false;
                    }

                    if (m_data.Length == 0)
                    {
                        return false;
                    }

                    return m_data[0] == '\'';
                }
            }

            /// <summary>
            /// Splits a control word at its first digit or minus sign into a tag and an integer
            /// parameter, computed once and cached: "fs24" gives "fs" with 24, and "u-3913" gives
            /// "u" with -3913. Words with no digit or minus get an empty Tag and parameter 0, as do
            /// text and group nodes.
            /// </summary>
            public string Tag
            {
                get
                {
                    if (m_tag != null)
                        return m_tag;

                    m_tag = "";
                    if (this.kind == RtfNodeType.Text)
                    {
                        return m_tag;
                    }

                    if (m_data == null)
                    {
                        return m_tag;
                    }

                    if (m_data.Length == 0)
                    {
                        return m_tag;
                    }

                    //extract tag
                    int i;

                    for (i = 0; i < m_data.Length; i++)
                    {
                        if (m_data[i] >= '0' && m_data[i] <= '9'
                            || m_data[i] == '-')
                        {
                            m_tag = Encoding.ASCII.GetString(m_data, 0, i);
                            string sInt = Encoding.ASCII.GetString(m_data, i, m_data.Length - i);
                            sInt = sInt.Trim(";".ToCharArray());

                            // TryParse leaves the parameter 0 when the text after the split is not
                            // a number, such as "1a".
                            Int32.TryParse(sInt, out m_param);
                            break;
                        }
                    }
                    return m_tag;
                }
            }

            /// <summary>
            /// m_param is filled only as a side effect of computing Tag, so Tag is evaluated first
            /// when it has not been yet.
            /// </summary>
            public int Param
            {
                get
                {
                    if (m_tag == null)
                    {
                        string s = this.Tag;
                    }

                    return m_param;
                }
            }

            /// <summary>
            /// A group's Name is its first child's Name, recursively; this is how fonttbl, colortbl
            /// and destination groups are recognized. Other nodes return their bytes read as ASCII,
            /// where bytes above 127 become question marks.
            /// </summary>
            public string Name
            {
                get
                {
                    if (this.kind == RtfNodeType.Group && Children.Count > 0)
                    {
                        return Children[0].Name;
                    }
                    if (m_data != null)
                    {
                        return Encoding.ASCII.GetString(m_data, 0, m_data.Length);
                    }
                    
                    return "";
                }
            }

            /// <summary>
            /// Decodes m_data with the given code page; for a group it returns the first child's
            /// Name instead.
            /// </summary>
            public string GetText(int codepage)
            {
                if (this.kind == RtfNodeType.Group && Children.Count > 0)
                {
                    return Children[0].Name;
                }
                if (m_data != null)
                {
                    Encoding encoding = Encoding.Default; // depend on OS location

                    encoding = Encoding.GetEncoding(codepage);
                    return encoding.GetString(m_data, 0, m_data.Length);
                }

                return "";
            }

            /// <summary>
            /// Defaults to Control; the parser sets Group or Text where needed.
            /// </summary>
            public RtfNodeType kind = RtfNodeType.Control;
            public RtfNodeList Children = new RtfNodeList();            
        }

        /// <summary>
        /// Typed wrapper over an ArrayList of RtfNode, kept in document order.
        /// </summary>
        private class RtfNodeList
        {
            public void Add(RtfNode fi)
            {
                m_ar.Add(fi);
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

            public void RemoveAt(int index)
            {
                m_ar.RemoveAt(index);
            }

            public RtfNode this[int index]
            {
                get
                {
                    return m_ar[index] as RtfNode;
                }
            }

            /// <summary>
            /// Same search as FindNode: the first child whose Tag equals sTag case-insensitively,
            /// or null.
            /// </summary>
            public RtfNode FindChild(string sTag)
            {
                int mCount = Count;
                for (int i = 0; i < mCount; i++)
                {
                    string sName = this[i].Tag;
                    if (String.Compare(sTag, sName, true) == 0)
                    {
                        return this[i];
                    }
                }
                return null;
            }

            ArrayList m_ar = new ArrayList();
        }

        /// <summary>
        /// Kinds of parse-tree node that ParseDocument and ParseGroup produce.
        /// </summary>
        private enum RtfNodeType
        {
            Group = 0, 
            Control = 1,
            Text = 2
        }
    }
}
