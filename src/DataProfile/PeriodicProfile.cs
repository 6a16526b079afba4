/*
 * Fixed-layout structs for collected samples (memory, network, queue and thread counts, lid state,
 * SMI calls, thermistors, GPU load), each except the per-GPU record led by a PeriodicEntryHDR.
 * With Pack = 1 no padding is inserted, so each field sits right after the one before and sizes
 * are plain sums, such as MemoryDataProfile's 32 bytes (20 header + 3 × 4).
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MemoryDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public uint PagesPerSec;
		public uint FreeMem;
		public uint AvailMem;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NetworkDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		/// <summary>
		/// ByValTStr embeds the string inline as a fixed 256-slot buffer, one byte per slot under
		/// the default ANSI char set; longer text is cut to fit along with its terminating null.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Name;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string MACAddress;
		public uint LinkSpeed;
		public uint BytesPerSec;
		public byte ACState;
		public byte WLanFlags;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PerfEventEntryPeriodicData
	{
		public PeriodicEntryHDR EntryHdr;
		public uint ProcessorQueueLength;
		public uint ThreadCount;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct LidStateEntryData
	{
		public PeriodicEntryHDR EntryHdr;
		public uint LidOpen;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SmiOccurrencePeriodicEntry
	{
		public PeriodicEntryHDR EntryHdr;
		public uint Eax;
		public uint Ebx;
		public uint Ecx;
		public uint Edx;
		/// <summary>
		/// Marshalled as one byte instead of a 4-byte BOOL, so with Pack = 1 this sits at offset 36
		/// (20 header + 4 registers × 4) and DurationInMs starts unaligned at 37.
		/// </summary>
		[MarshalAs(UnmanagedType.I1)]
		public bool UseTransferBuffer;
		public ulong DurationInMs;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string Name;
		public uint Command;
		public uint SubCommand;
		public uint Key;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ThermistorPeriodicEntry
	{
		public PeriodicEntryHDR EntryHdr;
		public uint ThermNum;
		public uint Temperature;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ThermistorSummaryEntry
	{
		public PeriodicEntryHDR EntryHdr;
		public uint ControllerIndex;
		public uint Temp;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Location;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NvidiaPerfDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public byte NumGpus;
		/// <summary>
		/// Always 64 inline slots of 24 bytes (1536 bytes), whatever NumGpus holds.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public NvidiaPerfGpuDataProfile[] GpuData;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NvidiaPerfGpuDataProfile
	{
		public uint GpuUtilization;
		public uint MemUtilization;
		public uint EngineUtilization;
		public uint BusUtilization;
		public uint FanSpeedPercent;
		public uint TemperatureC;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NvidiaPerfSummaryDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public byte NumGpus;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public AtiInfoGpuDataProfile[] GpuInfo;
	}
}
