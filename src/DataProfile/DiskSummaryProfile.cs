/*
 * Packs one display sample: a header, then 2-byte brightness and 2-byte AC presence values.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct DisplayInfoPeriodicData
	{
		public PeriodicEntryHDR EntryHdr;
		public ushort Brightness;
		public ushort ACPresent;
	}
}
