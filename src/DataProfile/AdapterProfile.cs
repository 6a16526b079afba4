/*
 * Packs a periodic entry header and a 4-byte adapter wattage value, with no padding between
 * fields.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct AdapterTypeDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public uint AdapterWatts;
	}
}
