/*
 * Packs one disk health record: a header, flag bytes, 8 pad bytes, the disk number and model, two
 * raw 512-byte SMART buffers, a serial string and a SmartAttributes value appended last.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct DiskSmartDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		[MarshalAs(UnmanagedType.I1)]
		public bool Timer;
		public byte ChassisType;
		[MarshalAs(UnmanagedType.I1)]
		public bool Present;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=2)]
		public uint[] Pad;
		public int DiskNum;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Model;
		/// <summary>
		/// This buffer and the threshold buffer below are each fixed at 512 bytes inline, whatever
		/// length the managed arrays have.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=512)]
		public byte[] SmartAttributes;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=512)]
		public byte[] SmartThresholdData;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Eppid; // serial num
		public SmartAttributes SmartAttributesDetails;
	}
}
