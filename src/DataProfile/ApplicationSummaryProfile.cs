/*
 * Packs one installed-application summary after a periodic entry header: a one-byte flag, a
 * chassis type byte, a 4-byte index, then name and publisher as raw 128-byte buffers, followed by
 * four 64-character text fields.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ApplicationSummaryDataProfile
	{
		public PeriodicEntryHDR EntryHdr;

		[MarshalAs(UnmanagedType.I1)]
		public bool Timer;
		public byte ChassisType;
		public uint index;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst=128)]
		public byte [] Name;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
		public byte [] Publisher;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string Version;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string InstallDate;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string LastUsed;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string ApplicationGuid;
	}
}
