/*
 * Packs one cable event with a local timestamp, followed by fixed 64-character name and status
 * strings.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential,Pack=1)]
	public struct CableDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		/// <summary>
		/// The eight ushort fields follow the Win32 SYSTEMTIME order and form one 16-byte block.
		/// </summary>
		public ushort LocalTimeYear;
		public ushort LocalTimeMonth;
		public ushort LocalTimeDayOfWeek;
		public ushort LocalTimeDay;
		public ushort LocalTimeHour;
		public ushort LocalTimeMinute;
		public ushort LocalTimeSecond;
		public ushort LocalTimeMilliseconds;

		[MarshalAs(UnmanagedType.ByValTStr,SizeConst = 64)]
		public string CableName;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string CableStatus;
	}
}
