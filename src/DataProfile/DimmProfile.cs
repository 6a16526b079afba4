/*
 * Packs one memory module entry: a header, 16 reserved bytes, an index, then manufacturer, part,
 * location and serial as 256-character strings.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct DimmSummaryDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		/// <summary>
		/// The four uints take 16 bytes, and Index starts right after them.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public uint[] Reserved;
		public uint Index;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Manufacturer;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Part;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Location;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Serial;
	}
}
