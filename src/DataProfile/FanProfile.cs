/*
 * Defines two packed fan records: a periodic sample with fan number and RPM, and a summary with
 * flag bytes, 8 pad bytes, RPM, 16 reserved bytes and a 256-character location.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct FanPeriodicEntry
	{
		public PeriodicEntryHDR EntryHdr;
		public uint FanNumber;
		public uint Rpm;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct FanSummaryEntry
	{
		public PeriodicEntryHDR EntryHdr;
		[MarshalAs(UnmanagedType.I1)]
		public bool Timer;
		public byte ChassisType;
		[MarshalAs(UnmanagedType.I1)]
		public bool Present;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=2)]
		public uint [] pad;
		public uint RPM;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public uint [] reserved;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Location;
	}
}
