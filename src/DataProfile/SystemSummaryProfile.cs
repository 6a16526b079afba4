/*
 * Fixed-layout structs for summary records: hardware, operating system, monitors, logical drives,
 * RAM size, installed updates, power plans and kernel crash details. All use Pack = 1 with ANSI
 * fixed-length strings of one byte per slot, so sizes are plain sums. StackString exists so
 * KernelCrashDataProfile can embed an array of fixed-length strings.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	/// <summary>
	/// Packs to 5564 bytes, 4096 of them CpuInfo.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct HardwareInfoSummData
	{
		public PeriodicEntryHDR EntryHdr;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string ServiceTag;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string SystemAssetTag;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string SystemModel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string HostName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string BiosVersion;
		public uint RawChassisType;
		public uint ChassisType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string FirstBootDate;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string MotherboardEPPID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
		public string CpuInfo;
		public uint CpuSpeed;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string VideoControllerName;
		public uint VideoControllerRam;
		public uint NumDisplays;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string LastRestart;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string LastShutDown;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string LastStart;
		public uint DefaultTimerTableType;
	}

	/// <summary>
	/// Packs to 996 bytes; the four byte buffers alone take 516.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct OperatingSystemInformationSummData
	{
		public PeriodicEntryHDR EntryHdr;
		/// <summary>
		/// These four fields are byte buffers, not strings: the marshaler copies the bytes as they
		/// are and decodes no text, so their encoding is left to the reader, while the fields from
		/// BuildBranch on are decoded as ANSI strings.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
		public byte[] OSVersion;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
		public byte[] Caption;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public byte[] EditionID;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public byte[] OSArchitecture;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string BuildBranch;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string Codename;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string MarketName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string ReleaseId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string Version;
		public uint CurrentMajorVersionNumber;
		public uint CurrentMinorVersionNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string CurrentVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string CurrentBuildNumber;
		public uint UBR;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string MUILanguage;
		public uint OSLanguage;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string Locale;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string CSDVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string CSDBuildNumber;
		public uint ServicePackMajorVersion;
		public uint ServicePackMinorVersion;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MonitorInfoSummData
	{
		public PeriodicEntryHDR EntryHdr;
		public uint Index;
		/// <summary>
		/// One byte (I1) instead of a 4-byte BOOL, so ModelName starts at offset 25 (20 header + 4
		/// + 1) and the whole record packs to 729 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.I1)]
		public bool TorritixMonitor;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string ModelName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string ServiceTag;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string Serial;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string VendorSpecificData;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string DriverVersion;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct LogicalDriveSummaryData
	{
		public PeriodicEntryHDR EntryHdr;
		public uint Type;
		public uint Index;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Name;
		/// <summary>
		/// Follows the 256-byte Name directly at offset 284, unaligned.
		/// </summary>
		public ulong SizeMB;
		public ulong FreeSpaceMB;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MemorySummaryDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public ulong SystemRamSize;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct UpdateSummaryDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Id;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Caption;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string InstallDate;
	}

	/// <summary>
	/// Packs to 380 bytes: 20 header, 256 for Name, six 16-slot settings and 8 for Active.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PowerPlanDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		/// <summary>
		/// A raw 256-byte buffer like the byte fields of OperatingSystemInformationSummData, while
		/// the settings below are ANSI strings.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] Name;
		/// <summary>
		/// Each setting is held as text in 16 slots (at most 15 characters before the null), not as
		/// a number; no numeric conversion happens here.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string AcDisplayBrightness;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string AcSleepAfter;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string AcTurnOffDisplay;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string DcDisplayBrightness;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string DcSleepAfter;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string DcTurnOffDisplay;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
		public string Active;
	}

	/// <summary>
	/// Wraps one 256-slot string so ByValArray can embed several fixed-length strings in a row;
	/// each element is 256 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct StackString
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string data;
	}

	/// <summary>
	/// Packs to 4096 bytes, 2560 of them the stack slots.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct KernelCrashDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string BugCheckTime;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string BugCheckString;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string BugCheckFileName;
		/// <summary>
		/// A separate count: the stack array always has 10 slots, whatever this holds.
		/// </summary>
		public uint NumStackFrames;
		/// <summary>
		/// Ten inline StackString slots, 2560 bytes in all.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
		public StackString[] BugCheckStack;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string BugCheckTopDriverServiceName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string BugCheckTopDriverFriendlyName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string BugCheckTopDriverVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string BugCheckTopDriverImagePath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string BugCheckReportId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string KernelModeCrashDumpSetting;
	}
}
