/*
 * Holds one performance sample: a header, a GPU count, an AC state byte and an inline array of
 * 16-byte per-GPU records.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct AtiPerfDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public byte NumGpus;
		public byte ACState;
		/// <summary>
		/// All 64 slots (64 × 16 = 1024 bytes) are always marshaled, whatever NumGpus holds.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
		public AtiPerfGpuDataProfile[] GpuData;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct AtiPerfGpuDataProfile
	{
		public uint GpuIndex;
		public uint GpuUtilization;
		public uint FanSpeedPercent;
		public uint TemperatureC;
	}
}
