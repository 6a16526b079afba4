using System.Runtime.InteropServices;
using Torritix.TechHub.Datatypes;

namespace Torritix.DataVault.DataProfile
{
    public static partial class DataProfileParserExtension
    {
        /// <summary>
        /// Shared setup for the power, progress, thermal and LED BIOS logs. TimeStamp, EventType
        /// and EventCode are left to the caller. RawData is the attribute buffer decoded with
        /// Encoding.Default.
        /// </summary>
        static void BuildupAndParseFromAttribute(ref BiosLogDataProfile data, BiosLogAttributes attr)
        {
            // EntryHdr
            data.EntryHdr.TypeCode = 14u;
            data.EntryHdr.SubCode = 0;
            // Marshal.SizeOf gives the unmanaged size of the whole struct, including its
            // fixed-size fields.
            data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

            // EventSource
            data.EventSource = 0x02;

            // Time converting
            DateTime attrTime = attr.Timestamp.ToDateTime().ToLocalTime();
            
            // These fields hold local time, not UTC. The narrowing casts are lossless for calendar
            // values, since a month fits a byte and a year fits a short.
            data.Year = (short)attrTime.Year;
            data.Month = (byte)attrTime.Month;
            data.Day = (byte)attrTime.Day;
            data.Hour = (byte)attrTime.Hour;
            data.Minute = (byte)attrTime.Minute;
            data.Second = (byte)attrTime.Second;

            // Event description
            data.EventDescr.WideStr = attr.Description;

            // RawData
            data.RawData = System.Text.Encoding.Default.GetString(attr.Buffer.ToByteArray());
        }

