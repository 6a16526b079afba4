/*
 * Packs one diagnostics performance event: a header and event ID, text message and timestamps, raw
 * name buffers, a version string and millisecond durations.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct DiagnosticsPerformanceDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public uint EventID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Message;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string TimeCreated;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string IncidentTime;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] Name;
		public ulong DegradationTimeInMs;
		public ulong TotalTimeInMs;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] FriendlyName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Version;
		public ulong DurationInMs;
		/// <summary>
		/// With no MarshalAs attribute, this bool marshals as a 4-byte Win32 BOOL, unlike the
		/// one-byte I1 flags in the other profiles.
		/// </summary>
		public bool IsDegradation;
	}
}
