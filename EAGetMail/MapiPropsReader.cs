/*
 * Reads a counted list of MAPI properties from a byte cursor into an in-memory list, then answers
 * typed lookups by tag: integers, strings, raw bytes and file times. Parse must run first, because
 * every getter scans m_ar, which only Parse fills, and takes the first entry whose tag matches.
 * BuildVCalendar combines those lookups into a vCalendar event text, using FoldContentLine for
 * line folding and MakeRRuleLine to turn binary recurrence data into an RRULE line. GetRtfBody
 * reads a 16-byte header from the compressed-RTF property and then either copies the payload or
 * hands it to DecompressRtf.
 */
namespace EAGetMail
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Collections;

    /// <summary>
    /// MAPI property identifiers.
    /// </summary>
    internal enum PropertyTag
    {
        /// <summary>
        /// Several members share a value, for example PR_CONVERSATION_TOPIC and ConversationTopic,
        /// or PR_RTF_COMPRESSED and RtfCompressed. FindProperty compares numbers only, so either
        /// name finds the same entry, while enum ToString in DumpPropertyList may print either
        /// name.
        /// </summary>
        PR_AddrType = 0x00003002,
        Description = 0x00001035,

        /// <summary>
        /// Parse stores a named property under the 4-byte numeric id that follows its GUID when no
        /// name strings are present, so these members are compared with that id rather than with
        /// the 16-bit slot.
        /// </summary>
        PidLidWhere = 0x0002,
        PidLidGlobalObjectId = 0x0003,
        RecurrenceInterval = 0x0011,
        PidLidCleanGlobalObjectId = 0x0023,
        PidLidAppointmentSequence = 0x8201,
        PidLidLocation = 0x8208,
        PidLidAppointmentStartWhole = 0x820D,
        PidLidAppointmentEndWhole = 0x820E,
        PidLidAppointmentRecur = 0x8216,
        PidLidPrivate = 0x8506,
        PidLidCommonStart = 0x8516,
        PidLidCommonEnd = 0x8517,

        PR_MESSAGE_SIZE = 0x0e08,

        PR_ENTRYID = 0x0FFF,
        PR_CONVERSATION_TOPIC = 0x0070,
        PR_CLIENT_SUBMIT_TIME = 0x0039,
        PR_RTF_COMPRESSED = 0x1009,
        PR_ATTACHMENT_NAME = 0x3704,
        PR_ATTACHMENT_FILENAME = 0x3707,
        PR_DELETE_AFTER_SUBMIT = 0x0E01,

        AttachContentId = 0x3712,
        AttachDataBinary = 0x3701,
        AttachFilename = 0x3704,
        AttachLongFilename = 0x3707,
        AttachNumber = 0x0E21,
        Body = 0x1000,
        ConversationTopic = 0x0070,
        DisplayName = 0x3001,
        DisplayTo = 0x0E04,
        EmailAddress = 0x3003,
        Html = 0x1013,
        MessageFlags = 0x0E07,
        NamedProperty2 = 0x8002,
        NormalizedSubject = 0x0E1D,
        RecipientAddressAlias = 0x6001,
        RecipientDisplayName = 0x5FF6,
        RecipientFlags = 0x5FFD,
        RecipientType = 0x0C15,
        RowId = 0x3000,
        RtfCompressed = 0x1009,
        SenderEmailAddress = 0x0C1F,
        SenderName = 0x0C1A,
        SentRepresentingEmailAddress = 0x0065,
        SentRepresentingEntryId = 0x0041,
        SentRepresentingName = 0x0042,
        Subject = 0x0037,
        TransmittableDisplayName = 0x3A20,
        TransportMessageHeaders = 0x007D,

        PidTagCallbackTelephoneNumber = 0x3A02,
        PidTagBusinessTelephoneNumber = 0x3A08,
        PidTagHome2TelephoneNumber = 0x3A2F,
        PidTagPrimaryFaxNumber = 0x3A23,
        PidTagHomeFaxNumber = 0x3A25,
        PidTagHomeAddressStreet = 0x3A5D,
        PidTagHomeAddressStateOrProvince = 0x3A5C,
        PidTagWeddingAnniversary = 0x3A41,
    }


    /// <summary>
    /// MAPI property types.
    /// </summary>
    internal enum ErrorCode: ushort
    {
        /// <summary>
        /// Despite the enum name, these members are property-type codes; Parse compares them with
        /// the first 16-bit word of each entry after the multi-value bit is removed.
        /// </summary>
        PT_UNSPECIFIED = 0,
        PT_NULL = 1,
        PT_I2 = 2,
        PT_LONG = 3,
        PT_R4 = 4,
        PT_DOUBLE = 5,
        PT_CURRENCY = 6,
        PT_APPTIME = 7,
        PT_ERROR = 10,
        PT_BOOLEAN = 11,
        PT_OBJECT = 13,
        PT_I8 = 20,
        PT_STRING8 = 30,
        PT_UNICODE = 31,
        PT_SYSTIME = 64,
        PT_CLSID = 72,
        PT_BINARY = 258,
        /// <summary>
        /// Parse subtracts this bit, so a multi-valued type is handled as its base type, for
        /// example 4354 - 4096 = 258, which is PT_BINARY.
        /// </summary>
        MV_FLAG = 4096,
        PT_MV_BINARY = 4354,

        /// <summary>
        /// These values are not handled as type codes: IsSupportedType rejects 21 and 34195.
        /// ATTACH_BY_REFERENCE has the same value as PT_I2, so a cast to this enum can show either
        /// name.
        /// </summary>
        PR_ATTACH_METHOD = 21,
        PR_RENDERING_POSITION = 34195,
        ATTACH_BY_REFERENCE = 2,
        ATTACH_EMBEDDED_MSG = 5,
        ATTACH_OLE = 6,
    }

    /// <summary>
    /// A single MAPI property.
    /// </summary>
    internal class MapiProperty
    {
        /// <summary>
        /// Holds the value bytes: 4 for the 32-bit types, 8 for the 64-bit types, 16 for PT_CLSID,
        /// and the exact unpadded length for variable-size types.
        /// </summary>
        public byte[] data;
        /// <summary>
        /// Holds the base type after Parse has removed MV_FLAG.
        /// </summary>
        public ErrorCode type;
        /// <summary>
        /// Holds either the 16-bit id from the entry or, for a named property without name strings,
        /// the 4-byte numeric id that replaces it.
        /// </summary>
        public PropertyTag name;
    }

    /// <summary>
    /// Reads MAPI properties from MAPIPROPS data.
    /// </summary>
    internal class MapiPropsReader
    {
        /// <summary>
        /// DecompressRtf resolves back-reference offsets inside 4096-byte blocks of its output
        /// buffer.
        /// </summary>
        private const int WindowSize = 1 << 12;
        /// <summary>
        /// Multiplication binds tighter than a shift, so this is (32 * 1) &lt;&lt; 10 = 32768 =
        /// 0x8000; Parse treats ids at or above this value as named properties.
        /// </summary>
        private const int NamedPropertyBase = 32 * 1 << 10;
        /// <summary>
        /// GetRtfBody compares the third header field with these two values to choose between a
        /// plain copy and decompression.
        /// </summary>
        private const uint RtfUncompressedMagic = (uint)( 1095517517);
        private const uint RtfCompressedMagic = (uint)(1967544908);

        /// <summary>
        /// Parsed properties in stream order. Duplicates are kept, and lookups return the first
        /// one.
        /// </summary>
        ArrayList m_ar = new ArrayList();
        /// <summary>
        /// Parse sets this to buf.Copy(); the instance ReadBytes moves it forward.
        /// </summary>
        ByteCursor m_cursor = new ByteCursor();

        /// <summary>
        /// After Parse, this is the cursor index where reading stopped.
        /// </summary>
        public int GetStreamPosition()
        {
            return this.m_cursor.Index;
        }

        /// <summary>
        /// Returns 0 when the property is missing, when its type is not PT_SYSTIME, or when it has
        /// fewer than 8 bytes, so 0 can mean either no value or a real zero.
        /// </summary>
        public long GetInt64Value(PropertyTag name)
        {
            MapiProperty mapiProp = FindProperty(name);
            if (mapiProp == null)
            {
                return 0;
            }
            if (mapiProp.type != ErrorCode.PT_SYSTIME)
            {
                return 0;
            }

            if(mapiProp.data.Length >= 8)
            {
                // Reads the first 8 bytes as a little-endian 64-bit integer; any bytes after the
                // eighth are ignored.
                long ftLowDateTime = byteToInt64(mapiProp.data);
                return ftLowDateTime;
            }

            return 0;
        }

        /// <summary>
        /// Builds the text as VCALENDAR header, EventComment inserted as given, then VEVENT with
        /// start, end, DESCRIPTION, UID, SEQUENCE, optional SUMMARY, LOCATION, DTSTART, DTEND,
        /// DTSTAMP, CLASS and RRULE. If no global object id exists, it returns "" and drops
        /// everything built so far.
        /// </summary>
        public string BuildVCalendar(int ulCodepage, string EventComment, string Summary, string StartTime, string EndTime)
        {
            string szVCalendar = "BEGIN:VCALENDAR\r\n";
            szVCalendar +=  "PRODID:EAGetMail VCAL Convertor 2007\r\n";
            szVCalendar +=  "VERSION:2.0\r\n";
            szVCalendar += EventComment;
            szVCalendar +=  "BEGIN:VEVENT\r\n";

            // access description
            string description = this.GetString(PropertyTag.Description, ulCodepage);
            // Description falls back first to the conversation topic and then to the caller's
            // Summary, so DESCRIPTION is written even when both properties are empty.
            if (description.Length == 0)
            {
                description = this.GetString(PropertyTag.PR_CONVERSATION_TOPIC, ulCodepage);
            }

            if (description.Length == 0)
            {
                description = Summary;
            }

            // access start time
            string start = StartTime;
            // StartTime goes through FoldContentLine, which escapes commas and ends the line with
            // CRLF, but EndTime is appended unchanged, so the caller must supply its own line
            // ending.
            szVCalendar += FoldContentLine(start);

			// access end time
            string end = EndTime;
            szVCalendar += end;

            string szDescription = "DESCRIPTION:";
            szDescription += description;
            szVCalendar += FoldContentLine(szDescription);

            // access UID
            byte[] puid = this.GetBytes(PropertyTag.PidLidGlobalObjectId);
            // PidLidGlobalObjectId takes priority; PidLidCleanGlobalObjectId is read only when the
            // first is missing.
            if( puid == null )
            {
                puid = this.GetBytes(PropertyTag.PidLidCleanGlobalObjectId);
            }

            if( puid == null )
            {
                return "";
            }

            string szUID = "UID:";
            // Each byte becomes two uppercase hex digits, so the bytes 0x04, 0x00, 0xAB give
            // "UID:0400AB".
            for( int i=0; i < puid.Length; i++ )
            {
                szUID += puid[i].ToString("X2");
			}

            szVCalendar += FoldContentLine(szUID);

            // access sequence
            int nSeq = GetIntValue(PropertyTag.PidLidAppointmentSequence);

            // GetIntValue returns 0 when the property is missing or its data is not exactly 4
            // bytes, so those cases write SEQUENCE:0.
            szVCalendar += string.Format("SEQUENCE:{0}\r\n", nSeq);

            // write summary
            description = this.GetString(PropertyTag.PR_CONVERSATION_TOPIC, ulCodepage);
            if( description.Length > 0 )
            {
                szVCalendar += FoldContentLine(string.Format("SUMMARY:{0}", description));
            }

            // access location
            description = this.GetString(PropertyTag.PidLidWhere, ulCodepage);
            // PidLidWhere is preferred, and PidLidLocation is used when it is empty; LOCATION is
            // left out when both are empty.
            if (description.Length == 0)
                description = this.GetString(PropertyTag.PidLidLocation, ulCodepage);

            if( description.Length > 0 )
            {
                szVCalendar += FoldContentLine(string.Format("LOCATION:{0}", description));
            }

            // access start time
            string tstr;
            long lTime;
            System.DateTime SysTime;
            MapiProperty PropItem = this.FindProperty(PropertyTag.PidLidAppointmentStartWhole);

            if( PropItem == null )
            {
                PropItem = this.FindProperty(PropertyTag.PidLidCommonStart);
            }

            // The 8-byte check here accepts longer data, while GetFileTime needs exactly 8 bytes.
            if( PropItem != null && PropItem.data.Length>=8 )
            {                
                lTime = byteToInt64(PropItem.data);
                // UtcNow is the fallback: if FromFileTimeUtc throws on an out-of-range value, the
                // event start becomes the current time.
                SysTime = System.DateTime.UtcNow;
                try
                {
                    SysTime = System.DateTime.FromFileTimeUtc(lTime);                 
                }
                catch(Exception)
                {
                }

     
			    // Rounds up to the next whole minute, so 10:30:15 plus 45 seconds gives 10:31:00
			    // and the seconds field printed below is 00.
			    if( SysTime.Second != 0 )
			    {
				    SysTime = SysTime.AddSeconds(60 - SysTime.Second);
			    }

			    // Prints the basic UTC form, four-digit year and two-digit fields, for example a
			    // time part of T103100Z.
			    tstr = string.Format("DTSTART:{0}{1}{2}T{3}{4}{5}Z\r\n", 
				    SysTime.Year.ToString("d4"),
				    SysTime.Month.ToString("d2"),
				    SysTime.Day.ToString("d2"),
				    SysTime.Hour.ToString("d2"),
				    SysTime.Minute.ToString("d2"),
                    SysTime.Second.ToString("d2"));

                szVCalendar += tstr;			
            }
            
            // access end time
            PropItem = this.FindProperty(PropertyTag.PidLidAppointmentEndWhole);

            if( PropItem == null )
            {
                PropItem = this.FindProperty(PropertyTag.PidLidCommonEnd);
            }

            if( PropItem != null && PropItem.data.Length >=8 )
            {                
                lTime = byteToInt64(PropItem.data);
                SysTime = System.DateTime.UtcNow;
                try
                {
                    SysTime = System.DateTime.FromFileTimeUtc(lTime);                 
                }
                catch(Exception)
                {
                }

			    if( SysTime.Second != 0 )
			    {
				    SysTime = SysTime.AddSeconds(60 - SysTime.Second);
			    }

			    tstr = string.Format("DTEND:{0}{1}{2}T{3}{4}{5}Z\r\n",
				    SysTime.Year.ToString("d4"),
				    SysTime.Month.ToString("d2"),
				    SysTime.Day.ToString("d2"),	
				    SysTime.Hour.ToString("d2"),
				    SysTime.Minute.ToString("d2"),
                    SysTime.Second.ToString("d2"));

                szVCalendar += tstr;			
            }

		    // write submit time as time stamp
            PropItem = this.FindProperty(PropertyTag.PR_CLIENT_SUBMIT_TIME);
            if (PropItem != null && PropItem.data.Length >= 8)
            {
                lTime = byteToInt64(PropItem.data);
                SysTime = System.DateTime.UtcNow;
                try
                {
                    SysTime = System.DateTime.FromFileTimeUtc(lTime);
                }
                catch (Exception)
                {
                }

                if (SysTime.Second != 0)
                {
                    SysTime = SysTime.AddSeconds(60 - SysTime.Second);
                }

                tstr = string.Format("DTSTAMP:{0}{1}{2}T{3}{4}{5}Z\r\n",
                    SysTime.Year.ToString("d4"),
                    SysTime.Month.ToString("d2"),
                    SysTime.Day.ToString("d2"),
                    SysTime.Hour.ToString("d2"),
                    SysTime.Minute.ToString("d2"),
                    SysTime.Second.ToString("d2"));

                szVCalendar += tstr;
            }
            

		    // access private flags
            int nPrivate = GetIntValue(PropertyTag.PidLidPrivate);
            // A missing or non-4-byte PidLidPrivate reads as 0, so such events are marked PUBLIC.
            szVCalendar += nPrivate == 0 ? "CLASS:PUBLIC\r\n" : "CLASS:PRIVATE\r\n";

		    byte[] szRecurData;
		    byte[] szRecurType;

		    // access recurrence data
            szRecurData = this.GetBytes(PropertyTag.PidLidAppointmentRecur);
            // The interval bytes are optional; MakeRRuleLine reads a 16-bit interval from them
            // only in the daily case.
            szRecurType = this.GetBytes(PropertyTag.RecurrenceInterval);

		    // Without recurrence data no RRULE line is written.
		    if( szRecurData != null )
		    {
                // Arrays shorter than 2 bytes are dropped so that byteToUInt16 in MakeRRuleLine
                // always has two bytes to read.
                if (szRecurType != null && szRecurType.Length < 2)
                {
                    szRecurType = null;
                }
                
                szVCalendar += MakeRRuleLine(szRecurData, szRecurType);
		    }


		    szVCalendar += "END:VEVENT\r\n";
		    szVCalendar += "END:VCALENDAR\r\n";

            return szVCalendar;
        }
        

        /// <summary>
        /// The layout is a 4-byte little-endian entry count, then for each entry a 2-byte type, a
        /// 2-byte id, an optional named-property header and the value. A short read throws a
        /// generic Exception, and entries parsed before the failure stay in m_ar.
        /// </summary>
        public void Parse(ByteCursor buf)
        {
            this.m_cursor = buf.Copy();
            byte[] bytes = new byte[4];
            if( this.ReadBytes(bytes, 4) == false )
            {
                throw new Exception("Failed to parse MAPIPROPS data.");
            }

            // A count of zero or a negative count leaves the loop body unrun, so m_ar stays empty.
            int nMapiProps = byteToInt32(bytes);            
            for( int i=0; i<nMapiProps; i++ )
            {
                // read MapiPropTag
                if (this.ReadBytes(bytes, 2) == false)
                {
                    throw new Exception("Failed to parse MAPIPROPS data.");
                }

                uint ulPropTag = byteToUInt16(bytes);

                // read PopNamesID
                if (this.ReadBytes(bytes, 2) == false)
                {
                    throw new Exception("Failed to parse MAPIPROPS data.");
                }

                uint ulPropID = byteToUInt16(bytes);
                // After this step the type is the base type, so the switch below never sees
                // MV_FLAG.
                if ((ulPropTag & (uint)ErrorCode.MV_FLAG) != 0)
                {
                    ulPropTag = ulPropTag - (uint)ErrorCode.MV_FLAG;
                }

                // Only entries with a supported type and a non-zero id are decoded and stored.
                if (this.IsSupportedType((int)ulPropTag) && ulPropID != 0)
                {
                    // A named property carries a 16-byte GUID and a 4-byte name count. With names,
                    // each length-prefixed name is skipped and the 16-bit id is kept; with a count
                    // of 0, a 4-byte numeric id replaces the id.
                    if (ulPropID >= NamedPropertyBase)
                    {
                        // Marshal.SizeOf(typeof(Guid)) is 16, so this reads the 16-byte GUID.
                        byte[] Niddata = new byte[Marshal.SizeOf(typeof(Guid))];
                        if (!this.ReadBytes(Niddata, Niddata.Length))
                        {
                            throw new Exception("Failed to parse MAPIPROPS data.");                        
                        }

                        if( this.ReadBytes(bytes, 4 )==false)
                        {
                            throw new Exception("Failed to parse MAPIPROPS data.");
                        }

                        int nNames = byteToInt32(bytes);

                        if( nNames >0 )
                        {
                            for( int j=0; j<nNames; j++ )
                            {
                                if( this.ReadBytes(bytes, 4)==false )
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }                            
 
                                int nNidData = byteToInt32(bytes);
                                // Addition binds tighter than &, so this is (n + 3) & ~3, which
                                // rounds up to a multiple of 4: 5 becomes 8 and 8 stays 8.
                                nNidData = nNidData + 3 & (~3);
                                // Checks the remaining length first so a bad length throws the
                                // usual parse error instead of moving past the buffer.
                                if (this.m_cursor.Remaining < nNidData)
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }
                                this.m_cursor = ByteCursor.Advance(m_cursor, nNidData);        
                            }
                        }
                        else
                        {
                            if (this.ReadBytes(bytes, 4) == false)
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }

                            ulPropID = (uint)byteToInt32(bytes);                        
                        }
                    }

                    switch (ulPropTag)
                    {
                        case (uint)ErrorCode.PT_I2:
                        case (uint)ErrorCode.PT_LONG:
                        case (uint)ErrorCode.PT_R4:
                        case (uint)ErrorCode.PT_ERROR:
                        case (uint)ErrorCode.PT_BOOLEAN:
                            {
                                // PT_I2 and PT_BOOLEAN also take a full 4 bytes here, which lets
                                // GetIntValue read them.
                                int nDataSize = 4;
                                MapiProperty MapiProp = new MapiProperty();
                                MapiProp.name = (PropertyTag)ulPropID;
                                MapiProp.type = (ErrorCode)ulPropTag;                             
                                MapiProp.data = new byte[nDataSize];
                                if (!this.ReadBytes(MapiProp.data, nDataSize))
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }
                                m_ar.Add(MapiProp);
                            }
                            break;
                        case (uint)ErrorCode.PT_DOUBLE:
                        case (uint)ErrorCode.PT_CURRENCY:
                        case (uint)ErrorCode.PT_APPTIME:
                        case (uint)ErrorCode.PT_I8:
                        case (uint)ErrorCode.PT_SYSTIME:                            
                            {
                                int nDataSize = 8;
                                MapiProperty MapiProp = new MapiProperty();
                                MapiProp.name = (PropertyTag)ulPropID;
                                MapiProp.type = (ErrorCode)ulPropTag;
                                MapiProp.data = new byte[nDataSize];
                                if (!this.ReadBytes(MapiProp.data, nDataSize))
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }
                                this.m_ar.Add(MapiProp);
                            }
                            break;
                        case (uint)ErrorCode.PT_CLSID:
                            {
                                // A PT_CLSID value is stored as 16 raw bytes.
                                int nDataSize = Marshal.SizeOf(typeof(Guid));
                                MapiProperty MapiProp = new MapiProperty();
                                MapiProp.name = (PropertyTag)ulPropID;
                                MapiProp.type = (ErrorCode)ulPropTag;
                                MapiProp.data = new byte[nDataSize];
                                if (!this.ReadBytes(MapiProp.data, nDataSize))
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }
                                this.m_ar.Add(MapiProp);
                            }
                            break;
                        // Variable-size values have a 4-byte value count; each value has a 4-byte
                        // length, its bytes, and padding up to a 4-byte boundary. Each value
                        // becomes its own MapiProperty with the same name.
                        case (uint)ErrorCode.PT_UNSPECIFIED:
                        case (uint)ErrorCode.PT_OBJECT:
                        case (uint)ErrorCode.PT_STRING8:
                        case (uint)ErrorCode.PT_UNICODE:
                        case (uint)ErrorCode.PT_BINARY:
                            {

                                if (this.ReadBytes(bytes, 4) == false)
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }

                                int nValues = byteToInt32(bytes);
                                for (int v = 0; v < nValues; v++)
                                {
                                    if (this.ReadBytes(bytes, 4) == false)
                                    {
                                        throw new Exception("Failed to parse MAPIPROPS data.");
                                    }
                                    int nDataSize = byteToInt32(bytes);

                                    int nOrignalSize = nDataSize;

                                    // The padded size is used only to skip the padding, for
                                    // example a length of 13 stores 13 bytes and skips 3.
                                    nDataSize = nDataSize + 3 & (~3);

                                    MapiProperty MapiProp = new MapiProperty();
                                    MapiProp.name = (PropertyTag)ulPropID;
                                    MapiProp.type = (ErrorCode)ulPropTag;
                                    MapiProp.data = new byte[nOrignalSize];
                                    if (!this.ReadBytes(MapiProp.data, nOrignalSize))
                                    {
                                        throw new Exception("Failed to parse MAPIPROPS data.");
                                    }
                                    this.m_ar.Add(MapiProp);

                                    this.m_cursor = ByteCursor.Advance(m_cursor, nDataSize - nOrignalSize);
                                }


                            }                         
                            break;

                        // PT_NULL passes IsSupportedType but has no case, so no value bytes are
                        // read and nothing is stored.
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Checks only that an entry with this tag exists; its type and size are not checked.
        /// </summary>
        public bool Exists(PropertyTag name)
        {
            if( this.FindProperty(name) != null )
            {
                return true;
            }
            else
            {
                return false;
            }
        }  

        


        /// <summary>
        /// Only exactly 4 bytes are decoded, so an 8-byte PT_I8 or PT_SYSTIME value yields 0.
        /// </summary>
        public int GetIntValue(PropertyTag name)
        {
            MapiProperty propItem = this.FindProperty(name);
            if (propItem != null && propItem.data.Length == 4)
            {
                return byteToInt32(propItem.data);
            }
            return 0;
        }

        /// <summary>
        /// A missing property, zero and negative values all return false.
        /// </summary>
        public bool HasPositiveValue(PropertyTag name)
        {
            int v = this.GetIntValue(name);
            if (v > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// PT_UNICODE is decoded as UTF-16LE; the 8-bit, binary, unspecified and object types use
        /// the given code page; every other type gives "". An unknown code page makes
        /// Encoding.GetEncoding throw.
        /// </summary>
        public string GetString(PropertyTag name, int ulCodepage)
        {
            string result = "";
            MapiProperty mapiProp = this.FindProperty(name);
            if (mapiProp != null)
            {
                if( mapiProp.type == ErrorCode.PT_UNICODE )
                {
                    result = System.Text.Encoding.Unicode.GetString(mapiProp.data, 0, mapiProp.data.Length);
                }
                else if( mapiProp.type == ErrorCode.PT_STRING8
                    || mapiProp.type == ErrorCode.PT_BINARY
                    || mapiProp.type == ErrorCode.PT_UNSPECIFIED
                    || mapiProp.type == ErrorCode.PT_OBJECT )
                {
                    result = System.Text.Encoding.GetEncoding(ulCodepage).GetString(mapiProp.data, 0, mapiProp.data.Length);
                }
            }

            // Trailing NUL characters are removed, so "Room\0" becomes "Room".
            return result.TrimEnd("\0".ToCharArray());
        }


        /// <summary>
        /// Returns the stored array itself, so changes a caller makes to it are seen by later
        /// lookups.
        /// </summary>
        public byte[] GetBytes(PropertyTag name)
        {
            MapiProperty prop = this.FindProperty(name);
            if (prop != null)
            {
                return prop.data;
            }
            return null;
        }

        public byte[] GetEntryId()
        {
            return this.GetBytes(PropertyTag.PR_ENTRYID);
        }


		/// <summary>
		/// Accepts every base type listed in ErrorCode except MV_FLAG, PT_MV_BINARY and the
		/// attachment values; Parse passes the type only after removing the multi-value bit.
		/// </summary>
		private bool IsSupportedType(int name)
		{
			int nType = name;
			switch (nType)
			{
				case (int)ErrorCode.PT_UNSPECIFIED:
				case (int)ErrorCode.PT_NULL:
				case (int)ErrorCode.PT_I2:
				case (int)ErrorCode.PT_LONG:
				case (int)ErrorCode.PT_R4:
				case (int)ErrorCode.PT_DOUBLE:
				case (int)ErrorCode.PT_CURRENCY:
				case (int)ErrorCode.PT_APPTIME:
				case (int)ErrorCode.PT_ERROR:
				case (int)ErrorCode.PT_BOOLEAN:
				case (int)ErrorCode.PT_OBJECT:
				case (int)ErrorCode.PT_I8:
				case (int)ErrorCode.PT_STRING8:
				case (int)ErrorCode.PT_UNICODE:
				case (int)ErrorCode.PT_SYSTIME:
				case (int)ErrorCode.PT_CLSID:
				case (int)ErrorCode.PT_BINARY:
					return true;
				default:
					break;
			}
			return false;
		}

        /// <summary>
        /// Turns CRLF into a literal \n and commas into \, and then folds the text. A character
        /// below 0xFE counts as 1 unit and any other character as 2, and at 76 units a CRLF plus a
        /// space starts a continuation line. Empty input returns "" without CRLF; any other input
        /// ends with CRLF.
        /// </summary>
        public static string FoldContentLine(string str)
        {
            string bufEscapeString;
            if (str.Length == 0)
            {
                return str;
            }

            bufEscapeString = str;
            bufEscapeString = bufEscapeString.Replace("\r\n", "\\n");
            bufEscapeString = bufEscapeString.Replace(",", "\\,");

            int wCounter = 0;
            string retStr = "";
            int nPos=0;
            for (int i = 0; i < bufEscapeString.Length; i++)
            {
                char c = bufEscapeString[i];
                uint wc = System.Convert.ToUInt32(c);
                if (wc < 0xFE)
                {
                    wCounter += 1;
                }
                else
                {
                    wCounter += 2;
                }

                // With 80 ASCII characters the count reaches 76 at index 75, so characters 0 to 74
                // form the first line and characters 75 to 79 follow after "\r\n ".
                if (wCounter == 76)
                {
                    retStr += bufEscapeString.Substring(nPos, i - nPos);
                    retStr += "\r\n ";
                    wCounter = 0;
                    nPos = i;
                }
                else if (wCounter == 75 && i < bufEscapeString.Length - 1)
                {
                    c = bufEscapeString[i + 1];
                    wc = System.Convert.ToUInt32(c);
                    if (wc >= 0xFE)
                    {
                        retStr += bufEscapeString.Substring(nPos, i - nPos);
                        retStr += "\r\n ";
                        wCounter = 0;
                        nPos = i;
                    }
                }

                // The last iteration appends whatever text is left after the last break.
                if (i == bufEscapeString.Length - 1)
                {
                    retStr += bufEscapeString.Substring(nPos, bufEscapeString.Length - nPos);
                }
                
            }

            // Trimming removes whitespace at both ends of the whole result before the single final
            // CRLF is added.
            retStr = retStr.Trim(" \t\r\n".ToCharArray());
            retStr += "\r\n";
            return retStr;
        }

        private static short BytesToShort(byte val1, byte val2)
        {
            // The first argument is the high byte, so callers pass (recurData[27], recurData[26])
            // to read bytes 26 to 27 as little-endian. For example 0x0A, 0x00 at 26 and 27 gives
            // 10, and values of 0x8000 or more come out negative.
            return (short)((val1 << 8) | val2);
        }

        private static int BytesToLong(byte val1, byte val2)
        {

            // Looks the byte pair up in a fixed table and returns a number from 1 to 12; any pair
            // not listed returns 0. MakeRRuleLine writes the result as BYMONTH.
            byte highbyte = val1;
            switch (highbyte)
            {
                case 0:
                    switch (val2)
                    {
                        case 0:
                            return 1;
                        case 0xa3:
                            return 5;
                        case 0xae:
                            return 11;
                        default:
                            break;
                    }
                    break;
                case 0x60:
                    switch (val2)
                    {
                        case 0x51:
                            return 6;
                        case 0xae:
                            return 2;
                        default:
                            break;
                    }
                    break;
                case 0xe0:
                    switch (val2)
                    {
                        case 0x4b:
                            return 3;
                        case 0x56:
                            return 9;
                        default:
                            break;
                    }
                    break;
                case 0x40:
                    switch (val2)
                    {
                        case 0xfa:
                            return 4;
                        default:
                            break;
                    }
                    break;
                case 0x20:
                    switch (val2)
                    {
                        case 0xfa:
                            return 7;
                        default:
                            break;
                    }
                    break;
                case 0x80:
                    switch (val2)
                    {
                        case 0xa8:
                            return 8;
                        default:
                            break;
                    }
                    break;
                case 0xa0:
                    switch (val2)
                    {
                        case 0xff:
                            return 10;
                        default:
                            break;
                    }
                    break;
                case 0xc0:
                    switch (val2)
                    {
                        case 0x56:
                            return 12;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Bit 0 is SU through bit 6 is SA, in that order; bit 7 is ignored. For example 0x3E gives
        /// "MO,TU,WE,TH,FR" and 0 gives "".
        /// </summary>
        private static string GetByDay(byte val)
        {
            string day = "";

            if( (val & 1) == 1 )
            {
                day += "SU,";
            }

            if( (val & 2) == 2)
            {
                day += "MO,";
            }

            if ((val & 4) == 4)
            {
                day += "TU,";
            }

            if ((val & 8) == 8)
            {
                day += "WE,";
            }

            if ((val & 0x10) == 0x10)
            {
                day += "TH,";
            }

            if ((val & 0x20) == 0x20)
            {
                day += "FR,";
            }

            if ((val & 0x40) == 0x40)
            {
                day += "SA,";
            }

            day = day.TrimEnd(",".ToCharArray());

            return day;
        }

        private static string MakeRRuleLine(byte[] recurData, byte[] mapiprop)
        {
            string retline = "";

            // Data shorter than 31 bytes gives "", and BuildVCalendar then appends nothing.
            if (recurData.Length < 31)
                return retline;

            // Byte 4 selects the frequency: 0x0A daily, 0x0B weekly, 0x0C monthly, 0x0D yearly.
            // Any other value returns "".
            byte type = recurData[4];

            switch (type)
            {
                case 0x0A:

                    retline = "RRULE:FREQ=DAILY";

                    // In the daily case, byte 22 values 0x21 to 0x23 add the interval from the
                    // separate interval bytes, and 0x21 or 0x22 also add a count from bytes 26 to
                    // 27. A byte 22 value of 0x3E means weekdays, with the count flag at byte 26
                    // and the count at bytes 30 to 31.
                    if (recurData[22] == 0x23 || recurData[22] == 0x22 || recurData[22] == 0x21)
                    {
                        if (mapiprop != null)
                        {
                            retline += string.Format(";INTERVAL={0}", byteToUInt16(mapiprop));
                        }

                        if (recurData[22] == 0x22 || recurData[22] == 0x21)
                        {
                            retline += string.Format(";COUNT={0}", BytesToShort(recurData[27], recurData[26]));
                        }
                    }
                    else if (recurData[22] == 0x3E)
                    {
                        retline += ";BYDAY=MO,TU,WE,TH,FR";
                        if (recurData[26] == 0x22 || recurData[26] == 0x21)
                        {
                            retline += string.Format(";COUNT={0}", BytesToShort(recurData[31], recurData[30]));
                        }
                    }

                    break;

                case 0x0B:
                    // Byte 14 is the interval and byte 22 the day mask, so byte 14 = 2 and byte 22
                    // = 0x0A give "RRULE:FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE".
                    retline = string.Format("RRULE:FREQ=WEEKLY;INTERVAL={0};BYDAY={1}",
                        (int)recurData[14],
                        GetByDay(recurData[22]));

                    if (recurData[26] == 0x22 || recurData[26] == 0x21)
                    {
                        retline += string.Format(";COUNT={0}", BytesToShort(recurData[31], recurData[30]));
                    }

                    break;

                case 0x0C:
                    {
                        retline = "RRULE:FREQ=MONTHLY";

                        // A byte 6 value of 0x02 means a fixed month day taken from byte 22; 0x03
                        // means a weekday mask with a set position from byte 26, where 5 is
                        // written as -1, and then the count flag moves to byte 30.
                        if (recurData[6] == 0x02)
                        {
                            retline += string.Format(";INTERVAL={0};BYMONTHDAY={1}",
                                (int)recurData[14],
                                (int)recurData[22]);

                            if (recurData[26] == 0x22 || recurData[26] == 0x21)
                            {
                                retline += string.Format(";COUNT={0}", BytesToShort(recurData[31], recurData[30]));
                            }
                        }
                        else if (recurData[6] == 0x03)
                        {
                            retline += string.Format(";BYDAY={0};BYSETPOS={1};INTERVAL={2}",
                                GetByDay(recurData[22]),
                                (recurData[26] == 0x05) ? (int)(-1) : recurData[26],
                                (int)recurData[14]);

                            if (recurData[30] == 0x22 || recurData[30] == 0x21)
                            {
                                retline += string.Format(";COUNT={0}", BytesToShort(recurData[35], recurData[34]));
                            }
                        }
                    }
                    break;

                case 0x0D:
                    {
                        // BYMONTH comes from the bytes 10 and 11 table lookup, so an unlisted pair
                        // writes BYMONTH=0.
                        retline = string.Format("RRULE:FREQ=YEARLY;BYMONTH={0}",
                            BytesToLong(recurData[10], recurData[11]));

                        if (recurData[6] == 0x02)
                        {
                            retline += string.Format(";BYMONTHDAY={0}",
                                (int)recurData[22]);
                        }
                        else if (recurData[6] == 0x03)
                        {
                            retline += string.Format(";BYDAY={0};BYSETPOS={1}",
                                GetByDay(recurData[22]),
                                (recurData[26] == 0x05) ? (int)(-1) : recurData[26]);
                        }

                        if (recurData[30] == 0x22 || recurData[30] == 0x21)
                        {
                            retline += string.Format(";COUNT={0}", BytesToShort(recurData[35], recurData[34]));
                        }
                    }

                    break;

                default:
                    return retline;

            }

            // The line is folded like other properties, but the comma escapes are then undone
            // because BYDAY lists need plain commas.
            return FoldContentLine(retline).Replace("\\,", ",");
        }

        /// <summary>
        /// Returns null when the compressed-RTF property is missing or when the third header field
        /// matches neither magic value.
        /// </summary>
        public byte[] GetRtfBody()
        {
            byte[] abAttach = null;
            byte[] attdata = GetBytes(PropertyTag.PR_RTF_COMPRESSED);
            if( attdata == null )
            {
                return abAttach;
            }
            
            ByteCursor buf = (ByteCursor)attdata;
            
            uint ulCompressed = 0;
            uint ulUSize = 0;

            byte[] bytes = new byte[4];
            // The header is four little-endian 4-byte fields. The first and fourth are read and
            // discarded, the second gives the length of the result, and the third selects how the
            // payload is handled.
            ReadBytes(ref buf, bytes, 4);
            ReadBytes(ref buf, bytes, 4 );
            ulCompressed = (uint)byteToInt32(bytes);

            ReadBytes(ref buf, bytes, 4 );
            ulUSize = (uint)byteToInt32(bytes);

            ReadBytes(ref buf, bytes, 4);

            switch( ulUSize )
            {
                case RtfUncompressedMagic:
                case RtfCompressedMagic:
                    if (ulUSize == RtfUncompressedMagic)
                    {
                        abAttach = new byte[ulCompressed];
                        // Copies ulCompressed bytes that start right after the 16-byte header.
                        Buffer.BlockCopy(buf.Buffer, buf.Index, abAttach, 0, (int)ulCompressed);                        
                    }
                    else if (ulUSize == RtfCompressedMagic)
                    {
                        abAttach = this.DecompressRtf(buf, ulCompressed);
                    }
                    break;
            }
   
            return abAttach;
        }

        /// <summary>
        /// Output positions include the prefix, so back-references can copy from the preset text as
        /// well as from bytes already decoded. Every eighth item is preceded by a control byte that
        /// is read from bit 0 upward: a set bit means a 2-byte back-reference and a clear bit means
        /// one literal byte.
        /// </summary>
        private byte[] DecompressRtf(ByteCursor buf, uint ulCompressedDataLen)
        {
            byte[] dummy = System.Text.Encoding.Default.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");
            int nDummySize = dummy.Length;            
            int offset = 0;
            byte flags = 0;
            // The buffer holds the prefix followed by exactly ulCompressedDataLen output bytes;
            // the loop stops when that many bytes have been produced.
            byte[] bytes = new byte[nDummySize + (int)ulCompressedDataLen];
            Buffer.BlockCopy(dummy,0,bytes,0,nDummySize);
            int owpos = nDummySize;

            while( owpos < nDummySize + ulCompressedDataLen )
            {
                int idx = (offset++)%8;
                if( idx == 0 )
                {
                    flags = buf.PeekByte();
               
                    buf = ByteCursor.Next(buf);
                }
                else
                {
                    flags >>= 1;
                }
                
                if( (flags & 1) == 1 )
                {
                    byte low;    
                    int offpos = 0;
                    int WindowOffset = 0;
                    int cpylen = 0;

                    offpos = buf.PeekByte();
                 
                    buf = ByteCursor.Next(buf);

                    low = buf.PeekByte();
                
                    buf = ByteCursor.Next(buf);                
                
                    WindowOffset = 0;
                    // The offset is 12 bits, the first byte shifted left by 4 OR the high nibble
                    // of the second; the copy length is the low nibble plus 2, which ranges from 2
                    // to 17.
                    offpos = (offpos<<4) | (low>>4);
                    low = (byte)((low & 0xF) + 2);
                    // The offset is absolute within the current 4096-byte block and steps back one
                    // block if it is not behind the write position. With owpos 5000, an offset of
                    // 100 gives 4196, while an offset of 1000 gives 5096 and then 1000.
                    WindowOffset = (int)((owpos/WindowSize) * WindowSize) + offpos;
                    if (WindowOffset >= owpos)
                    {
                        WindowOffset -= WindowSize;
                    }

                    cpylen = WindowOffset + low;

                    // Bytes are copied one at a time, so a source that overlaps the bytes being
                    // written repeats the most recent output.
                    for (; WindowOffset < cpylen; )
                    {
                        bytes[owpos++] = bytes[WindowOffset++];
                    }
                }
                else
                {          
                    bytes[owpos++] = buf.PeekByte();
                    
                    buf = ByteCursor.Next(buf);

                }
            }

            // A trailing zero byte is left out of the returned data.
            if( bytes[bytes.Length-1] == 0 )
            {
                ulCompressedDataLen--;
            }

            byte[] data = new byte[ulCompressedDataLen];          
            
            Buffer.BlockCopy(bytes,nDummySize,data,0,(int)ulCompressedDataLen);                
            return data;
        }

        public bool GetFileTime(PropertyTag name, ref DateTime date)
        {
            MapiProperty mapiProp = this.FindProperty(name);
            // Requires exactly 8 bytes but does not check the type. If FromFileTimeUtc throws,
            // date is left as UtcNow and false is returned; if the property is missing, date is
            // unchanged.
            if (mapiProp != null && mapiProp.data.Length == 8)
            {
                long ftLowDateTime = byteToInt64(mapiProp.data);
                date = System.DateTime.UtcNow;
                try
                {
                    date = System.DateTime.FromFileTimeUtc(ftLowDateTime);
                    return true;
                }
                catch(Exception)
                {
                }
            }
            return false;
        }


        /// <summary>
        /// A linear scan that returns the first entry with this tag or null, so for repeated tags
        /// later values are never returned.
        /// </summary>
        private MapiProperty FindProperty(PropertyTag name)
        {
            MapiProperty mp = null;
            int count = this.m_ar.Count;
            for (int i = 0; i < count; i++)
            {
                MapiProperty propitem = this.m_ar[i] as MapiProperty;
                if (propitem.name == name)
                {
                    mp = propitem;
                    break;
                }
            }

            return mp;
        }

        /// <summary>
        /// Returns false without moving the cursor when fewer than nSize bytes remain; Parse turns
        /// a false result into its parse exception.
        /// </summary>
        private bool ReadBytes(byte[] bytes, int nSize)
        {
            if (this.m_cursor.Remaining < nSize)
            {                
                return false;
            }

            Buffer.BlockCopy(this.m_cursor.Buffer, this.m_cursor.Index, bytes, 0, nSize);
            this.m_cursor = ByteCursor.Advance(this.m_cursor, nSize);
            return true;
        }

        /// <summary>
        /// Same check and copy as the instance ReadBytes, but it moves the cursor the caller passes
        /// by reference; GetRtfBody ignores its result.
        /// </summary>
        private static bool ReadBytes(ref ByteCursor buf, byte[] bytes, int nSize)
        {
            if (buf.Remaining < nSize)
            {
                return false;
            }

            Buffer.BlockCopy(buf.Buffer, buf.Index, bytes, 0, nSize);
            buf = ByteCursor.Advance(buf, nSize);
            return true;
        }

        private static int byteToInt32(byte[] bytes)
        {
            // Little-endian: {0x10, 0, 0, 0} gives 16, and a set high bit in bytes[3] gives a
            // negative result.
            return (int)(bytes[0] + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24));
        }

        private static long byteToInt64(byte[] val)
        {
            // Little-endian over the first 8 bytes; callers check the length before calling.
            return (long)val[0] + ((long)val[1] << 8) + ((long)val[2] << 16) + ((long)val[3] << 24)
                + ((long)val[4] << 32) + ((long)val[5] << 40) + ((long)val[6] << 48) + ((long)val[7] << 56);
        }

        private static ushort byteToUInt16(byte[] val)
        {
            // Little-endian over only the first two bytes, so {0x02, 0x00} gives 2.
            return (ushort)(val[0] + (val[1] << 8));
        }

        /// <summary>
        /// Writes one line for each stored entry, with the tag shown by enum ToString and the value
        /// decoded as UTF-8 (code page 65001). Non-string types show an empty value, and entries
        /// that share a tag all show the value of the first one.
        /// </summary>
        public string DumpPropertyList()
        {
            StringBuilder sb = new StringBuilder();
            for( int i=0; i<this.m_ar.Count; i++ )
            {
                
                MapiProperty mp = this.m_ar[i] as MapiProperty;
                sb.Append(string.Format("{0}: {1}\r\n", mp.name, this.GetString(mp.name, 65001)));
            }

            return sb.ToString();
        }     
    }
}
