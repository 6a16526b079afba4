/*
 * Packs one Bluetooth device entry: a header, an index, a raw 256-byte name, a 256-character
 * address string, then AC state and flag bytes.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct BluetoothSummaryData
	{
		public PeriodicEntryHDR EntryHdr;
		public uint Index;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] Name;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Address;

		public byte ACState;
		public byte BTFlags;
	}
}
