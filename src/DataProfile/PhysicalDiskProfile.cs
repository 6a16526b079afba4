/*
 * Fixed-layout structs for physical disks: static identity with partition slots, per-interval
 * read, write and idle load, SMART temperature, NVMe health and a block of SMART attributes. All
 * use Pack = 1, so fields follow each other with no padding and every size is a plain sum.
 * DiskPartitionData, SmartAttributeDetail and SmartAttributes carry no PeriodicEntryHDR of their
 * own.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct DiskPartitionData
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string Name;
		/// <summary>
		/// Each partition slot is 72 bytes: 64 for the name plus this 8-byte size.
		/// </summary>
		public ulong SizeMB;
	}

	/// <summary>
	/// PhysicalDiskDataProfile packs to 1856 bytes (20 + 4 + 64 + 8 + 32 + 64 + 256 + 256 + 1152).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PhysicalDiskDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public uint DiskNum;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string DiskGUID;
		public ulong SizeMB;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string Type;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string DiskDeviceId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string EPPID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string MakeModel;
		/// <summary>
		/// Embedded as exactly 16 slots of 72 bytes whatever the number of partitions, so the
		/// marshaler expects an array of that length.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public DiskPartitionData[] Partition;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PhysicalDiskDynamicDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public uint DiskNum;
		public uint PercentDiskReadTime;
		public uint PercentDiskWriteTime;
		public uint PercentIdleTime;
		/// <summary>
		/// Signed 64-bit, unlike the uint percentages above.
		/// </summary>
		public long EstimatedReadsBytes;
		public long EstimatedWritesBytes;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SmartDiskTemperatureDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public uint DiskNum;
		public uint Temp;
	}

	/// <summary>
	/// Packs to 151 bytes (20 header + 4 + 5 flags + 2 + 3 + 80 + 8 + 16 + 1 + 8 + 4), with no gap
	/// before any field.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct NvmeHealthInfoDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public uint DiskNum;
		/// <summary>
		/// Each flag is marshalled as a single byte (I1), so the five flags take offsets 24 to 28
		/// and the 2-byte Temperature starts unaligned at 29.
		/// </summary>
		[MarshalAs(UnmanagedType.I1)]
		public bool AvailableSpaceLow;
		[MarshalAs(UnmanagedType.I1)]
		public bool TemperatureThreshold;
		[MarshalAs(UnmanagedType.I1)]
		public bool ReliabilityDegraded;
		[MarshalAs(UnmanagedType.I1)]
		public bool ReadOnly;
		[MarshalAs(UnmanagedType.I1)]
		public bool VolatileMemoryBackupDeviceFailed;
		public ushort Temperature;
		public byte AvailableSpare;
		public byte AvailableSpareThreshold;
		public byte PercentageUsed;
		public ulong DataUnitRead;
		public ulong DataUnitWritten;
		public ulong HostReadCommands;
		public ulong HostWrittenCommands;
		public ulong ControllerBusyTime;
		public ulong PowerCycle;
		public ulong PowerOnHours;
		public ulong UnsafeShutdowns;
		public ulong MediaErrors;
		public ulong ErrorInfoLogEntryCount;
		public uint WarningCompositeTemperatureTime;
		public uint CriticalCompositeTemperatureTime;
		public ushort TemperatureSensor1;
		public ushort TemperatureSensor2;
		public ushort TemperatureSensor3;
		public ushort TemperatureSensor4;
		public ushort TemperatureSensor5;
		public ushort TemperatureSensor6;
		public ushort TemperatureSensor7;
		public ushort TemperatureSensor8;
		[MarshalAs(UnmanagedType.I1)]
		public bool HasProprietaryValue;
		public byte ReAssignedSectorCount;
		public byte ProgramFailCountWorstCaseComponent;
		public byte ProgramFailCountSSDTotal;
		public byte EraseFailCountWorstCaseComponent;
		public byte EraseFailCountSSDTotal;
		public byte WearLevelingCount;
		public byte UsedReservedBlockCountWorstCaseComponent;
		public byte UsedReservedBlockCountSSDTotal;
		public uint ReservedBlockCountSSDTotal;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SmartAttributeDetail
	{
		/// <summary>
		/// 11 bytes per attribute with Pack = 1: an 8-byte raw value and three 1-byte values.
		/// </summary>
		public ulong RawValue;
		public byte Normal;
		public byte Worst;
		public byte Threshold;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SmartAttributes
	{
		public SmartAttributeDetail ShockEvents;
		public SmartAttributeDetail TotalBlksWritten;
		public SmartAttributeDetail TotalBlksRead;
		public SmartAttributeDetail StartStopCount;
		public SmartAttributeDetail LoadUnloadCycleCount;
		public SmartAttributeDetail POH;
		public SmartAttributeDetail ReallocSectorCount;
		public SmartAttributeDetail HeadFlyingHours;
		/// <summary>
		/// Sits after eight 11-byte details, at offset 88; the whole block is 23 × 11 + 4 = 257
		/// bytes.
		/// </summary>
		public uint Temp;
		public SmartAttributeDetail RawReadErrorRate;
		public SmartAttributeDetail SpinUpTime;
		public SmartAttributeDetail FreeFallCount;
		public SmartAttributeDetail PowerCycleCount;
		public SmartAttributeDetail ProgramFailCount;
		public SmartAttributeDetail EraseFailCount;
		public SmartAttributeDetail WearLevelingCount;
		public SmartAttributeDetail UserRsvdBlockCount;
		public SmartAttributeDetail UserRsvdBlockCountTotal;
		public SmartAttributeDetail UnusedRsvdBlockCount;
		public SmartAttributeDetail ProgramFailCountTotal;
		public SmartAttributeDetail EraseFailCountTotal;
		public SmartAttributeDetail UncorrectableErrorCount;
		public SmartAttributeDetail EccRate;
		public SmartAttributeDetail ProgramEraseCycleCount;
	}
}
