/*
 * Packs one CPU sample: a header, six 2-byte values, then a raw 256-byte buffer for per-processor
 * time.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential,Pack=1)]
	public struct CpuDataEntryPeriodicData
	{
		public PeriodicEntryHDR EntryHdr;
		public short NumProcessors;
		public short C1;
		public short C2;
		public short C3;
		public short Utilization;
		public short Throttle;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] PercentProcessorTime;
	}
}
