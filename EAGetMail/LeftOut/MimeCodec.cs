/*
 * Static helpers for reading and writing mail text. They decode RFC 2047 encoded-word headers and
 * decode Base64, quoted-printable and uuencoded data, and they produce Base64 and quoted-printable
 * output folded into lines, for attachment names and bodies. Most byte codecs work in two passes:
 * a call with a null output array returns only the length, the caller allocates that many bytes,
 * then calls again to fill them. The static constructor sets the line defaults, the Base64
 * alphabet, and two lookup tables (charset to code page, extension to content type); lookups scan
 * these tables in order and take the first match. The class also parses header fields and
 * parameters, wraps text, splits markup into tokens, builds message IDs, checks 54-character codes
 * against a digest, and checks the age of the assembly file.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;

namespace EAGetMail
{
	/// <summary>
	/// Every member is static, so the class keeps no per-instance state. The runtime runs the
	/// static constructor before any table, key or line-default field is first read.
	/// </summary>
	internal sealed class MimeCodec
	{
		/// <summary>
		/// Set to 76 by the static constructor. It is public and writable, so assigning it changes
		/// the line length of every later Q-encoded file name made by EncodeFileName.
		/// </summary>
		public static int LineLength;
		public static string LineBreak;
		/// <summary>
		/// CRLF followed by a tab. EncodeFileName uses it as the breaker, so a folded continuation
		/// line starts with whitespace.
		/// </summary>
		public static string FoldBreak;
		/// <summary>
		/// The 64 Base64 characters as bytes. EncodeBase64Quad indexes it with a 6-bit value (0 to
		/// 63).
		/// </summary>
		private static byte[] Base64Alphabet;
		private static string ExtraKey;
		private static string StandardKey;
		private static string LiteKey;
        /// <summary>
        /// A 48-row table of [charset name, code page as a decimal string]. Some names and code
        /// pages appear in more than one row, and both lookups stop at the first matching row.
        /// </summary>
        private static string[,] CharsetTable;
        /// <summary>
        /// A 370-row table of [extension with its leading dot, content type]. It is searched by
        /// column 0 or column 1 depending on the lookup.
        /// </summary>
        private static string[,] MimeTypeTable;

        public MimeCodec()
		{
		}

		/// <summary>
		/// Decodes the Base64 into bytes, then turns them into text with the system default code
		/// page. Convert.FromBase64String throws FormatException when the input is not valid
		/// Base64, and this method does not catch it.
		/// </summary>
		internal static string DecodeBase64Text(string text)
		{
			byte[] bytes = System.Convert.FromBase64String(text);
			return Encoding.Default.GetString(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// The cheap checks run before the digest work. A disabled flag, an empty code, or a code
		/// longer than 2006 characters all return false, and anything else goes to ValidateByType.
		/// </summary>
		internal static bool IsValidToken(string code, string key, bool enabled)
		{
			if (!enabled)
			{
				return false;
			}
			if (code.Length > 2006)
			{
				return false;
			}
			if (code.Length == 0)
			{
				return false;
			}
			return ValidateByType(code, key, enabled);
		}

		/// <summary>
		/// Reads the five characters at index 15 to 19 as a number. int.Parse throws instead of
		/// returning false when they are not digits. The 54-character length that ValidateByType
		/// requires guarantees the substring exists.
		/// </summary>
		internal static bool ValidateCodeRange(string code, string key)
		{
			string serialText = code.Substring(15, 5);
			int serial = int.Parse(serialText);
			// Each listed single value or range makes the method return false before any digest is
			// computed. Any number not listed goes on to ValidateDigest.
			if (serial >= 1 && serial <= 41)
			{
				return false;
			}
			if (serial >= 43 && serial <= 105)
			{
				return false;
			}
			if (serial >= 107 && serial <= 187)
			{
				return false;
			}
			if (serial == 213)
			{
				return false;
			}
			if (serial == 227)
			{
				return false;
			}
			if (serial == 235)
			{
				return false;
			}
			if (serial == 244)
			{
				return false;
			}
			if (serial == 250)
			{
				return false;
			}
			if (serial >= 268 && serial <= 269)
			{
				return false;
			}
			if (serial == 294)
			{
				return false;
			}
			if (serial == 360)
			{
				return false;
			}
			if (serial == 408)
			{
				return false;
			}
			if (serial == 437)
			{
				return false;
			}
			if (serial >= 439 && serial <= 440)
			{
				return false;
			}
			if (serial >= 462 && serial <= 463)
			{
				return false;
			}
			if (serial >= 549 && serial <= 550)
			{
				return false;
			}
			if (serial == 610)
			{
				return false;
			}
			if (serial >= 651 && serial <= 653)
			{
				return false;
			}
			if (serial == 680)
			{
				return false;
			}
			if (serial == 732)
			{
				return false;
			}
			if (serial == 785)
			{
				return false;
			}
			if (serial >= 800 && serial <= 803)
			{
				return false;
			}
			if (serial == 825)
			{
				return false;
			}
			if (serial >= 907 && serial <= 910)
			{
				return false;
			}
			if (serial == 944)
			{
				return false;
			}
			if (serial == 946)
			{
				return false;
			}
			if (serial >= 956 && serial <= 957)
			{
				return false;
			}
			if (serial == 965)
			{
				return false;
			}
			return ValidateDigest(code, key);
		}

		/// <summary>
		/// Parses the same five-character field, so a non-numeric field still throws here. The
		/// value itself is not checked against any list before the digest comparison.
		/// </summary>
		internal static bool ValidateCodeChecksum(string code, string key)
		{
			string serialText = code.Substring(15, 5);
			int serial = int.Parse(serialText);
			return ValidateDigest(code, key);
		}

		/// <summary>
		/// The first 21 characters of the code are the signed part, and everything after them is
		/// the expected digest text. With a 54-character code, that digest text is 33 characters
		/// long.
		/// </summary>
		private static bool ValidateDigest(string code, string key)
		{
			string digest = code.Substring(21);
			string prefix = code.Substring(0, 21);
			StringBuilder mixed = new StringBuilder();
			int prefixIndex = 0;
			int keyIndex = 0;
			// Interleaves the prefix with the key one character at a time, and stops when the
			// prefix runs out. For example, prefix "ABC" with key "xy" gives "AxByC", and key
			// characters beyond the prefix length are never used.
			while (prefixIndex < prefix.Length)
			{
				mixed.Append(prefix[prefixIndex]);
				prefixIndex++;
				if (keyIndex < key.Length)
				{
					mixed.Append(key[keyIndex]);
					keyIndex++;
				}
			}
			Encoding encoding = Encoding.Default;
			byte[] data = encoding.GetBytes(mixed.ToString());
			// The interleaved text is turned into bytes with the system default code page, so the
			// same code can hash differently on machines with different default encodings.
			byte[] hash = DigestHelper.A5(0u, data, null);
			StringBuilder hex = new StringBuilder();
			int i = 0;
			while (i < hash.Length)
			{
				byte value = hash[i];
				hex.Append(value.ToString("X2"));
				// Writes two uppercase hex digits per hash byte and puts one hyphen after the
				// eighth byte (i == 7). The expected string therefore has a dash in the same place
				// as the code's digest part.
				if (i == 7)
				{
					hex.Append("-");
				}
				i++;
			}
			string expected = hex.ToString();
			// Before the comparison, every 'U', 'V' and 'T' in the code's digest part is read as
			// '0'. The comparison itself ignores case.
			digest = digest.Replace('U', '0');
			digest = digest.Replace('V', '0');
			digest = digest.Replace('T', '0');
			return string.Compare(digest, expected, true) == 0;
		}

		/// <summary>
		/// Uses the same interleave-and-hash scheme as ValidateDigest, but over the whole of text.
		/// The hex has no hyphen, and the caller supplies the digest to compare against.
		/// </summary>
		internal static bool MatchDigest(string text, string key, string digest)
		{
			StringBuilder mixed = new StringBuilder();
			int textIndex = 0;
			int keyIndex = 0;
			while (textIndex < text.Length)
			{
				mixed.Append(text[textIndex]);
				textIndex++;
				if (keyIndex < key.Length)
				{
					mixed.Append(key[keyIndex]);
					keyIndex++;
				}
			}
			Encoding encoding = Encoding.Default;
			byte[] data = encoding.GetBytes(mixed.ToString());
			byte[] hash = DigestHelper.A5(0u, data, null);
			StringBuilder hex = new StringBuilder();
			int i = 0;
			while (i < hash.Length)
			{
				byte value = hash[i];
				hex.Append(value.ToString("X2"));
				i++;
			}
			string expected = hex.ToString();
			return string.Compare(digest, expected, true) == 0;
		}

		/// <summary>
		/// Only codes of exactly 54 characters are considered. The fourth character picks the path:
		/// 'B' goes through the serial-range check with StandardKey, 'C' goes through the plain
		/// checksum with LiteKey, and every other length or letter returns false.
		/// </summary>
		internal static bool ValidateByType(string code, string key, bool enabled)
		{
			if (code.Length > 4)
			{
				if (code.Length != 54)
				{
					return false;
				}
				if (code[3] == 'B')
				{
					string standardKey = StandardKey;
					return ValidateCodeRange(code, standardKey);
				}
				else if (code[3] == 'C')
				{
					string liteKey = LiteKey;
					return ValidateCodeChecksum(code, liteKey);
				}
			}
			return false;
		}

		/// <summary>
		/// The first argument must equal a fixed decoded string, ignoring case, or an exception is
		/// thrown at once. The method then looks for a module of the executing assembly whose name
		/// starts with another decoded string, and judges that module file's timestamps.
		/// </summary>
		internal static bool CheckAssemblyAge(string mode, Type type)
		{
			if (string.Compare(mode, DecodeBase64Text("VHJ5SXQ="), true) != 0)
			{
				throw new Exception(DecodeBase64Text(""));
			}
			bool expired = false;
			try
			{
				Assembly assembly = Assembly.GetExecutingAssembly();
				Module[] modules = assembly.GetModules();
				string moduleName = DecodeBase64Text("");
				int count = modules.Length;
				for (int i = 0; i < count; i++)
				{
					// Only the first moduleName.Length characters of each module name are
					// compared. When a module matches, moduleName becomes its full path; when none
					// matches, FileInfo receives the decoded name as given.
					if (string.Compare(moduleName, 0, modules[i].Name, 0, moduleName.Length, true) == 0)
					{
						moduleName = modules[i].FullyQualifiedName;
						break;
					}
				}
				FileInfo file = new FileInfo(moduleName);
				DateTime lastWrite;
				try
				{
					lastWrite = file.LastWriteTime;
					// A last-write time more than two days in the future counts as expired. So
					// does a last-write time more than 36 days in the past; for example, a file
					// written 40 days ago gives lastWrite + 36 days, which is 4 days before now.
					if (lastWrite.Ticks > DateTime.Now.AddDays(2).Ticks)
					{
						expired = true;
					}
                    lastWrite = lastWrite.AddDays(36);
					if (lastWrite.Ticks < DateTime.Now.Ticks)
					{
						expired = true;
					}
				}
				catch (Exception)
				{
					// This fallback runs only if reading LastWriteTime threw. It applies the same
					// two-day future limit to CreationTime, but with a 30-day window.
					DateTime created = file.CreationTime;
					if (created.Ticks > DateTime.Now.AddDays(2).Ticks)
					{
						expired = true;
					}
					created = created.AddDays(30);
					if (created.Ticks < DateTime.Now.Ticks)
					{
						expired = true;
					}
				}
			}
			catch (Exception)
			{
			}
			if (expired)
			{
				throw new Exception(DecodeBase64Text(""));
			}
			// A result that is not expired always returns false; the expired case leaves the
			// method only by throwing.
			return false;
		}

		/// <summary>
		/// A null charset is treated as "utf-8" and an empty one returns UTF-8 at once. "utf8" in
		/// any case is rewritten to "utf-8", and a name that Encoding.GetEncoding rejects also
		/// falls back to UTF-8, with no error.
		/// </summary>
		public static Encoding GetEncoding(string charset)
		{
			Encoding encoding = Encoding.UTF8;
			if (charset == null)
			{
				charset = "utf-8";
			}
			if (charset.Length == 0)
			{
				return encoding;
			}
			if (string.Compare(charset, "utf8", true) == 0)
			{
				charset = "utf-8";
			}
			if (charset.Length > 0)
			{
				try
				{
					encoding = Encoding.GetEncoding(charset);
				}
				catch (Exception)
				{
				}
			}
			return encoding;
		}

		/// <summary>
		/// Turns a raw header value into text. On return, currentCharset holds the charset of the
		/// last encoded word that resolved, or charset if none did. lastCharset is written only
		/// when a non-empty word charset resolves, so a caller can keep it across several headers.
		/// </summary>
		public static string DecodeMimeHeader(ByteCursor source, string charset, ref string currentCharset, ref string lastCharset)
		{
			if (source.Length == 0)
			{
				return "";
			}
			currentCharset = charset;
			// Scans a copy of source rather than source itself. The returned text comes from
			// buffer, which is sized to the whole source because unfolding can only remove bytes.
			ByteCursor cursor = source.Copy();
			byte[] buffer = new byte[cursor.Length];
			ByteCursor marker = null;
			int length = 0;
			// Without any "=?" in the value, the header is decoded as plain text in the given
			// charset. In that case each fold is written out as one space, so words on both sides
			// of the fold stay separated.
			bool hasEncodedWords = true;
			if (ByteCursor.dc(cursor, "=?") == null)
			{
                hasEncodedWords = false;
			}
			// Unfolds the value. CR and LF bytes are never written to buffer. After a CR, LF or
			// CRLF, one following space or tab is not copied either, and a single space is written
			// in its place only when the header has no encoded words. Every other byte is copied
			// as is.
			while (!cursor.baw)
			{
				if (cursor.bay == 13)
				{
					cursor = ByteCursor.cr(cursor);
					if (cursor.bay == 10)
					{
						cursor = ByteCursor.cr(cursor);
                        if (cursor.bay == 32 || cursor.bay == 9)
                        {
                            cursor = ByteCursor.cr(cursor);
                            if (!hasEncodedWords)
                            {
                                buffer[length] = 32;
                                length++;
                            }
                        }
                    }
				}
				else if (cursor.bay == 10)
				{
					cursor = ByteCursor.cr(cursor);
					if (cursor.bay == 32 || cursor.bay == 9)
					{
						cursor = ByteCursor.cr(cursor);
                        if (!hasEncodedWords)
                        {
                            buffer[length] = 32;
                            length++;
                        }
                    }
				}
				else
				{
					buffer[length] = cursor.bay;
					length++;
					cursor = ByteCursor.cr(cursor);
				}
			}
			// A charset that Encoding.GetEncoding cannot resolve leaves encoding null. The system
			// default code page is then used for the plain-text runs.
			Encoding encoding = null;
			try
			{
				encoding = Encoding.GetEncoding(charset);
			}
			catch (Exception)
			{
			}
			if (encoding == null)
			{
				encoding = Encoding.Default;
			}
            if (!hasEncodedWords)
            {
                return encoding.GetString(buffer, 0, length);
            }

			// Shrinks buffer to the bytes actually written, so the "=?" scans below never run into
			// the unused zero bytes at the end.
			if (length < buffer.Length)
			{
				byte[] trimmed = new byte[length];
				Buffer.BlockCopy(buffer, 0, trimmed, 0, length);
				buffer = trimmed;
			}
			cursor = buffer;
			ByteCursor rest = cursor;
			StringBuilder result = new StringBuilder();
			// Holds decoded bytes of consecutive encoded words that have not been turned into text
			// yet. Joining the bytes first lets a multi-byte character split across two words
			// decode correctly.
			byte[] pending = null;
			while ((cursor = ByteCursor.dc(rest, "=?")) != null)
			{
				// The text between the previous position and the next "=?" is kept only when it
				// contains something other than spaces and tabs. For example, "=?utf-8?Q?a_b?=
				// =?utf-8?Q?c?=" decodes to "a bc", because the lone space between the two words
				// is dropped.
				int plainLength = ByteCursor.cu(cursor, rest);
				if (plainLength > 0)
				{
					string plainText = encoding.GetString(rest.Buffer, rest.Index, plainLength);
					rest = cursor.Copy();
					string trimmedText = plainText.Trim(" \t".ToCharArray());
					if (trimmedText.Length > 0)
					{
						// Real text between words ends the pending run, so the bytes gathered so
						// far are decoded before the plain text is appended.
						if (pending != null)
						{
							result.Append(encoding.GetString(pending, 0, pending.Length));
							pending = null;
						}
						result.Append(plainText);
					}
				}
				cursor = ByteCursor.cs(cursor, "=?".Length);
				marker = cursor.IndexOf((byte)63);
				if (marker == null)
				{
					break;
				}
				// The word's charset name is the bytes between "=?" and the next '?'. Those bytes
				// are decoded with whatever encoding is current at that point.
				string wordCharset = encoding.GetString(cursor.Buffer, cursor.Index, ByteCursor.cu(marker, cursor));
				marker = ByteCursor.cr(marker);
				// When the word's charset differs from the current one, ignoring case, the bytes
				// gathered so far are flushed with the old encoding. This stops bytes of two
				// charsets from being decoded together.
				if (currentCharset.Length > 0 && pending != null && string.Compare(currentCharset, wordCharset, true) != 0)
				{
					result.Append(encoding.GetString(pending, 0, pending.Length));
					pending = null;
				}
				// An unknown word charset leaves both encoding and currentCharset as they were, so
				// the word's bytes are decoded with the previous encoding.
				try
				{
					encoding = Encoding.GetEncoding(wordCharset);
					currentCharset = wordCharset;
					if (wordCharset.Length > 0)
					{
						lastCharset = wordCharset;
					}
				}
				catch (Exception)
				{
				}
				if (encoding == null)
				{
					encoding = Encoding.Default;
				}
				// The letter after the charset must be 'b' (98) or 'q' (113), read through baz,
				// and it must be followed by '?' (63). Anything else stops the scan, and the
				// unparsed remainder is later appended as plain text.
				bool isQuoted = false;
				if (marker.baz == 98)
				{
					isQuoted = false;
				}
				else
				{
					if (marker.baz != 113)
					{
						break;
					}
					isQuoted = true;
				}
				marker = ByteCursor.cr(marker);
				if (marker.bay != 63)
				{
					break;
				}
				marker = ByteCursor.cr(marker);
				cursor = marker.Copy();
				// A word without a closing "?=" also stops the scan. A word with empty encoded
				// text adds nothing to pending.
				marker = ByteCursor.dc(cursor, "?=");
				if (marker == null)
				{
					break;
				}
				if (ByteCursor.cu(marker, cursor) > 0)
				{
					byte[] encodedBytes = new byte[ByteCursor.cu(marker, cursor)];
					Buffer.BlockCopy(cursor.Buffer, cursor.Index, encodedBytes, 0, ByteCursor.cu(marker, cursor));
					// In Q words an underscore (95) stands for a space, so it is replaced before
					// quoted-printable decoding. For example, "a_b" becomes "a b". The decoder is
					// called twice: first with a null array to get the length, then to fill an
					// array of that size.
					if (isQuoted)
					{
						int count = encodedBytes.Length;
						int i = 0;
						while (i < count)
						{
							if (encodedBytes[i] == 95)
							{
								encodedBytes[i] = 32;
							}
							i++;
						}
						byte[] decoded = null;
						int decodedLength = DecodeQuotedPrintable(encodedBytes, ref decoded);
						decoded = new byte[decodedLength];
						DecodeQuotedPrintable(encodedBytes, ref decoded);
						if (pending == null)
						{
							pending = decoded;
						}
						else
						{
							byte[] merged = new byte[decoded.Length + pending.Length];
							Buffer.BlockCopy(pending, 0, merged, 0, pending.Length);
							Buffer.BlockCopy(decoded, 0, merged, pending.Length, decoded.Length);
							pending = merged;
						}
					}
					else
					{
						// B words are decoded with the same two-pass call, and the bytes are
						// appended after any bytes already pending.
						byte[] decodedBase64 = null;
						int decodedBase64Length = DecodeBase64(encodedBytes, ref decodedBase64);
						decodedBase64 = new byte[decodedBase64Length];
						DecodeBase64(encodedBytes, ref decodedBase64);
						if (pending == null)
						{
							pending = decodedBase64;
						}
						else
						{
							byte[] combined = new byte[decodedBase64.Length + pending.Length];
							Buffer.BlockCopy(pending, 0, combined, 0, pending.Length);
							Buffer.BlockCopy(decodedBase64, 0, combined, pending.Length, decodedBase64.Length);
							pending = combined;
						}
					}
				}
				marker = ByteCursor.cs(marker, "?=".Length);
				rest = marker.Copy();
			}
			// Whatever is still pending is decoded with the encoding of the last word that was
			// handled.
			if (pending != null)
			{
				result.Append(encoding.GetString(pending, 0, pending.Length));
				pending = null;
			}
			// Text after the last encoded word is appended only when it is more than spaces and
			// tabs.
			if (!rest.baw)
			{
				string tail = encoding.GetString(rest.Buffer, rest.Index, rest.Length);
				string trimmedTail = tail.Trim(" \t".ToCharArray());
				if (trimmedTail.Length > 0)
				{
					result.Append(tail);
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// Copies only Base64 alphabet bytes and '=' into output, skipping line breaks and other
		/// stray bytes, then pads with '=' to a multiple of four. For example, "QUJD\r\nRA" keeps 6
		/// characters and gains "==", giving 8. With a null output it only counts, which is how
		/// DecodeBase64 sizes its array.
		/// </summary>
		public static int CountBase64Chars(byte[] data, int offset, int count, ref byte[] output)
		{
			int total = count;
			int written = 0;
			int i = offset;
			while (i < offset + total)
			{
				byte value = data[i];
				if ((value >= 65 && value <= 90) || (value >= 97 && value <= 122) || (value >= 48 && value <= 57) || value == 43 || value == 47 || value == 61)
				{
					if (output != null)
					{
						output[written] = value;
					}
					written++;
				}
				i++;
			}
			int remainder = written % 4;
			if (remainder != 0)
			{
				for (int j = 0; j < 4 - remainder; j++)
				{
					if (output != null)
					{
						output[written] = 61;
					}
					written++;
				}
			}
			return written;
		}

		/// <summary>
		/// Same filter over the whole array, but without the padding to a multiple of four.
		/// </summary>
		public static int CountBase64Chars(byte[] data, ref byte[] output)
		{
			int length = data.Length;
			int written = 0;
			int i = 0;
			while (i < length)
			{
				byte value = data[i];
				if ((value >= 65 && value <= 90) || (value >= 97 && value <= 122) || (value >= 48 && value <= 57) || value == 43 || value == 47 || value == 61)
				{
					if (output != null)
					{
						output[written] = value;
					}
					written++;
				}
				i++;
			}
			return written;
		}

		/// <summary>
		/// Decodes uuencoded data and returns the number of bytes decoded; with a null output it
		/// only counts. The first meaningful character of each line holds the line's byte count
		/// plus 32. For example, 'M' (77) means 45 bytes, and the characters after it are decoded
		/// four at a time into up to three bytes.
		/// </summary>
		public static int DecodeUuencoded(byte[] data, int offset, int count, ref byte[] output)
		{
			int written = 0;
			if (count == 0)
			{
				return written;
			}
			int lineLength = 0;
			int groupCount = 0;
			ByteCursor cursor = data;
			cursor = ByteCursor.cs(cursor, offset);
			ByteCursor next = null;
			// When the data starts with "begin", the header line is skipped. The skipped span is
			// subtracted from count, so end still points to the same last byte.
			if (ByteCursor.db(cursor, "begin", "begin".Length) == 0)
			{
				next = cursor.DP();
				if (next != null)
				{
					count -= ByteCursor.cu(next, cursor);
					cursor = next.Copy();
				}
			}
			ByteCursor end = cursor.Copy();
			end = ByteCursor.cs(end, count);
			byte value = 0;
			int remaining = 0;
			while (cursor.Index != end.Index)
			{
				byte[] group = new byte[4];
				groupCount = 0;
				do
				{
					value = cursor.cq();
					cursor = ByteCursor.cr(cursor);
					// A backtick (96) and a space both stand for the value zero after the minus 32
					// below, so the backtick is handled as a space.
					if (value == 96)
					{
						value = 32;
					}
					else if (value == 13 || value == 10)
					{
						// A line break resets lineLength, so the next significant character is
						// read as the new line's length. A CRLF is consumed as one break, and a
						// zero byte after it ends the group.
						if (value == 13 && cursor.cq() == 10)
						{
							cursor = ByteCursor.cr(cursor);
						}
						if (cursor.cq() == 0)
						{
							break;
						}
						lineLength = 0;
					}
					else if (value == 0)
					{
						break;
					}
					// A space at the start of a line is ignored, because lineLength is still zero
					// and the value is not above 32. After the length character, each value has 32
					// subtracted and goes into the current group of four.
					if (value > 32 || lineLength > 0)
					{
						value = (byte)(value - 32);
						if (lineLength == 0)
						{
							lineLength = value;
							remaining = lineLength;
						}
						else
						{
							group[groupCount] = value;
							groupCount++;
						}
					}
				}
				while (cursor < end && groupCount < 4);
				// A group that ended with no line length, at a line break or a zero byte, stops
				// the whole decode.
				if (lineLength == 0)
				{
					break;
				}
				// Takes the smaller of 3 and the bytes still owed by the line. A line of length 4
				// therefore yields 3 bytes from its first group and 1 byte from its second.
				int take = 3;
				if (remaining >= 3)
				{
					take = 3;
				}
				else
				{
					take = remaining;
				}
				remaining -= take;
				if (output != null)
				{
					byte[] decoded = new byte[3];
					// Rebuilds three bytes from four 6-bit values. The first byte is the six bits
					// of group[0] plus the top two bits of group[1], and so on; the casts to byte
					// drop the bits shifted beyond 8.
					decoded[0] = (byte)((group[0] << 2) + (group[1] >> 4));
					decoded[1] = (byte)((group[1] << 4) + (group[2] >> 2));
					decoded[2] = (byte)((group[2] << 6) + group[3]);
					for (int i = 0; i < take; i++)
					{
						output[written + i] = decoded[i];
					}
				}
				written += take;
			}
			return written;
		}

		/// <summary>
		/// Returns the decoded length, and fills output when it is not null. Inputs shorter than 3
		/// bytes, or with fewer than 3 usable characters, give 0. Stray characters are skipped and
		/// the text is padded to whole quads by CountBase64Chars before decoding.
		/// </summary>
		public static int DecodeBase64(byte[] data, int offset, int count, ref byte[] output)
		{
			int length = 0;
			int padding = 0;
			int i = 0;
			int decodedLength = 0;
			byte[] lastBytes = new byte[3];
			if (count < 3)
			{
				decodedLength = 0;
				return decodedLength;
			}
			byte[] clean = null;
			length = CountBase64Chars(data, offset, count, ref clean);
			if (length < 3)
			{
				decodedLength = 0;
				return decodedLength;
			}
			clean = new byte[length];
			length = CountBase64Chars(data, offset, count, ref clean);
			// Counts the '=' characters at the end. For example, "QUI=" has padding 1 and length
			// 4, so 4 * 3 / 4 - 1 = 2 bytes are decoded.
			while (clean[length - padding - 1] == 61)
			{
				padding++;
			}
			int extra = 0;
			// With four or more trailing '=', whole quads made only of padding are removed. For
			// example, "QQ==" followed by "====" has length 8 and padding 6; extra becomes 2,
			// length drops to 4, and the result is 1 byte.
			if (padding >= 4)
			{
				extra = padding % 4;
				length -= padding - extra;
				padding = extra;
			}
			decodedLength = (length * 3) / 4 - padding;
			if (output == null)
			{
				return decodedLength;
			}
			int readPos = 0;
			int writePos = 0;
			byte[] quad = new byte[4];
			byte[] triple = new byte[3];
			i = 0;
			// Decodes every quad but the last one in full. The last quad is handled alone below
			// because its padding decides how many of its 3 bytes are real.
			while (i < (length / 4 - 1))
			{
				Buffer.BlockCopy(clean, readPos, quad, 0, 4);
				DecodeBase64Quad(quad, triple);
				readPos += 4;
				Buffer.BlockCopy(triple, 0, output, writePos, 3);
				writePos += 3;
				i++;
			}
			quad = new byte[4];
			Buffer.BlockCopy(clean, readPos, quad, 0, 4);
			DecodeBase64Quad(quad, lastBytes);
			i = 0;
			// Copies only 3 - padding bytes from the last quad. "QQ==" therefore adds one byte.
			while (i < 3 - padding)
			{
				output[i + writePos] = lastBytes[i];
				i++;
			}
			return decodedLength;
		}

		public static int DecodeBase64(byte[] data, ref byte[] output)
		{
			return DecodeBase64(data, 0, data.Length, ref output);
		}

		/// <summary>
		/// Packs four Base64 characters into 24 bits, six bits each, then splits them into three
		/// bytes. For example, "QUJD" gives 16, 20, 9 and 3, which is 0x414243, or "ABC". A '='
		/// matches no branch, so it adds zero bits.
		/// </summary>
		private static void DecodeBase64Quad(byte[] quad, byte[] triple)
		{
			uint bits = 0u;
			int i = 0;
			while (i < 4)
			{
				bits <<= 6;
				if (quad[i] >= 65 && quad[i] <= 90)
				{
					bits += quad[i] - 65u;
				}
				else if (quad[i] >= 97 && quad[i] <= 122)
				{
					bits += (quad[i] - 97u) + 26u;
				}
				else if (quad[i] >= 48 && quad[i] <= 57)
				{
					bits += (quad[i] - 48u) + 52u;
				}
				else if (quad[i] == 43)
				{
					bits += 62u;
				}
				else if (quad[i] == 47)
				{
					bits += 63u;
				}
				i++;
			}
			triple[2] = (byte)(bits & 255u);
			bits >>= 8;
			triple[1] = (byte)(bits & 255u);
			bits >>= 8;
			triple[0] = (byte)(bits & 255u);
			bits >>= 8;
		}

		/// <summary>
		/// Keeps letters, digits, '.', '-' and '_'. Every other character becomes its UTF-16 code
		/// as four lowercase hex digits with no separator, so "a b" becomes "a0020b".
		/// </summary>
		public static string EncodeNameHex(string name)
		{
			StringBuilder result = new StringBuilder();
			int i = 0;
			int length = name.Length;
			string allowed = ".-_ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
			i = 0;
			while (i < length)
			{
				char ch = name[i];
				if (allowed.IndexOf(ch) != -1)
				{
					result.Append(ch);
				}
				else
				{
					int code = System.Convert.ToInt32(ch);
					result.Append(code.ToString("x4"));
				}
				i++;
			}
			return result.ToString();
		}

		/// <summary>
		/// Decodes quoted-printable and returns the byte count; with a null output it only counts,
		/// for the two-pass pattern. Bytes that are not escapes are copied unchanged.
		/// </summary>
		public static int DecodeQuotedPrintable(byte[] data, int offset, int count, ref byte[] output)
		{
			int written = 0;
			int end = offset + count;
			byte high = 0;
			byte low = 0;
			int pos = offset;
			while (pos < end)
			{
				byte value = data[pos];
				pos++;
				if (value == 61)
				{
					// A '=' at the very end, or followed by only one more byte, ends the decode
					// without writing anything for it.
					if (pos >= end)
					{
						break;
					}
					value = data[pos];
					pos++;
					if (pos >= end)
					{
						break;
					}
					// A '=' followed by CR or LF is a soft line break and produces no output. Any
					// LF bytes right after it are also skipped, so "=\r\n" and "=\n" both join
					// lines.
					if (value == 13 || value == 10)
					{
						while (pos < end && data[pos] == 10)
						{
							pos++;
						}
						continue;
					}
					high = HexValue(value);
					if (pos >= end)
					{
						break;
					}
					value = data[pos];
					pos++;
					if (pos > end)
					{
						break;
					}
					low = HexValue(value);
					// Two valid hex digits make one byte; for example, "=41" gives 4 << 4 | 1 =
					// 65, which is 'A'. Lower-case hex digits are accepted as well.
					if (high != 255 && low != 255)
					{
						high = (byte)(high << 4);
						if (output != null)
						{
							output[written] = (byte)(high | low);
						}
						written++;
					}
					else
					{
						// An invalid escape such as "=G1" is copied through as its three original
						// bytes. The counting pass adds 3 for it, so both passes agree on the
						// length.
						if (output != null)
						{
							output[written++] = 61;
							output[written++] = data[pos - 2];
							output[written++] = data[pos - 1];
						}
						else
						{
							written += 3;
						}
					}
				}
				else
				{
					if (output != null)
					{
						output[written] = value;
					}
					written++;
				}
			}
			return written;
		}

		public static int DecodeQuotedPrintable(byte[] data, ref byte[] output)
		{
			return DecodeQuotedPrintable(data, 0, data.Length, ref output);
		}

		/// <summary>
		/// Returns the value 0 to 15 of an ASCII hex digit in either case. Any other byte, '='
		/// included, returns 255, which callers treat as invalid.
		/// </summary>
		private static byte HexValue(byte value)
		{
			if (value >= 48 && value <= 57)
			{
				return (byte)(value - 48);
			}
			if (value >= 65 && value <= 70)
			{
				return (byte)((value - 65) + 10);
			}
			if (value >= 97 && value <= 102)
			{
				return (byte)((value - 97) + 10);
			}
			if (value == 61)
			{
				return 255;
			}
			return 255;
		}

		/// <summary>
		/// Reads the bytes as big-endian UTF-16 pairs, so [0x00, 0x41] gives 'A'. An odd last byte
		/// is used as the high byte with a zero low byte, so [0x41] gives U+4100.
		/// </summary>
		public static string DecodeUnicodeBytes(byte[] data)
		{
			StringBuilder result = new StringBuilder();
			int pos = 0;
			int length = data.Length;
			while (pos < length)
			{
				int high = data[pos];
				int low = 0;
				pos++;
				if (pos < length)
				{
					low = data[pos];
					pos++;
				}
				high <<= 8;
				high += low;
				result.Append(System.Convert.ToChar(high));
			}
			return result.ToString();
		}

        /// <summary>
        /// Paths that begin with "http", in any case, return null without touching the file system.
        /// Otherwise the whole file is read in one Read call sized by the stream length, then
        /// decoded with the given encoding.
        /// </summary>
        public static string ReadTextFile(string path, System.Text.Encoding encoding)
        {
            string prefix = "http";
            if (string.Compare(path, 0, prefix, 0, prefix.Length, true) == 0)
            {
                return null;
            }
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, (int)stream.Length);
            stream.Close();
            return encoding.GetString(data, 0, data.Length);
        }

		/// <summary>
		/// Builds a message ID from the hash of the decimal text of ticks followed by sequence. The
		/// hex characters at index 24 to 26 are replaced by sequence as at least three hex digits,
		/// so calls with the same ticks but different sequence numbers differ at that spot.
		/// Remove(24, 3) needs the hex text to be at least 27 characters.
		/// </summary>
		public static string GenerateMessageId(string domain, IdFormat format, long ticks, int sequence)
		{
			string seed = string.Format("{0}{1}", ticks, sequence);
			byte[] hash = DigestHelper.A5(0u, Encoding.Default.GetBytes(seed), null);
			StringBuilder id = new StringBuilder();
			int i = 0;
			while (i < hash.Length)
			{
				byte value = hash[i];
				id.Append(value.ToString("x2"));
				i++;
			}
			string sequenceHex = sequence.ToString("x3");
			id.Remove(24, 3);
			id.Insert(24, sequenceHex);
			// IdFormat.Normal gives "<hex@domain>".
			if (format == IdFormat.Normal)
			{
				return string.Format("<{0}@{1}>", id.ToString(), domain);
			}
			if (format == IdFormat.Youngzsoft)
			{
				// This format overwrites fixed positions with '0' and '$', then cuts the ID to 30
				// characters before adding "@domain".
				id[0] = '0';
				id[1] = '0';
				id[12] = '$';
				id[21] = '$';
				id[22] = '0';
				id[23] = '0';
				id.Remove(30, id.Length - 30);
				return string.Format("<{0}@{1}>", id.ToString(), domain);
			}
			if (format == IdFormat.BlackBarry)
			{
				// This format cuts the ID to 28 characters and maps each digit to a letter: 103 +
				// digit - 48 turns '0' into 'g' and '5' into 'l'. The result is upper-cased and
				// joined to the domain with '.' instead of '@'. Any other format value returns an
				// empty string.
				id.Remove(28, id.Length - 28);
				string shortId = id.ToString();
				id.Remove(0, id.Length);
				int j = 0;
				while (j < shortId.Length)
				{
					int ch = shortId[j];
					if (ch >= 48 && ch <= 57)
					{
						ch = 103 + ch - 48;
					}
					id.Append(System.Convert.ToChar(ch));
					j++;
				}
				return string.Format("<{0}.{1}>", id.ToString().ToUpper(), domain);
			}
			return "";
		}

		/// <summary>
		/// A path containing ':' is returned unchanged. Otherwise the separators between the two
		/// parts are trimmed and exactly one is inserted: '/' when folder contains '/', else '\'.
		/// For example, "a.txt" with "C:\\mail\\" gives "C:\\mail\\a.txt".
		/// </summary>
		public static string CombinePath(string path, string folder)
		{
			if (path.IndexOf(":") != -1)
			{
				return path;
			}
			string separators = "\\/";
			string basePath = folder.TrimEnd(separators.ToCharArray());
			string relative = path.TrimStart(separators.ToCharArray());
			if (basePath.IndexOf('/') != -1)
			{
				return string.Format("{0}/{1}", basePath, relative);
			}
			return string.Format("{0}\\{1}", basePath, relative);
		}

		/// <summary>
		/// Maps each transfer encoding to its header token. TransferEncoding.Ch gives "8bit", and
		/// any value not listed falls back to "7bit".
		/// </summary>
		public static string GetTransferEncodingName(TransferEncoding encoding)
		{
			string name = "7bit";
			TransferEncoding value = encoding;
			switch (value)
			{
				case TransferEncoding.Encoding7bit:
					name = "7bit";
					break;
				case TransferEncoding.EncodingBase64:
					name = "base64";
					break;
				case TransferEncoding.EncodingQuotedPrintable:
					name = "quoted-printable";
					break;
				case TransferEncoding.Ch:
					name = "8bit";
					break;
			}
			return name;
		}

		/// <summary>
		/// Decides which bytes need "=XX". Text mode keeps CR, LF and tab so the line structure
		/// survives. Header mode also escapes tab and '?' (63), because '?' delimits an encoded
		/// word. Any other mode keeps tab but escapes CR and LF. '=' and bytes above 126 are
		/// escaped in every mode.
		/// </summary>
		internal static bool NeedsQuotedPrintableEscape(byte value, QpEncodeMode mode)
		{
			if (mode == QpEncodeMode.EncodingQuotedPrintableText)
			{
				return value == 61 || value > 126 || (value < 32 && value != 13 && value != 10 && value != 9 && value != 32);
			}
			if (mode == QpEncodeMode.EncodingQuotedPrintableHeader)
			{
				return value == 61 || value > 126 || value < 32 || value == 63;
			}
			return value == 61 || value > 126 || (value < 32 && value != 9 && value != 32);
		}

		/// <summary>
		/// Gives an upper estimate of the encoded length. Bytes that may need escaping, '.'
		/// included, count 3 and others count 1; then room for (length / lineLength + 1) breaks,
		/// each breaker.Length + 1 long, plus 10 is added. For example, 100 plain bytes at 76 with
		/// "\r\n" give 100 + 2 * 3 + 10 = 116.
		/// </summary>
		internal static int EstimateEncodedLength(byte[] data, int lineLength, string breaker)
		{
			int length = 0;
			int i = 0;
			while (i < data.Length)
			{
				byte value = data[i];
				if (value == 61 || value > 126 || value < 32 || value == 46)
				{
					length += 3;
				}
				else
				{
					length++;
				}
				i++;
			}
			length = length + ((length / lineLength) + 1) * (breaker.Length + 1) + 10;
			return length;
		}

		#region EncodeFile
		/*
		 * Encode File Name for attachment
		 */
		public static string EncodeFileName(string fileName, string charset, HeaderEncodingType encodingType)
		{
			// AutoDetect resolves to Base64 when NeedsEncoding reports the name needs it,
			// otherwise to no encoding, in which case the name is returned unchanged.
			// Encoding.GetEncoding throws for a charset name it does not know; this method does
			// not catch it.
			HeaderEncodingType type = encodingType;
			if (type == HeaderEncodingType.AutoDetect)
			{
				if (NeedsEncoding(fileName, charset))
				{
					type = HeaderEncodingType.EncodingBase64;
				}
				else
				{
					type = HeaderEncodingType.EncodingNone;
				}
			}
			if (type == HeaderEncodingType.EncodingNone)
			{
				return fileName;
			}

			Encoding enc = System.Text.Encoding.GetEncoding(charset);
			byte[] dataToEncode = enc.GetBytes(fileName);
			string filename;
			if (type == HeaderEncodingType.EncodingBase64)
			{
				filename = "";
				Encoding _enc = System.Text.Encoding.GetEncoding(charset);
				
				// Decodes the bytes back to text in the target charset, so the chunking below
				// works on the characters that will actually be encoded.
				string sOrg = _enc.GetString(dataToEncode, 0, dataToEncode.Length);
				
				int StringLength = sOrg.Length;
				int Position = 0;

				do
				{
					System.Text.StringBuilder responseBuilder = new System.Text.StringBuilder();
					int ByteCount = 0;
					// Fills one chunk by weight: characters below 255 count 1 and others count 2,
					// and the chunk closes once the weight reaches 40. A 45-character ASCII name
					// splits into chunks of 40 and 5, and 30 wide characters split into 20 and 10.
					// Chunks end on whole characters, so no multi-byte sequence is split across
					// two encoded words.
					do
					{
						if (Position >= StringLength)
						{
							break;
						}
						char c = sOrg[Position++];
						if (c < 255)
						{
							ByteCount++;
						}
						else
						{
							ByteCount += 2;
						}
						responseBuilder.Append(c);
					}
					while (ByteCount < 40);

					if (responseBuilder.Length > 0)
					{
						string sChunk = responseBuilder.ToString();
						byte[] buffer = _enc.GetBytes(sChunk);
						// With a line length of 1024, each chunk's Base64 output stays on one
						// line. The encoded words are joined with CRLF and a tab, so each word
						// after the first starts a folded header line.
						byte[] breakline = EncodeBase64(buffer, 1024, FoldBreak);
						filename += string.Format("=?{0}?B?{1}?=", charset, Encoding.ASCII.GetString(breakline, 0, breakline.Length));
						if (Position < StringLength)
						{
							filename += "\r\n\t";
						}
					}
				}
				while (Position < StringLength);
			}
			else
			{
				// In Q encoding a space is written as '_' (95). The header-mode quoted-printable
				// call then escapes '?', '=' and the other bytes that would break the encoded
				// word.
				for (int i = 0; i < dataToEncode.Length; i++)
				{
					if (dataToEncode[i] == 32)
					{
						dataToEncode[i] = 95;
					}
				}
				string str = MimeCodec.EncodeQuotedPrintableLines(dataToEncode, LineLength, FoldBreak, QpEncodeMode.EncodingQuotedPrintableHeader);
				// Trims the folding whitespace the line encoder leaves around its output, so the
				// "=?charset?Q?...?=" wrapper hugs the encoded text.
				str = str.Trim("\r\n\t ".ToCharArray());
				filename = string.Format("=?{0}?Q?{1}?=", charset, str);
			}
			return filename;
		}

		/// <summary>
		/// Text of 56 characters or more always needs encoding. So does text whose byte count in
		/// the charset differs from its character count, meaning some character takes several
		/// bytes, and text with any byte outside 32 to 126. "report.pdf" passes as is; "résumé.doc"
		/// in UTF-8 is 10 characters but 12 bytes, so it is encoded.
		/// </summary>
		public static bool NeedsEncoding(string text, string charset)
		{
			if (text.Length >= 56)
			{
				return true;
			}
			Encoding encoding = Encoding.GetEncoding(charset);
			byte[] bytes = encoding.GetBytes(text);
			if (text.Length != bytes.Length)
			{
				return true;
			}
			int i = 0;
			int length = bytes.Length;
			i = 0;
			while (i < length)
			{
				byte value = bytes[i];
				if (value > 126 || value < 32)
				{
					return true;
				}
				i++;
			}
			return false;
		}
		#endregion EncodeFile

		/// <summary>
		/// Decodes the bytes with the system default code page, then wraps the text so no line
		/// exceeds lineLength characters, where lineLength is at least 10. Line breaks already in
		/// the text are kept, and new breaks come after the last space or punctuation mark in the
		/// window.
		/// </summary>
		public static string WrapText(byte[] data, int lineLength, string breaker)
		{
			StringBuilder result = new StringBuilder();
			if (data == null)
			{
				return result.ToString();
			}
			string lineBreak = (breaker == null) ? "\r\n" : breaker;
			if (lineLength < 10)
			{
				lineLength = 10;
			}
			char[] breakChars = new char[] {' ', '-', ';', '.', ',', '?', '!'};
			Encoding encoding = Encoding.Default;
			string text = encoding.GetString(data);
			int pos = 0;
			while (pos < text.Length)
			{
				if (text.Length - pos < lineLength)
				{
					result.Append(text.Substring(pos));
					break;
				}
				int size = lineLength;
				string chunk = text.Substring(pos, size);
				int index = -1;
				// Every newline inside the current window is copied through together with the text
				// before it, and pos moves past it. The window is then taken again from the new
				// pos on the next pass.
				while ((index = chunk.IndexOf("\n")) != -1)
				{
					result.Append(chunk.Substring(0, index + 1));
					chunk = chunk.Substring(index + 1);
					pos += index + 1;
				}
				// A window that is still full length contains no newline. When the character right
				// after it is CR or LF, the window is copied without adding a break, because the
				// text breaks there anyway.
				if (chunk.Length >= lineLength)
				{
					if (pos + chunk.Length < text.Length)
					{
						if (text[pos + chunk.Length] == 13 || text[pos + chunk.Length] == 10)
						{
							result.Append(chunk);
							pos += chunk.Length;
							continue;
						}
					}
					// Otherwise the line ends after the last break character, which stays at the
					// end of the line. For example, "hello world foo" at 10 gives "hello \r\n" and
					// then "world foo". With no break character, the full window is cut.
					index = chunk.LastIndexOfAny(breakChars);
					if (index != -1)
					{
						result.Append(chunk.Substring(0, index + 1));
						result.Append(lineBreak);
						pos += index + 1;
					}
					else
					{
						result.Append(chunk);
						result.Append(lineBreak);
						pos += chunk.Length;
					}
				}
			}
			return result.ToString();
		}

        /// <summary>
        /// Wraps text the same way as the byte overload, without the code-page step. The lookahead
        /// here reads index pos + chunk.Length + 1, one character further on than the byte overload
        /// does.
        /// </summary>
        public static string WrapText(string text, int lineLength, string breaker)
        {
            StringBuilder result = new StringBuilder();
            if (text == null)
            {
                return result.ToString();
            }
            string lineBreak = (breaker == null) ? "\r\n" : breaker;
            if (lineLength < 10)
            {
                lineLength = 10;
            }
            char[] breakChars = new char[] { ' ', '-', ';', '.', ',', '?', '!' };
            int pos = 0;
            while (pos < text.Length)
            {
                if (text.Length - pos < lineLength)
                {
                    result.Append(text.Substring(pos));
                    break;
                }
                int size = lineLength;
                string chunk = text.Substring(pos, size);
                int index = -1;
                while ((index = chunk.IndexOf("\n")) != -1)
                {
                    result.Append(chunk.Substring(0, index + 1));
                    chunk = chunk.Substring(index + 1);
                    pos += index + 1;
                }
                if (chunk.Length >= lineLength)
                {
                    if (pos + chunk.Length + 1 < text.Length)
                    {
                        if (text[pos + chunk.Length + 1] == '\r' || text[pos + chunk.Length + 1] == '\n')
                        {
                            result.Append(chunk);
                            pos += chunk.Length;
                            continue;
                        }
                    }
                    index = chunk.LastIndexOfAny(breakChars);
                    if (index != -1)
                    {
                        result.Append(chunk.Substring(0, index + 1));
                        result.Append(lineBreak);
                        pos += index + 1;
                    }
                    else
                    {
                        result.Append(chunk);
                        result.Append(lineBreak);
                        pos += chunk.Length;
                    }
                }
            }
            return result.ToString();
        }


		/// <summary>
		/// Returns the part after the last '\' or '/', with surrounding whitespace trimmed. For
		/// example, "C:\\a\\b.txt" gives "b.txt"; a name with no separator is only trimmed.
		/// </summary>
		public static string GetFileNameFromPath(string path)
		{
			string name = "";
			char[] separators;
			int index;
            char[] chars = new char[2];
			chars[0] = '\\';
			chars[1] = '/';
			separators = chars;
			index = path.LastIndexOfAny(separators);
			if (index == -1)
			{
				name = path.Trim();
			}
			else
			{
				name = path.Substring(index + 1).Trim();
			}
			return name;
        }

        /// <summary>
        /// Calls the encoder once with a null output to get the length, allocates exactly that many
        /// bytes, then calls it again to fill them.
        /// </summary>
        public static byte[] EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker)
        {
            byte[] result = null;
            int resultLength = 0;
            EncodeBase64(dataToEncode, numberToBreak, breaker, ref result, ref resultLength);
            result = new byte[resultLength];
            EncodeBase64(dataToEncode, numberToBreak, breaker, ref result, ref resultLength);
            return result;

        }

		/// <summary>
		/// Returns 0 for null or empty input. A line length below 12 is raised to 12, and the break
		/// breaker is written after every group of four characters that brings the line to
		/// numberToBreak or more.
		/// </summary>
		internal static int EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker, ref byte[] output, ref int outputLength)
		{
			if (dataToEncode == null || dataToEncode.Length == 0)
			{
				outputLength = 0;
				return outputLength;
			}
			string lineBreak = (breaker == null) ? "\r\n" : breaker;
			byte[] breakBytes = Encoding.Default.GetBytes(lineBreak);
			if (numberToBreak < 12)
			{
				numberToBreak = 12;
			}
			// Adds the remainder instead of rounding up, so 13 becomes 14 and 14 becomes 16.
			// Because lines grow four characters at a time, 14 still breaks after 16. The default
			// of 76 is unchanged.
			int rest = numberToBreak % 4;
			if (rest != 0)
			{
				numberToBreak += rest;
			}
			int length = dataToEncode.Length;
			byte[] group = new byte[3];
			int readPos = 0;
			int writePos = 0;
			int lineChars = 0;
			// The loop runs only while more than three bytes are left, so the last 1 to 3 bytes
			// always go through the tail block below. For example, 6 bytes produce one group here
			// and one full group in the tail.
			while (readPos + 3 < length)
			{
				if (output != null)
				{
					Buffer.BlockCopy(dataToEncode, readPos, group, 0, 3);
					EncodeBase64Quad(group, 3, output, writePos);
				}
				readPos += 3;
				writePos += 4;
				lineChars += 4;
				if (lineChars >= numberToBreak)
				{
					if (output != null)
					{
						Buffer.BlockCopy(breakBytes, 0, output, writePos, breakBytes.Length);
					}
					writePos += breakBytes.Length;
					lineChars = 0;
				}
			}
			// The tail group gets '=' padding when fewer than three bytes are left. A break may
			// follow it, so the output can end with the breaker: 57 bytes at 76 make exactly 76
			// characters plus "\r\n".
			if (length > readPos)
			{
				if (output != null)
				{
					group = new byte[3];
					Buffer.BlockCopy(dataToEncode, readPos, group, 0, length - readPos);
					EncodeBase64Quad(group, length - readPos, output, writePos);
				}
				writePos += 4;
				lineChars += 4;
				if (lineChars >= numberToBreak)
				{
					if (output != null)
					{
						Buffer.BlockCopy(breakBytes, 0, output, writePos, breakBytes.Length);
					}
					writePos += breakBytes.Length;
					lineChars = 0;
				}
			}
			outputLength = writePos;
			return outputLength;
		}

		/// <summary>
		/// Writes four characters at output[offset], from the last position back to the first.
		/// Positions beyond count + 1 become '='. For example, "A" with count 1 gives "QQ==", and a
		/// count of 2 gives one '='.
		/// </summary>
		internal static void EncodeBase64Quad(byte[] group, int count, byte[] output, int offset)
		{
			uint bits = ((uint)group[0] << 16) + ((uint)group[1] << 8) + group[2];
			for (int i = 3; i >= 0; i--)
			{
				if (i - count > 0)
				{
					output[offset + i] = System.Convert.ToByte('=');
				}
				else
				{
					output[offset + i] = Base64Alphabet[bits & 63u];
				}
				bits >>= 6;
			}
		}

		/// <summary>
		/// Decides whether the candidate line can end as it is. It returns true with used set to
		/// the number of source characters the line takes. Otherwise it shortens the line and
		/// returns false, so the caller tries again. soft selects a soft break, which needs room
		/// for the trailing "=".
		/// </summary>
		private static bool FitLineEnd(ref TextBuffer line, int lineLength, ref int used, bool soft)
		{
			if (line.wh() == 0)
			{
				used = 0;
				return true;
			}
			char last = line.wo(line.wh() - 1);
            switch(last)
            {
                case ' ':
				case '.':
				case '\t':
                    if (!soft)
					{
						if (line.wh() <= lineLength - 2)
						{
							byte value = System.Convert.ToByte(last);
                            string escaped = string.Format("={0}", value.ToString("X2"));
							used = line.wh();
							line = line.wl(0, line.wh() - 1);
							line.wn(escaped);
							return true;
						}
						line = line.wl(0, line.wh() - 1);
						return false;
					}
					// For a soft break, a trailing space, tab or '.' can stay when wh() is at most
					// lineLength - 1, which leaves one column for the "=".
					if (line.wh() <= lineLength - 1)
					{
						used = line.wh();
						return true;
					}
					else
					{
						line = line.wl(0, line.wh() - 1);
						return false;
					}
				default:
                    // A line ending in '=' or with '=' one character before the end would split an
                    // "=XX" escape. It is shortened so the whole escape moves to the next line.
                    // For example, a 76-character line ending in "=4" is cut to 74.
                    if (last == '=')
                    {
                        line = line.wl(0, line.wh() - 1);
                        return false;
                    }
					if (line.wh() > 1)
					{
						last = line.wo(line.wh() - 2);
						if (last == '=')
						{
							line = line.wl(0, line.wh() - 2);
							return false;
						}
					}
					// A soft break needs wh() at most lineLength - 1 for the "="; otherwise one
					// character is dropped and the caller retries. A hard break is accepted at
					// once.
					if (soft)
					{
						if (line.wh() <= lineLength - 1)
						{
							used = line.wh();
							return true;
						}
						line = line.wl(0, line.wh() - 1);
						return false;
					}
					used = line.wh();
					return true;
			}
		}

        /// <summary>
        /// Get the Content Type Line with ; separated
        /// </summary>
        /// <param name="line"></param>
        /// <param name="value"></param>
        /// <returns></returns>
		public static bool ReadMainValue(ByteCursor line, ref string value)
		{
            // Returns false only when cn() is true for the line. Otherwise value becomes the text
            // before the first ';', or the whole line, trimmed of spaces, CR, LF, tabs and ';'.
            // For example, "text/plain; charset=utf-8" gives "text/plain".
            value = "";
            if (line.cn())
            {
                return false;
            }
            ByteCursor separator = line.IndexOf((byte)';');
            if (separator == null)
            {
                value = line.ToString();
                
            }
            else
            {
                value = line.ToString(ByteCursor.cu(separator, line));
            }
            value = value.Trim(" \r\n\t;".ToCharArray());
			return true;
		}

        /// <summary>
        /// Search the parameter string in the string line, such as parameter=value or filename="sample.txt"
        /// </summary>
        /// <param name="line">the header line to search, such as: text/plain; charset="Windows-1252"</param>
        /// <param name="name">search string</param>
        /// <param name="result">the value of the search string, if no search string is found, return false and string.empty is assigned into result</param>
        /// <returns>if return false, no string is found, otherwise is found</returns>
		public static bool FindParameterValue(ByteCursor line, string name, ref string result)
		{
			// An empty name returns false at once. The text before the first ';' or newline is
			// never checked as a parameter; the search starts at each ';' or '\n' after it.
			result = "";
            if (line.cn() || name.Length == 0)
            {
                return false;
            }
            ByteCursor cursor = line.Copy();
            if (cursor.Length == 0)
            {
                return false;
            }
            while ((cursor = cursor.IndexOfAny(";\n")) != null)
            {
                // Skips the separator and any whitespace before the parameter name, and fails when
                // nothing is left.
                while (cursor.bay == ';' || cursor.bay == ' ' || cursor.bay == 9 || cursor.bay == 13 || cursor.bay == 10)
                {
                    cursor = ByteCursor.cr(cursor);
                }
                if (cursor.baw)
                {
                    return false;
                }
                if (ByteCursor.db(cursor, name, name.Length) == 0)
                {
                    cursor = ByteCursor.cs(cursor, name.Length);
                    while (cursor.bay == ' ' || cursor.bay == 9 || cursor.bay == 13 || cursor.bay == 10)
                    {
                        cursor = ByteCursor.cr(cursor);
                    }
                    if (cursor.baw)
                    {
                        return false;
                    }
                    // A name match counts only when optional whitespace and then '=' follow. This
                    // keeps "name*=" from matching a lookup for "name". A '=' with nothing after
                    // it returns true with an empty value.
                    if (cursor.bay == '=')
                    {
                        cursor = ByteCursor.cr(cursor);
                        while (cursor.bay == ' ' || cursor.bay == 9 || cursor.bay == 13 || cursor.bay == 10)
                        {
                            cursor = ByteCursor.cr(cursor);
                        }
                        if (cursor.baw)
                        {
                            return true;
                        }
                        byte terminator = (byte)';';
                        // A value that begins with '"' runs to the next '"'; any other value runs
                        // to the next ';'. For example, charset="Windows-1252" gives Windows-1252
                        // after the final trim.
                        if (cursor.bay == '"')
                        {
                            cursor = ByteCursor.cr(cursor);
                            terminator = (byte)'"';
                        }
                        ByteCursor end = cursor.IndexOf(terminator);
                        if (end == null)
                        {
                            result = cursor.ToString();
                        }
                        else
                        {
                            result = cursor.ToString(ByteCursor.cu(end, cursor));
                        }
                        result = result.Trim(" \r\n\t;\"".ToCharArray());
                        return true;
                    }
                }
            }
            return false;
		}

		/// <summary>
		/// Finds the header field called name followed by ':' (58) and returns its value with
		/// folded lines included. start receives the index where the name begins, and end receives
		/// the offset of the value's end from source, computed before trimming.
		/// </summary>
		public static bool ParseHeaderField(ByteCursor source, string name, ref string value, ref int start, ref int end)
		{
			ByteCursor cursor = source.Copy();
			bool first = true;
			value = "";
			if (name.Length == 0)
			{
				return false;
			}
			if (cursor.cn())
			{
				return false;
			}
			while (true)
			{
				// From the second pass on, each candidate is taken from DP(). A candidate starting
				// with space or tab is a continuation and is skipped. One starting with CR or LF
				// means an empty line was reached, so the search ends with false.
				if (!first)
				{
					if (cursor.baw)
					{
						return false;
					}
					cursor = cursor.DP();
					if (cursor == null)
					{
						return false;
					}
					if (cursor.bay == 32)
					{
						continue;
					}
					if (cursor.bay == 9)
					{
						continue;
					}
					if (cursor.bay == 13 || cursor.bay == 10)
					{
						return false;
					}
				}
				first = false;
				// The name must match at the candidate and be directly followed by ':'. Otherwise
				// the loop moves on to the next candidate.
				if (ByteCursor.db(cursor, name, name.Length) == 0)
				{
					start = cursor.Index;
					cursor = ByteCursor.cs(cursor, name.Length);
					if (cursor.bay == 58)
					{
						break;
					}
				}
			}
			cursor = ByteCursor.cr(cursor);
			ByteCursor lineCursor = cursor.Copy();
			bool found = false;
			// Extends the value across following lines while each one starts with space or tab.
			// The first line that starts with anything else ends the value just before it.
			while (true)
			{
				ByteCursor next = lineCursor.DP();
				if (next == null)
				{
					break;
				}
				if (next.bay != 32 && next.bay != 9)
				{
					value = cursor.ToString(ByteCursor.cu(next, cursor));
					found = true;
					break;
				}
				lineCursor = next.Copy();
			}
			// When no line ending the value is found, everything after the colon is taken as the
			// value.
			if (!found)
			{
				value = cursor.ToString();
			}
			end = ByteCursor.cu(cursor, source) + value.Length;
			value = value.Trim("\r\n \t".ToCharArray());
			return true;
		}

		/// <summary>
		/// Encodes the text as UTF-8 bytes before escaping.
		/// </summary>
		public static string EncodeQuotedPrintable(string text)
		{
			return EncodeQuotedPrintable(Encoding.UTF8.GetBytes(text));
		}

        /// <summary>
        /// Escapes '=', ';' (59), bytes below 32 and bytes above 126 as "=XX"; for example, ';'
        /// becomes "=3B". After an escaped LF (=0A) that is not the last byte, the text "=\r\n" is
        /// added as well, so the encoded lines follow the original ones. CR and LF at the very end
        /// are then trimmed.
        /// </summary>
        public static string EncodeQuotedPrintable(byte[] data)
        {
            if (data.Length == 0)
            {
                return "";
            }
            int length = data.Length;
            int i = 0;
            TextBuffer buffer = new TextBuffer();
            buffer.wk(length * 3);
            i = 0;
            while (i < length)
            {
                string escaped = "";
                byte value = data[i];
                if (value == 61 || value > 126 || value < 32 || value == 59)
                {
                    escaped = string.Format("={0}", value.ToString("X2"));
                    buffer.wn(escaped);
                    if (value == 10 && i < length - 1)
                    {
                        buffer.wn("=\r\n");
                    }
                }
                else
                {
                    buffer.wn(data[i]);
                }
                i++;
            }
            return buffer.ToString().TrimEnd("\r\n".ToCharArray());
        }

		/// <summary>
		/// Works in two phases. It first escapes the bytes according to mode, then cuts the escaped
		/// text into lines of at most lineLength characters (at least 10), joined by breaker. Soft
		/// breaks end with "=" so a decoder rejoins them.
		/// </summary>
		public static string EncodeQuotedPrintableLines(byte[] data, int lineLength, string breaker, QpEncodeMode mode)
		{
			if (data.Length == 0)
			{
				return "";
			}
			string lineBreak = (breaker == null) ? "\r\n" : breaker;
			if (lineLength < 10)
			{
				lineLength = 10;
			}
			int length = data.Length;
            int i = 0;
            TextBuffer buffer = new TextBuffer();
			buffer.wk(length * 3);
			i = 0;
			while (i < length)
			{
				string escaped = "";
				byte value = data[i];
				if (NeedsQuotedPrintableEscape(value, mode))
				{
					escaped = string.Format("={0}", value.ToString("X2"));
					buffer.wn(escaped);
				}
				else
				{
					// In modes that keep CR and LF, a CR or LF that is neither the first nor the
					// last byte is copied through. When the byte after it is '.', that dot is
					// written as "=2E", so no encoded line starts with a bare '.'. For CRLF
					// followed by '.', the CR is copied first and the dot is escaped after the LF.
					if (value == 13 || value == 10)
					{
						if (i > 0 && i < length - 1)
						{
							if (data[i + 1] == 46)
							{
								buffer.wn(data[i]);
								i++;
								escaped = string.Format("={0}", data[i].ToString("X2"));
								buffer.wn(escaped);
								i++;
								continue;
							}
							buffer.wn(data[i]);
							i++;
							continue;
						}
					}
					buffer.wn(data[i]);
				}
				i++;
			}
			TextBuffer line = new TextBuffer();
			TextBuffer output = new TextBuffer();
			line.wk(lineLength + lineBreak.Length + 1);
			// remaining counts escaped characters not yet written out, and pos is where they
			// start. Each pass writes one output line and moves both by what that line used.
			int remaining = buffer.wh();
			int pos = 0;
			int available = remaining;
			int breakLength = lineBreak.Length;
			while (remaining > 0)
			{
				line.wi();
				available = buffer.wh() - pos;
				// take is lineLength + breakLength (78 with 76 and CRLF) while at least that much
				// remains, otherwise whatever is left.
				int take = (remaining >= lineLength + breakLength) ? lineLength + breakLength : available;
				// A dot (46) at the start of a line is replaced with the "=2E" escape, and
				// remaining grows by 2 to match. The loop then comes back to the same pos without
				// writing anything.
				if (buffer.wp(pos) == 46)
				{
					buffer.wi(pos, 1);
					buffer.wj(pos, "=2E");
					remaining += 2;
				}
				else
				{
					line.wn(buffer.wm(pos, take));
					if (line.wh() < lineLength + breakLength)
					{
						output.wn(buffer.wm(pos));
						line.wi();
					}
					if (line.wh() == 0)
					{
						output.wn(lineBreak);
						break;
					}
					bool keepGoing = true;
					do
					{
						int crIndex;
						// When wf finds no CR in the candidate, the line ends with a soft break.
						// With a space found by wg, the line is cut just after it, and shortened
						// further while it still reaches lineLength. Without a space, FitLineEnd
						// picks the cut. Either way the line is written with "=" and lineBreak.
						if ((crIndex = line.wf('\r')) == -1)
						{
							if (line.wh() == breakLength + lineLength)
							{
								line = line.wl(0, line.wh() - breakLength);
							}
							int spaceIndex;
							if ((spaceIndex = line.wg(' ')) == -1)
							{
								if (!FitLineEnd(ref line, lineLength, ref take, true))
								{
									continue;
								}
								output.wn(line.wm(0));
								output.wn("=");
								output.wn(lineBreak);
								remaining -= take;
								pos += take;
								break;
							}
							else
							{
								line = line.wl(0, spaceIndex + 1);
								if (line.wh() >= lineLength)
								{
									line = line.wl(0, line.wh() - 1);
									continue;
								}
								output.wn(line.wm(0));
								output.wn("=");
								output.wn(lineBreak);
								remaining -= line.wh();
								pos += line.wh();
								break;
							}
						}
						// A CR at the very start of the candidate writes only lineBreak and uses
						// lineBreak.Length characters. This assumes the break in the data is as
						// long as lineBreak.
						if (crIndex == 0)
						{
							output.wn(lineBreak);
							remaining -= lineBreak.Length;
							pos += lineBreak.Length;
							break;
						}
						// A CR further in makes a hard break there. When FitLineEnd accepts the
						// line, the consumed count includes the line break that follows it. When
						// it rejects the line, the do loop runs again on the shortened line.
						line = line.wl(0, crIndex);
						if (FitLineEnd(ref line, lineLength, ref take, false))
						{
							output.wn(line.wm(0));
							output.wn(lineBreak);
							remaining -= take + lineBreak.Length;
							pos += take + lineBreak.Length;
							break;
						}
					}
					while (keepGoing);
				}
			}
			line.wi();
			buffer.wi();
			return output.wm(0);
		}

		/// <summary>
		/// Maps the system default code page to a charset name through the table. A code page that
		/// is not in the table gives "utf-8".
		/// </summary>
		public static string GetSystemCharsetName()
		{
			return GetCharsetForCodePage(Encoding.Default.CodePage);
		}

		/// <summary>
		/// Scans the table, ignoring case, and takes the first matching row. For duplicated names
		/// the first row wins, so "iso-2022-jp" gives 50222. A name that is not found gives 65001.
		/// </summary>
		public static int GetCodePageForCharset(string charset)
		{
			int codePage = 65001;
			int i = 0;
			int count = CharsetTable.GetLength(0);
			i = 0;
			while (i < count)
			{
				if (string.Compare(charset, CharsetTable[i, 0], true) == 0)
				{
					codePage = int.Parse(CharsetTable[i, 1]);
					break;
				}
				i++;
			}
			return codePage;
		}

		/// <summary>
		/// Returns the first name whose code page matches. For example, 949 gives "ks_c_5601" and
		/// 51949 gives "euc-kr"; a code page that is not found gives "utf-8".
		/// </summary>
		public static string GetCharsetForCodePage(int codePage)
		{
			string charset = "utf-8";
			int i = 0;
			int count = CharsetTable.GetLength(0);
			i = 0;
			while (i < count)
			{
				if (codePage == int.Parse(CharsetTable[i, 1]))
				{
					charset = CharsetTable[i, 0];
					break;
				}
				i++;
			}
			return charset;
		}

		/// <summary>
		/// Returns the first extension whose type matches, ignoring case, so "video/mpeg" gives
		/// ".m1v" and "application/octet-stream" gives ".aaf". A type with no match gives ".dat".
		/// </summary>
		public static string GetFileExtensionForContentType(string contentType)
		{
			string extension = ".dat";
			try
			{
				int count = MimeTypeTable.GetLength(0);
				int i = 0;
				while (i < count)
				{
					if (string.Compare(contentType, MimeTypeTable[i, 1], StringComparison.OrdinalIgnoreCase) == 0)
					{
						extension = MimeTypeTable[i, 0];
						break;
					}
					i++;
				}
			}
			catch (Exception)
			{
			}
			return extension;
		}

		/// <summary>
		/// The extension is everything from the last '.', dot included, so "archive.tar.gz" looks
		/// up ".gz". A name without a dot, or with an unknown extension, gives
		/// "application/octet-stream".
		/// </summary>
		public static string GetContentTypebyFileName(string fileName)
		{
			string contentType = "application/octet-stream";
			string extension = "";
			int dotIndex = fileName.LastIndexOf('.');
			if (dotIndex == -1)
			{
				return contentType;
			}
			try
			{
				extension = fileName.Substring(dotIndex);
				int count = MimeTypeTable.GetLength(0);
				int i = 0;
				while (i < count)
				{
					if (string.Compare(extension, MimeTypeTable[i, 0], StringComparison.OrdinalIgnoreCase) == 0)
					{
						contentType = MimeTypeTable[i, 1];
						break;
					}
					i++;
				}
			}
			catch (Exception)
			{
			}
			if (contentType.Length == 0)
			{
				contentType = "application/octet-stream";
			}
			return contentType;
		}

		/// <summary>
		/// Returns the index of the first target character at or after start that is outside single
		/// or double quotes. For example, in &lt;a title="x&gt;y"&gt; with target '&gt;', the
		/// '&gt;' inside the quotes is skipped. It returns -1 when the target is missing or a quote
		/// is never closed.
		/// </summary>
		private static int FindUnquoted(string text, int start, char target)
		{
			string stops = "'\"";
			stops += target;
			int index;
			while ((index = text.IndexOfAny(stops.ToCharArray(), start)) != -1)
			{
				char quote = text[index];
				if (quote == target)
				{
					return index;
				}
				index++;
				if (index >= text.Length)
				{
					break;
				}
				start = index;
				index = text.IndexOf(quote, start);
				if (index == -1)
				{
					break;
				}
				index++;
				if (index >= text.Length)
				{
					break;
				}
				start = index;
			}
			return -1;
		}

		/// <summary>
		/// Skips leading whitespace, then returns the next token with its bounds. A token is a
		/// whole "&lt;!-- ... --&gt;" comment, a tag up to its unquoted '&gt;', or a run of text up
		/// to the next '&lt;' or the end. It returns false when at most one character is left, or
		/// when a comment or tag is not closed.
		/// </summary>
		public static bool ReadNextMarkupToken(string text, int position, ref int tokenStart, ref int tokenEnd, ref string token)
		{
			token = "";
			while (position < text.Length)
			{
				char ch = text[position];
				if (ch != '\r' && ch != '\n' && ch != '\t' && ch != ' ')
				{
					break;
				}
				position++;
			}
			if (position >= text.Length - 1)
			{
				return false;
			}
			if (string.Compare(text, position, "<!--", 0, "<!--".Length, true) == 0)
			{
				int end = text.IndexOf("-->", position);
				if (end == -1)
				{
					return false;
				}
				end += "-->".Length;
				token = text.Substring(position, end - position);
				tokenStart = position;
				tokenEnd = end;
				return true;
			}
			else
			{
				if (text[position] == '<')
				{
					int close = FindUnquoted(text, position, '>');
					if (close == -1)
					{
						return false;
					}
					close++;
					token = text.Substring(position, close - position);
					tokenStart = position;
					tokenEnd = close;
					return true;
				}
				else
				{
					int next = text.IndexOf('<', position);
					if (next == -1)
					{
						token = text.Substring(position);
						tokenStart = position;
						tokenEnd = text.Length;
					}
					else
					{
						token = text.Substring(position, next - position);
						tokenStart = position;
						tokenEnd = next;
					}
					return true;
				}
			}
		}

		#region Static Constructor
		/// <summary>
		/// Runs once, before any static member is first used, and fills every static field that the
		/// methods above read.
		/// </summary>
		static MimeCodec()
		{
			MimeCodec.LineLength = 76;
			MimeCodec.LineBreak = "\r\n";
			MimeCodec.FoldBreak = "\r\n\t";
			MimeCodec.Base64Alphabet = Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
			// Each key is stored Base64-encoded and decoded with DecodeBase64Text when the class
			// is initialized.
			MimeCodec.ExtraKey = MimeCodec.DecodeBase64Text("UExBQ0VIT0xERVI=");
			MimeCodec.StandardKey = MimeCodec.DecodeBase64Text("");
            MimeCodec.LiteKey = MimeCodec.DecodeBase64Text("UExBQ0VIT0xERVI=");
            string[,] charsets = new string[48, 2];
            charsets[0, 0] = "DIN_66003";
            charsets[0, 1] = "20106";
            charsets[1, 0] = "NS_4551-1";
            charsets[1, 1] = "20108";
            charsets[2, 0] = "SEN_850200_B";
            charsets[2, 1] = "20107";
            charsets[3, 0] = "_autodetect";
            charsets[3, 1] = "50932";
            charsets[4, 0] = "_autodetect_kr";
            charsets[4, 1] = "50949";
            charsets[5, 0] = "big5";
            charsets[5, 1] = "950";
            charsets[6, 0] = "csISO2022JP";
            charsets[6, 1] = "50221";
            charsets[7, 0] = "euc-kr";
            charsets[7, 1] = "51949";
            charsets[8, 0] = "gb2312";
            charsets[8, 1] = "936";
            charsets[9, 0] = "hz-gb-2312";
            charsets[9, 1] = "52936";
            charsets[10, 0] = "ibm852";
            charsets[10, 1] = "852";
            charsets[11, 0] = "ibm866";
            charsets[11, 1] = "866";
            charsets[12, 0] = "irv";
            charsets[12, 1] = "20105";
            charsets[13, 0] = "iso-2022-jp";
            charsets[13, 1] = "50222";
            // Second row for "iso-2022-jp". Lookups by name stop at row 13, so only a lookup by
            // code page 50220 reaches this row.
            charsets[14, 0] = "iso-2022-jp";
            charsets[14, 1] = "50220";
            charsets[15, 0] = "iso-2022-kr";
            charsets[15, 1] = "50225";
            // Duplicate of row 7. Both lookups stop at row 7 first, so this row is never returned.
            charsets[16, 0] = "euc-kr";
            charsets[16, 1] = "51949";
            charsets[17, 0] = "iso-8859-1";
            charsets[17, 1] = "28591";
            charsets[18, 0] = "iso-8859-2";
            charsets[18, 1] = "28592";
            charsets[19, 0] = "iso-8859-3";
            charsets[19, 1] = "28593";
            charsets[20, 0] = "iso-8859-4";
            charsets[20, 1] = "28594";
            charsets[21, 0] = "iso-8859-5";
            charsets[21, 1] = "28595";
            charsets[22, 0] = "iso-8859-6";
            charsets[22, 1] = "28596";
            charsets[23, 0] = "iso-8859-7";
            charsets[23, 1] = "28597";
            charsets[24, 0] = "iso-8859-8";
            charsets[24, 1] = "28598";
            charsets[25, 0] = "iso-8859-9";
            charsets[25, 1] = "28599";
            charsets[26, 0] = "iso-8859-15";
            charsets[26, 1] = "28605";
            charsets[27, 0] = "koi8-r";
            charsets[27, 1] = "20866";
            charsets[28, 0] = "ks_c_5601";
            charsets[28, 1] = "949";
            charsets[29, 0] = "ks_c_5601-1987";
            charsets[29, 1] = "949";
            charsets[30, 0] = "shift-jis";
            charsets[30, 1] = "932";
            charsets[31, 0] = "unicode";
            charsets[31, 1] = "1200";
            charsets[32, 0] = "unicodeFEFF";
            charsets[32, 1] = "1201";
            charsets[33, 0] = "utf-7";
            charsets[33, 1] = "65000";
            charsets[34, 0] = "utf-8";
            charsets[34, 1] = "65001";
            charsets[35, 0] = "windows-1250";
            charsets[35, 1] = "1250";
            charsets[36, 0] = "windows-1251";
            charsets[36, 1] = "1251";
            charsets[37, 0] = "windows-1252";
            charsets[37, 1] = "1252";
            charsets[38, 0] = "windows-1253";
            charsets[38, 1] = "1253";
            charsets[39, 0] = "windows-1254";
            charsets[39, 1] = "1254";
            charsets[40, 0] = "windows-1255";
            charsets[40, 1] = "1255";
            charsets[41, 0] = "windows-1256";
            charsets[41, 1] = "1256";
            charsets[42, 0] = "windows-1257";
            charsets[42, 1] = "1257";
            charsets[43, 0] = "windows-1258";
            charsets[43, 1] = "1258";
            charsets[44, 0] = "windows-874";
            charsets[44, 1] = "874";
            charsets[45, 0] = "GB18030";
            charsets[45, 1] = "54936";
            charsets[46, 0] = "hz-gb-2312";
            charsets[46, 1] = "52936";
            charsets[47, 0] = "x-euc";
            charsets[47, 1] = "51932";
            MimeCodec.CharsetTable = charsets;
			// The extension strings are compared ignoring case. The leading dot is part of each
			// key, to match the substring that GetContentTypebyFileName takes.
			string[,] types = new string[370, 2];
			types[0, 0] = ".xml";
			types[0, 1] = "text/xml";
			types[1, 0] = ".txt";
			types[1, 1] = "text/plain";
			types[2, 0] = ".323";
			types[2, 1] = "text/h323";
			types[3, 0] = ".3g2";
			types[3, 1] = "video/3gpp2";
			types[4, 0] = ".3gp2";
			types[4, 1] = "video/3gpp2";
			types[5, 0] = ".3gp";
			types[5, 1] = "video/3gpp";
			types[6, 0] = ".3gpp";
			types[6, 1] = "video/3gpp";
			types[7, 0] = ".aaf";
			types[7, 1] = "application/octet-stream";
			types[8, 0] = ".aac";
			types[8, 1] = "audio/aac";
			types[9, 0] = ".aca";
			types[9, 1] = "application/octet-stream";
			types[10, 0] = ".accdb";
			types[10, 1] = "application/msaccess";
			types[11, 0] = ".accde";
			types[11, 1] = "application/msaccess";
			types[12, 0] = ".accdt";
			types[12, 1] = "application/msaccess";
			types[13, 0] = ".acx";
			types[13, 1] = "application/internet-property-stream";
			types[14, 0] = ".adt";
			types[14, 1] = "audio/vnd.dlna.adts";
			types[15, 0] = ".adts";
			types[15, 1] = "audio/vnd.dlna.adts";
			types[16, 0] = ".afm";
			types[16, 1] = "application/octet-stream";
			types[17, 0] = ".ai";
			types[17, 1] = "application/postscript";
			types[18, 0] = ".aif";
			types[18, 1] = "audio/x-aiff";
			types[19, 0] = ".aifc";
			types[19, 1] = "audio/aiff";
			types[20, 0] = ".aiff";
			types[20, 1] = "audio/aiff";
			types[21, 0] = ".application";
			types[21, 1] = "application/x-ms-application";
			types[22, 0] = ".art";
			types[22, 1] = "image/x-jg";
			types[23, 0] = ".asd";
			types[23, 1] = "application/octet-stream";
			types[24, 0] = ".asf";
			types[24, 1] = "video/x-ms-asf";
			types[25, 0] = ".asi";
			types[25, 1] = "application/octet-stream";
			types[26, 0] = ".asm";
			types[26, 1] = "text/plain";
			types[27, 0] = ".asr";
			types[27, 1] = "video/x-ms-asf";
			types[28, 0] = ".asx";
			types[28, 1] = "video/x-ms-asf";
			types[29, 0] = ".atom";
			types[29, 1] = "application/atom+xml";
			types[30, 0] = ".au";
			types[30, 1] = "audio/basic";
			types[31, 0] = ".avi";
			types[31, 1] = "video/avi";
			types[32, 0] = ".axs";
			types[32, 1] = "application/olescript";
			types[33, 0] = ".bas";
			types[33, 1] = "text/plain";
			types[34, 0] = ".bcpio";
			types[34, 1] = "application/x-bcpio";
			types[35, 0] = ".bin";
			types[35, 1] = "application/octet-stream";
			types[36, 0] = ".bmp";
			types[36, 1] = "image/bmp";
			types[37, 0] = ".c";
			types[37, 1] = "text/plain";
			types[38, 0] = ".cab";
			types[38, 1] = "application/vnd.ms-cab-compressed";
			types[39, 0] = ".calx";
			types[39, 1] = "application/vnd.ms-office.calx";
			types[40, 0] = ".cat";
			types[40, 1] = "application/vnd.ms-pki.seccat";
			types[41, 0] = ".cdf";
			types[41, 1] = "application/x-cdf";
			types[42, 0] = ".chm";
			types[42, 1] = "application/octet-stream";
			types[43, 0] = ".class";
			types[43, 1] = "application/x-java-applet";
			types[44, 0] = ".clp";
			types[44, 1] = "application/x-msclip";
			types[45, 0] = ".cmx";
			types[45, 1] = "image/x-cmx";
			types[46, 0] = ".cnf";
			types[46, 1] = "text/plain";
			types[47, 0] = ".cod";
			types[47, 1] = "image/cis-cod";
			types[48, 0] = ".cpio";
			types[48, 1] = "application/x-cpio";
			types[49, 0] = ".cpp";
			types[49, 1] = "text/plain";
			types[50, 0] = ".crd";
			types[50, 1] = "application/x-mscardfile";
			types[51, 0] = ".crl";
			types[51, 1] = "application/pkix-crl";
			types[52, 0] = ".crt";
			types[52, 1] = "application/x-x509-ca-cert";
			types[53, 0] = ".csh";
			types[53, 1] = "application/x-csh";
			types[54, 0] = ".css";
			types[54, 1] = "text/css";
			types[55, 0] = ".csv";
			types[55, 1] = "application/octet-stream";
			types[56, 0] = ".cur";
			types[56, 1] = "application/octet-stream";
			types[57, 0] = ".dcr";
			types[57, 1] = "application/x-director";
			types[58, 0] = ".deploy";
			types[58, 1] = "application/octet-stream";
			types[59, 0] = ".der";
			types[59, 1] = "application/x-x509-ca-cert";
			types[60, 0] = ".dib";
			types[60, 1] = "image/bmp";
			types[61, 0] = ".dir";
			types[61, 1] = "application/x-director";
			types[62, 0] = ".dll";
			types[62, 1] = "application/x-msdownload";
			types[63, 0] = ".dll.config";
			types[63, 1] = "text/xml";
			types[64, 0] = ".dlm";
			types[64, 1] = "text/dlm";
			types[65, 0] = ".doc";
			types[65, 1] = "application/msword";
			types[66, 0] = ".docm";
			types[66, 1] = "application/vnd.ms-word.document.macroEnabled.12";
			types[67, 0] = ".docx";
			types[67, 1] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
			types[68, 0] = ".dot";
			types[68, 1] = "application/msword";
			types[69, 0] = ".dotm";
			types[69, 1] = "application/vnd.ms-word.template.macroEnabled.12";
			types[70, 0] = ".dotx";
			types[70, 1] = "application/vnd.openxmlformats-officedocument.wordprocessingml.template";
			types[71, 0] = ".dsp";
			types[71, 1] = "application/octet-stream";
			types[72, 0] = ".dtd";
			types[72, 1] = "text/xml";
			types[73, 0] = ".dvi";
			types[73, 1] = "application/x-dvi";
			types[74, 0] = ".dvr-ms";
			types[74, 1] = "video/x-ms-dvr";
			types[75, 0] = ".dwf";
			types[75, 1] = "drawing/x-dwf";
			types[76, 0] = ".dwp";
			types[76, 1] = "application/octet-stream";
			types[77, 0] = ".dxr";
			types[77, 1] = "application/x-director";
			types[78, 0] = ".eml";
			types[78, 1] = "message/rfc822";
			types[79, 0] = ".emz";
			types[79, 1] = "application/octet-stream";
			types[80, 0] = ".eot";
			types[80, 1] = "application/vnd.ms-fontobject";
			types[81, 0] = ".eps";
			types[81, 1] = "application/postscript";
			types[82, 0] = ".etx";
			types[82, 1] = "text/x-setext";
			types[83, 0] = ".evy";
			types[83, 1] = "application/envoy";
			types[84, 0] = ".exe";
			types[84, 1] = "application/octet-stream";
			types[85, 0] = ".exe.config";
			types[85, 1] = "text/xml";
			types[86, 0] = ".fdf";
			types[86, 1] = "application/vnd.fdf";
			types[87, 0] = ".fif";
			types[87, 1] = "application/fractals";
			types[88, 0] = ".fla";
			types[88, 1] = "application/octet-stream";
			types[89, 0] = ".flr";
			types[89, 1] = "x-world/x-vrml";
			types[90, 0] = ".flv";
			types[90, 1] = "video/x-flv";
			types[91, 0] = ".gif";
			types[91, 1] = "image/gif";
			types[92, 0] = ".gtar";
			types[92, 1] = "application/x-gtar";
			types[93, 0] = ".gz";
			types[93, 1] = "application/x-gzip";
			types[94, 0] = ".h";
			types[94, 1] = "text/plain";
			types[95, 0] = ".hdf";
			types[95, 1] = "application/x-hdf";
			types[96, 0] = ".hdml";
			types[96, 1] = "text/x-hdml";
			types[97, 0] = ".hhc";
			types[97, 1] = "application/x-oleobject";
			types[98, 0] = ".hhk";
			types[98, 1] = "application/octet-stream";
			types[99, 0] = ".hhp";
			types[99, 1] = "application/octet-stream";
			types[100, 0] = ".hlp";
			types[100, 1] = "application/winhlp";
			types[101, 0] = ".hqx";
			types[101, 1] = "application/mac-binhex40";
			types[102, 0] = ".hta";
			types[102, 1] = "application/hta";
			types[103, 0] = ".htc";
			types[103, 1] = "text/x-component";
			types[104, 0] = ".htm";
			types[104, 1] = "text/html";
			types[105, 0] = ".html";
			types[105, 1] = "text/html";
			types[106, 0] = ".htt";
			types[106, 1] = "text/webviewhtml";
			types[107, 0] = ".hxt";
			types[107, 1] = "text/html";
			types[108, 0] = ".ico";
			types[108, 1] = "image/x-icon";
			types[109, 0] = ".ics";
			types[109, 1] = "text/calendar";
			types[110, 0] = ".ief";
			types[110, 1] = "image/ief";
			types[111, 0] = ".iii";
			types[111, 1] = "application/x-iphone";
			types[112, 0] = ".inf";
			types[112, 1] = "application/octet-stream";
			types[113, 0] = ".ins";
			types[113, 1] = "application/x-internet-signup";
			types[114, 0] = ".isp";
			types[114, 1] = "application/x-internet-signup";
			types[115, 0] = ".IVF";
			types[115, 1] = "video/x-ivf";
			types[116, 0] = ".jar";
			types[116, 1] = "application/java-archive";
			types[117, 0] = ".java";
			types[117, 1] = "application/octet-stream";
			types[118, 0] = ".jck";
			types[118, 1] = "application/liquidmotion";
			types[119, 0] = ".jcz";
			types[119, 1] = "application/liquidmotion";
			types[120, 0] = ".jfif";
			types[120, 1] = "image/pjpeg";
			types[121, 0] = ".jpb";
			types[121, 1] = "application/octet-stream";
			types[122, 0] = ".jpe";
			types[122, 1] = "image/jpeg";
			types[123, 0] = ".jpeg";
			types[123, 1] = "image/jpeg";
			types[124, 0] = ".jpg";
			types[124, 1] = "image/jpeg";
			// Second ".jpg" row. Extension lookups stop at row 124 ("image/jpeg"), so this row is
			// reached only when mapping "image/jpg" back to ".jpg".
			types[125, 0] = ".jpg";
			types[125, 1] = "image/jpg";
			types[126, 0] = ".js";
			types[126, 1] = "application/javascript";
			types[127, 0] = ".jsx";
			types[127, 1] = "text/jscript";
			types[128, 0] = ".latex";
			types[128, 1] = "application/x-latex";
			types[129, 0] = ".lit";
			types[129, 1] = "application/x-ms-reader";
			types[130, 0] = ".lpk";
			types[130, 1] = "application/octet-stream";
			types[131, 0] = ".lsf";
			types[131, 1] = "video/x-la-asf";
			types[132, 0] = ".lsx";
			types[132, 1] = "video/x-la-asf";
			types[133, 0] = ".lzh";
			types[133, 1] = "application/octet-stream";
			types[134, 0] = ".m13";
			types[134, 1] = "application/x-msmediaview";
			types[135, 0] = ".m14";
			types[135, 1] = "application/x-msmediaview";
			types[136, 0] = ".m1v";
			types[136, 1] = "video/mpeg";
			types[137, 0] = ".m2ts";
			types[137, 1] = "video/vnd.dlna.mpeg-tts";
			types[138, 0] = ".m3u";
			types[138, 1] = "audio/x-mpegurl";
			types[139, 0] = ".m4a";
			types[139, 1] = "audio/mp4";
			types[140, 0] = ".m4v";
			types[140, 1] = "video/mp4";
			types[141, 0] = ".man";
			types[141, 1] = "application/x-troff-man";
			types[142, 0] = ".manifest";
			types[142, 1] = "application/x-ms-manifest";
			types[143, 0] = ".map";
			types[143, 1] = "text/plain";
			types[144, 0] = ".mdb";
			types[144, 1] = "application/x-msaccess";
			types[145, 0] = ".mdp";
			types[145, 1] = "application/octet-stream";
			types[146, 0] = ".me";
			types[146, 1] = "application/x-troff-me";
			types[147, 0] = ".mht";
			types[147, 1] = "message/rfc822";
			types[148, 0] = ".mhtml";
			types[148, 1] = "message/rfc822";
			types[149, 0] = ".mid";
			types[149, 1] = "audio/mid";
			types[150, 0] = ".midi";
			types[150, 1] = "audio/mid";
			types[151, 0] = ".mix";
			types[151, 1] = "application/octet-stream";
			types[152, 0] = ".mmf";
			types[152, 1] = "application/x-smaf";
			types[153, 0] = ".mno";
			types[153, 1] = "text/xml";
			types[154, 0] = ".mny";
			types[154, 1] = "application/x-msmoney";
			types[155, 0] = ".mov";
			types[155, 1] = "video/quicktime";
			types[156, 0] = ".movie";
			types[156, 1] = "video/x-sgi-movie";
			types[157, 0] = ".mp2";
			types[157, 1] = "video/mpeg";
			types[158, 0] = ".mp3";
			types[158, 1] = "audio/mpeg";
			types[159, 0] = ".mp4";
			types[159, 1] = "video/mp4";
			types[160, 0] = ".mp4v";
			types[160, 1] = "video/mp4";
			types[161, 0] = ".mpa";
			types[161, 1] = "video/mpeg";
			types[162, 0] = ".mpe";
			types[162, 1] = "video/mpeg";
			types[163, 0] = ".mpeg";
			types[163, 1] = "video/mpeg";
			types[164, 0] = ".mpg";
			types[164, 1] = "video/mpeg";
			types[165, 0] = ".mpp";
			types[165, 1] = "application/vnd.ms-project";
			types[166, 0] = ".mpv2";
			types[166, 1] = "video/mpeg";
			types[167, 0] = ".ms";
			types[167, 1] = "application/x-troff-ms";
			types[168, 0] = ".msi";
			types[168, 1] = "application/octet-stream";
			types[169, 0] = ".mso";
			types[169, 1] = "application/octet-stream";
			types[170, 0] = ".mvb";
			types[170, 1] = "application/x-msmediaview";
			types[171, 0] = ".mvc";
			types[171, 1] = "application/x-miva-compiled";
			types[172, 0] = ".nc";
			types[172, 1] = "application/x-netcdf";
			types[173, 0] = ".nsc";
			types[173, 1] = "video/x-ms-asf";
			types[174, 0] = ".nws";
			types[174, 1] = "message/rfc822";
			types[175, 0] = ".ocx";
			types[175, 1] = "application/octet-stream";
			types[176, 0] = ".oda";
			types[176, 1] = "application/oda";
			types[177, 0] = ".odc";
			types[177, 1] = "text/x-ms-odc";
			types[178, 0] = ".ods";
			types[178, 1] = "application/oleobject";
			types[179, 0] = ".oga";
			types[179, 1] = "audio/ogg";
			types[180, 0] = ".ogg";
			types[180, 1] = "video/ogg";
			types[181, 0] = ".ogv";
			types[181, 1] = "video/ogg";
			types[182, 0] = ".one";
			types[182, 1] = "application/onenote";
			types[183, 0] = ".onea";
			types[183, 1] = "application/onenote";
			types[184, 0] = ".onetoc";
			types[184, 1] = "application/onenote";
			types[185, 0] = ".onetoc2";
			types[185, 1] = "application/onenote";
			types[186, 0] = ".onetmp";
			types[186, 1] = "application/onenote";
			types[187, 0] = ".onepkg";
			types[187, 1] = "application/onenote";
			types[188, 0] = ".osdx";
			types[188, 1] = "application/opensearchdescription+xml";
			types[189, 0] = ".otf";
			types[189, 1] = "font/otf";
			types[190, 0] = ".p10";
			types[190, 1] = "application/pkcs10";
			types[191, 0] = ".p12";
			types[191, 1] = "application/x-pkcs12";
			types[192, 0] = ".p7b";
			types[192, 1] = "application/x-pkcs7-certificates";
			types[193, 0] = ".p7c";
			types[193, 1] = "application/pkcs7-mime";
			types[194, 0] = ".p7m";
			types[194, 1] = "application/pkcs7-mime";
			types[195, 0] = ".p7r";
			types[195, 1] = "application/x-pkcs7-certreqresp";
			types[196, 0] = ".p7s";
			types[196, 1] = "application/pkcs7-signature";
			types[197, 0] = ".pbm";
			types[197, 1] = "image/x-portable-bitmap";
			types[198, 0] = ".pcx";
			types[198, 1] = "application/octet-stream";
			types[199, 0] = ".pcz";
			types[199, 1] = "application/octet-stream";
			types[200, 0] = ".pdf";
			types[200, 1] = "application/pdf";
			types[201, 0] = ".pfb";
			types[201, 1] = "application/octet-stream";
			types[202, 0] = ".pfm";
			types[202, 1] = "application/octet-stream";
			types[203, 0] = ".pfx";
			types[203, 1] = "application/x-pkcs12";
			types[204, 0] = ".pgm";
			types[204, 1] = "image/x-portable-graymap";
			types[205, 0] = ".pko";
			types[205, 1] = "application/vnd.ms-pki.pko";
			types[206, 0] = ".pma";
			types[206, 1] = "application/x-perfmon";
			types[207, 0] = ".pmc";
			types[207, 1] = "application/x-perfmon";
			types[208, 0] = ".pml";
			types[208, 1] = "application/x-perfmon";
			types[209, 0] = ".pmr";
			types[209, 1] = "application/x-perfmon";
			types[210, 0] = ".pmw";
			types[210, 1] = "application/x-perfmon";
			types[211, 0] = ".png";
			types[211, 1] = "image/png";
			types[212, 0] = ".pnm";
			types[212, 1] = "image/x-portable-anymap";
			types[213, 0] = ".pnz";
			types[213, 1] = "image/png";
			types[214, 0] = ".pot";
			types[214, 1] = "application/vnd.ms-powerpoint";
			types[215, 0] = ".potm";
			types[215, 1] = "application/vnd.ms-powerpoint.template.macroEnabled.12";
			types[216, 0] = ".potx";
			types[216, 1] = "application/vnd.openxmlformats-officedocument.presentationml.template";
			types[217, 0] = ".ppam";
			types[217, 1] = "application/vnd.ms-powerpoint.addin.macroEnabled.12";
			types[218, 0] = ".ppm";
			types[218, 1] = "image/x-portable-pixmap";
			types[219, 0] = ".pps";
			types[219, 1] = "application/vnd.ms-powerpoint";
			types[220, 0] = ".ppsm";
			types[220, 1] = "application/vnd.ms-powerpoint.slideshow.macroEnabled.12";
			types[221, 0] = ".ppsx";
			types[221, 1] = "application/vnd.openxmlformats-officedocument.presentationml.slideshow";
			types[222, 0] = ".ppt";
			types[222, 1] = "application/vnd.ms-powerpoint";
			types[223, 0] = ".pptm";
			types[223, 1] = "application/vnd.ms-powerpoint.presentation.macroEnabled.12";
			types[224, 0] = ".pptx";
			types[224, 1] = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
			types[225, 0] = ".prf";
			types[225, 1] = "application/pics-rules";
			types[226, 0] = ".prm";
			types[226, 1] = "application/octet-stream";
			types[227, 0] = ".prx";
			types[227, 1] = "application/octet-stream";
			types[228, 0] = ".ps";
			types[228, 1] = "application/postscript";
			types[229, 0] = ".psd";
			types[229, 1] = "application/octet-stream";
			types[230, 0] = ".psm";
			types[230, 1] = "application/octet-stream";
			types[231, 0] = ".psp";
			types[231, 1] = "application/octet-stream";
			types[232, 0] = ".pub";
			types[232, 1] = "application/x-mspublisher";
			types[233, 0] = ".qt";
			types[233, 1] = "video/quicktime";
			types[234, 0] = ".qtl";
			types[234, 1] = "application/x-quicktimeplayer";
			types[235, 0] = ".qxd";
			types[235, 1] = "application/octet-stream";
			types[236, 0] = ".ra";
			types[236, 1] = "audio/x-pn-realaudio";
			types[237, 0] = ".ram";
			types[237, 1] = "audio/x-pn-realaudio";
			types[238, 0] = ".rar";
			types[238, 1] = "application/octet-stream";
			types[239, 0] = ".ras";
			types[239, 1] = "image/x-cmu-raster";
			types[240, 0] = ".rf";
			types[240, 1] = "image/vnd.rn-realflash";
			types[241, 0] = ".rgb";
			types[241, 1] = "image/x-rgb";
			types[242, 0] = ".rm";
			types[242, 1] = "application/vnd.rn-realmedia";
			types[243, 0] = ".rmi";
			types[243, 1] = "audio/mid";
			types[244, 0] = ".roff";
			types[244, 1] = "application/x-troff";
			types[245, 0] = ".rpm";
			types[245, 1] = "audio/x-pn-realaudio-plugin";
			types[246, 0] = ".rtf";
			types[246, 1] = "application/rtf";
			types[247, 0] = ".rtx";
			types[247, 1] = "text/richtext";
			types[248, 0] = ".scd";
			types[248, 1] = "application/x-msschedule";
			types[249, 0] = ".sct";
			types[249, 1] = "text/scriptlet";
			types[250, 0] = ".sea";
			types[250, 1] = "application/octet-stream";
			types[251, 0] = ".setpay";
			types[251, 1] = "application/set-payment-initiation";
			types[252, 0] = ".setreg";
			types[252, 1] = "application/set-registration-initiation";
			types[253, 0] = ".sgml";
			types[253, 1] = "text/sgml";
			types[254, 0] = ".sh";
			types[254, 1] = "application/x-sh";
			types[255, 0] = ".shar";
			types[255, 1] = "application/x-shar";
			types[256, 0] = ".sit";
			types[256, 1] = "application/x-stuffit";
			types[257, 0] = ".sldm";
			types[257, 1] = "application/vnd.ms-powerpoint.slide.macroEnabled.12";
			types[258, 0] = ".sldx";
			types[258, 1] = "application/vnd.openxmlformats-officedocument.presentationml.slide";
			types[259, 0] = ".smd";
			types[259, 1] = "audio/x-smd";
			types[260, 0] = ".smi";
			types[260, 1] = "application/octet-stream";
			types[261, 0] = ".smx";
			types[261, 1] = "audio/x-smd";
			types[262, 0] = ".smz";
			types[262, 1] = "audio/x-smd";
			types[263, 0] = ".snd";
			types[263, 1] = "audio/basic";
			types[264, 0] = ".snp";
			types[264, 1] = "application/octet-stream";
			types[265, 0] = ".spc";
			types[265, 1] = "application/x-pkcs7-certificates";
			types[266, 0] = ".spl";
			types[266, 1] = "application/futuresplash";
			types[267, 0] = ".spx";
			types[267, 1] = "audio/ogg";
			types[268, 0] = ".src";
			types[268, 1] = "application/x-wais-source";
			types[269, 0] = ".ssm";
			types[269, 1] = "application/streamingmedia";
			types[270, 0] = ".sst";
			types[270, 1] = "application/vnd.ms-pki.certstore";
			types[271, 0] = ".stl";
			types[271, 1] = "application/vnd.ms-pki.stl";
			types[272, 0] = ".sv4cpio";
			types[272, 1] = "application/x-sv4cpio";
			types[273, 0] = ".sv4crc";
			types[273, 1] = "application/x-sv4crc";
			types[274, 0] = ".svg";
			types[274, 1] = "image/svg+xml";
			types[275, 0] = ".svgz";
			types[275, 1] = "image/svg+xml";
			types[276, 0] = ".swf";
			types[276, 1] = "application/x-shockwave-flash";
			types[277, 0] = ".t";
			types[277, 1] = "application/x-troff";
			types[278, 0] = ".tar";
			types[278, 1] = "application/x-tar";
			types[279, 0] = ".tcl";
			types[279, 1] = "application/x-tcl";
			types[280, 0] = ".tex";
			types[280, 1] = "application/x-tex";
			types[281, 0] = ".texi";
			types[281, 1] = "application/x-texinfo";
			types[282, 0] = ".texinfo";
			types[282, 1] = "application/x-texinfo";
			types[283, 0] = ".tgz";
			types[283, 1] = "application/x-compressed";
			types[284, 0] = ".thmx";
			types[284, 1] = "application/vnd.ms-officetheme";
			types[285, 0] = ".thn";
			types[285, 1] = "application/octet-stream";
			types[286, 0] = ".tif";
			types[286, 1] = "image/tiff";
			types[287, 0] = ".tiff";
			types[287, 1] = "image/tiff";
			types[288, 0] = ".toc";
			types[288, 1] = "application/octet-stream";
			types[289, 0] = ".tr";
			types[289, 1] = "application/x-troff";
			types[290, 0] = ".trm";
			types[290, 1] = "application/x-msterminal";
			types[291, 0] = ".ts";
			types[291, 1] = "video/vnd.dlna.mpeg-tts";
			types[292, 0] = ".tsv";
			types[292, 1] = "text/tab-separated-values";
			types[293, 0] = ".ttf";
			types[293, 1] = "application/octet-stream";
			types[294, 0] = ".tts";
			types[294, 1] = "video/vnd.dlna.mpeg-tts";
			types[295, 0] = ".u32";
			types[295, 1] = "application/octet-stream";
			types[296, 0] = ".uls";
			types[296, 1] = "text/iuls";
			types[297, 0] = ".ustar";
			types[297, 1] = "application/x-ustar";
			types[298, 0] = ".vbs";
			types[298, 1] = "text/vbscript";
			types[299, 0] = ".vcf";
			types[299, 1] = "text/x-vcard";
			types[300, 0] = ".vcs";
			types[300, 1] = "text/plain";
			types[301, 0] = ".vdx";
			types[301, 1] = "application/vnd.ms-visio.viewer";
			types[302, 0] = ".vml";
			types[302, 1] = "text/xml";
			types[303, 0] = ".vsd";
			types[303, 1] = "application/vnd.visio";
			types[304, 0] = ".vss";
			types[304, 1] = "application/vnd.visio";
			types[305, 0] = ".vst";
			types[305, 1] = "application/vnd.visio";
			types[306, 0] = ".vsto";
			types[306, 1] = "application/x-ms-vsto";
			types[307, 0] = ".vsw";
			types[307, 1] = "application/vnd.visio";
			types[308, 0] = ".vsx";
			types[308, 1] = "application/vnd.visio";
			types[309, 0] = ".vtx";
			types[309, 1] = "application/vnd.visio";
			types[310, 0] = ".wav";
			types[310, 1] = "audio/wav";
			types[311, 0] = ".wax";
			types[311, 1] = "audio/x-ms-wax";
			types[312, 0] = ".wbmp";
			types[312, 1] = "image/vnd.wap.wbmp";
			types[313, 0] = ".wcm";
			types[313, 1] = "application/vnd.ms-works";
			types[314, 0] = ".wdb";
			types[314, 1] = "application/vnd.ms-works";
			types[315, 0] = ".webm";
			types[315, 1] = "video/webm";
			types[316, 0] = ".wks";
			types[316, 1] = "application/vnd.ms-works";
			types[317, 0] = ".wm";
			types[317, 1] = "video/x-ms-wm";
			types[318, 0] = ".wma";
			types[318, 1] = "audio/x-ms-wma";
			types[319, 0] = ".wmd";
			types[319, 1] = "application/x-ms-wmd";
			types[320, 0] = ".wmf";
			types[320, 1] = "application/x-msmetafile";
			types[321, 0] = ".wml";
			types[321, 1] = "text/vnd.wap.wml";
			types[322, 0] = ".wmlc";
			types[322, 1] = "application/vnd.wap.wmlc";
			types[323, 0] = ".wmls";
			types[323, 1] = "text/vnd.wap.wmlscript";
			types[324, 0] = ".wmlsc";
			types[324, 1] = "application/vnd.wap.wmlscriptc";
			types[325, 0] = ".wmp";
			types[325, 1] = "video/x-ms-wmp";
			types[326, 0] = ".wmv";
			types[326, 1] = "video/x-ms-wmv";
			types[327, 0] = ".wmx";
			types[327, 1] = "video/x-ms-wmx";
			types[328, 0] = ".wmz";
			types[328, 1] = "application/x-ms-wmz";
			types[329, 0] = ".woff";
			types[329, 1] = "font/x-woff";
			types[330, 0] = ".wps";
			types[330, 1] = "application/vnd.ms-works";
			types[331, 0] = ".wri";
			types[331, 1] = "application/x-mswrite";
			types[332, 0] = ".wrl";
			types[332, 1] = "x-world/x-vrml";
			types[333, 0] = ".wrz";
			types[333, 1] = "x-world/x-vrml";
			types[334, 0] = ".wsdl";
			types[334, 1] = "text/xml";
			types[335, 0] = ".wtv";
			types[335, 1] = "video/x-ms-wtv";
			types[336, 0] = ".wvx";
			types[336, 1] = "video/x-ms-wvx";
			types[337, 0] = ".x";
			types[337, 1] = "application/directx";
			types[338, 0] = ".xaf";
			types[338, 1] = "x-world/x-vrml";
			types[339, 0] = ".xaml";
			types[339, 1] = "application/xaml+xml";
			types[340, 0] = ".xap";
			types[340, 1] = "application/x-silverlight-app";
			types[341, 0] = ".xbap";
			types[341, 1] = "application/x-ms-xbap";
			types[342, 0] = ".xbm";
			types[342, 1] = "image/x-xbitmap";
			types[343, 0] = ".xdr";
			types[343, 1] = "text/plain";
			types[344, 0] = ".xht";
			types[344, 1] = "application/xhtml+xml";
			types[345, 0] = ".xhtml";
			types[345, 1] = "application/xhtml+xml";
			types[346, 0] = ".xla";
			types[346, 1] = "application/vnd.ms-excel";
			types[347, 0] = ".xlam";
			types[347, 1] = "application/vnd.ms-excel.addin.macroEnabled.12";
			types[348, 0] = ".xlc";
			types[348, 1] = "application/vnd.ms-excel";
			types[349, 0] = ".xlm";
			types[349, 1] = "application/vnd.ms-excel";
			types[350, 0] = ".xls";
			types[350, 1] = "application/vnd.ms-excel";
			types[351, 0] = ".xlsb";
			types[351, 1] = "application/vnd.ms-excel.sheet.binary.macroEnabled.12";
			types[352, 0] = ".xlsm";
			types[352, 1] = "application/vnd.ms-excel.sheet.macroEnabled.12";
			types[353, 0] = ".xlsx";
			types[353, 1] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
			types[354, 0] = ".xlt";
			types[354, 1] = "application/vnd.ms-excel";
			types[355, 0] = ".xltm";
			types[355, 1] = "application/vnd.ms-excel.template.macroEnabled.12";
			types[356, 0] = ".xltx";
			types[356, 1] = "application/vnd.openxmlformats-officedocument.spreadsheetml.template";
			types[357, 0] = ".xlw";
			types[357, 1] = "application/vnd.ms-excel";
			types[358, 0] = ".xof";
			types[358, 1] = "x-world/x-vrml";
			types[359, 0] = ".xpm";
			types[359, 1] = "image/x-xpixmap";
			types[360, 0] = ".xps";
			types[360, 1] = "application/vnd.ms-xpsdocument";
			types[361, 0] = ".xsd";
			types[361, 1] = "text/xml";
			types[362, 0] = ".xsf";
			types[362, 1] = "text/xml";
			types[363, 0] = ".xsl";
			types[363, 1] = "text/xml";
			types[364, 0] = ".xslt";
			types[364, 1] = "text/xml";
			types[365, 0] = ".xsn";
			types[365, 1] = "application/octet-stream";
			types[366, 0] = ".xtp";
			types[366, 1] = "application/octet-stream";
			types[367, 0] = ".xwd";
			types[367, 1] = "image/x-xwindowdump";
			types[368, 0] = ".z";
			types[368, 1] = "application/x-compress";
			types[369, 0] = ".zip";
			types[369, 1] = "application/x-zip-compressed";
			MimeCodec.MimeTypeTable = types;
		}


		#endregion
	}
}
