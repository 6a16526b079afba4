/*
 * Packs one battery summary record after a periodic entry header: flag bytes, fixed text and byte
 * buffers for identity and chemistry, capacity and cycle counts, reserved space and a large
 * analytics text field.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct BatterySummaryDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		[MarshalAs(UnmanagedType.I1)]
		public bool Timer;
		public byte ChassisType;
		[MarshalAs(UnmanagedType.I1)]
		public bool Present;
		public ulong Padding;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Date;
		public int Serial;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Chemistry;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string DesignCapacity;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] Name;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] MfgName;
		public int FCC;
		public int CycleCount;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public int[] reserved;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string ePPID;
		/// <summary>
		/// With the default ANSI character set, this buffer is 24577 bytes inline, so at most 24576
		/// characters survive marshaling.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24577)]
		public string RawAnalytics;
	}
}
