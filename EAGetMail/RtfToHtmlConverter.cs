/*
 * Converts an RTF byte buffer into an HTML string and collects embedded pictures as MIME image
 * attachments. Parse and ParseGroup first build a tree of group, control and text nodes.
 * ConvertToHtml then reads the code page, font table and color table from the single root group,
 * removes the two table groups, and checks the header for fromhtml. Documents with encapsulated
 * HTML go through ExtractHtmlFromGroup, which passes through htmltag content and any text outside
 * htmlrtf ranges. Other documents go through BuildHtml, ConvertGroupToHtml and
 * ConvertControlWords, which turn paragraph and character formatting into div and span tags. The
 * recursive calls share instance fields (codePage, currentStyle, the pending closing tags and
 * attachments), so the Attachments list is complete only after ConvertToHtml returns.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace EAGetMail
{
	internal class RtfToHtmlConverter
	{
		/// <summary>
		/// Node type for the parsed tree: a Group holds children from a brace pair, a Control holds
		/// a control word without its backslash, and a Text holds raw bytes.
		/// </summary>
		private enum RtfNodeKind
		{
			Group = 0, 
			Control = 1, 
			Text = 2
		}

		/// <summary>
		/// Thin typed wrapper over an ArrayList of FontInfo entries. It is filled by ParseFontEntry
		/// and searched by FindFont.
		/// </summary>
		private class FontTable
		{
			private ArrayList m_ar = new ArrayList();

			public void Add(FontInfo font)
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

			public FontInfo this[int index]
			{
				get
				{
					return m_ar[index] as FontInfo;
				}
			}
		}

		/// <summary>
		/// Character formatting applied to the next span. ConvertGroupToHtml replaces it with a
		/// fresh default after every nested group.
		/// </summary>
		private class TextStyle
		{
			public FontInfo Font = new FontInfo();

			public int FontSize = 12;

			public bool IsBold = false;

			public bool IsItalic = false;

			public bool IsUnderline = false;

			public bool IsStrikeout = false;

			public string Color = "#000000";

			public TextStyle()
			{
			}
		}

		/// <summary>
		/// One font-table entry. Name is the whole control word, such as "f1", so it can be matched
		/// against an "f" control word's Name. Charset holds the full word, such as "fcharset204",
		/// so it matches the keys of CharsetCodePages.
		/// </summary>
		private class FontInfo
		{
			public string Name = "f0";

			public string FaceName = "Arial";

			public string FamilyName = "fnil";

			public string Charset = "fcharset0";

			public int CodePage = 1251;

			public FontInfo()
			{
			}
		}

		/// <summary>
		/// Fonts from the fonttbl group. They are cleared and refilled by LoadFontTable.
		/// </summary>
		private FontTable fonts = new FontTable();

		/// <summary>
		/// A parse-tree node. Its Keyword and Parameter are derived lazily from m_data and cached
		/// on first access.
		/// </summary>
		private class RtfNode
		{
			public RtfNodeKind kind = RtfNodeKind.Control;

			public RtfNodeList children = new RtfNodeList();

			/// <summary>
			/// For a Control, the control word bytes after the backslash (e.g. "fs24" or "'e9").
			/// For a Text, the literal bytes, or raw \bin payload.
			/// </summary>
			public byte[] m_data;

			/// <summary>
			/// Null means not computed yet. Keyword sets it to "" before parsing, so later calls
			/// return the cached value.
			/// </summary>
			private string keyword = null;

			private int parameter = 0;

			public RtfNode()
			{
			}

			public RtfNodeKind Kind
			{
				get
				{
					return this.kind;
				}
			}

			/// <summary>
			/// True when the control word starts with an apostrophe (byte 39), as in a hex escape
			/// like 'e9.
			/// </summary>
			public bool IsHexEscape
			{
				get
				{
					if (this.m_data == null)
					{
						return false;
					}
					if (this.m_data.Length == 0)
					{
						return false;
					}
					return this.m_data[0] == 39;
				}
			}

			/// <summary>
			/// Splits the control word at its first digit or minus sign. For "fs24" that gives
			/// Keyword "fs" and Parameter 24. Words with no numeric part, such as "par" or "b", get
			/// an empty Keyword, which is why many checks elsewhere compare Name instead.
			/// </summary>
			public string Keyword
			{
				get
				{
					if (this.keyword != null)
					{
						return this.keyword;
					}
					this.keyword = "";
					if (this.kind == RtfNodeKind.Text)
					{
						return this.keyword;
					}
					if (this.m_data == null)
					{
						return this.keyword;
					}
					if (this.m_data.Length == 0)
					{
						return this.keyword;
					}
					int length = this.m_data.Length;
					for (int i = 0; i < length; i++)
					{
						// Bytes 48-57 are ASCII digits and 45 is '-'. A leading minus, as in
						// "u-3913", starts the parameter, giving Keyword "u" and Parameter -3913.
						if ((this.m_data[i] >= 48 && this.m_data[i] <= 57) || this.m_data[i] == 45)
						{
							this.keyword = Encoding.ASCII.GetString(this.m_data, 0, i);
							try
							{
								// Trailing semicolons are trimmed so "blue0;" still parses. If
								// int.Parse fails, the exception is swallowed and Parameter stays
								// 0.
								string value = Encoding.ASCII.GetString(this.m_data, i, this.m_data.Length - i).Trim(";".ToCharArray());
								this.parameter = int.Parse(value);
							}
							catch (Exception)
							{
							}
							break;
						}
					}
					return this.keyword;
				}
			}

			/// <summary>
			/// Forces the lazy parse in Keyword so the parameter field gets filled before it is
			/// returned.
			/// </summary>
			public int Parameter
			{
				get
				{
					if (this.keyword == null)
					{
						this.Keyword.ToString();
					}
					return this.parameter;
				}
			}

			/// <summary>
			/// For a group, this is recursively the Name of its first child, so a {\fonttbl ...}
			/// group is named "fonttbl". For other nodes it is the ASCII text of m_data. An empty
			/// group or a node with no data yields "".
			/// </summary>
			public string Name
			{
				get
				{
					if (this.kind == RtfNodeKind.Group && this.children.Count > 0)
					{
						return this.children[0].Name;
					}
					if (this.m_data != null)
					{
						return Encoding.ASCII.GetString(this.m_data, 0, this.m_data.Length);
					}
					return "";
				}
			}

			/// <summary>
			/// Decodes a text node's bytes with the given code page. For a group it returns the
			/// first child's Name instead, like the Name property.
			/// </summary>
			public string GetText(int codePage)
			{
				if (this.kind == RtfNodeKind.Group && this.children.Count > 0)
				{
					return this.children[0].Name;
				}
				if (this.m_data != null)
				{
					Encoding encoding = Encoding.Default;
					encoding = Encoding.GetEncoding(codePage);
					return encoding.GetString(this.m_data, 0, this.m_data.Length);
				}
				return "";
			}
		}

		private class RtfNodeList
		{
			private ArrayList m_ar = new ArrayList();

			public void Add(RtfNode node)
			{
				this.m_ar.Add(node);
			}

			public void Clear()
			{
				this.m_ar.Clear();
			}

			public int Count
			{
				get
				{
					return this.m_ar.Count;
				}
			}

			public void RemoveAt(int index)
			{
				this.m_ar.RemoveAt(index);
			}

			public RtfNode this[int index]
			{
				get
				{
					return this.m_ar[index] as RtfNode;
				}
			}

			/// <summary>
			/// Case-insensitive search by Name, returning the first matching position or -1.
			/// Because a group's Name is its first child's Name, a group that starts with \pict
			/// also matches "pict".
			/// </summary>
			public int IndexOfName(string name)
			{
				int count = this.Count;
				for (int i = 0; i < count; i++)
				{
					string text = this[i].Name;
					if (string.Compare(name, text, true) == 0)
					{
						return i;
					}
				}
				return -1;
			}

			/// <summary>
			/// Case-insensitive search by parsed Keyword. It returns the first match, or null.
			/// </summary>
			public RtfNode FindByKeyword(string keyword)
			{
				int count = this.Count;
				for (int i = 0; i < count; i++)
				{
					string text = this[i].Keyword;
					if (string.Compare(keyword, text, true) == 0)
					{
						return this[i];
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Top-level nodes produced by Parse. ConvertToHtml only proceeds when exactly one group
		/// lands here.
		/// </summary>
		private RtfNodeList nodes = new RtfNodeList();

		private RtfNode root;

		/// <summary>
		/// Code page used to decode text and hex escapes. It is set from ansicpg, then switched by
		/// each "f" control word through GetCodePage.
		/// </summary>
		private int codePage = 0;

		/// <summary>
		/// Color table entries as "#rrggbb" strings, indexed by the cf parameter.
		/// </summary>
		private ArrayList colors = new ArrayList();

		/// <summary>
		/// Style accumulated by ConvertControlWords. It is rendered only when a span tag is
		/// emitted.
		/// </summary>
		private TextStyle currentStyle = new TextStyle();

		/// <summary>
		/// Closing span tags owed for spans already opened. They are emitted before the next span
		/// or div opens and at the end of each group.
		/// </summary>
		private string pendingSpanClose = "";

		/// <summary>
		/// Closing tag for the currently open div. It is written when the next pard/ql/qc/qr opens
		/// a new div, or by BuildHtml at the end.
		/// </summary>
		private string pendingDivClose = "";

		private bool isFromHtml = false;

		private FontInfo defaultFont = new FontInfo();

		/// <summary>
		/// Image attachments created by ConvertPicture while the HTML is being built.
		/// </summary>
		private ArrayList attachments = new ArrayList();

		/// <summary>
		/// Maps the full fcharset control word to a code page number, which GetCodePage parses as
		/// an int.
		/// </summary>
		private static string[,] CharsetCodePages = new string[,]
		{
			{ "fcharset0", "1252" },
			{ "fcharset1", "0" },
			{ "fcharset2", "0" },
			{ "fcharset77", "10000" },
			{ "fcharset78", "10001" },
			{ "fcharset79", "10003" },
			{ "fcharset80", "10008" },
			{ "fcharset81", "10002" },
			{ "fcharset83", "10005" },
			{ "fcharset84", "10004" },
			{ "fcharset85", "10006" },
			{ "fcharset86", "10081" },
			{ "fcharset87", "10021" },
			{ "fcharset88", "10029" },
			{ "fcharset89", "10007" },
			{ "fcharset128", "932" },
			{ "fcharset129", "949" },
			{ "fcharset130", "1361" },
			{ "fcharset134", "936" },
			{ "fcharset136", "950" },
			{ "fcharset161", "1253" },
			{ "fcharset162", "1254" },
			{ "fcharset163", "1258" },
			{ "fcharset177", "1255" },
			{ "fcharset178", "1256" },
			{ "fcharset186", "1257" },
			{ "fcharset204", "1251" },
			{ "fcharset222", "874" },
			{ "fcharset238", "1250" },
			{ "fcharset254", "437" },
			{ "fcharset255", "850" }
		};

		/// <summary>
		/// Looks for a node whose Keyword is "deff" among this.nodes and takes font "f" plus its
		/// parameter. If several match, the last one wins.
		/// </summary>
		private void LoadDefaultFont()
		{
			int count = this.nodes.Count;
			for (int i = 0; i < count; i++)
			{
				RtfNode node = this.nodes[i] as RtfNode;
				if (string.Compare(node.Keyword, "deff", true) == 0)
				{
					this.defaultFont = this.FindFont(string.Format("f{0}", node.Parameter));
				}
			}
		}

		/// <summary>
		/// Linear, case-insensitive lookup of the font's Charset in CharsetCodePages. An unknown
		/// charset returns 0.
		/// </summary>
		private int GetCodePage(FontInfo font)
		{
			int result = 0;
			int length = CharsetCodePages.GetLength(0);
			for (int i = 0; i < length; i++)
			{
				if (string.Compare(font.Charset, CharsetCodePages[i, 0], true) == 0)
				{
					result = int.Parse(CharsetCodePages[i, 1]);
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Entry point: parses the bytes, loads header tables from the root group, then chooses
		/// HTML extraction or HTML generation.
		/// </summary>
		public string ConvertToHtml(byte[] data)
		{
			this.Parse(this.nodes, (ByteCursor)data);
			// Anything other than a single top-level group, including empty input, produces an
			// empty string.
			if (this.nodes.Count != 1)
			{
				return "";
			}
			this.root = this.nodes[0];
			// The code page must be read before fonts are loaded. The font and color tables are
			// removed from the root's children here, so the later HTML passes never render them as
			// text.
			this.LoadCodePage();
			this.LoadFontTable();
			this.LoadColorTable();
			this.DetectFromHtml();
			if (this.isFromHtml)
			{
				return this.ExtractHtml();
			}
			return this.BuildHtml();
		}

		/// <summary>
		/// Returns a new typed array copy of the attachments gathered during the last conversion.
		/// </summary>
		public Attachment[] Attachments
		{
			get
			{
				Attachment[] array = new Attachment[this.attachments.Count];
				for (int i = 0; i < this.attachments.Count; i++)
				{
					array[i] = (this.attachments[i] as Attachment);
				}
				return array;
			}
		}

		/// <summary>
		/// Reads one font group's children, e.g. {\f0\fswiss\fcharset0 Arial;}, into a FontInfo.
		/// Entries with fewer than three nodes are ignored, which includes entries not wrapped in
		/// their own group, since those have no children.
		/// </summary>
		private void ParseFontEntry(RtfNodeList entry)
		{
			if (entry.Count < 3)
			{
				return;
			}
			FontInfo font = new FontInfo();
			int first = 0;
			// If the first node has no numeric keyword (such as a leading \*), the entry is read
			// one node later. If the second node also has none, the entry is dropped.
			if (entry[0].Keyword.Length == 0)
			{
				if (entry[1].Keyword.Length == 0)
				{
					return;
				}
				first = 1;
			}
			font.Name = entry[first].Name;
			font.FamilyName = entry[first + 1].Name;
			// The node after the font name supplies FamilyName. Later, an fcharset word sets
			// Charset, and each text node overwrites FaceName with its trailing ';' trimmed, so
			// "Arial;" becomes "Arial" and the last text wins.
			for (int i = first + 1; i < entry.Count; i++)
			{
				if (entry[i].Kind == RtfNodeKind.Control)
				{
					if (string.Compare(entry[i].Keyword, "fcharset", true) == 0)
					{
						font.Charset = entry[i].Name;
					}
				}
				else if (entry[i].Kind == RtfNodeKind.Text)
				{
					font.FaceName = entry[i].GetText(0).TrimEnd(";".ToCharArray());
				}
			}
			this.fonts.Add(font);
		}

		/// <summary>
		/// Finds the first top-level group whose name starts with "fonttbl" and parses each of its
		/// child groups as a font.
		/// </summary>
		private void LoadFontTable()
		{
			this.fonts.Clear();
			RtfNodeList children = this.root.children;
			int count = children.Count;
			for (int i = 0; i < count; i++)
			{
				RtfNode node = children[i];
				if (node.Kind == RtfNodeKind.Group)
				{
					string name = node.Name;
					if (string.Compare(name, 0, "fonttbl", 0, "fonttbl".Length, true) == 0)
					{
						RtfNodeList entries = node.children;
						int entryCount = entries.Count;
						for (int j = 0; j < entryCount; j++)
						{
							this.ParseFontEntry(entries[j].children);
						}
						// Removing the group while iterating is safe only because the loop breaks
						// immediately afterwards.
						children.RemoveAt(i);
						break;
					}
				}
			}
			// Runs after the table is filled so FindFont can resolve the default font's name.
			this.LoadDefaultFont();
		}

		/// <summary>
		/// Case-insensitive match on names like "f2". An empty table or a missing name returns
		/// defaultFont, never null.
		/// </summary>
		private FontInfo FindFont(string name)
		{
			if (this.fonts.Count == 0)
			{
				return this.defaultFont;
			}
			for (int i = 0; i < this.fonts.Count; i++)
			{
				FontInfo font = this.fonts[i];
				if (string.Compare(font.Name, name, true) == 0)
				{
					return font;
				}
			}
			return this.defaultFont;
		}

		/// <summary>
		/// An empty table gives black. An out-of-range index, e.g. cf5 with three entries, falls
		/// back to entry 0.
		/// </summary>
		private string GetColor(int index)
		{
			if (this.colors.Count == 0)
			{
				return "#000000";
			}
			if (index >= 0 && index < this.colors.Count)
			{
				return this.colors[index] as string;
			}
			return this.colors[0] as string;
		}

		/// <summary>
		/// Accumulates red/green/blue parameters and commits a color each time a node's name ends
		/// in ';'. For "\red255\green128\blue0;", the ';' becomes its own text node and produces
		/// "#ff8000". A bare leading ';' commits "#000000" as entry 0.
		/// </summary>
		private void ParseColorTable(RtfNodeList entries)
		{
			int count = entries.Count;
			int red = 0;
			int green = 0;
			int blue = 0;
			for (int i = 0; i < count; i++)
			{
				RtfNode node = entries[i];
				if (string.Compare(node.Keyword, "red", true) == 0)
				{
					red = node.Parameter;
				}
				else if (string.Compare(node.Keyword, "green", true) == 0)
				{
					green = node.Parameter;
				}
				else if (string.Compare(node.Keyword, "blue", true) == 0)
				{
					blue = node.Parameter;
				}
				string name = node.Name;
				// Components reset to 0 after each commit, so a component left out of an entry
				// defaults to 00.
				if (name.Length > 0 && name[name.Length - 1] == ';')
				{
					string color = string.Format(
						"#{0}{1}{2}",
						red.ToString("x2"),
						green.ToString("x2"),
						blue.ToString("x2"));
					this.colors.Add(color);
					red = 0;
					green = 0;
					blue = 0;
				}
			}
		}

		/// <summary>
		/// Same search as LoadFontTable, but for the colortbl group. It returns right after
		/// removing it.
		/// </summary>
		private void LoadColorTable()
		{
			this.colors.Clear();
			RtfNodeList children = this.root.children;
			int count = children.Count;
			for (int i = 0; i < count; i++)
			{
				RtfNode node = children[i];
				if (node.Kind == RtfNodeKind.Group)
				{
					string name = node.Name;
					if (string.Compare(name, 0, "colortbl", 0, "colortbl".Length, true) == 0)
					{
						this.ParseColorTable(node.children);
						children.RemoveAt(i);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Renders every TextStyle field as an inline CSS span opening tag. The face name falls
		/// back to the family name when empty and is HTML-escaped because it comes from the
		/// document.
		/// </summary>
		private string BuildSpanTag(TextStyle style)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("<span style=\"");
			stringBuilder.Append(string.Format("font-family: {0}; ", EncodeHtml(style.Font.FaceName.Length != 0 ? style.Font.FaceName : style.Font.FamilyName)));
			stringBuilder.Append(string.Format("font-size: {0}pt; ", style.FontSize));
			stringBuilder.Append(string.Format("color: {0};", style.Color));
			stringBuilder.Append(string.Format("font-weight: {0};", style.IsBold ? "bold" : "normal"));
			stringBuilder.Append(string.Format("font-style: {0};", style.IsItalic ? "italic" : "normal"));
			// Only one text-decoration value is written, so strikeout takes precedence over
			// underline when both are set.
			if (!style.IsStrikeout)
			{
				stringBuilder.Append(string.Format("text-decoration: {0};", style.IsUnderline ? "underline" : "none"));
			}
			else
			{
				stringBuilder.Append(string.Format("text-decoration: {0};", style.IsStrikeout ? "line-through" : "none"));
			}
			stringBuilder.Append("\" >");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Consumes a run of consecutive control words starting at index and returns their HTML.
		/// divOpen means a div style attribute is still being written. spanPending means style
		/// changes are waiting for a span tag. On return, index points at the last consumed node so
		/// the caller's loop increment lands on the next one.
		/// </summary>
		private string ConvertControlWords(RtfNodeList list, ref int index)
		{
			StringBuilder stringBuilder = new StringBuilder();
			int count = list.Count;
			bool spanPending = false;
			bool divOpen = false;
			string spanClose = "</span>";
			for (int i = index; i < count; i++)
			{
				RtfNode node = list[i];
				// The run ends at the first text or group node. The span is opened now, so the
				// text that follows carries the accumulated style.
				if (node.Kind != RtfNodeKind.Control)
				{
					index = i;
					index--;
					if (spanPending)
					{
						stringBuilder.Append(this.BuildSpanTag(this.currentStyle));
						spanPending = false;
						this.pendingSpanClose += spanClose;
					}
					if (divOpen)
					{
						stringBuilder.Append("\">");
					}
					return stringBuilder.ToString();
				}
				// Hex escapes also end the run, so the caller can decode them through
				// DecodeHexChars.
				if (string.Compare(node.Name, 0, "'", 0, "'".Length, true) == 0)
				{
					index = i;
					index--;
					if (spanPending)
					{
						stringBuilder.Append(this.BuildSpanTag(this.currentStyle));
						spanPending = false;
						this.pendingSpanClose += spanClose;
					}
					if (divOpen)
					{
						stringBuilder.Append("\">\r\n");
					}
					return stringBuilder.ToString();
				}
				string keyword = node.Keyword;
				string name = node.Name;
				// Paragraph words flush open spans and start a new div. pendingDivClose is written
				// first, so the previous paragraph's div is closed before the new one opens. Later
				// alignment words append declarations inside the still-open style attribute.
				if (string.Compare(name, "pard", true) == 0)
				{
					stringBuilder.Append(this.pendingSpanClose);
					this.pendingSpanClose = "";
					if (!divOpen)
					{
						stringBuilder.Append(this.pendingDivClose);
						stringBuilder.Append("\r\n<div style=\"");
						divOpen = true;
						this.pendingDivClose = "</div>\r\n";
					}
				}
				else if (string.Compare(name, "ql", true) == 0)
				{
					stringBuilder.Append(this.pendingSpanClose);
					this.pendingSpanClose = "";
					if (!divOpen)
					{
						stringBuilder.Append(this.pendingDivClose);
						stringBuilder.Append("\r\n<div style=\"");
						divOpen = true;
						this.pendingDivClose = "</div>\r\n";
					}
					stringBuilder.Append("text-align: left; ");
				}
				else if (string.Compare(name, "qc", true) == 0)
				{
					stringBuilder.Append(this.pendingSpanClose);
					this.pendingSpanClose = "";
					if (!divOpen)
					{
						stringBuilder.Append(this.pendingDivClose);
						stringBuilder.Append("\r\n<div style=\"");
						divOpen = true;
						this.pendingDivClose = "</div>\r\n";
					}
					stringBuilder.Append("text-align: center; ");
				}
				else if (string.Compare(name, "qr", true) == 0)
				{
					stringBuilder.Append(this.pendingSpanClose);
					this.pendingSpanClose = "";
					if (!divOpen)
					{
						stringBuilder.Append(this.pendingDivClose);
						stringBuilder.Append("\r\n<div style=\"");
						divOpen = true;
						this.pendingDivClose = "</div>\r\n";
					}
					stringBuilder.Append("text-align: right; ");
				}
				else if (string.Compare(keyword, "fs", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					// RTF font sizes are in half-points, so fs24 becomes font-size 12pt. Integer
					// division drops odd halves, e.g. fs23 gives 11.
					int fontSize = node.Parameter;
					this.currentStyle.FontSize = fontSize / 2;
				}
				else if (string.Compare(keyword, "f", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					// The font is looked up by the whole word, e.g. "f1". Its charset also changes
					// the code page used for subsequent text.
					FontInfo font = this.FindFont(node.Name);
					this.codePage = this.GetCodePage(font);
					this.currentStyle.Font = font;
				}
				else if (string.Compare(keyword, "cf", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					// The cf parameter indexes the color table through GetColor, so an
					// out-of-range index falls back to the first color.
					int colorIndex = node.Parameter;
					string color = this.GetColor(colorIndex);
					this.currentStyle.Color = color;
				}
				else if (string.Compare(name, "b", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					// Toggle words like b, b0, i and ulnone have no separate parameter part (b0 is
					// handled as a distinct name), so they are matched by Name. Each one closes an
					// open div attribute and then marks a new span as pending.
					this.currentStyle.IsBold = true;
				}
				else if (string.Compare(name, "b0", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					this.currentStyle.IsBold = false;
				}
				else if (string.Compare(name, "i", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					this.currentStyle.IsItalic = true;
				}
				else if (string.Compare(name, "i0", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					this.currentStyle.IsItalic = false;
				}
				else if (string.Compare(name, "ul", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					this.currentStyle.IsUnderline = true;
				}
				else if (string.Compare(name, "ulnone", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					this.currentStyle.IsUnderline = false;
				}
				else if (string.Compare(name, "strike", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					this.currentStyle.IsStrikeout = true;
				}
				else if (string.Compare(name, "strike0", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanPending)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanPending = true;
					}
					this.currentStyle.IsStrikeout = false;
				}
				else if (string.Compare(name, "par", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (spanPending)
					{
						stringBuilder.Append(this.BuildSpanTag(this.currentStyle));
						spanPending = false;
						this.pendingSpanClose += spanClose;
					}
					// Output words first emit any pending span, so the break or characters that
					// follow sit inside the current style.
					stringBuilder.Append("<br/>");
				}
				else if (string.Compare(name, "tab", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (spanPending)
					{
						stringBuilder.Append(this.BuildSpanTag(this.currentStyle));
						spanPending = false;
						this.pendingSpanClose += spanClose;
					}
					stringBuilder.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
				}
				else if (string.Compare(name, "rdblquote", true) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (spanPending)
					{
						stringBuilder.Append(this.BuildSpanTag(this.currentStyle));
						spanPending = false;
						this.pendingSpanClose += spanClose;
					}
					stringBuilder.Append("\"");
				}
			}
			// Reaching the end of the list without other nodes still closes the attribute and
			// opens the pending span, keeping the markup balanced.
			if (divOpen)
			{
				stringBuilder.Append("\">");
				divOpen = false;
			}
			// Setting index to count makes the caller's loop end after its increment.
			index = count;
			if (spanPending)
			{
				stringBuilder.Append(this.BuildSpanTag(this.currentStyle));
				spanPending = false;
				this.pendingSpanClose += spanClose;
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Finds the pict node. If it is a control word, the data sits in the same list; if it is a
		/// group, the data sits in that group's children.
		/// </summary>
		private byte[] GetPictureData(RtfNodeList list)
		{
			int pictIndex = list.IndexOfName("pict");
			if (pictIndex == -1)
			{
				return null;
			}
			RtfNode pict = list[pictIndex];
			RtfNodeList pictList;
			if (pict.Kind == RtfNodeKind.Control)
			{
				pictList = list;
			}
			else
			{
				pictList = pict.children;
			}
			RtfNode dataNode = null;
			bool isBinary = false;
			int i;
			// Scans backwards for the last text node. If the preceding node's Keyword is "bin"
			// (e.g. "bin2048"), the bytes are raw binary; otherwise they are hex digits.
			for (i = pictList.Count - 1; i >= 0; i--)
			{
				RtfNode node = pictList[i];
				if (node.Kind == RtfNodeKind.Text)
				{
					dataNode = node;
					if (i <= 0 || string.Compare(pictList[i - 1].Keyword, "bin", true) != 0)
					{
						break;
					}
					isBinary = true;
					break;
				}
			}
			if (dataNode == null)
			{
				return null;
			}
			if (isBinary)
			{
				return dataNode.m_data;
			}
			// Whitespace is stripped from the hex text before decoding, since hex picture data may
			// be split across lines.
			string hex = Encoding.UTF8.GetString(dataNode.m_data, 0, dataNode.m_data.Length);
			hex = hex.Replace("\r", "").Replace("\n", "").Replace("\t", "");
			hex = hex.Replace(" ", "");
			return HexToBytes(hex);
		}

		/// <summary>
		/// Converts pairs of hex digits into bytes, e.g. "1F0a" gives {0x1F, 0x0A}. An odd-length
		/// string returns null. A non-hex character makes byte.Parse throw a FormatException.
		/// </summary>
		public static byte[] HexToBytes(string hex)
		{
			if (hex.Length % 2 != 0)
				return null;

			byte[] array = new byte[hex.Length / 2];
			for (int i = 0; i < array.Length; i++)
			{
				string s = hex.Substring(i * 2, 2);
				array[i] = byte.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}

			return array;
		}

		/// <summary>
		/// The ampersand must be replaced first, otherwise the entities produced by the later
		/// replacements would be escaped again.
		/// </summary>
		private static string EncodeHtml(string text)
		{
			return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
		}

		/// <summary>
		/// Depth-first search for the first picture-format word. pngblip and jpegblip are matched
		/// by Name. The bitmap and metafile words carry a numeric parameter, so they are matched by
		/// Keyword. It returns "" when none is found.
		/// </summary>
		private string GetPictureExtension(RtfNodeList list)
		{
			string extension = "";
			for (int i = 0; i < list.Count; i++)
			{
				RtfNode node = list[i];
				if (node.Kind != RtfNodeKind.Text)
				{
					string name = node.Name;
					string keyword = node.Keyword;
					if (string.Compare(name, "pngblip", true) == 0)
					{
						extension = ".png";
						break;
					}
					if (string.Compare(name, "jpegblip", true) == 0)
					{
						extension = ".jpg";
						break;
					}
					if (string.Compare(keyword, "dibitmap", true) == 0 || 
						string.Compare(keyword, "wbitmap", true) == 0)
					{
						extension = ".bmp";
						break;
					}
					if (string.Compare(keyword, "wmetafile", true) == 0)
					{
						extension = ".wmetafile";
						break;
					}
					// Nested groups are searched recursively, and the first non-empty result stops
					// the scan.
					if (node.Kind == RtfNodeKind.Group)
					{
						extension = this.GetPictureExtension(node.children);
						if (extension.Length > 0)
						{
							break;
						}
					}
				}
			}
			return extension;
		}

		/// <summary>
		/// Turns a picture group into an img tag that references a new attachment through a cid:
		/// URL. It returns "" when there is no usable format or data.
		/// </summary>
		private string ConvertPicture(RtfNodeList list)
		{
			// Any node with an empty Name, such as an empty nested group, makes the whole picture
			// be skipped.
			if (list.IndexOfName("") != -1)
			{
				return "";
			}
			string extension = this.GetPictureExtension(list);
			if (extension.Length == 0)
			{
				return "";
			}
			byte[] data = this.GetPictureData(list);
			if (data == null)
			{
				return "";
			}
			// The tag uses the attachment's ContentID, so the attachment must be created before
			// the tag is formatted.
			Attachment attachment = this.CreateImageAttachment(extension, data);
			string result = string.Format("<img src=\"cid:{0}\" />", attachment.ContentID);
			this.attachments.Add(attachment);
			return result;
		}

		/// <summary>
		/// Builds a complete MIME part in memory: a GUID content id, a file name of that id plus
		/// the extension, headers, then a base64 body.
		/// </summary>
		private Attachment CreateImageAttachment(string extension, byte[] data)
		{
			string contentId = Guid.NewGuid().ToString("D");
			string fileName = string.Format("{0}{1}", contentId, extension);
			string encodedName = MimeCodec.EncodeFileName(fileName, "utf-8", HeaderEncodingType.EncodingAuto);
			string header;
			// An empty picture is replaced by a single CRLF, so the base64 body is never empty.
			if (data.Length == 0)
			{
				byte[] array = new byte[2];
				array[0] = 13;
				array[1] = 10;
				data = array;
			}
			header = string.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", MimeCodec.GetContentTypebyFileName(fileName), encodedName);
			header += "Content-Transfer-Encoding: base64\r\n";
			header += string.Format("Content-ID: <{0}>\r\n\r\n", contentId);
			// The base64 body is broken into 76-character lines separated by CRLF.
			byte[] body = MimeCodec.EncodeBase64(data, 76, "\r\n");
			byte[] headerBytes = Encoding.UTF8.GetBytes(header);
			byte[] content = new byte[headerBytes.Length + body.Length];
			Buffer.BlockCopy(headerBytes, 0, content, 0, headerBytes.Length);
			Buffer.BlockCopy(body, 0, content, headerBytes.Length, body.Length);
			// The attachment covers the whole buffer, and its header collection is parsed from the
			// header bytes alone.
			return new Attachment
			{
				m_data = content,
				m_index = 0,
				m_len = content.Length,
				m_headerCollection = this.ParseHeaders(headerBytes, 0)
			};
		}

		/// <summary>
		/// Splits a header block into HeaderItems. Only bytes before the body start are used, with
		/// at most 1048576 bytes examined.
		/// </summary>
		private HeaderCollection ParseHeaders(byte[] data, int offset)
		{
			HeaderCollection m_headers = new HeaderCollection();
			ByteCursor body = (ByteCursor)data;
			body = ByteCursor.Advance(body, offset);
			ByteCursor headerEnd = body.FindBodyStart();
			byte[] array = null;
			// This cap bounds the copy whether or not a header/body boundary is found.
			int maxLength = 1048576;
			if (headerEnd != null)
			{
				int length = ByteCursor.Distance(headerEnd, body);
				if (length >= maxLength)
				{
					length = maxLength;
				}
				array = new byte[length];
				Buffer.BlockCopy(data, body.Index, array, 0, length);
				body = (ByteCursor)array;
			}
			if (body.Remaining > maxLength)
			{
				array = new byte[maxLength];
				Buffer.BlockCopy(body.Buffer, body.Index, array, 0, maxLength);
				body = (ByteCursor)array;
			}
			ByteCursor lineStart = body.Copy();
			ByteCursor lineEnd = lineStart.Copy();
			// A line that is followed by one starting with a space or tab (bytes 32 and 9) is
			// folded into the same header. Once a following line starts with anything else, the
			// accumulated text from lineStart is emitted as one header.
			while ((lineEnd = lineEnd.SkipLine()) != null)
			{
				if (lineEnd.CurrentByte != 32 &&
					lineEnd.CurrentByte != 9)
				{
					string line = lineStart.ToString(ByteCursor.Distance(lineEnd, lineStart)).Trim("\r\n \t".ToCharArray());
					if (line.Length > 0)
					{
						int colon = line.IndexOf(":");
						// Lines with no colon, or with a colon in the first position, are
						// discarded.
						if (colon != -1 &&
							colon != 0)
						{
							HeaderItem value = new HeaderItem(line);
							m_headers.Add(value);
						}
					}
					lineStart = lineEnd;
				}
			}
			// The final header has no following line to end it, so it is handled after the loop.
			if (lineStart != null)
			{
				string lastLine = lineStart.ToString().Trim("\r\n \t".ToCharArray());
				if (lastLine.Length > 0)
				{
					int colon = lastLine.IndexOf(":");
					if (colon != -1 &&
						colon != 0)
					{
						HeaderItem value = new HeaderItem(lastLine);
						m_headers.Add(value);
					}
				}
			}
			return m_headers;
		}

		/// <summary>
		/// Skips leading "*" nodes and returns true if the first other node is named exactly "pict"
		/// or "shppict". The comparison is case-sensitive.
		/// </summary>
		private bool IsPictureGroup(RtfNodeList list)
		{
			int i = 0;
			int count = list.Count;
			while (i < count)
			{
				RtfNode node = list[i++];
				if (string.Compare(node.Name, "*", false) != 0)
				{
					if (string.Compare(node.Name, "pict", false) != 0 &&
						string.Compare(node.Name, "shppict", false) != 0)
					{
						break;
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same scan for "nonshppict". The caller drops such groups, so each picture is rendered
		/// only from its pict/shppict form.
		/// </summary>
		private bool IsNonShapePictureGroup(RtfNodeList list)
		{
			int i = 0;
			int count = list.Count;
			while (i < count)
			{
				RtfNode node = list[i++];
				if (string.Compare(node.Name, "*", false) != 0)
				{
					if (string.Compare(node.Name, "nonshppict", false) != 0)
					{
						break;
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Renders one group's children recursively. Hex escapes and control runs are handed to
		/// their helpers, which advance i past what they consume.
		/// </summary>
		private string ConvertGroupToHtml(RtfNodeList list)
		{
			if (this.IsPictureGroup(list))
			{
				return this.ConvertPicture(list);
			}
			if (this.IsNonShapePictureGroup(list))
			{
				return "";
			}
			StringBuilder stringBuilder = new StringBuilder();
			int count = list.Count;
			// Groups that start with certain control words are dropped entirely: the \*
			// destinations other than htmltag (including mhtmltag), stylesheet, info, and pict.
			if (count > 1)
			{
				RtfNode first = list[0];
				if (first.Kind == RtfNodeKind.Control)
				{
					if (string.Compare(first.Name, "*", true) == 0 && 
						string.Compare(list[1].Keyword, "mhtmltag", true) == 0)
					{
						return stringBuilder.ToString();
					}
					if (string.Compare(first.Name, "*", true) == 0 && 
						string.Compare(list[1].Keyword, "htmltag", true) != 0)
					{
						return stringBuilder.ToString();
					}
					if (string.Compare(first.Name, "stylesheet", true) == 0)
					{
						return stringBuilder.ToString();
					}
					if (string.Compare(first.Name, "info", true) == 0)
					{
						return stringBuilder.ToString();
					}
					if (string.Compare(first.Name, "pict", true) == 0)
					{
						return stringBuilder.ToString();
					}
				}
			}
			for (int i = 0; i < count; i++)
			{
				RtfNode node = list[i];
				switch (node.Kind)
				{
					case RtfNodeKind.Control:
						{
							string name = node.Name;
							// An apostrophe-led control is a hex escape. The decoded text is
							// HTML-escaped like ordinary text.
							if (string.Compare(name, 0, "'", 0, "'".Length, true) == 0)
							{
								stringBuilder.Append(EncodeHtml(this.DecodeHexChars(list, ref i)));
							}
							else
							{
								stringBuilder.Append(this.ConvertControlWords(list, ref i));
							}
							break;
						}
					case RtfNodeKind.Text:
						stringBuilder.Append(EncodeHtml(node.GetText(this.codePage)));
						break;
					case RtfNodeKind.Group:
						stringBuilder.Append(this.ConvertGroupToHtml(node.children));
						// After any nested group the style becomes a fresh default, not the style
						// that was in effect before the group.
						this.currentStyle = new TextStyle();
						break;
				}
			}
			// Spans opened inside this group are closed before returning, so spans never cross
			// group boundaries.
			stringBuilder.Append(this.pendingSpanClose);
			this.pendingSpanClose = "";
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Wraps the converted root group in a UTF-8 HTML document. The body's font comes from
		/// defaultFont, with the family name used when no face name is set.
		/// </summary>
		private string BuildHtml()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("<!doctype html>\r\n");
			stringBuilder.Append("<html><head>\r\n");
			stringBuilder.Append("<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\" />\r\n");
			stringBuilder.Append("</head>\r\n");
			FontInfo font = this.defaultFont;
			stringBuilder.Append(string.Format("<body style=\"font-family: {0};font-size:12pt;\" >", EncodeHtml(font.FaceName.Length != 0 ? font.FaceName : font.FamilyName)));
			stringBuilder.Append(this.ConvertGroupToHtml(this.root.children));
			// Closes the last div opened by a paragraph word, if any.
			stringBuilder.Append(this.pendingDivClose);
			stringBuilder.Append("</body>\r\n</html>\r\n");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// The skip flag starts off, so content before the first htmlrtf word is emitted.
		/// </summary>
		private string ExtractHtml()
		{
			StringBuilder stringBuilder = new StringBuilder();
			bool skipRtf = false;
			stringBuilder.Append(this.ExtractHtmlFromGroup(this.root.children, ref skipRtf));
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Maps a control word to HTML text for the encapsulated-HTML path. It also switches the
		/// code page on "f" words. Unrecognised words produce "".
		/// </summary>
		private string ConvertHtmlControlWord(RtfNode node)
		{
			string text = "";
			string name = node.Name;
			if (string.Compare(name, "par", true) == 0)
			{
				text = "\r\n";
			}
			else if (string.Compare(name, "tab", true) == 0)
			{
				text = "\t";
			}
			else if (string.Compare(name, "~", true) == 0)
			{
				text = "&nbsp;";
			}
			else if (string.Compare(node.Keyword, "f", true) == 0)
			{
				FontInfo font = this.FindFont(node.Name);
				this.codePage = this.GetCodePage(font);
				if (this.codePage == 42)
				{
					this.codePage = this.GetCodePage(font);
				}
			}
			else if (string.Compare(node.Keyword, "u", true) == 0)
			{
				try
				{
					int charCode = node.Parameter;
					// Negative parameters are wrapped into the 16-bit range, e.g. u-3913 gives
					// 61623. Values that Convert.ToChar rejects are ignored.
					char value = Convert.ToChar(charCode < 0 ? charCode + 65536 : charCode);
					text += value;
				}
				catch (Exception)
				{
				}
			}
			return text;
		}

		/// <summary>
		/// Collects consecutive hex escapes into one byte array and decodes it with the current
		/// code page, so multi-byte characters split across escapes decode together.
		/// </summary>
		private string DecodeHexChars(RtfNodeList list, ref int index)
		{
			StringBuilder stringBuilder = new StringBuilder();
			int count = list.Count;
			string rest = "";
			string decoded = "";
			for (int i = index; i < count; i++)
			{
				RtfNode node = list[i];
				if (node.Kind != RtfNodeKind.Control)
				{
					index = i;
					index--;
					break;
				}
				string name = node.Name;
				if (string.Compare(name, 0, "'", 0, "'".Length, true) != 0)
				{
					index = i;
					index--;
					break;
				}
				// An apostrophe word shorter than three characters is returned as literal text.
				if (name.Length < 3)
				{
					index = i;
					rest = name;
					index++;
					break;
				}
				// Because the parser keeps reading letters and digits, "'e9t" arrives as one word:
				// "e9" is decoded and "t" is appended after the decoded text.
				stringBuilder.Append(name.Substring(1, 2));
				if (name.Length > 3)
				{
					index = i;
					rest = name.Substring(3);
					break;
				}
				index = i;
			}
			if (stringBuilder.Length > 0)
			{
				string hex = stringBuilder.ToString();
				byte[] array = new byte[stringBuilder.Length / 2];
				for (int i = 0; i < array.Length; i++)
				{
					array[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
				}
				// The bytes are decoded with the code page of the current font, or the ansicpg
				// value if no font has changed it.
				Encoding encoding = Encoding.Default;
				encoding = Encoding.GetEncoding(this.codePage);
				decoded = encoding.GetString(array, 0, array.Length);
			}
			return decoded + rest;
		}

		/// <summary>
		/// Emits encapsulated HTML from a group. skipRtf is shared across recursion by ref, so an
		/// htmlrtf range may span group boundaries.
		/// </summary>
		private string ExtractHtmlFromGroup(RtfNodeList list, ref bool skipRtf)
		{
			// The group restores this code page after each child group, so font changes inside a
			// child do not leak out.
			int savedCodePage = this.codePage;
			StringBuilder stringBuilder = new StringBuilder();
			int count = list.Count;
			if (count > 1)
			{
				RtfNode first = list[0];
				if (first.Kind == RtfNodeKind.Control)
				{
					string keyword = list[1].Keyword;
					// Of the \* destinations, only htmltag groups are kept, since they carry the
					// original HTML.
					if (string.Compare(first.Name, "*", true) == 0 && string.Compare(keyword, "htmltag", true) != 0)
					{
						return stringBuilder.ToString();
					}
				}
			}
			for (int i = 0; i < count; i++)
			{
				RtfNode node = list[i];
				switch (node.Kind)
				{
					case RtfNodeKind.Control:
						{
							// htmlrtf and htmlrtf1 start a range of RTF-only content that is left
							// out of the output; htmlrtf0 ends it.
							if (string.Compare(node.Name, "htmlrtf", true) == 0 || 
								string.Compare(node.Name, "htmlrtf1", true) == 0)
							{
								skipRtf = true;
							}
							else if (string.Compare(node.Name, "htmlrtf0", true) == 0)
							{
								skipRtf = false;
							}
							string name = node.Name;
							if (string.Compare(name, 0, "'", 0, "'".Length, true) == 0)
							{
								if (!skipRtf)
								{
									stringBuilder.Append(this.DecodeHexChars(list, ref i));
								}
							}
							else
							{
								if (!skipRtf)
								{
									stringBuilder.Append(this.ConvertHtmlControlWord(node));
								}
								// Font changes are tracked even while skipping, so hex escapes
								// emitted later still decode with the right code page.
								if (skipRtf && string.Compare(node.Keyword, "f", true) == 0)
								{
									FontInfo font = this.FindFont(node.Name);
									this.codePage = this.GetCodePage(font);
									if (this.codePage == 42)
									{
										this.codePage = this.GetCodePage(font);
									}
								}
							}
							break;
						}
					case RtfNodeKind.Text:
						if (!skipRtf)
						{
							// Text is appended without HTML escaping because here it is the
							// original HTML markup.
							stringBuilder.Append(node.GetText(this.codePage));
						}
						break;
					case RtfNodeKind.Group:
						stringBuilder.Append(this.ExtractHtmlFromGroup(node.children, ref skipRtf));
						this.codePage = savedCodePage;
						break;
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Looks at top-level control words only up to the first one starting with "deff"; a
		/// fromhtml word before that switches to extraction mode.
		/// </summary>
		private void DetectFromHtml()
		{
			RtfNodeList children = this.root.children;
			int count = children.Count;
			for (int i = 0; i < count; i++)
			{
				RtfNode node = children[i];
				if (node.Kind != RtfNodeKind.Text &&
					node.Kind != RtfNodeKind.Group)
				{
					string name = node.Name;
					if (string.Compare(name, 0, "deff", 0, "deff".Length, true) == 0)
					{
						return;
					}
					if (string.Compare(name, 0, "fromhtml", 0, "fromhtml".Length, true) == 0)
					{
						this.isFromHtml = true;
						return;
					}
				}
			}
		}

		/// <summary>
		/// Reads the code page from an ansicpg word, e.g. "ansicpg1251" gives 1251. Only words
		/// before the first "deff" word are considered.
		/// </summary>
		private void LoadCodePage()
		{
			RtfNodeList children = this.root.children;
			int count = children.Count;
			for (int i = 0; i < count; i++)
			{
				RtfNode node = children[i];
				if (node.Kind != RtfNodeKind.Text && node.Kind != RtfNodeKind.Group)
				{
					string name = node.Name;
					if (string.Compare(name, 0, "deff", 0, "deff".Length, true) == 0)
					{
						return;
					}
					if (string.Compare(name, 0, "ansicpg", 0, "ansicpg".Length, true) == 0)
					{
						this.codePage = int.Parse(name.Substring("ansicpg".Length));
						return;
					}
				}
			}
		}

		/// <summary>
		/// Parses each top-level '{' into a group node and resumes scanning after its closing
		/// brace.
		/// </summary>
		private void Parse(RtfNodeList list, ByteCursor data)
		{
			ByteCursor cursor = data.Copy();
			for (ByteCursor next; (next = cursor.IndexOf('{')) != null; cursor = next.Copy())
			{
				RtfNode node = new RtfNode();
				node.kind = RtfNodeKind.Group;
				list.Add(node);
				next = ByteCursor.Next(next);
				next = this.ParseGroup(node.children, next);
				// A null from ParseGroup means the input ended inside a group, so parsing stops
				// and keeps the partial tree.
				if (next == null)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Fills list with the contents of one group and returns a cursor just past its closing
		/// brace, or null if the data ends first.
		/// </summary>
		private ByteCursor ParseGroup(RtfNodeList list, ByteCursor data)
		{
			ByteCursor cursor = data.Copy();
			// ASCII backslash, open brace and close brace: the only bytes that end a text run.
			byte[] delimiters = new byte[]
			{
				92,
				123,
				125
			};
			ByteCursor start;
			for (ByteCursor next; (next = cursor.IndexOfAny(delimiters)) != null; cursor = next.Copy())
			{
				start = cursor.Copy();
				// CR and LF are trimmed from both ends of each text run, so line breaks in the
				// source do not become text. Spaces are kept.
				while (start < next)
				{
					if (start.CurrentByte != 13 && start.CurrentByte != 10)
					{
						break;
					}
					start = ByteCursor.Next(start);
				}
				ByteCursor end = next.Copy();
				if (end > start)
				{
					end = ByteCursor.Previous(end);
					while (end > start)
					{
						if (end.CurrentByte != 13 && end.CurrentByte != 10)
						{
							break;
						}
						end = ByteCursor.Previous(end);
					}
					end = ByteCursor.Next(end);
				}
				// Only non-empty runs become text nodes, so adjacent delimiters produce no empty
				// nodes.
				int length = ByteCursor.Distance(end, start);
				if (length > 0)
				{
					RtfNode textNode = new RtfNode();
					textNode.kind = RtfNodeKind.Text;
					list.Add(textNode);
					textNode.m_data = new byte[length];
					Buffer.BlockCopy(start.Buffer, start.Index, textNode.m_data, 0, length);
				}
				// A nested brace recurses. A null result propagates up, ending the whole parse.
				if (next.CurrentByte == 123)
				{
					RtfNode group = new RtfNode();
					group.kind = RtfNodeKind.Group;
					list.Add(group);
					next = ByteCursor.Next(next);
					next = this.ParseGroup(group.children, next);
					if (next == null)
					{
						return next;
					}
				}
				else
				{
					// A closing brace finishes this group and hands back the position after it.
					if (next.CurrentByte == 125)
					{
						next = ByteCursor.Next(next);
						return next;
					}
					if (next.CurrentByte == 92)
					{
						RtfNode control = new RtfNode();
						control.kind = RtfNodeKind.Control;
						list.Add(control);
						next = ByteCursor.Next(next);
						// An escaped brace or backslash becomes a one-byte text node instead of a
						// control word.
						if (next.CurrentByte == 123 || next.CurrentByte == 92 || next.CurrentByte == 125)
						{
							control.kind = RtfNodeKind.Text;
							control.m_data = new byte[1];
							control.m_data[0] = next.CurrentByte;
							next = ByteCursor.Next(next);
						}
						else
						{
							cursor = next.Copy();
							next = cursor.Copy();
							while (!next.IsAtEnd)
							{
								byte value = next.CurrentByte;
								// A control word takes letters and digits. It also takes '*',
								// apostrophe or '~' only as its first character, and '-' only
								// right after a letter.
								if ((value >= 97 && value <= 122) ||
									(value >= 65 && value <= 90) ||
									(value >= 48 && value <= 57) ||
									(value == 42 && next.Index == cursor.Index) ||
									(value == 39 && next.Index == cursor.Index) ||
									(value == 126 && next.Index == cursor.Index))
								{
									next = ByteCursor.Next(next);
								}
								else if (value == 45 && next.Index > cursor.Index && char.IsLetter((char)next.Buffer[next.Index - 1]))
								{
									next = ByteCursor.Next(next);
								}
								else
								{
									// Spaces continue the word only when it begins with an
									// apostrophe; any other byte ends it.
									if (value != 32 || cursor.CurrentByte != 39)
									{
										break;
									}
									next = ByteCursor.Next(next);
								}
							}
							// A control word that runs to the end of the data aborts the group
							// with null.
							if (next.IsAtEnd)
							{
								return null;
							}
							int wordLength = ByteCursor.Distance(next, cursor);
							control.m_data = new byte[wordLength];
							Buffer.BlockCopy(cursor.Buffer, cursor.Index, control.m_data, 0, wordLength);
							// Whitespace after a control word is consumed. When two spaces meet,
							// the second is left in place, so it survives as text.
							while (next.CurrentByte == 13 || next.CurrentByte == 10 || next.CurrentByte == 9 || next.CurrentByte == 32)
							{
								byte previous = next.CurrentByte;
								next = ByteCursor.Next(next);
								if (previous == 32 && next.CurrentByte == 32)
								{
									break;
								}
							}
							// For \bin with a positive count, that many following bytes are copied
							// raw into a text node and skipped, so braces or backslashes inside
							// binary data are never parsed.
							if (string.Compare(control.Name, 0, "bin", 0, "bin".Length, true) == 0 && control.Parameter > 0)
							{
								RtfNode binary = new RtfNode();
								binary.kind = RtfNodeKind.Text;
								binary.m_data = new byte[control.Parameter];
								Buffer.BlockCopy(next.Buffer, next.Index, binary.m_data, 0, binary.m_data.Length);
								list.Add(binary);
								next = ByteCursor.Advance(next, control.Parameter);
							}
						}
					}
				}
			}
			// The data ran out before this group's closing brace.
			return null;
		}
	}
}
