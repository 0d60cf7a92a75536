/*
 * Provides the MIME encoding and decoding helpers used when building and parsing mail. It decodes
 * RFC 2047 encoded-word headers and base64, quoted-printable and uuencoded bodies, and it encodes
 * base64 and wrapped quoted-printable text. It also reads header fields and parameters from a
 * ByteCursor, maps charsets to code pages and file extensions to content types, builds message
 * ids, wraps text and splits HTML into tokens; it also checks license code formats and a trial
 * period. Many decoders and encoders work in two passes: called with a null output array they only
 * count the bytes they would write, then the caller allocates exactly that many and calls again to
 * fill them. The only shared state is static: the line settings, the base64 alphabet, two salts
 * and the charset and extension tables.
 */
using System;
using System.IO;
using System.Security;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Reflection;
using System.Collections.Generic;


namespace EAGetMail
{
	/// <summary>
	/// Every member is static, so the class holds no per-instance state and its helpers can be
	/// called in any order.
	/// </summary>
	internal sealed class MimeCodec
	{
		// legacy charsets (windows-1252, gb2312, iso-8859-2, ...) come from the code-page provider,
		// registered once when the assembly loads
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void RegisterCodePages()
		{
			// Without this provider, GetEncoding throws for names such as gb2312 or windows-1252.
			// DecodeMimeHeader would then quietly fall back to Encoding.Default, while
			// EncodeFileName and NeedsHeaderEncoding would throw.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>
		/// This is the line width EncodeFileName passes to EncodeQuotedPrintableWrapped for
		/// Q-encoded names. It is a public mutable static, so changing it affects every later
		/// caller.
		/// </summary>
		public static int LineLength = 76;
		public static string NewLine = "\r\n";
		/// <summary>
		/// A line break followed by a tab is a folding point: the continuation line starts with
		/// whitespace, so readers treat it as part of the same header field.
		/// </summary>
		public static string LineBreakWithTab = "\r\n\t";
		
		/// <summary>
		/// Maps each 6-bit value 0–63 to its base64 character. All the characters are ASCII, so
		/// each one becomes exactly one byte, and the array index equals the 6-bit value that
		/// EncodeBase64Quad looks up.
		/// </summary>
		private static byte[] Base64Alphabet = System.Text.Encoding.Default.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
		/// <summary>
		/// Decoded once, when the type is initialized. IsBlockedSerial always uses this salt for
		/// codes that do not take the fourth-character 'B' path.
		/// </summary>
		private static string LicenseSalt = DecodeBase64Text("UExBQ0VIT0xERVI=");
		private static string RegistrationSalt = DecodeBase64Text("");
		/// <summary>
		/// Each row pairs a charset name with its code page, held as a decimal string. GetCodePage
		/// and GetCharsetByCodePage scan from the top and stop at the first match, so where a name
		/// or code page appears more than once the earlier row wins. For example, iso-2022-jp gives
		/// 50222, not 50220.
		/// </summary>
		private static string[,] CharsetCodePages = new String[,]{{"DIN_66003", "20106"},
{"NS_4551-1", "20108"},
{"SEN_850200_B", "20107"},
{"_autodetect", "50932"},
{"_autodetect_kr", "50949"},
{"big5", "950"},
{"csISO2022JP", "50221"},
{"euc-kr", "51949"},
{"gb2312", "936"},
{"hz-gb-2312", "52936"},
{"ibm852", "852"},
{"ibm866", "866"},
{"irv", "20105"},
{"iso-2022-jp", "50222"},
{"iso-2022-jp", "50220"},
{"iso-2022-kr", "50225"},
{"euc-kr", "51949"},
{"iso-8859-1", "28591"},
{"iso-8859-2", "28592"},
{"iso-8859-3", "28593"},
{"iso-8859-4", "28594"},
{"iso-8859-5", "28595"},
{"iso-8859-6", "28596"},
{"iso-8859-7", "28597"},
{"iso-8859-8", "28598"},
{"iso-8859-9", "28599"},
{"iso-8859-15", "28605"},
{"koi8-r", "20866"},
{"ks_c_5601", "949"},
{"ks_c_5601-1987", "949"},
{"shift-jis", "932"},
{"unicode", "1200"},
{"unicodeFEFF", "1201"},
{"utf-7", "65000"},
{"utf-8", "65001"},
{"windows-1250", "1250"},
{"windows-1251", "1251"},
{"windows-1252", "1252"},
{"windows-1253", "1253"},
{"windows-1254", "1254"},
{"windows-1255", "1255"},
{"windows-1256", "1256"},
{"windows-1257", "1257"},
{"windows-1258", "1258"},
{"windows-874", "874"},
{"GB18030", "54936"},
{"hz-gb-2312", "52936"},
{"x-euc", "51932"}};
		/// <summary>
		/// Each row pairs an extension, including its leading dot, with a MIME type.
		/// GetContentTypebyFileName compares them ordinally and ignores case, so ".IVF" also
		/// matches "clip.ivf".
		/// </summary>
		private static string[,] ContentTypes = new String[,]{{".323", "text/h323"},
{".3g2", "video/3gpp2"},
{".3gp2", "video/3gpp2"},
{".3gp", "video/3gpp"},
{".3gpp", "video/3gpp"},
{".aaf", "application/octet-stream"},
{".aac", "audio/aac"},
{".aca", "application/octet-stream"},
{".accdb", "application/msaccess"},
{".accde", "application/msaccess"},
{".accdt", "application/msaccess"},
{".acx", "application/internet-property-stream"},
{".adt", "audio/vnd.dlna.adts"},
{".adts", "audio/vnd.dlna.adts"},
{".afm", "application/octet-stream"},
{".ai", "application/postscript"},
{".aif", "audio/x-aiff"},
{".aifc", "audio/aiff"},
{".aiff", "audio/aiff"},
{".application", "application/x-ms-application"},
{".art", "image/x-jg"},
{".asd", "application/octet-stream"},
{".asf", "video/x-ms-asf"},
{".asi", "application/octet-stream"},
{".asm", "text/plain"},
{".asr", "video/x-ms-asf"},
{".asx", "video/x-ms-asf"},
{".atom", "application/atom+xml"},
{".au", "audio/basic"},
{".avi", "video/avi"},
{".axs", "application/olescript"},
{".bas", "text/plain"},
{".bcpio", "application/x-bcpio"},
{".bin", "application/octet-stream"},
{".bmp", "image/bmp"},
{".c", "text/plain"},
{".cab", "application/vnd.ms-cab-compressed"},
{".calx", "application/vnd.ms-office.calx"},
{".cat", "application/vnd.ms-pki.seccat"},
{".cdf", "application/x-cdf"},
{".chm", "application/octet-stream"},
{".class", "application/x-java-applet"},
{".clp", "application/x-msclip"},
{".cmx", "image/x-cmx"},
{".cnf", "text/plain"},
{".cod", "image/cis-cod"},
{".cpio", "application/x-cpio"},
{".cpp", "text/plain"},
{".crd", "application/x-mscardfile"},
{".crl", "application/pkix-crl"},
{".crt", "application/x-x509-ca-cert"},
{".csh", "application/x-csh"},
{".css", "text/css"},
{".csv", "application/octet-stream"},
{".cur", "application/octet-stream"},
{".dcr", "application/x-director"},
{".deploy", "application/octet-stream"},
{".der", "application/x-x509-ca-cert"},
{".dib", "image/bmp"},
{".dir", "application/x-director"},
{".disco", "text/xml"},
{".dll", "application/x-msdownload"},
{".dll.config", "text/xml"},
{".dlm", "text/dlm"},
{".doc", "application/msword"},
{".docm", "application/vnd.ms-word.document.macroEnabled.12"},
{".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"},
{".dot", "application/msword"},
{".dotm", "application/vnd.ms-word.template.macroEnabled.12"},
{".dotx", "application/vnd.openxmlformats-officedocument.wordprocessingml.template"},
{".dsp", "application/octet-stream"},
{".dtd", "text/xml"},
{".dvi", "application/x-dvi"},
{".dvr-ms", "video/x-ms-dvr"},
{".dwf", "drawing/x-dwf"},
{".dwp", "application/octet-stream"},
{".dxr", "application/x-director"},
{".eml", "message/rfc822"},
{".emz", "application/octet-stream"},
{".eot", "application/vnd.ms-fontobject"},
{".eps", "application/postscript"},
{".etx", "text/x-setext"},
{".evy", "application/envoy"},
{".exe", "application/octet-stream"},
{".exe.config", "text/xml"},
{".fdf", "application/vnd.fdf"},
{".fif", "application/fractals"},
{".fla", "application/octet-stream"},
{".flr", "x-world/x-vrml"},
{".flv", "video/x-flv"},
{".gif", "image/gif"},
{".gtar", "application/x-gtar"},
{".gz", "application/x-gzip"},
{".h", "text/plain"},
{".hdf", "application/x-hdf"},
{".hdml", "text/x-hdml"},
{".hhc", "application/x-oleobject"},
{".hhk", "application/octet-stream"},
{".hhp", "application/octet-stream"},
{".hlp", "application/winhlp"},
{".hqx", "application/mac-binhex40"},
{".hta", "application/hta"},
{".htc", "text/x-component"},
{".htm", "text/html"},
{".html", "text/html"},
{".htt", "text/webviewhtml"},
{".hxt", "text/html"},
{".ico", "image/x-icon"},
{".ics", "text/calendar"},
{".ief", "image/ief"},
{".iii", "application/x-iphone"},
{".inf", "application/octet-stream"},
{".ins", "application/x-internet-signup"},
{".isp", "application/x-internet-signup"},
{".IVF", "video/x-ivf"},
{".jar", "application/java-archive"},
{".java", "application/octet-stream"},
{".jck", "application/liquidmotion"},
{".jcz", "application/liquidmotion"},
{".jfif", "image/pjpeg"},
{".jpb", "application/octet-stream"},
{".jpe", "image/jpeg"},
{".jpeg", "image/jpeg"},
{".jpg", "image/jpeg"},
{".js", "application/javascript"},
{".jsx", "text/jscript"},
{".latex", "application/x-latex"},
{".lit", "application/x-ms-reader"},
{".lpk", "application/octet-stream"},
{".lsf", "video/x-la-asf"},
{".lsx", "video/x-la-asf"},
{".lzh", "application/octet-stream"},
{".m13", "application/x-msmediaview"},
{".m14", "application/x-msmediaview"},
{".m1v", "video/mpeg"},
{".m2ts", "video/vnd.dlna.mpeg-tts"},
{".m3u", "audio/x-mpegurl"},
{".m4a", "audio/mp4"},
{".m4v", "video/mp4"},
{".man", "application/x-troff-man"},
{".manifest", "application/x-ms-manifest"},
{".map", "text/plain"},
{".mdb", "application/x-msaccess"},
{".mdp", "application/octet-stream"},
{".me", "application/x-troff-me"},
{".mht", "message/rfc822"},
{".mhtml", "message/rfc822"},
{".mid", "audio/mid"},
{".midi", "audio/mid"},
{".mix", "application/octet-stream"},
{".mmf", "application/x-smaf"},
{".mno", "text/xml"},
{".mny", "application/x-msmoney"},
{".mov", "video/quicktime"},
{".movie", "video/x-sgi-movie"},
{".mp2", "video/mpeg"},
{".mp3", "audio/mpeg"},
{".mp4", "video/mp4"},
{".mp4v", "video/mp4"},
{".mpa", "video/mpeg"},
{".mpe", "video/mpeg"},
{".mpeg", "video/mpeg"},
{".mpg", "video/mpeg"},
{".mpp", "application/vnd.ms-project"},
{".mpv2", "video/mpeg"},
{".ms", "application/x-troff-ms"},
{".msi", "application/octet-stream"},
{".mso", "application/octet-stream"},
{".mvb", "application/x-msmediaview"},
{".mvc", "application/x-miva-compiled"},
{".nc", "application/x-netcdf"},
{".nsc", "video/x-ms-asf"},
{".nws", "message/rfc822"},
{".ocx", "application/octet-stream"},
{".oda", "application/oda"},
{".odc", "text/x-ms-odc"},
{".ods", "application/oleobject"},
{".oga", "audio/ogg"},
{".ogg", "video/ogg"},
{".ogv", "video/ogg"},
{".one", "application/onenote"},
{".onea", "application/onenote"},
{".onetoc", "application/onenote"},
{".onetoc2", "application/onenote"},
{".onetmp", "application/onenote"},
{".onepkg", "application/onenote"},
{".osdx", "application/opensearchdescription+xml"},
{".otf", "font/otf"},
{".p10", "application/pkcs10"},
{".p12", "application/x-pkcs12"},
{".p7b", "application/x-pkcs7-certificates"},
{".p7c", "application/pkcs7-mime"},
{".p7m", "application/pkcs7-mime"},
{".p7r", "application/x-pkcs7-certreqresp"},
{".p7s", "application/pkcs7-signature"},
{".pbm", "image/x-portable-bitmap"},
{".pcx", "application/octet-stream"},
{".pcz", "application/octet-stream"},
{".pdf", "application/pdf"},
{".pfb", "application/octet-stream"},
{".pfm", "application/octet-stream"},
{".pfx", "application/x-pkcs12"},
{".pgm", "image/x-portable-graymap"},
{".pko", "application/vnd.ms-pki.pko"},
{".pma", "application/x-perfmon"},
{".pmc", "application/x-perfmon"},
{".pml", "application/x-perfmon"},
{".pmr", "application/x-perfmon"},
{".pmw", "application/x-perfmon"},
{".png", "image/png"},
{".pnm", "image/x-portable-anymap"},
{".pnz", "image/png"},
{".pot", "application/vnd.ms-powerpoint"},
{".potm", "application/vnd.ms-powerpoint.template.macroEnabled.12"},
{".potx", "application/vnd.openxmlformats-officedocument.presentationml.template"},
{".ppam", "application/vnd.ms-powerpoint.addin.macroEnabled.12"},
{".ppm", "image/x-portable-pixmap"},
{".pps", "application/vnd.ms-powerpoint"},
{".ppsm", "application/vnd.ms-powerpoint.slideshow.macroEnabled.12"},
{".ppsx", "application/vnd.openxmlformats-officedocument.presentationml.slideshow"},
{".ppt", "application/vnd.ms-powerpoint"},
{".pptm", "application/vnd.ms-powerpoint.presentation.macroEnabled.12"},
{".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation"},
{".prf", "application/pics-rules"},
{".prm", "application/octet-stream"},
{".prx", "application/octet-stream"},
{".ps", "application/postscript"},
{".psd", "application/octet-stream"},
{".psm", "application/octet-stream"},
{".psp", "application/octet-stream"},
{".pub", "application/x-mspublisher"},
{".qt", "video/quicktime"},
{".qtl", "application/x-quicktimeplayer"},
{".qxd", "application/octet-stream"},
{".ra", "audio/x-pn-realaudio"},
{".ram", "audio/x-pn-realaudio"},
{".rar", "application/octet-stream"},
{".ras", "image/x-cmu-raster"},
{".rf", "image/vnd.rn-realflash"},
{".rgb", "image/x-rgb"},
{".rm", "application/vnd.rn-realmedia"},
{".rmi", "audio/mid"},
{".roff", "application/x-troff"},
{".rpm", "audio/x-pn-realaudio-plugin"},
{".rtf", "application/rtf"},
{".rtx", "text/richtext"},
{".scd", "application/x-msschedule"},
{".sct", "text/scriptlet"},
{".sea", "application/octet-stream"},
{".setpay", "application/set-payment-initiation"},
{".setreg", "application/set-registration-initiation"},
{".sgml", "text/sgml"},
{".sh", "application/x-sh"},
{".shar", "application/x-shar"},
{".sit", "application/x-stuffit"},
{".sldm", "application/vnd.ms-powerpoint.slide.macroEnabled.12"},
{".sldx", "application/vnd.openxmlformats-officedocument.presentationml.slide"},
{".smd", "audio/x-smd"},
{".smi", "application/octet-stream"},
{".smx", "audio/x-smd"},
{".smz", "audio/x-smd"},
{".snd", "audio/basic"},
{".snp", "application/octet-stream"},
{".spc", "application/x-pkcs7-certificates"},
{".spl", "application/futuresplash"},
{".spx", "audio/ogg"},
{".src", "application/x-wais-source"},
{".ssm", "application/streamingmedia"},
{".sst", "application/vnd.ms-pki.certstore"},
{".stl", "application/vnd.ms-pki.stl"},
{".sv4cpio", "application/x-sv4cpio"},
{".sv4crc", "application/x-sv4crc"},
{".svg", "image/svg+xml"},
{".svgz", "image/svg+xml"},
{".swf", "application/x-shockwave-flash"},
{".t", "application/x-troff"},
{".tar", "application/x-tar"},
{".tcl", "application/x-tcl"},
{".tex", "application/x-tex"},
{".texi", "application/x-texinfo"},
{".texinfo", "application/x-texinfo"},
{".tgz", "application/x-compressed"},
{".thmx", "application/vnd.ms-officetheme"},
{".thn", "application/octet-stream"},
{".tif", "image/tiff"},
{".tiff", "image/tiff"},
{".toc", "application/octet-stream"},
{".tr", "application/x-troff"},
{".trm", "application/x-msterminal"},
{".ts", "video/vnd.dlna.mpeg-tts"},
{".tsv", "text/tab-separated-values"},
{".ttf", "application/octet-stream"},
{".tts", "video/vnd.dlna.mpeg-tts"},
{".txt", "text/plain"},
{".u32", "application/octet-stream"},
{".uls", "text/iuls"},
{".ustar", "application/x-ustar"},
{".vbs", "text/vbscript"},
{".vcf", "text/x-vcard"},
{".vcs", "text/plain"},
{".vdx", "application/vnd.ms-visio.viewer"},
{".vml", "text/xml"},
{".vsd", "application/vnd.visio"},
{".vss", "application/vnd.visio"},
{".vst", "application/vnd.visio"},
{".vsto", "application/x-ms-vsto"},
{".vsw", "application/vnd.visio"},
{".vsx", "application/vnd.visio"},
{".vtx", "application/vnd.visio"},
{".wav", "audio/wav"},
{".wax", "audio/x-ms-wax"},
{".wbmp", "image/vnd.wap.wbmp"},
{".wcm", "application/vnd.ms-works"},
{".wdb", "application/vnd.ms-works"},
{".webm", "video/webm"},
{".wks", "application/vnd.ms-works"},
{".wm", "video/x-ms-wm"},
{".wma", "audio/x-ms-wma"},
{".wmd", "application/x-ms-wmd"},
{".wmf", "application/x-msmetafile"},
{".wml", "text/vnd.wap.wml"},
{".wmlc", "application/vnd.wap.wmlc"},
{".wmls", "text/vnd.wap.wmlscript"},
{".wmlsc", "application/vnd.wap.wmlscriptc"},
{".wmp", "video/x-ms-wmp"},
{".wmv", "video/x-ms-wmv"},
{".wmx", "video/x-ms-wmx"},
{".wmz", "application/x-ms-wmz"},
{".woff", "font/x-woff"},
{".wps", "application/vnd.ms-works"},
{".wri", "application/x-mswrite"},
{".wrl", "x-world/x-vrml"},
{".wrz", "x-world/x-vrml"},
{".wsdl", "text/xml"},
{".wtv", "video/x-ms-wtv"},
{".wvx", "video/x-ms-wvx"},
{".x", "application/directx"},
{".xaf", "x-world/x-vrml"},
{".xaml", "application/xaml+xml"},
{".xap", "application/x-silverlight-app"},
{".xbap", "application/x-ms-xbap"},
{".xbm", "image/x-xbitmap"},
{".xdr", "text/plain"},
{".xht", "application/xhtml+xml"},
{".xhtml", "application/xhtml+xml"},
{".xla", "application/vnd.ms-excel"},
{".xlam", "application/vnd.ms-excel.addin.macroEnabled.12"},
{".xlc", "application/vnd.ms-excel"},
{".xlm", "application/vnd.ms-excel"},
{".xls", "application/vnd.ms-excel"},
{".xlsb", "application/vnd.ms-excel.sheet.binary.macroEnabled.12"},
{".xlsm", "application/vnd.ms-excel.sheet.macroEnabled.12"},
{".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"},
{".xlt", "application/vnd.ms-excel"},
{".xltm", "application/vnd.ms-excel.template.macroEnabled.12"},
{".xltx", "application/vnd.openxmlformats-officedocument.spreadsheetml.template"},
{".xlw", "application/vnd.ms-excel"},
{".xml", "text/xml"},
{".xof", "x-world/x-vrml"},
{".xpm", "image/x-xpixmap"},
{".xps", "application/vnd.ms-xpsdocument"},
{".xsd", "text/xml"},
{".xsf", "text/xml"},
{".xsl", "text/xml"},
{".xslt", "text/xml"},
{".xsn", "application/octet-stream"},
{".xtp", "application/octet-stream"},
{".xwd", "image/x-xwindowdump"},
{".z", "application/x-compress"},
{".zip", "application/x-zip-compressed"}};

		/// <summary>
		/// Turns base64 text into bytes, then turns those bytes into a string with
		/// Encoding.Default. FromBase64String throws FormatException when the text is not valid
		/// base64.
		/// </summary>
		internal static string DecodeBase64Text(string text)
		{
			byte[] data = System.Convert.FromBase64String(text);
			return System.Text.Encoding.Default.GetString(data, 0, data.Length);
		}

		/// <summary>
		/// Rejects a disabled check, an empty code or a code longer than 2006 characters before any
		/// parsing. Otherwise the result comes entirely from IsBlockedSerial. Because enabled is
		/// tested first, a null code with enabled false returns false without being dereferenced.
		/// </summary>
		internal static Boolean CheckLicenseFormat(String code, String salt, Boolean enabled)
		{
			if (!enabled)
				return false;

			if (code.Length > 2006)
				return false;

			if (code.Length == 0)
				return false;

			return IsBlockedSerial(code, salt, enabled);
		}

		/// <summary>
		/// Validates a 54-character code by its shape: a five-digit serial at offset 15, a
		/// 21-character prefix, and a hash text after it. The prefix is interleaved with the salt,
		/// the result is hashed, and the hash is rendered as uppercase hex with a dash after the
		/// eighth byte. That hex must equal the remaining text, ignoring case.
		/// </summary>
		internal static Boolean VerifyRegistrationCode(String code, string salt)
		{
			// IsBlockedSerial only calls this method with a code of exactly 54 characters, so this
			// substring is always in range. int.Parse throws FormatException if the five
			// characters are not a number.
			string serialText = code.Substring(15, 5);
			int serial = int.Parse(serialText);

			// The three serial values computed in these subtractions are rejected before any
			// hashing takes place.
			if (serial == 117 - 70)
				return false;

			if (serial == 132 - 69)
				return false;

			if (serial == 731 - 51)
				return false;

			// The hash text is everything after the first 21 characters. A 54-character code
			// therefore leaves 33 characters to compare.
			String expected = code.Substring(21);
			string prefix = code.Substring(0,21);

			System.Text.StringBuilder mixed = new StringBuilder();
			int prefixIndex = 0;
			int saltIndex = 0;

			// Takes one prefix character, then one salt character while any remain. Once the salt
			// runs out, the rest of the prefix is appended alone. For example, prefix "ABC" with
			// salt "xy" gives "AxByC".
			while(prefixIndex < prefix.Length)
			{
				mixed.Append(prefix[prefixIndex]);
				prefixIndex += 1;

				if(saltIndex < salt.Length)
				{
					mixed.Append(salt[saltIndex]);
					saltIndex += 1;
				}
			}
			// On .NET Core and later, Encoding.Default is UTF-8, so non-ASCII characters in the
			// code or salt become several bytes before hashing.
			Encoding encoding = Encoding.Default;
			byte[] bytes = encoding.GetBytes(mixed.ToString());
			byte[] hash =  SecureMailCrypto.ComputeCryptoHash(0,bytes,null);

			System.Text.StringBuilder hex = new StringBuilder();
			int index;
			byte value;

			// Each byte becomes two uppercase hex digits. With a 16-byte hash this gives 16
			// digits, a dash, then 16 more, which is 33 characters and matches the length of the
			// expected text.
			for (index=0;index<hash.Length;index++)
			{								
				value = hash[index];
				hex.Append(value.ToString("X2"));
				// The dash goes after byte index 7, that is after the first 16 hex digits,
				// matching where the dash sits in the code's hash text.
				if (index ==7)
				{
					hex.Append("-");			
				}
			}
			
			string computed = hex.ToString();
			// U, V and T in the supplied hash text are read as the digit 0. The computed side is
			// pure hex and never contains those letters.
			expected = expected.Replace('U','0');
			expected = expected.Replace('V','0');
			expected = expected.Replace('T','0');

			return (String.Compare(expected,computed,true) == 0);
		}


		/// <summary>
		/// Works like VerifyRegistrationCode but without the serial checks or the dash. The text is
		/// interleaved with the salt, hashed, and written as continuous hex. It returns true when
		/// that hex equals expected, ignoring case.
		/// </summary>
		internal static Boolean MatchHashedCode(String text, string salt, string expected)
		{
			System.Text.StringBuilder mixed = new StringBuilder();
			int textIndex = 0;
			int saltIndex = 0;

			while(textIndex < text.Length)
			{
				mixed.Append(text[textIndex]);
				textIndex += 1;

				if(saltIndex < salt.Length)
				{
					mixed.Append(salt[saltIndex]);
					saltIndex++;
				}
			}

			Encoding encoding = Encoding.Default;
			byte[] bytes = encoding.GetBytes(mixed.ToString());
			byte[] hash = SecureMailCrypto.ComputeCryptoHash(0,bytes,null);

			System.Text.StringBuilder hex = new StringBuilder();
			int index;
			byte value;

			for(index = 0; index<hash.Length; index++)
			{
				value = hash[index];
				hex.Append(value.ToString("X2"));
			}

			string computed = hex.ToString();
			return (String.Compare(expected,computed,true) == 0);
		}

		/// <summary>
		/// Returns true only when the code passes its hash check; every serial the tests below list
		/// returns false. Codes whose fourth character is 'B' must be exactly 54 characters and go
		/// to VerifyRegistrationCode. All others are split at their last dash, and the five
		/// characters before that dash are the serial. For example, "XXXX-01000-ABCD" has its last
		/// dash at 10, serial "01000" (1000), prefix "XXXX-01000-" and hash "ABCD".
		/// </summary>
		internal static Boolean IsBlockedSerial(String code, string salt, Boolean enabled)
		{
			string registrationSalt;

			// The length test guards the index: code[3] is the fourth character, and shorter codes
			// skip straight to the dash path.
			if(code.Length > 4 && code[3] == 'B')
			{
				// A 'B' code of any other length fails here, so VerifyRegistrationCode's fixed
				// offsets always fall inside the string.
				if(code.Length != 54)
					return false;

				registrationSalt = RegistrationSalt;
				
				return VerifyRegistrationCode(code, registrationSalt);
			}

			// A code with no dash has no serial or hash part and is rejected. A dash at an index
			// below 5 makes the following Substring throw ArgumentOutOfRangeException.
			int dashIndex = code.LastIndexOf('-');
			if(dashIndex == -1)
				return false;

			// For the example above, dashIndex 10 gives Substring(5, 5) = "01000". int.Parse
			// accepts leading zeros, so the serial is 1000.
			string serialText = code.Substring(dashIndex - 5, 5);
			int serial = int.Parse(serialText);

			// The checks down to the last serial test form a deny list. Any serial they do not
			// match, including 0 and anything above 929, goes on to the hash check.
			if(serial >= 1 && serial <= 246)
				return false;

			if(serial >= 249 && serial <= 253)
				return false;

			if(serial >= 255 && serial <= 256)
				return false;

			if(serial >= 258 && serial <= 259)
				return false;

			if(serial == 261)
				return false;

			if(serial >= 265 && serial <= 268)
				return false;

			if(serial >= 270 && serial <= 277)
				return false;

			if(serial >= 279 && serial <= 317)
				return false;

			if(serial >= 317 && serial <= 343)
				return false;

			if(serial == 345)
				return false;

			if(serial >= 347 && serial <= 359)
				return false;

			if(serial >= 361 && serial <= 373)
				return false;

			if(serial >= 373 && serial <= 379)
				return false;

			if(serial >= 381 && serial <= 665)
				return false;

			if(serial >= 667 && serial <= 671)
				return false;

			if(serial >= 673 && serial <= 710)
				return false;

			if(serial >= 728 && serial <= 730)
				return false;

			if(serial >= 737 && serial <= 738)
				return false;

			if(serial == 745)
				return false;

			if(serial == 760)
				return false;

			if(serial == 768)
				return false;

			if(serial == 778)
				return false;

			if(serial >= 792 && serial <= 793)
				return false;

			if(serial >= 796 && serial <= 800)
				return false;

			if(serial == 802)
				return false;

			if(serial == 807)
				return false;

			if(serial == 812)
				return false;

			if(serial == 851)
				return false;

			if(serial == 889)
				return false;

			if(serial == 902)
				return false;

			if(serial == 929)
				return false;


			// The prefix keeps its trailing dash, so the dash is part of the hashed text. The hash
			// part is everything after it.
			string prefix = code.Substring(0,dashIndex+1);
			string hash = code.Substring(dashIndex+1);

			// The caller's salt argument is replaced here, so on this path only LicenseSalt
			// affects the result.
			salt = LicenseSalt;
			if((hash.Length==0) || (prefix.Length == 0))
				return false;

			return MatchHashedCode(prefix, salt, hash);
		}

		/// <summary>
		/// Throws unless key matches the expected constant, ignoring case. It then judges the trial
		/// from the timestamp of the file that holds the assembly of type. Expiry is reported only
		/// by throwing; when nothing is thrown the method returns false.
		/// </summary>
		internal static bool CheckTrialExpiry(string key, System.Type type)
		{
			// A wrong key fails immediately, before any file is touched.
			if(String.Compare(key, DecodeBase64Text("VHJ5SXQ="), true) != 0)
				throw new Exception(DecodeBase64Text(""));

			bool expired = false;
			try
			{
				// The check uses the file system timestamp of the assembly's file, not a date
				// stored in the assembly.
				System.Reflection.Assembly assembly = System.Reflection.Assembly.GetAssembly(type);
				string location = assembly.Location;
				System.IO.FileInfo file = new System.IO.FileInfo(location);

				DateTime lastWrite, created;
				try
				{	
					// A last-write time more than two days in the future counts as expired. So
					// does one more than 36 days in the past: a file last written 40 days ago
					// gives a date 4 days ago after adding 36, which is before now.
					lastWrite = file.LastWriteTime;

					if(lastWrite.Ticks > DateTime.Now.AddDays(2).Ticks)
						expired = true;

					// The shifted value is compared with the current time, so the trial lasts 36
					// days from the last write.
					lastWrite = lastWrite.AddDays(36);

					if(lastWrite.Ticks < DateTime.Now.Ticks)
						expired = true;
				}
				catch(Exception )
				{					
					// Runs only if reading LastWriteTime threw. It applies the same future-date
					// test to the creation time, but with a 30-day window instead of 36.
					created = file.CreationTime;

					if(created.Ticks > DateTime.Now.AddDays(2).Ticks)
						expired = true;

					created = created.AddDays(30);

					if(created.Ticks < DateTime.Now.Ticks)
						expired = true;
				}
			}
			catch (System.Exception )
			{
			}

			// Any exception from locating or reading the file is swallowed by the outer catch,
			// which leaves expired false, so only a positive date test reaches this throw.
			if( expired )
				throw new Exception(DecodeBase64Text(""));

			// Reaching this point means the key matched and no date test fired.
			return false;
		}

		/// <summary>
		/// Decodes a raw header value in two phases. First it unfolds line breaks into a flat byte
		/// buffer. Then, if the value contains "=?", it replaces each encoded word with its decoded
		/// text. lastCharset starts as charset and tracks the most recent encoded-word charset that
		/// resolved; usedCharset receives the last non-empty one. An empty header returns "" and
		/// leaves both ref arguments as they were.
		/// </summary>
		public static string DecodeMimeHeader(ByteCursor header, string charset, ref string lastCharset, ref string usedCharset)
		{
			if(header.Remaining == 0)
				return "";

			// Set before any decoding, so a header without encoded words reports the supplied
			// charset as its last charset.
			lastCharset = charset;

			ByteCursor	cursor = header.Copy();
			byte[] buffer = new byte[cursor.Remaining];
			ByteCursor	marker = null;
			int	length = 0;
			// The presence of "=?" anywhere decides how folds are unfolded and whether the second
			// phase runs at all.
			bool	hasEncodedWords = true;

			if(ByteCursor.FindSequence(cursor, "=?") == null)
			{
				hasEncodedWords = false;
			}

			// Copies bytes while dropping CR, LF and one space or tab that follows them. A break
			// not followed by whitespace is removed without a replacement, and any further
			// whitespace is copied as-is. buffer is sized to the whole input, so it never
			// overflows, because this loop only drops bytes.
			while(cursor.IsAtEnd == false)
			{
				if(cursor.CurrentByte == 13)
				{
					cursor = ByteCursor.Next(cursor);
					if(cursor.CurrentByte == 10)
					{
						cursor = ByteCursor.Next(cursor);
						// A fold is a break followed by whitespace. Only that single whitespace
						// byte is consumed here.
						if(cursor.CurrentByte == 32 || cursor.CurrentByte == 9)
						{
							cursor = ByteCursor.Next(cursor);
							// Without encoded words the fold becomes one space so the words on
							// either side stay apart. With encoded words nothing is inserted, so
							// two encoded words split across a fold end up adjacent and can be
							// joined.
							if(hasEncodedWords == false)
							{
								buffer[length] = 32;
								length += 1;
							}
						}
					}
				}
				else if(cursor.CurrentByte == 10)
				{
					cursor = ByteCursor.Next(cursor);
					if(cursor.CurrentByte == 32 || cursor.CurrentByte == 9)
					{
						cursor = ByteCursor.Next(cursor);
						if(hasEncodedWords == false)
						{
							buffer[length] = 32;
							length += 1;
						}
					}
				}			
				else
				{
					buffer[length] = cursor.CurrentByte;
					length = length + 1;
					cursor = ByteCursor.Next(cursor);
				}
			}

			// GetEncoding throws for unknown names. The fallback to Encoding.Default keeps an
			// unrecognised charset from failing the whole header.
			Encoding encoding = null;
			try
			{
				encoding = Encoding.GetEncoding(charset);
			}
			catch(System.Exception)
			{	
			}

			if(encoding == null)
				encoding = System.Text.Encoding.Default;

			// Plain headers are finished here: the unfolded bytes are decoded once with the
			// resolved charset.
			if(hasEncodedWords == false)
			{
				return encoding.GetString(buffer,0,length);
			}

			// The buffer is trimmed so that Remaining on the cursor built from it ends at the real
			// data rather than at the unused tail.
			if(length < buffer.Length)
			{		
				byte[] trimmed = new byte[length];
				System.Buffer.BlockCopy(buffer,0,trimmed,0,length);
				buffer = trimmed;
			}

			cursor = (ByteCursor)buffer;
			ByteCursor position = cursor;

			StringBuilder result = new StringBuilder();
			byte[] pending = null;

			// position marks the start of text not yet consumed, and cursor the next "=?". Text
			// between them is literal; everything from "=?" to "?=" is one encoded word.
			while((cursor = ByteCursor.FindSequence(position, "=?")) != null)
			{
				int textLength = ByteCursor.Distance(cursor,position);
				string text;
				string trimmedText;

				if(textLength > 0)
				{
					text = encoding.GetString(position.Buffer, position.Index, textLength);
					trimmedText = text.Trim(" \t".ToCharArray());

					// Text between encoded words that is only spaces or tabs is dropped, so
					// "=?a?Q?x?= =?a?Q?y?=" decodes to "xy". Text that has any other character is
					// kept whole, spaces included.
					if(trimmedText.Length > 0)
					{
						// Bytes from earlier encoded words are flushed before literal text so the
						// output keeps its original order.
						if(pending != null)
						{
							result.Append(encoding.GetString(pending, 0, pending.Length));
							pending = null;
						}

						result.Append(text);
					}
				}

				// cursor now points at the charset name, and marker at the '?' that ends it.
				// Without that '?' the word is malformed and decoding stops.
				cursor = ByteCursor.Advance(cursor, "=?".Length);
				marker = cursor.IndexOf((byte) '?');
				if(marker == null)
				{
					break;
				}

				// The charset name is read with the current encoding. Charset names are ASCII, so
				// any ASCII-compatible encoding reads them correctly.
				string charsetName = encoding.GetString(cursor.Buffer,cursor.Index, ByteCursor.Distance(marker, cursor));
				marker = ByteCursor.Next(marker);

				// When the charset changes, the pending bytes belong to the old charset. They are
				// decoded here, while encoding still holds that old charset and before it is
				// replaced below.
				if(lastCharset.Length > 0 && pending != null && String.Compare(lastCharset, charsetName, true) != 0)
				{
					result.Append(encoding.GetString(pending,0,pending.Length));
					pending = null;
				}

				// If the name is unknown, encoding keeps the previous charset and lastCharset is
				// not updated, so bytes from consecutive words still accumulate under the last
				// charset that resolved.
				try
				{
					encoding = Encoding.GetEncoding(charsetName);
					
					lastCharset = charsetName;

					if(charsetName.Length > 0)
						usedCharset = charsetName;
				}
				catch(System.Exception)
				{			
				}

				if(encoding == null)
					encoding = System.Text.Encoding.Default;				
			
				// 98 and 113 are the ASCII codes of 'b' and 'q'; CurrentLower makes the test
				// ignore case. Any other letter stops decoding.
				bool isQuoted = false;

				if(marker.CurrentLower == 98)
				{
					isQuoted = false;
				}
				else
				{
					if(marker.CurrentLower == 113)
						isQuoted = true;
					else
						break;
				}

				marker = ByteCursor.Next(marker);

				if(marker.CurrentByte != '?')
					break;

				marker = ByteCursor.Next(marker);

				cursor = marker.Copy();

				// The encoded text runs from after "?B?" or "?Q?" up to the next "?=". An empty
				// payload adds nothing, but position still moves past the word.
				marker = ByteCursor.FindSequence(cursor,"?=");

				if(marker == null)
				{
					break;
				}

				if(ByteCursor.Distance(marker, cursor) > 0)
				{
					byte[] encodedBytes = new byte[ByteCursor.Distance(marker, cursor)];
					System.Buffer.BlockCopy(cursor.Buffer, cursor.Index, encodedBytes, 0, ByteCursor.Distance(marker, cursor));

					if(isQuoted == true)
					{
						// In Q encoding '_' stands for a space. It is replaced before hex
						// decoding, so an encoded "=5F" still yields a literal underscore. For
						// example, "=?utf-8?Q?a_b?=" decodes to "a b".
						for (int count = encodedBytes.Length, i = 0; i < count; i++)
						{
							if (encodedBytes[i] == '_')
							{
								encodedBytes[i] = (byte)' ';
							}
						}

						byte[] decoded = null;
						// This is the two-pass convention: with a null output, the first call only
						// returns the decoded length; the second call fills an array of exactly
						// that size.
						int decodedLength = DecodeQuotedPrintableAll(encodedBytes, ref decoded);
						decoded = new byte[decodedLength];
						DecodeQuotedPrintableAll(encodedBytes, ref decoded);

						// Decoded bytes are buffered rather than turned into text at once, so a
						// multibyte character split across two adjacent encoded words of the same
						// charset decodes as one character.
						if(pending == null)
						{
							pending = decoded;						
						}
						else
						{
							byte[] combined = new byte[decoded.Length + pending.Length];						
							System.Buffer.BlockCopy(pending,0,combined,0,pending.Length);
							System.Buffer.BlockCopy(decoded,0,combined,pending.Length,decoded.Length);
							pending = combined;
						}
					}
					else
					{
						byte[] decoded = null;
						int decodedLength = DecodeBase64All(encodedBytes,  ref decoded);
						decoded = new byte[decodedLength];
						DecodeBase64All(encodedBytes, ref decoded);

						if(pending == null)
						{
							pending = decoded;						
						}
						else
						{
							byte[] combined = new byte[decoded.Length + pending.Length];						
							System.Buffer.BlockCopy(pending,0,combined,0,pending.Length);
							System.Buffer.BlockCopy(decoded,0,combined,pending.Length,decoded.Length);
							pending = combined;
						}
					}
				}

				// Skips the "?=" terminator; the next search for "=?" starts right after this
				// word.
				marker = ByteCursor.Advance(marker, "?=".Length);
				position = marker.Copy();
			}

			// Whatever is still buffered is decoded with the charset of the last encoded word that
			// resolved.
			if(pending != null)
			{
				result.Append(encoding.GetString(pending,0,pending.Length));
				pending = null;
			}

			// When the loop stops at a malformed word, the unparsed tail from position is added as
			// plain text, unless it is only whitespace.
			if(position.IsAtEnd == false)
			{
				string rest = encoding.GetString(position.Buffer, position.Index, position.Remaining);
				string trimmedRest = rest.Trim(" \t".ToCharArray());

				if(trimmedRest.Length > 0)
				{
					result.Append(rest);
				}
			}

			return result.ToString();
		}

		/// <summary>
		/// Copies only base64 alphabet characters and '=' from data[offset .. offset+count),
		/// skipping line breaks and anything else. It then pads with '=' to a multiple of four. For
		/// example, "abcd\r\nef" keeps 6 characters and pads 2, returning 8. A null output counts
		/// without writing, so a first call can size the buffer for a second.
		/// </summary>
		public static int CopyBase64Chars(byte[] data, int offset, int count, ref byte[] output)
		{
			int length = count;
			int written = 0;
			int index = offset;
			byte value;

			while(index < offset + length)
			{
				value = data[index++];

				if(!((value >= 'A') && (value <= 'Z')) &&
					!((value >= 'a') && (value <= 'z')) &&
					!((value >= '0') && (value <= '9')) &&
					(value != '+') &&
					(value != '/') &&
					(value != '=') )
				{
					continue;
				}

				if(output != null)
					output[written] = value;

				written += 1;
			}

			// The padding count is 4 minus the remainder, so remainders 1, 2 and 3 add 3, 2 and 1
			// '=' characters.
			int remainder = written % 4;

			if(remainder != 0)
			{
				for(int i = 0; i < 4 - remainder; i++)
				{
					if (output != null )
						output[written] = (byte)'=';

					written += 1;
				}
			}

			return written;
		}


		/// <summary>
		/// Uses the same filter as CopyBase64Chars over the whole array, but adds no '=' padding,
		/// so the count need not be a multiple of four.
		/// </summary>
		public static int CopyBase64CharsAll(byte[] data, ref byte[] output)
		{
			int length = data.Length;
			int written = 0;
			for(int index = 0; index < length; ++ index)
			{
				byte value = data[index];

				if (!((value >= 'A') && (value <= 'Z')) &&
					!((value >= 'a') && (value <= 'z')) &&
					!((value >= '0') && (value <= '9')) &&
					(value != '+') &&
					(value != '/') &&
					(value != '=') )
				{
					continue;
				}

				if(output != null)
					output[written] = value;

				++ written;
			}

			return written;
		}

		/// <summary>
		/// Decodes uuencoded text in data[offset .. offset+count), returning the number of decoded
		/// bytes. Each line starts with a length character (its value minus 32 is the number of
		/// bytes the line carries), and every four following characters give three bytes. A null
		/// output only counts.
		/// </summary>
		public static int DecodeUuencoded(byte[] data, int offset, int count, ref byte[] output)
		{
			int written = 0;
			if(count == 0)
				return written;
			int lineLength = 0;
			int groupIndex = 0;

			ByteCursor cursor = (ByteCursor)data;
			cursor = ByteCursor.Advance(cursor, offset);
			ByteCursor nextLine;

			// An opening "begin" line is skipped, and count shrinks by its length so that end
			// still lands at the same place in the data.
			if(ByteCursor.CompareBytesIgnoreCaseUpTo(cursor, "begin", "begin".Length) == 0)
			{
				nextLine = cursor.SkipLine();
				if(nextLine != null)
				{
					count = count - ByteCursor.Distance(nextLine, cursor);
					cursor = nextLine.Copy();
				}
			}

			// end marks the last byte to read; the outer loop runs until the cursor reaches it.
			ByteCursor end = cursor.Copy();
			end = ByteCursor.Advance(end, count);
			byte value;

			int remaining = 0;
			while(cursor.Index != end.Index) 
			{
				byte[] group = new byte[4];

				groupIndex = 0;

				do
				{
					value = cursor.PeekByte();
					cursor = ByteCursor.Next(cursor);
					
					// A backtick (96) stands for a space (32), so after subtracting 32 it gives
					// the 6-bit value 0.
					if(value == 96)		
					{
						value = 32;
					}
					else if(value == 13 || value == 10)
					{
						// A CR LF pair counts as one break. A NUL right after the break ends the
						// group. Resetting lineLength makes the next visible character the new
						// line's length.
						if(value == 13 && cursor.PeekByte() == 10)
							cursor = ByteCursor.Next(cursor);

						if(cursor.PeekByte() == 0)
						{
							break;
						}

						lineLength = 0;
					}
					else if(value == 0)
					{
						break;
					}

					// While no length has been read, characters at or below space are ignored.
					// Once a line is under way, every character is data.
					if(value > ' ' || lineLength > 0)
					{
						value = (byte)(value - ' ');

						// The first character of a line gives its byte count. 'M' (77) gives 45
						// bytes, that is 15 groups; '#' (35) gives 3.
						if(lineLength == 0)
						{
							lineLength = value;
							remaining = lineLength;
						}
						else
						{
							group[groupIndex] = value;
							groupIndex += 1;
						}
					}
				}
				while(cursor < end && groupIndex < 4);

				// No length character was found, for example when only breaks or a NUL were left,
				// so there is nothing more to decode.
				if(lineLength == 0)
					break;

				int produced = 3;

				// remaining counts the line's undecoded bytes. The last group of a line whose byte
				// count is not a multiple of three writes only one or two of its three bytes.
				if(remaining >= 3)
				{
					produced = 3;
				}
				else
				{
					produced = remaining;
				}

				remaining -= produced;

				if(output != null)
				{
					byte[] bytes = new byte[3];
					// Packs four 6-bit values into three bytes, and the byte casts drop the bits
					// shifted too high. For example, values 1, 2, 3 and 4 give 4, 32 and 196.
					bytes[0] = (byte)((group[0] << 2) + (group[1] >> 4));
					bytes[1] = (byte)((group[1] << 4) + (group[2] >> 2));
					bytes[2] = (byte)((group[2] << 6) + group[3]);

					for(int i = 0; i < produced; i++)
					{
						output[written + i] = bytes[i];
					}
				}

				written += produced;
			}

			return written;
		}

		/// <summary>
		/// Decodes base64 in data[offset .. offset+count) and returns the byte count. Non-alphabet
		/// characters are filtered out, and the text is padded by CopyBase64Chars. Trailing whole
		/// quads of '=' are dropped, then each quad is converted. Input with fewer than three raw
		/// or kept characters yields 0. A null output only returns the length.
		/// </summary>
		public static int DecodeBase64(byte[] data, int offset, int count, ref byte[] output)
		{
			int charCount = 0;
			int padding = 0;
			int index = 0;
			int decodedLength = 0;
			byte[] lastBytes = new byte[3];

			// Fewer than three input bytes cannot hold the two base64 characters needed for even
			// one decoded byte, so the method returns 0 before any scanning.
			if(count < 3)
			{
				decodedLength = 0;
				return decodedLength;
			}

			byte[] chars = null;

			// First pass: a null array makes CopyBase64Chars only count, and that count sizes
			// chars for the second pass.
			charCount = CopyBase64Chars(data, offset, count, ref chars);

			if(charCount < 3)
			{	
				decodedLength = 0;
				return decodedLength;
			}

			chars = new byte[charCount];
			charCount = CopyBase64Chars(data, offset, count, ref chars);

			// Counts the '=' characters at the end, including any added by CopyBase64Chars.
			while (chars[charCount - padding - 1] == '=')
			{
				padding++;
			}

			// Four or more '=' means at least one quad is nothing but padding. Those whole quads
			// are removed and only the leftover padding is kept. For example, "abcd====" goes from
			// 8 characters to 4, with padding 0.
			if(padding >= 4)
			{
				int extra = padding % 4;

				charCount = charCount - padding + extra;
				padding = extra;
			}

			// Every four characters give three bytes, minus one per '='. "abc=" gives 4*3/4 - 1 =
			// 2 bytes.
			decodedLength = charCount * 3 / 4 - padding;
			
			if(output == null)
				return decodedLength;
			
			int readPos = 0;
			int writePos = 0;
			byte[] quad = new byte[4];
			byte[] triple = new byte[3];
			
			// Every quad except the last is converted in full here. The last quad is handled below
			// because its padding limits how many bytes it writes.
			for(index = 0; index < charCount / 4 - 1;index++)
			{
				System.Buffer.BlockCopy(chars, readPos, quad, 0, 4);
				Base64QuadToBytes(quad, triple);
				readPos += 4;
				System.Buffer.BlockCopy(triple, 0, output, writePos, 3);
				writePos += 3;
			}

			quad = new byte[4];
			
			System.Buffer.BlockCopy(chars, readPos, quad, 0, 4);

			Base64QuadToBytes(quad, lastBytes);
			
			// Only 3 - padding bytes of the last quad are real; the rest were produced from '='
			// characters.
			for(index = 0; index < 3 - padding; index++)
			{
				output[index + writePos] = lastBytes[index];
			}

			return decodedLength;
		}

		public static int DecodeBase64All(byte[] data, ref byte[] output)
		{
			return DecodeBase64(data, 0, data.Length, ref output);
		}

		/// <summary>
		/// Builds a 24-bit value from four base64 characters, six bits each, and writes it
		/// big-endian into output[0..2]. '=' and any other character outside the alphabet add 0, so
		/// padding yields zero bytes that DecodeBase64 does not copy. For example, 'B','A','A','A'
		/// give 1,0,0,0, which is 0x040000, which gives the bytes 04 00 00.
		/// </summary>
		private static void Base64QuadToBytes(byte[] quad,byte[] output)
		{
			uint bits = 0;
			int index = 0;

			for(index = 0; index < 4; index++)
			{
				bits <<= 6;

				if((quad[index] >= 0x41) && (quad[index] <= 0x5A))  //'A' ~ 'Z'
					bits += (uint)(quad[index] - 0x41);
				else if((quad[index] >= 0x61) && (quad[index] <= 0x7A))  //'a' ~ 'z'
						bits += (uint)(quad[index] - 0x61 + 26);
					else if((quad[index] >= 0x30) && (quad[index] <= 0x39))
							bits += (uint)(quad[index] - 0x30 + 26 + 26);
						else if(quad[index] == 0x2B) //'+'
								bits += 62;
							else if(quad[index] == 0x2F) //'/'
									bits += 63;
			}
			
			// The low byte goes to output[2] and the high byte to output[0], so the bytes keep the
			// order of the characters.
			output[2] = (byte)(bits & 0xff);
			bits >>= 8;
			output[1] = (byte)(bits & 0xff);
			bits >>= 8;
			output[0] = (byte)(bits & 0xff);
			bits >>= 8;
		}
		
		/// <summary>
		/// Keeps ASCII letters, digits, '.', '-' and '_'. Every other UTF-16 code unit is replaced
		/// by exactly four lowercase hex digits with no prefix, so a space becomes "0020" and 'é'
		/// becomes "00e9". A character outside the Basic Multilingual Plane becomes two such
		/// groups, one for each surrogate.
		/// </summary>
		public static string EncodeUnicodeEscapes(string text)
		{
			System.Text.StringBuilder result = new StringBuilder();
			int index = 0;
			int length = text.Length;

			string allowed = ".-_ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
			index = 0;
			while(index < length)
			{
				char ch = text[index];
				if(allowed.IndexOf(ch) != -1)
				{
					result.Append(ch);
				}
				else
				{
					int code = System.Convert.ToInt32(ch);
					// Each char is at most 0xFFFF, so "x4" always gives exactly four digits.
					result.Append(code.ToString("x4"));
				}
				index += 1;
			}
			return result.ToString();
		}

		/// <summary>
		/// Decodes quoted-printable in data[offset .. offset+count) and returns the byte count.
		/// "=XY" with hex digits becomes one byte, and '=' before a line break is a soft break that
		/// is removed. An escape with invalid digits is kept as its three literal characters. A
		/// null output only counts. For example, "a=3Db" gives three bytes: 'a', '=' and 'b'.
		/// </summary>
		public static int DecodeQuotedPrintable(byte[] data, int offset, int count, ref byte[] output)
		{
			int written = 0;
			int end = offset + count;
			int index = offset;
			byte value;
			byte high;
			byte low;
			
			while(index < end)
			{
				value = data[index++];

				if(value == '=') // Hex Encoding
				{
					// An '=' with nothing after it, or with only one character after it at the
					// very end, ends decoding, and those bytes are dropped.
					if(index >= end)		
						break;

					value = data[index++];
					
					if(index >= end)		
						break;					
					
					// A soft break removes the '=' and the break itself. If a line that follows
					// begins with "..", one dot is skipped, undoing the dot doubling that
					// EncodeQuotedPrintableWrapped applies to lines starting with '.'.
					if(value == '\r' || value == '\n')
					{
						while (index < end && data[index] == '\n')
						{
							index++;
							if(index >= end)
								break;
						}

						// The index + 3 < end guard keeps the lookahead inside the range.
						if(index + 3 < end && data[index] == '.' && data[index + 1] == '.')
						{
							index += 1;
						}

						continue;
					}

					high = HexDigitValue(value);
					
					if(index >= end)		
						break;

					value = data[index++];
					
					if(index > end)
						break;

					low = HexDigitValue(value);
					
					// When either character is not a hex digit, "=ZZ" is passed through as the
					// three bytes '=', 'Z', 'Z', and counting mode adds 3 to match.
					if(high == 0xff || low == 0xff)
					{
						if(output != null)
						{
							output[written++] = (byte)'=';
							output[written++] = data[index - 2];
							output[written++] = data[index - 1];
						}
						else
						{
							written += 3;
						}
					}
					else
					{
						high <<= 4;

						if(output != null)
						{
							output[written] = (byte)(high | low);
						}

						written += 1;
					}
				}
				else
				{
					if(output != null)
					{
						output[written] = value;
					}

					written += 1;
				}
			}
			
			return written;
		}

		/// <summary>
		/// Decodes the whole array; it follows the same null-output counting convention as
		/// DecodeQuotedPrintable.
		/// </summary>
		public static int DecodeQuotedPrintableAll(byte[] data, ref byte[] output)
		{
			return DecodeQuotedPrintable(data, 0, data.Length, ref output);
		}

		/// <summary>
		/// Returns 0–15 for a hex digit in either case, and 0xff for anything else.
		/// DecodeQuotedPrintable checks for 0xff to tell a valid escape from a literal '='.
		/// </summary>
		private static byte HexDigitValue(byte value)
		{
			if(value >= '0' && value <= '9')
				return (byte)(value - '0');
			if(value >= 'A' && value <= 'F')
				return (byte)(value - 'A' + 10);
			if(value >= 'a' && value <= 'f')
				return (byte)(value - 'a' + 10);
			if(value == '=')
				return 0xff;

			return (byte)0xff;
		}
		
		/// <summary>
		/// Reads the bytes as big-endian UTF-16 code units, one pair per char. For example, {0x00,
		/// 0x41} gives 'A'. An odd final byte becomes the high byte with a low byte of 0, so {0x41}
		/// alone gives U+4100.
		/// </summary>
		public static string BytesToWideString(byte[] data)
		{
			System.Text.StringBuilder result = new StringBuilder();
			int index = 0;
			int length = data.Length;

			while(index < length)
			{
				int code = data[index];
				int low = 0;
				index += 1;

				if(index < length)
				{
					low = data[index];
					index += 1;
				}

				// Shifting and adding combine the pair into one value of at most 0xFFFF, which is
				// always in range for Convert.ToChar.
				code = code << 8;
				code = code + low;
				
				result.Append(System.Convert.ToChar(code));
			}

			return result.ToString();
		}

		/// <summary>
		/// Reads text from a URL or a local file and decodes it with encoding.
		/// </summary>
		public static string ReadFile(string fileName, Encoding encoding)
		{
			string prefix = "http";

			// Any name whose first four letters are "http", ignoring case, is fetched over the
			// network; this includes https URLs. Everything else is treated as a file path.
			if (System.String.Compare(fileName,0,prefix,0,prefix.Length,true) == 0)
			{
				System.Net.WebRequest request = System.Net.WebRequest.Create(fileName);
				System.Net.WebResponse response = request.GetResponse();
				System.IO.Stream stream = response.GetResponseStream();

				System.Text.StringBuilder text = new StringBuilder();
				byte[] buffer = new byte[512];
				int read = 0;
				
				while((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					text.Append(encoding.GetString(buffer, 0, read));
				}

				stream.Close();
				response.Close();
				return text.ToString();
			}

			// FileShare.Read lets other readers keep the file open during the read. The whole file
			// is loaded into one array sized from its length.
			System.IO.FileStream file = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
			byte[] content = new byte[file.Length];
			file.Read(content, 0, (int)file.Length);
			file.Close();
			return encoding.GetString(content, 0, content.Length);
		}
		
		/// <summary>
		/// Builds an identifier from a hash of ticks and sequence. The sequence is embedded in hex
		/// at character 24, and the result is shaped according to kind. Removing three characters
		/// at 24, and cutting to 28 or 30 characters, requires the hash to be long enough; an
		/// unhandled kind returns "".
		/// </summary>
		public static string MakeMessageId(string domain, ContentKind kind, long ticks, int sequence)
		{
			// The seed is the decimal ticks followed by the decimal sequence, so different
			// sequences within the same tick give different hashes.
			string seed = string.Format("{0}{1}",ticks,sequence);
			byte[] hash = SecureMailCrypto.ComputeCryptoHash(0, Encoding.Default.GetBytes(seed),null);
			System.Text.StringBuilder id = new StringBuilder();
			
			int index;
			byte value;
			for (index = 0; index < hash.Length; index++)
			{
				value = hash[index];
				id.Append(value.ToString("x2"));
			}

			// "x3" pads to at least three lowercase digits: sequence 5 becomes "005". Values above
			// 0xFFF give more digits, making the id longer than the three characters removed.
			string sequenceHex = sequence.ToString("x3");

			// The three hash characters at positions 24–26 are replaced, so the sequence can be
			// found at a fixed place in the id.
			id.Remove(24, 3);
			id.Insert(24, sequenceHex);

			if(kind == ContentKind.AddrSpecMessageID)
				return string.Format("<{0}@{1}>", id.ToString(), domain);

			// This form overwrites positions 0–1 and 22–23 with '0' and places '$' at 12 and 21.
			// The result is then cut to 30 characters, which keeps the sequence at 24–26.
			if(kind == ContentKind.MD5MessageID)
			{
				id[0] = '0';
				id[1] = '0';

				id[12] = '$';

				id[21] = '$';

				id[22] = '0';
				id[23] = '0';
				id.Remove(30, id.Length - 30);

				return string.Format("<{0}@{1}>", id.ToString(), domain);
			}

			// Cuts the id to 28 characters, then maps digits 0–9 to 'g'–'p' and uppercases
			// everything. The id part therefore uses only the letters A–P. For example, '3'
			// becomes 'j' and then 'J'.
			if(kind == ContentKind.Uid)
			{
				id.Remove(28, id.Length - 28);
				string digits;
				digits = id.ToString();

				id.Remove(0, id.Length);

				for (int i = 0; i < digits.Length; i++)
				{
					byte ch;
					ch = (byte)(digits[i]);
					if(ch >= '0' && ch <= '9')
					{
						// 'g' + 3 = 'j': each digit moves past 'f' so that it cannot collide with
						// the hex letters a–f.
						ch = (byte)('g' + (ch - '0'));
					}

					id.Append(Convert.ToChar(ch));
				}

				return string.Format("<{0}.{1}>", id.ToString().ToUpper(), domain);
			}


			// Any kind not handled above produces an empty string rather than an id.
			return "";
		}

		/// <summary>
		/// Joins a relative path onto basePath, trimming separators at the seam so exactly one
		/// separator remains. A path that contains ':' (a drive letter or a URL scheme) is returned
		/// unchanged. For example, ("a.txt", "C:\dir\") gives "C:\dir\a.txt".
		/// </summary>
		public static string CombinePath(string path, string basePath)
		{
			if(path.IndexOf(":") != -1)
				return path;

			string separators = "\\/";
			string trimmedBase = basePath.TrimEnd(separators.ToCharArray());
			string trimmedPath = path.TrimStart(separators.ToCharArray());

			if( trimmedBase.IndexOf('/') != -1)
				return string.Format("{0}/{1}", trimmedBase, trimmedPath);

			return string.Format("{0}\\{1}", trimmedBase, trimmedPath);
		}
		
		/// <summary>
		/// Maps a TransferEncoding value to its Content-Transfer-Encoding header value. Values not
		/// listed keep the "7bit" default.
		/// </summary>
		public static string GetTransferEncodingName(TransferEncoding encoding)
		{
			string name = "7bit";
			switch( encoding )
			{
			case TransferEncoding.None:
				name = "7bit";
				break;
			case TransferEncoding.EncodingBase64:
				name = "base64";
				break;
			case TransferEncoding.EncodingQuotedPrintable:
				name = "quoted-printable";
				break;
			// Unknown maps to "8bit", not to the default.
			case TransferEncoding.Unknown:
				name = "8bit";
				break;
			default:
				break;
			}

			return name;
		}
		
		/// <summary>
		/// Decides whether a byte must be written as "=XX" in quoted-printable for the given parse
		/// state. '=' and bytes above 126 are encoded in every state. What changes between states
		/// is which control bytes may stay literal.
		/// </summary>
		internal static bool NeedsEncoding(byte value,ParseState state)
		{
			if(state == ParseState.Mail)
				return value == '=' || value > 126 || ((value < 32) && (value != 13) && (value != 10) && (value != 9) && (value != ' '));

			// Header words must not contain raw control bytes, or '?', which delimits encoded
			// words. So here tab, CR and LF are encoded too, unlike in Mail.
			if(state == ParseState.Header)
				return value == '=' || value > 126 || (value < 32) || value == '?';

			// Other states keep only tab literal. CR and LF are encoded as well, so line breaks
			// survive only as escapes.
			return value == '=' || value > 126 || ((value < 32) && (value != 9) && (value != ' '));
		}
		
		/// <summary>
		/// Gives an upper-bound size for a quoted-printable encoding. Each byte that would be
		/// escaped, including '.', counts 3, and every other byte counts 1. Room is then added for
		/// one soft break ("=" plus lineBreak) per line, plus 10.
		/// </summary>
		internal static int EstimateEncodedLength(byte[] data, int lineLength,string lineBreak)
		{
			int length = 0;

			for(int index = 0; index < data.Length; index++)
			{
				byte value = data[index];
				if(value == '=' || value > 126 || value < 32 || value == 0x2e)
				{
					length = length + 3;
				}
				else
				{
					length = length + 1;
				}
			}
			// For example, 100 plain bytes with lineLength 76 and "\r\n" give 100 + (100/76 + 1) *
			// 3 + 10 = 116.
			length = length + (length / lineLength + 1) * (lineBreak.Length + 1) + 10;

			return length;
		}

		/// <summary>
		/// Produces a header-safe file name. The name is returned unchanged when no encoding is
		/// chosen; otherwise it becomes one or more RFC 2047 encoded words in charset. GetEncoding
		/// throws for an unknown charset.
		/// </summary>
		public static string EncodeFileName(string fileName, string charset, HeaderEncodingType encodingType)
		{
			HeaderEncodingType et = encodingType;
			// Auto picks base64 when NeedsHeaderEncoding finds the name long, multibyte or
			// non-printable; otherwise the name is returned as-is.
			if(encodingType == HeaderEncodingType.EncodingAuto)
			{
				et = NeedsHeaderEncoding(fileName,charset)? HeaderEncodingType.EncodingBase64 : HeaderEncodingType.EncodingNone;
			}

			if (et == HeaderEncodingType.EncodingNone)
				return fileName;

			Encoding enc = System.Text.Encoding.GetEncoding(charset);
			byte[] buf = enc.GetBytes(fileName);
			string v;

			if(et == HeaderEncodingType.EncodingBase64)
			{
				v = "";
				Encoding enc2 = System.Text.Encoding.GetEncoding(charset);
				// The name is split by characters rather than bytes, so each encoded word holds
				// whole characters and no multibyte sequence is cut in two.
				string s = enc2.GetString(buf,0, buf.Length);
				int ns = s.Length;
				int ni = 0;

				do
				{
					StringBuilder sb = new StringBuilder();
					int sl=0;
					do
					{
						if(ni >= ns)
						{
							break;
						}
						char c = s[ni++];
						// Characters below 255 count as 1 and others as 2, and a chunk closes once
						// its weight reaches 40. For example, a 50-character ASCII name gives
						// chunks of 40 and 10 characters, which become two encoded words.
						if(c < 255)
						{
							sl += 1;
						}
						else
						{
							sl += 2;
						}
						sb.Append(c);
					}
					while(sl < 40);

					if(sb.Length > 0)
					{
						string t = sb.ToString();
						byte[] rb = enc2.GetBytes(t);
						// A chunk holds at most 40 characters, so its base64 stays far below 1024
						// characters and no line break lands inside an encoded word.
						byte[] eb = EncodeBase64(rb,1024, LineBreakWithTab);
						v = v + string.Format("=?{0}?B?{1}?=", charset, Encoding.ASCII.GetString(eb,0, eb.Length));
						// Encoded words are separated by a folding break, but none follows the
						// last word.
						if(ni < ns)
							v += "\r\n\t";
					}
				}
				while(ni < ns);
			}
			else
			{
				// Spaces become '_', the Q-encoding form of a space, so the wrapper below does not
				// treat them as break points.
				int k;
				for(k=0; k<buf.Length; k++)
				{
					if(buf[k] == 32)
					{
						buf[k] = (byte)'_';
					}
				}

				// Header state also escapes '?' and control bytes. The trim removes the trailing
				// break the wrapper appends, so the closing "?=" follows the text directly.
				string s = EncodeQuotedPrintableWrapped(buf, LineLength, LineBreakWithTab, ParseState.Header);
				s = s.Trim("\r\n\t ".ToCharArray());
				v = string.Format("=?{0}?Q?{1}?=", charset, s);
			}

			return v;
		}

		/// <summary>
		/// Returns true when text needs RFC 2047 encoding in charset. That is the case when it is
		/// 56 characters or longer, when any character becomes more than one byte, or when any byte
		/// lies outside 32–126. For example, "report.pdf" gives false, while "résumé.pdf" in utf-8
		/// gives true because the byte count differs.
		/// </summary>
		public static bool NeedsHeaderEncoding(String text, string charset)
		{
			if(text.Length >= 56)
				return true;

			Encoding encoding = Encoding.GetEncoding(charset);
			byte[] bytes = encoding.GetBytes(text);
			
			// A difference between the byte count and the character count means at least one
			// character became several bytes, so the byte loop below is not needed.
			if(text.Length != bytes.Length)
				return true;

			int index = 0;
			int length = bytes.Length;
			for (index=0; index<length; index++)
			{
				byte value = bytes[index];
				if(value > 126 || value < 32)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Wraps text decoded from data with Encoding.Default at lineLength characters. Existing
		/// line ends are kept, and a break goes after the last space or punctuation mark in a
		/// full-length chunk. For example, with lineLength 10, "hello world again" becomes "hello "
		/// + break + "world " + break + "again".
		/// </summary>
		public static string WrapBytes(byte[] data, int lineLength, string lineBreak)
		{
			System.Text.StringBuilder result = new System.Text.StringBuilder();
			if(data == null)
				return result.ToString();

			string breaker = (lineBreak == null) ? "\r\n" : lineBreak;

			// Widths below 10 are raised to 10, which leaves room for a break character in each
			// chunk.
			if(lineLength < 10)
				lineLength = 10;

			// The break character stays at the end of the current line, because the cut is made
			// after it.
			char[] breakChars = new char[7]{' ', '-', ';', '.', ',', '?', '!'};
			Encoding encoding = System.Text.Encoding.Default;
			string text = encoding.GetString(data);
			int index = 0;

			while(index < text.Length)
			{
				if(text.Length - index < lineLength)
				{

					result.Append(text.Substring(index));
					break;
				}

				int chunkLength = lineLength;
				string chunk = text.Substring(index,chunkLength);
				int position = -1;

				// Each LF already in the chunk ends a line as it stands. The index moves past it,
				// and the shorter remainder is not wrapped on this pass.
				while((position = chunk.IndexOf("\n")) != -1)
				{
					result.Append(chunk.Substring(0, position + 1));
					chunk = chunk.Substring(position + 1);
					index = index + position + 1;
				}

				// Only a chunk that was not shortened by an LF has filled a whole line and needs a
				// break.
				if(chunk.Length >= lineLength)
				{
					// When the character right after the chunk is CR or LF, the line already ends
					// at the width, so no extra break is added.
					if ((index + chunk.Length) < text.Length)
					{
						if (text[index + chunk.Length] == 0x0d || text[index + chunk.Length] == 0x0a)
						{
							result.Append(chunk);

							index += chunk.Length;

							continue;
						}
					}

					// For the example above, the chunk "hello worl" has its last space at 5, so
					// "hello " is emitted and the index moves to 6.
					position = chunk.LastIndexOfAny(breakChars);
					
					if(position != -1)
					{
						result.Append(chunk.Substring(0, position + 1));
						result.Append(breaker);
						index += position + 1;
					}
					else
					{
						// No break character means a hard cut at exactly lineLength characters.
						result.Append(chunk);
						result.Append(breaker);
						index += chunk.Length;
					}
				}
			}

			return result.ToString();
		}

		/// <summary>
		/// Wraps a string in the same way as WrapBytes, using the same minimum width, break
		/// characters and LF handling, but with no byte-decoding step.
		/// </summary>
		public static string WrapText(string text, int lineLength, string lineBreak)
		{
			System.Text.StringBuilder result = new System.Text.StringBuilder();
			if(text == null)
				return result.ToString();
			string breaker = (lineBreak == null) ? "\r\n" : lineBreak;

			if(lineLength < 10)
				lineLength = 10;

			char[] breakChars = new char[7]{' ', '-', ';', '.', ',', '?', '!'};
			
			int index = 0;

			while(index < text.Length)
			{
				if(text.Length - index < lineLength)
				{

					result.Append(text.Substring(index));
					break;
				}

				int chunkLength = lineLength;
				string chunk = text.Substring(index , chunkLength);
				
				int position = -1;

				while((position = chunk.IndexOf("\n")) != -1)
				{
					result.Append(chunk.Substring(0, position + 1));
					chunk = chunk.Substring(position + 1);
					index = index + position + 1;
				}

				if(chunk.Length >= lineLength)
				{
					if ((index + chunk.Length + 1) < text.Length)
					{
						if (text[index + chunk.Length + 1] == '\r' || text[index + chunk.Length + 1] == '\n')
						{
							result.Append(chunk);

							index += chunk.Length;

							continue;
						}
					}
					position = chunk.LastIndexOfAny(breakChars);
					
					if(position != -1)
					{
						result.Append(chunk.Substring(0, position + 1));
						result.Append(breaker);
						index += position + 1;
					}
					else
					{
						result.Append(chunk);
						result.Append(breaker);
						index += chunk.Length;
					}
				}
			}

			return result.ToString();
		}
		
		/// <summary>
		/// Returns the part after the last '\' or '/', with surrounding whitespace trimmed. For
		/// example, "C:\a\b.txt" gives "b.txt", and "dir/" gives "".
		/// </summary>
		public static string GetFileNameFromPath(string path)
		{
			string name = "";
			char[] separators;
			int index;

			separators = (new char[2]);
			separators[0] = '\\';
			separators[1] = '/';
			index = path.LastIndexOfAny(separators);

			if(index == -1)
			{
				name = path.Trim();
			}
			else
			{
				name = path.Substring(index+1).Trim();
			}
			return name;
		}
		
		/// <summary>
		/// Runs the counting pass with a null output to get the exact length, then allocates that
		/// array and encodes into it.
		/// </summary>
		public static byte[] EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker)
		{
			byte[] output = null;
			int length = 0;
			EncodeBase64(dataToEncode, numberToBreak, breaker, ref output, ref length);
			output = new byte[length];
			EncodeBase64(dataToEncode, numberToBreak, breaker, ref output, ref length);
			return output;
		}
		
		/// <summary>
		/// Encodes dataToEncode as base64, inserting breaker after each line of at least
		/// numberToBreak characters. When output is null it only computes the length. Empty or null
		/// input gives length 0.
		/// </summary>
		internal static int EncodeBase64(byte[] dataToEncode, int numberToBreak, string breaker, ref byte[] output, ref int length)
		{
			if(dataToEncode == null || dataToEncode.Length == 0)
			{
				length = 0;
				return length;
			}
			

			string lineBreak = (breaker == null) ? "\r\n" : breaker;

			byte[] breakBytes = System.Text.Encoding.Default.GetBytes(lineBreak);

			// Widths below 12 are raised to 12, so a line always holds at least three quads.
			if(numberToBreak < 12)
			{
				numberToBreak = 12;
			}

			// Lines grow by four characters at a time and a break is added once the count reaches
			// the width, so a width of 76 gives 76-character lines. A width of 14 becomes 16.
			int remainder = numberToBreak % 4;
			if(remainder != 0)
			{
				numberToBreak += remainder;
			}
			
			int dataLength = dataToEncode.Length;
			byte[] triple = new byte[3];
			int readPos = 0;
			int writePos = 0;
			int lineCount = 0;
			
			// Full triples are encoded only while more than three bytes remain. The last one to
			// three bytes always go through the tail block below, which pads them. For example, 6
			// bytes give one triple here and the final 3 in the tail, 8 characters in all.
			while(readPos + 3 < dataLength)
			{				
				if(output != null)
				{
					System.Buffer.BlockCopy(dataToEncode, readPos, triple, 0, 3);
					EncodeBase64Quad(triple, 3, output, writePos);
				}
				
				readPos += 3;                              
				writePos += 4;                              
				lineCount += 4;
				
				if(lineCount >= numberToBreak)
				{
					if(output != null)
					{
						System.Buffer.BlockCopy(breakBytes, 0, output, writePos, breakBytes.Length);
					}
					writePos += breakBytes.Length;
					lineCount = 0;
				}
			}

			// A new zeroed triple means the missing bytes of a short tail are 0, so the padded
			// positions carry no stray bits.
			if(dataLength > readPos)
			{
				if(output != null)
				{
					triple = new byte[3];
					System.Buffer.BlockCopy(dataToEncode, readPos, triple, 0, dataLength - readPos);
					EncodeBase64Quad(triple, dataLength - readPos, output, writePos);
				}

				writePos += 4;
				lineCount += 4;

				// A break is also added after the final quad when that quad completes a line.
				if(lineCount >= numberToBreak)
				{
					if(output != null)
					{
						System.Buffer.BlockCopy(breakBytes, 0, output, writePos, breakBytes.Length);
					}
					writePos += breakBytes.Length;
					lineCount = 0;
				}
			}

			length = writePos;
			return length;
		}

		/// <summary>
		/// Writes the base64 form of input[0..2] at output[offset..offset+3], last character first.
		/// Positions beyond count+1 become '='. For example, the bytes 04 00 00 give 0x040000,
		/// which gives the values 1,0,0,0 and the characters "BAAA".
		/// </summary>
		internal static void EncodeBase64Quad(byte[] input, int count, byte[] output, int offset)
		{
			uint bits = ((uint)input[0] << 0x10) + ((uint)input[1] << 8) + (uint)input[2];

			for(int index = 3; index >= 0; index--)
			{
				// count 1 pads positions 2 and 3, count 2 pads position 3, and count 3 pads none.
				if(index - count > 0)
				{
					output[offset + index] = System.Convert.ToByte('=');
				}
				else
				{
					output[offset + index] = Base64Alphabet[bits & 0x3f];
				}
				
				bits = bits >> 6;
			}
		}
		
		/// <summary>
		/// Checks whether a candidate quoted-printable line can end where it does, for
		/// EncodeQuotedPrintableWrapped. It returns true when the line is acceptable and sets
		/// consumed to the number of encoded characters it covers. It returns false after
		/// shortening the line, and the caller then tries again. softBreak true means the line will
		/// get a trailing "=", so it must leave one column free.
		/// </summary>
		private static Boolean AdjustLineEnd(ref StringBuilder line, int lineLength, ref int consumed, Boolean softBreak)
		{
			if (line.Length == 0)
			{
				consumed = 0;
				return true;
			}

			char last = line[line.Length - 1];
			switch( last )
			{
			case ' ':
			case '.':
			case '\t':

				// Before a hard break, a trailing space, tab or '.' is escaped, for example as
				// "=20". The escape adds two characters, so the line must be at most lineLength -
				// 2 long. consumed keeps the count of raw characters, before the escape was added.
				if(softBreak == false)
				{
					// If the escape would not fit, the character is removed and the shorter line
					// is checked again.
					if(line.Length <= (lineLength - 2))
					{
						string escape;

						byte code = System.Convert.ToByte(last);
						escape = string.Format("={0}", code.ToString("X2"));

						consumed = line.Length;
						line.Length = line.Length - 1;
						line.Append(escape);
						return true;
					}
		
					line.Length = line.Length - 1;
					return false;
				}

				// A soft break needs one column for the '='.
				if(line.Length <= (lineLength - 1))
				{
					consumed = line.Length;
					return true;
				}
								
				line.Length = line.Length - 1;
				return false;

			// A line ending in '=' would split an escape such as "=3D" across lines, so the cut
			// moves to before the '='.
			case '=':
				line.Length = line.Length - 1;
				return false;

			default:
				break;
			}

			// The same applies when '=' is second to last: "=3" at the end is cut back to before
			// the '='.
			if(line.Length > 1)
			{
				last = line[line.Length - 2];

				if(last == '=')
				{
					line.Length = line.Length - 2;
					return false;
				}
			}

			// A soft-break line must leave room for its trailing '='; a hard-break line is
			// accepted at its current length.
			if(softBreak == true)
			{
				if (line.Length <= (lineLength - 1))
				{
					consumed = line.Length;
					return true;
				}
				line.Length = line.Length - 1;
				return false;
			}
			consumed = line.Length;
			return true;
		}

		/// <summary>
		/// Returns the main value of a header: the text before the first ';', with spaces, line
		/// breaks, tabs and ';' trimmed. For example, "text/plain; charset=utf-8" gives
		/// "text/plain". It returns false only for a null cursor.
		/// </summary>
		public static Boolean ExtractHeaderValue(ByteCursor header, ref String value)
		{
			value = "";

			if(header.IsNull() == true)
				return false;

			// 59 is ';', which separates the main value from its parameters.
			ByteCursor separator = header.IndexOf((byte) 59);				
			if(separator == null)
				value = header.ToString();
			else
				value = header.ToString(ByteCursor.Distance(separator, header));

			value = value.Trim(" \r\n\t;".ToCharArray());

			return true;
		}

		/// <summary>
		/// Finds parameter name in a header value and returns its value, ignoring case in the name.
		/// Only text after a ';' or a line feed is searched, so the main value before the first ';'
		/// never matches. For example, searching `attachment; filename="a b.txt"` for "filename"
		/// gives "a b.txt".
		/// </summary>
		public static Boolean TryGetParameterValue(ByteCursor header, String name, ref String value)
		{
			value = "";

			if(header.IsNull() == true || name.Length == 0)
				return false;

			ByteCursor cursor = header.Copy();

			if(cursor.Remaining == 0)
				return false;

			// Each hit is a parameter boundary. Separators and whitespace are skipped so the
			// comparison starts at the parameter name.
			while((cursor = cursor.IndexOfAny(";\n")) != null)
			{
				while(cursor.CurrentByte == ';' || cursor.CurrentByte == ' ' || cursor.CurrentByte == '\t' || cursor.CurrentByte == 13 || cursor.CurrentByte == 10)
				{
					cursor = ByteCursor.Next(cursor);
				}

				if(cursor.IsAtEnd == true)
					return false;

				// Matching on the name as a prefix is safe because an '=' must follow once
				// whitespace is skipped, so looking for "name" does not match "names=x". A name
				// without '=' sends the search on to the next boundary.
				if(ByteCursor.CompareBytesIgnoreCaseUpTo(cursor, name, name.Length) == 0)
				{
					cursor = ByteCursor.Advance(cursor, name.Length);

					while(cursor.CurrentByte == ' ' || cursor.CurrentByte == '\t' || cursor.CurrentByte == 13 || cursor.CurrentByte == 10)
					{
						cursor = ByteCursor.Next(cursor);
					}

					if(cursor.IsAtEnd == true)
						return false;


					// A value that is absent after '=' yields true with an empty string.
					if(cursor.CurrentByte == '=')
					{
						cursor = ByteCursor.Next(cursor);
						while(cursor.CurrentByte == ' ' || cursor.CurrentByte == '\t' || cursor.CurrentByte == 13 || cursor.CurrentByte == 10)
						{
							cursor = ByteCursor.Next(cursor);
						}

						if(cursor.IsAtEnd == true)
							return true;

						// An unquoted value runs to the next ';'; a quoted value runs to the
						// closing '"', so a ';' inside quotes stays part of the value.
						byte terminator = (byte)';';
						if(cursor.CurrentByte == '"')
						{
							cursor = ByteCursor.Next(cursor);
							terminator = (byte)'\"';
						}

						ByteCursor end = cursor.IndexOf(terminator);
						if(end == null)
						{
							value = cursor.ToString();
						}
						else
						{
							value = cursor.ToString(ByteCursor.Distance(end, cursor));
						}

						value = value.Trim(" \r\n\t;\"".ToCharArray());

						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Finds the header field name (followed by ':', ignoring case in the name) and returns its
		/// unfolded raw value, trimmed. start receives the buffer index of the field name. length
		/// receives the distance from the start of header to the end of the raw value, measured
		/// before trimming and including its final line break.
		/// </summary>
		public static Boolean TryReadHeaderField(ByteCursor header, string name, ref string value, ref int start, ref int length)
		{
			ByteCursor cursor = header.Copy();
			bool isFirstLine	= true;

			value = "";
			if(name.Length == 0)
				return false;

			if(cursor.IsNull() == true)
				return false;

			// The first line is checked where the cursor starts. Later lines are reached with
			// SkipLine.
			while(true)
			{
				if(isFirstLine == false)
				{
					if(cursor.IsAtEnd == true)
						return false;

					cursor = cursor.SkipLine();

					if(cursor == null)
						return false;

					// A line that starts with a space or tab continues the previous field, so it
					// is not checked as a field name.
					if(cursor.CurrentByte == ' ')
					{
						continue;
					}
					else if(cursor.CurrentByte == '\t')
					{
						continue;
					}
					else if(cursor.CurrentByte == '\r' || cursor.CurrentByte == '\n')
					{
						// A blank line ends the header block, so the field is absent.
						return false;
					}
				}

				isFirstLine	= false;

				// A name that matches but is not followed by ':' (for example "Subject-X" when
				// looking for "Subject") is not a match, and the scan continues on the next line.
				if(ByteCursor.CompareBytesIgnoreCaseUpTo(cursor, name, name.Length) == 0)
				{
					start = cursor.Index;
					cursor = ByteCursor.Advance(cursor, name.Length);
					if(cursor.CurrentByte == ':')
						break;
				}
			}

			// Moves past the ':' so the value starts right after it.
			cursor = ByteCursor.Next(cursor);

			ByteCursor line = cursor.Copy();
			bool found = false;

			// Follows folded continuation lines. The value ends at the start of the first
			// following line that does not begin with whitespace, or at the end of the buffer.
			while(true)
			{
				ByteCursor nextLine = line.SkipLine();
				if(nextLine == null)
					break;

				// The raw value includes every continuation line and the line break before the
				// next field. The trim below removes the outer whitespace, but breaks inside the
				// value stay.
				if(nextLine.CurrentByte != ' ' && nextLine.CurrentByte != '\t')
				{
					value = cursor.ToString(ByteCursor.Distance(nextLine, cursor));
					found = true;
					break;
				}

				line = nextLine.Copy();
			}

			if(found == false)
				value = cursor.ToString();

			// This is measured from the start of header, before trimming, so it marks where the
			// raw value ends relative to that start.
			length = ByteCursor.Distance(cursor, header) + value.Length;
			value = value.Trim("\r\n \t".ToCharArray());

			return true;
		}
		
		/// <summary>
		/// Encodes the string's UTF-8 bytes, so non-ASCII characters become several "=XX" escapes.
		/// </summary>
		public static string EncodeQuotedPrintable(string text)
		{
			return EncodeQuotedPrintableBytes(System.Text.Encoding.UTF8.GetBytes(text));
		}
		
		/// <summary>
		/// Escapes '=', ';', control bytes and bytes above 126 as "=XX", and passes everything else
		/// through unchanged. It does not wrap long lines. After an escaped LF that is not the last
		/// byte, it adds a soft break so that output lines follow the source lines. For example,
		/// "x\ny" gives "x=0A=\r\ny".
		/// </summary>
		public static string EncodeQuotedPrintableBytes(byte[] data)
		{
			if(data.Length == 0)
				return "";

			int length = data.Length;
			int index = 0;
			StringBuilder buffer = new StringBuilder();
			buffer.EnsureCapacity(length * 3);

			while(index < length)
			{
				string escape = "";

				byte value = data[index];

				// 59 is ';'. Escaping it means the result cannot cut a header parameter short.
				if(value == '=' || value > 126 || value < 32 || value == 59)
				{
					escape = string.Format("={0}", value.ToString("X2"));
					buffer.Append(escape);
					
					// The check against the last byte means no soft break is left dangling at the
					// very end.
					if(value == 10 && index < length-1)
					{
						buffer.Append("=\r\n");
					}
				}
				else
				{
					buffer.Append((char)data[index]);
				}
				index =  index + 1;
			}
			
			return buffer.ToString().TrimEnd("\r\n".ToCharArray());
		}
		
		/// <summary>
		/// Encodes bytes as quoted-printable and wraps them to lineLength using breaker, in two
		/// stages. First each byte is escaped according to NeedsEncoding for state. Then the
		/// escaped text is cut into lines, soft breaks ("=" plus breaker) are added where source
		/// lines are too long, and source line breaks become hard breaks. For example, with
		/// lineLength 10, Mail state and "aaaa bbbb cccc dddd", the result is "aaaa =\r\nbbbb
		/// =\r\ncccc dddd\r\n".
		/// </summary>
		public static string EncodeQuotedPrintableWrapped(byte[] data, int lineLength, string lineBreak, ParseState state)
		{
			if(data.Length == 0)
				return "";

			string breaker = (lineBreak == null) ? "\r\n":lineBreak;
			if(lineLength < 10)
				lineLength = 10;
			
			int count = data.Length;
			int index = 0;
			StringBuilder encoded = new StringBuilder();
			encoded.EnsureCapacity(count * 3);
			
			string escape;
			byte value;
			for(; index<count; index++)
			{
				escape = "";
				value = data[index];

				// Escaped bytes take three characters, which is why the builder reserves count *
				// 3.
				if(NeedsEncoding(value, state))
				{
					escape = string.Format("={0}", value.ToString("X2"));
					encoded.Append(escape);
				}
				else
				{
					// A literal CR or LF is kept as it is, so the second stage can find the source
					// line ends.
					if(value == 13 || value == 10)
					{
						if(index > 0 && index < (count - 1))
						{
							// 46 is '.'. A '.' that would start a new line is escaped as "=2E", so
							// no output line begins with a bare dot.
							if(data[index + 1] == 46)
							{
								encoded.Append((char)data[index]);
								index += 1;
								escape = string.Format("={0}", data[index].ToString("X2"));
								encoded.Append(escape);
								continue;
							}

							encoded.Append((char)data[index]);
							continue;
						}
					}
					encoded.Append((char)data[index]);
				}
			}

			// The second stage walks encoded using position as the read offset and remaining as
			// the number of characters still to place.
			StringBuilder line = new StringBuilder();
			StringBuilder output = new StringBuilder();
			line.EnsureCapacity(lineLength + breaker.Length + 1);
			int remaining = encoded.Length;
			int position = 0;
			int available = remaining;
			int breakLength = breaker.Length;

			while(remaining > 0)
			{
				line.Clear();

				available = encoded.Length - position;

				// Each pass looks at up to lineLength + breakLength characters, enough to see a
				// break that starts right at the width. If fewer are left, it takes the rest.
				int take = (remaining >= (lineLength + breakLength)) ? (lineLength + breakLength) : available;

				// A line that would start with '.' has it replaced in place by "=2E". remaining
				// grows by 2, and the same position is tried again with no output.
				if(encoded[position] == 46)
				{
					encoded.Remove(position, 1);
					encoded.Insert(position, "=2E");
					remaining = remaining + 2;
				}
				else
				{
					line.Append(encoded.ToString(position, take));
				
					// A shorter read means this is the final piece. It is written whole, and the
					// cleared line leads to the final breaker and the end of the loop.
					if(line.Length < lineLength + breakLength)
					{
						output.Append(encoded.ToString(position, encoded.Length - position));
						line.Clear();
					}

					// The output always ends with breaker after the last piece.
					if(line.Length == 0)
					{
						output.Append(breaker);
						break;
					}

					Boolean keepGoing = true;

					do
					{
						int crIndex = line.ToString().IndexOf('\r');
						
						// Without CR the line has no source break, so it is cut to lineLength and
						// must end in a soft break.
						if(crIndex == -1)
						{
							// The extra breakLength characters read ahead only mattered for
							// finding a CR. Once none is found they are dropped.
							if(line.Length == (breakLength + lineLength))
							{
								line.Length = line.Length - breakLength;
							}

							// The preferred cut is after the last space, which keeps words whole;
							// the space stays on the current line.
							int spaceIndex = line.ToString().LastIndexOf(' ');

							if(spaceIndex == -1)
							{
								// With no space, AdjustLineEnd shortens the line until no escape
								// is split and the trailing '=' fits. Each false result repeats
								// this check on the shorter line.
								if(AdjustLineEnd(ref line, lineLength, ref take, true) == false)
									continue;

								output.Append(line.ToString());
								output.Append("=");
								output.Append(breaker);
								remaining = remaining - take;
								position = position + take;
								break;
							}

							// In the example, "aaaa bbbb cc" is cut to "aaaa bbbb " and then,
							// after the length check below, to "aaaa ", so "aaaa =" plus a break
							// is written and position moves by 5.
							line.Length = spaceIndex + 1;

							// If the cut is still at least lineLength long, there is no room for
							// the soft-break '='. One character is dropped and the search for a
							// space runs again.
							if(line.Length >= lineLength)
							{
								line.Length = line.Length - 1;
								continue;
							}

							output.Append(line.ToString());
							output.Append("=");
							output.Append(breaker);
							remaining = remaining - line.Length;
							position = position + line.Length;
							break;
						}
						
						// The line starts with a source break, which is written as breaker.
						// Exactly breaker.Length source characters are skipped, so a CR LF source
						// matches the default "\r\n".
						if(crIndex == 0)
						{
							output.Append(breaker);
							remaining = remaining - breaker.Length;
							position = position + breaker.Length;
							break;
						}

						// The line is cut at the source break. AdjustLineEnd then escapes trailing
						// whitespace, and the source break is skipped together with the line.
						line.Length = crIndex;
						if(AdjustLineEnd(ref line, lineLength, ref take, false) == true)
						{
							output.Append(line.ToString());
							output.Append(breaker);
							remaining = remaining - (take + breaker.Length);
							position = position + (take + breaker.Length);
							break;
						}
					}
					while(keepGoing);
				}
			}

			line.Clear();
			encoded.Clear();

			return output.ToString();
		}
		
		/// <summary>
		/// Returns the header name of Encoding.Default; on .NET Core and later this is "utf-8".
		/// </summary>
		public static string GetDefaultHeaderCharset()
		{
			return System.Text.Encoding.Default.HeaderName;
		}
		
		/// <summary>
		/// Looks up a charset name in CharsetCodePages, ignoring case, and returns the code page of
		/// the first matching row. Unknown names give 65001. For example, "ISO-2022-JP" gives
		/// 50222, the first of its two rows.
		/// </summary>
		public static int GetCodePage(string charset)
		{
			int codePage = 65001;//utf-8
			int index = 0;
			int count = CharsetCodePages.GetLength(0);
			for(index=0; index<count; index++)
			{
				if(string.Compare(charset, CharsetCodePages[index, 0],true) == 0)
				{
					codePage = int.Parse(CharsetCodePages[index,1]);
					break;
				}
			}

			return codePage; 
		}

		/// <summary>
		/// Does the reverse lookup and returns the first name listed for codePage, or "utf-8" when
		/// none matches. For example, 949 gives "ks_c_5601", not "ks_c_5601-1987".
		/// </summary>
		public static string GetCharsetByCodePage(int codePage)
		{
			string charset = "utf-8";
			int index = 0;
			int count = CharsetCodePages.GetLength(0);
			for(index=0; index<count; index++)
			{
				if(codePage == int.Parse(CharsetCodePages[index, 1]))
				{
					charset = CharsetCodePages[index,0];
					break;
				}
			}

			return charset; 
		}

		/// <summary>
		/// Chooses a MIME type from the file name's last extension, falling back to
		/// "application/octet-stream". For example, "Report.PDF" gives "application/pdf", and
		/// "a.tar.gz" looks up ".gz".
		/// </summary>
		public static string GetContentTypebyFileName(string fileName)
		{
			string v = "application/octet-stream";
			string ext = "";
			// A name without a dot has no extension to look up.
			int k = fileName.LastIndexOf('.');
			if( k == -1)
				return v;

			try
			{
				// The extension keeps its dot, matching the keys in ContentTypes. Any exception
				// raised during the lookup is caught below, and the default type is kept.
				ext = fileName.Substring(k);
				int l = ContentTypes.Length;
				for(int i=0; i<l; i++)
				{
					if( String.Compare(ext, ContentTypes[i,0], StringComparison.OrdinalIgnoreCase) == 0 )
					{
						v = ContentTypes[i, 1];
						break;
					}
				}
			}
			catch(System.Exception)
			{
			}

			if(v.Length == 0)
				v = "application/octet-stream";
			return v;
		}

		/// <summary>
		/// Returns the index of the first terminator at or after start that is outside single or
		/// double quotes, or -1. For example, in `&lt;a href="x&gt;y"&gt;` with '&gt;', the quoted
		/// "x&gt;y" is skipped and the final '&gt;' is found. An opening quote with no closing
		/// quote gives -1.
		/// </summary>
		private static int FindUnquoted(string text, int start, char terminator)
		{
			string stopChars = "'\"";

			stopChars = stopChars + terminator;

			int index = -1;

			for(; ;)
			{
				index = text.IndexOfAny(stopChars.ToCharArray(), start);
				if(index == -1)
					break;

				char quote = text[index];

				// The terminator was found before any quote opened, so it is outside quotes.
				if(quote == terminator)
					return index;

				// A quote opened here. The search jumps to its matching closing character of the
				// same kind, and the scan resumes after that.
				index = index + 1;
				
				if(index >= text.Length)
					break;

				start = index;
				index = text.IndexOf(quote, start);

				if(index == -1)
					break;

				index = index + 1;

				if(index >= text.Length)
					break;

				start = index;
			}

			return -1;
		}

		/// <summary>
		/// Reads the next HTML token at or after start, skipping leading whitespace. The token is a
		/// comment "&lt;!-- ... --&gt;", a tag up to its unquoted '&gt;', or a run of text up to
		/// the next '&lt;'. tokenEnd is exclusive, so it can serve as the next call's start. For
		/// example, "  &lt;b&gt;hi&lt;/b&gt;" from 0 gives "&lt;b&gt;" at 2..5, and a call from 5
		/// gives "hi".
		/// </summary>
		public static bool TryReadMarkupToken(string html, int start, ref int tokenStart, ref int tokenEnd, ref string token)
		{
			token = "";

			char ch;

			while(start < html.Length)
			{
				ch = html[start];

				if(ch == '\r' || ch == '\n' || ch == '\t' || ch == ' ')
				{
					start += 1;
					continue;
				}
				break;
			}

			// Returns false when fewer than two characters remain after the whitespace, so a
			// single trailing character is never returned as a token.
			if(start >= (html.Length - 1))
				return false;

			int commentEnd;
			// Comments are matched before tags and taken up to the literal "-->", so a '>' inside
			// a comment does not end it. An unclosed comment returns false.
			if(String.Compare(html, start, "<!--",0,"<!--".Length,true) == 0)
			{
				commentEnd = html.IndexOf("-->", start);

				if(commentEnd == -1)
					return false;

				commentEnd += "-->".Length;
				token = html.Substring(start, commentEnd - start);
				tokenStart = start;
				tokenEnd = commentEnd;
				return true;
			}

			int tagEnd;
			// Quoted attribute values may contain '>', so the tag end is found with FindUnquoted.
			// An unterminated tag returns false.
			if(html[start] == '<')
			{				
				tagEnd = FindUnquoted(html, start, '>');

				if(tagEnd == -1)
					return false;

				tagEnd +=1;
				token = html.Substring(start, tagEnd - start);
				tokenStart = start;
				tokenEnd = tagEnd;
				return true;
			}

			// Text with no following '<' runs to the end of html, and tokenEnd becomes
			// html.Length.
			int nextTag = html.IndexOf('<', start);
			if(nextTag == -1)
			{
				token = html.Substring(start);
				tokenStart = start;
				tokenEnd = html.Length;
			}
			else
			{
				token = html.Substring(start, nextTag - start);
				tokenStart = start;
				tokenEnd = nextTag;
			}

			return true;
		}

	}
}
