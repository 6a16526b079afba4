/*
 * Pairs a header and GPU count with 64 inline GPU info records, each taking 1540 bytes as Unicode
 * text.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct AtiPerfSummaryDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public byte NumGpus;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public AtiInfoGpuDataProfile[] GpuInfo;

	}
}
