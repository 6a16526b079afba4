/*
 * Fills fan records from a FanData message. The periodic sample gets type 1, subcode 1 and the
 * index as fan number, and the summary row's subcode carries 3 in the low bits and the index in
 * the upper 16. A null message leaves the record unchanged, and a missing speed is stored as 0
 * RPM.
 */
using System.Runtime.InteropServices;
using Torritix.TechHub.Datatypes;

namespace Torritix.DataVault.DataProfile
{
    public static partial class DataProfileParserExtension
    {
        public static void ParseFanPeriodicData(this ref FanPeriodicEntry periodicData, FanData info, ulong collectionTime, ref uint index)
        {
            if (info == null)
            {
                return;
            }

            periodicData.EntryHdr.TypeCode = 1u;
            periodicData.EntryHdr.SubCode = 1u;
            periodicData.EntryHdr.TimeStamp = collectionTime;
            periodicData.EntryHdr.structLength = (uint)Marshal.SizeOf(periodicData);
            periodicData.FanNumber = index;
            periodicData.Rpm = (uint)(info.CurrentSpeedInRPM ?? 0);
        }

        public static void ParseFanSummaryData(this ref FanSummaryEntry Summarydata, FanData info, ulong collectionTime, ref uint index)
        {
            if (info == null)
            {
                return;
            }

            Summarydata.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
            // For index 2: 3 | (2 << 16) = 0x00020003.
            Summarydata.EntryHdr.SubCode = 3u | (index << 16);
            Summarydata.EntryHdr.TimeStamp = collectionTime;
            Summarydata.EntryHdr.structLength = (uint)Marshal.SizeOf(Summarydata);
            Summarydata.Present = true;
            Summarydata.RPM = (uint)(info.CurrentSpeedInRPM ?? 0);
            Summarydata.Location = info.Name;
        }
    }
}
