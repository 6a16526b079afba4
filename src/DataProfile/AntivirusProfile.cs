/*
 * Packs a periodic entry header, a fixed 256-byte display name buffer and a 4-byte product state,
 * with no padding between fields.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {
	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct AntiVirusSummaryData
	{
		public PeriodicEntryHDR EntryHdr;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] DisplayName;

		public int ProductState;
	}
}
