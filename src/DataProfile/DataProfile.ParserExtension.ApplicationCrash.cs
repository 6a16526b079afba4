/*
 * Fills an application crash record from an ApplicationCrashEvent and always reports an
 * application error subcode. Name and path strings become zero-padded UTF-8 buffers of 256 or 260
 * bytes, and stay null when the source is null. FaultOffset and ProcessId are parsed as
 * hexadecimal text, so "1a" becomes 26, and text that is not hex makes Convert throw a
 * FormatException out of this method. Missing protobuf timestamps fall back to 0.
 */
using System.Runtime.InteropServices;
using Torritix.TechHub.Datatypes;

namespace Torritix.DataVault.DataProfile
{
    public static partial class DataProfileParserExtension
    {

        public static ParserResult ParseApplicationCrashEvent(this ref ApplicationCrashDataProfile data, ApplicationCrashEvent info)
        {
            if (null == info)
                return ParserResult.ParserSkip;

            // The event time is required because both the header timestamp and TimeCreated are
            // derived from it.
            if (null == info.EventTime)
                return ParserResult.ParserSkip;

            // EntryHdr
            data.EntryHdr.TypeCode = 21u;
            // ToFileTime gives the Windows FILETIME value, a count of 100-nanosecond intervals,
            // which is then stored unsigned.
            data.EntryHdr.TimeStamp = (ulong)info.EventTime.ToDateTime().ToFileTime();
            data.EntryHdr.SubCode = 0x00000001; // Here we only report App error
            // Marshal.SizeOf reports the unmanaged size of the struct layout, which is what
            // structLength carries.
            data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

            // AppName[256];
            data.AppName = info.Name?.ToUtf8FixedLengthBuffer(256);
            
            // AppVer[32];
            data.AppVersion = info.AppVersion; 
            
            // AppTimestamp;
            data.AppTimestamp = (ulong)(info.AppTimeStamp?.Seconds ?? 0L);

            // ModuleName[256];
            data.ModuleName = info.ModuleName?.ToUtf8FixedLengthBuffer(256);
            
            // ModuleVer[32];
            data.ModuleVersion = info.ModuleVersion; 
            
            // ModuleTimestamp;
            data.ModuleTimestamp = (ulong)(info.ModuleTimeStamp?.Seconds ?? 0L);

            // ExceptionCode;
            data.ExceptionCode = info.ExceptionCode ?? 0;

            // FaultingOffset;
            data.FaultingOffset = Convert.ToUInt64(info.FaultOffset ?? "0", 16);

            // ProcessId;
            data.ProcessId = Convert.ToUInt32(info.ProcessId ?? "0", 16); ;

            // AppStartTime;
            data.AppStartTime = (ulong)(info.AppStartTimeStamp?.ToDateTime().ToFileTime() ?? 0L);

            // AppPath[260];
            data.AppPath = info.FaultingProcessName?.ToUtf8FixedLengthBuffer(260);

            // ModulePath[260];
            data.ModulePath = info.FaultingModuleName?.ToUtf8FixedLengthBuffer(260);

            // ReportId;
            data.ReportId = info.ReportId;

            // PackageName[256];
            data.PackageName = info.PackageName?.ToUtf8FixedLengthBuffer(256);

            // PackageAppId
            data.PackageAppId = info.PackageAppId; 

            // TimeCreated;           
            data.TimeCreated = $"{info.EventTime.ToDateTime().ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz")}";

            return ParserResult.ParserSuccess;
        }
    }
}