        /// <summary>
        /// Like the other three wrappers, this differs only in EventType. EventCode keeps the low
        /// 16 bits, so 0x12345 becomes 0x2345.
        /// </summary>
        public static void ParsePowerBiosLog(this ref BiosLogDataProfile data, PowerBiosLog info, ulong collectionTime)
        {
            // It is possible for parser to get a null PowerBiosLog so we need this
            if (null == info)
            {
                return;
            }

            // build up the data struct
            BuildupAndParseFromAttribute(ref data, info.Attributes);
            // TimeStamp must be set after BuildupAndParseFromAttribute, which does not set it. The
            // header carries the collection time, while the date fields carry the log entry's own
            // time.
            data.EntryHdr.TimeStamp = collectionTime;

            // Event Type
            data.EventType = EventLogType.PowerUnit;

            // Event Code
            data.EventCode = (ushort)info.EventCode;
        }
        /// <summary>
        /// Same as ParsePowerBiosLog, with EventType Post.
        /// </summary>
        public static void ParseProgressBiosLog(this ref BiosLogDataProfile data, ProgressBiosLog info, ulong collectionTime)
        {
            // It is possible for parser to get a null ProgressBiosLog so we need this
            if (null == info)
            {
                return;
            }

            // build up the data struct
            BuildupAndParseFromAttribute(ref data, info.Attributes);
            data.EntryHdr.TimeStamp = collectionTime;

            // Event Type
            data.EventType = EventLogType.Post;

            // Event Code
            data.EventCode = (ushort)info.EventCode;
        }
        /// <summary>
        /// Same as ParsePowerBiosLog, with EventType Temperature.
        /// </summary>
        public static void ParseThermalBiosLog(this ref BiosLogDataProfile data, ThermalBiosLog info, ulong collectionTime)
        {
            // It is possible for parser to get a null ThermalBiosLog so we need this
            if (null == info)
            {
                return;
            }

            // build up the data struct
            BuildupAndParseFromAttribute(ref data, info.Attributes);
            data.EntryHdr.TimeStamp = collectionTime;

            // Event Type
            data.EventType = EventLogType.Temperature;

            // Event Code
            data.EventCode = (ushort)info.EventCode;
        }
        /// <summary>
        /// Same as ParsePowerBiosLog, with EventType PostError.
        /// </summary>
        public static void ParseBiosLedBiosLog(this ref BiosLogDataProfile data, BiosLedBiosLog info, ulong collectionTime)
        {
            // It is possible for parser to get a null BiosLedBiosLog so we need this
            if (null == info)
            {
                return;
            }

            // build up the data struct
            BuildupAndParseFromAttribute(ref data, info.Attributes);
            data.EntryHdr.TimeStamp = collectionTime;

            // Event Type
            data.EventType = EventLogType.PostError;

            // Event Code
            data.EventCode = (ushort)info.EventCode;
        }
        /// <summary>
        /// EPSA logs do not go through BuildupAndParseFromAttribute. EventSource is 3 instead of 2,
        /// EventCode is 0 and RawData is empty. The description is built from DiagnosticVersion and
        /// ErrorCode.
        /// </summary>
        public static void ParseEpsaLog(this ref BiosLogDataProfile data, EpsaLog info, ulong collectionTime)
        {
            if (null == info)
            {
                return;
            }

            // check module type
            uint moduleType = info.DiagnosticVersion ?? 0;

            // EntryHdr
            data.EntryHdr.TypeCode = 14u;
            // TimeStamp is the collection time, while the date fields below come from the log's
            // own Timestamp.
            data.EntryHdr.TimeStamp = collectionTime;
            data.EntryHdr.SubCode = 0;
            data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

            // Time converting
            DateTime attrTime = info.Timestamp.ToDateTime().ToLocalTime();

            data.Year = (short)attrTime.Year;
            data.Month = (byte)attrTime.Month;
            data.Day = (byte)attrTime.Day;
            data.Hour = (byte)attrTime.Hour;
            data.Minute = (byte)attrTime.Minute;
            data.Second = (byte)attrTime.Second;

            // EventSource
            data.EventSource = 0x3;

            // EventType
            data.EventType = EventLogType.Unknown;            

            // since we have another type "DiagnosticVersion", we need to construct the 
            // complete error information ourself. The ValidationCode and Error Message
            // are pasred from Agent "as is".
            string diagnosticStr;
            // The version picks the module label. Version 0x1234 with ErrorCode 0x00020015 gives
            // "Fail TorritixDiag V1234 Error 0002:0015. Validate Code : ", followed by the
            // validation code and description. The high 16 bits of ErrorCode are the device index
            // and the low 16 bits are the code.
            switch (moduleType)
            {
                case >= 0x0300 and < 0x1000:  // [0x0300 - 0x1000): MpMemory
                    diagnosticStr = " MpMemory";
                    break;
                case >= 0x1200 and < 0x3000:  // [0x1200 - 0x3000): TorritixDiag
                    diagnosticStr = " TorritixDiag";
                    break;
                case >= 0x3000 and < 0x5000:  // [0x3000 - 0x5000): PSA
                    diagnosticStr = " PSA";
                    break;
                case >= 0x9900 and <= 0x9999:  // [0x9900 - 0x9999]: unreleased
                    diagnosticStr = " Unreleased";
                    break;
                // Gaps between the ranges, such as 0x1000-0x11FF and 0x5000-0x98FF, fall here, as
                // does 0 when DiagnosticVersion is missing.
                default:
                    diagnosticStr = " Unknown";
                    break;
            }

            // EventDescr
            data.EventDescr.WideStr = (
                string.Format("Fail{0} V{1}",
                    diagnosticStr,
                    moduleType.ToString("X04")) + // version
                string.Format(" Error {0:X04}:{1:X04}.",
                    (info.ErrorCode ?? 0) >> 16,// Device Index
                    (info.ErrorCode ?? 0) & 0xFFFF)) // Error code
                + " Validate Code : " + info.ValidationCode + " " + info.Description;

            // RawData
            data.RawData = "";

            // EventCode
            data.EventCode = 0x0;
        }   
    }
}
