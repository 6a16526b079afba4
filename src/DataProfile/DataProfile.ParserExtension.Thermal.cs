/*
 * Fills thermistor records from a ThermalInfo message. The periodic sample gets type 3 and subcode
 * 1, and the summary row's subcode packs 7 with the sensor index in the upper 16 bits. Both
 * methods return without touching the record when the message is null, store 0 for a missing
 * temperature, and read but never change the by-reference index. The summary location is a fixed
 * label chosen from the location enum, with "Undefined Thermistor" for any value not listed.
 */
using System;
using System.Runtime.InteropServices;
using Torritix.TechHub.Datatypes;

namespace Torritix.DataVault.DataProfile
{
    public static partial class DataProfileParserExtension
    {
        public static void ParseThermistorPeriodicData(this ref ThermistorPeriodicEntry periodicData, ThermalInfo info, ulong collectionTime, ref uint index)
        {
            if (info == null)
            {
                return;
            }
			
            periodicData.EntryHdr.TypeCode = 3u;
            periodicData.EntryHdr.SubCode = 1u;
            periodicData.EntryHdr.TimeStamp = collectionTime;
            periodicData.EntryHdr.structLength = (uint)Marshal.SizeOf(periodicData);
            periodicData.ThermNum = index;

            periodicData.Temperature = (uint)(info.TemperatureInCelsius ?? 0);
        }

        public static void ParseThermistorSummaryData(this ref ThermistorSummaryEntry summaryData, ThermalInfo info, ulong collectionTime, ref uint index)
        {
            if (info == null)
            {
                return;
            }

            summaryData.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
            // For index 1: 7 | (1 << 16) = 0x00010007; index bits above 16 are shifted out of the
            // 32-bit value.
            summaryData.EntryHdr.SubCode = 7u | (index << 16);
            summaryData.EntryHdr.structLength = (uint)Marshal.SizeOf<ThermistorSummaryEntry>(summaryData);

            summaryData.EntryHdr.TimeStamp = collectionTime;
            // The same index is stored as ControllerIndex, so it matches the subcode's upper half
            // for indexes below 65536.
            summaryData.ControllerIndex = index;
            summaryData.Temp = (uint)(info.TemperatureInCelsius ?? 0);

            // use hard coded location instead of discovery data
            summaryData.Location = info.Location switch
            {
                ThermalLocation.Cpu => "CPU Thermistor",
                ThermalLocation.Video => "Video Thermistor",
                ThermalLocation.Sodimm => "SODIMM Thermistor",
                ThermalLocation.Other => "Other Thermistor",
                ThermalLocation.Ambient => "Ambient Thermistor",
                ThermalLocation.Hdd => "HDD Thermistor",
                ThermalLocation.InternalCpu => "Internal CPU Thermistor",
                ThermalLocation.Sodimm2 => "SODIMM2 Thermistor",
                ThermalLocation.Chipset => "Chipset Thermistor",
                ThermalLocation.Unknown => "Unknown Thermistor",
                ThermalLocation.Charger => "Charger Thermistor",
                ThermalLocation.BackPanel => "BackPanel Thermistor",
                ThermalLocation.Memory3 => "Memory3 Thermistor",
                ThermalLocation.Lte => "Lte Thermistor",
                _ => "Undefined Thermistor",
            };
        }
    }
}
