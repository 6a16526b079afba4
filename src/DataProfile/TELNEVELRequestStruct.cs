/*
 * Carries one request: three 4-byte integers, a time range held in two 8-byte values, and two
 * 128-character strings.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	public struct TELNEVELRequestStruct
	{
		[MarshalAs(UnmanagedType.I4)]
		public int RequestId;

		[MarshalAs(UnmanagedType.I4)]
		public RequestType RequestType;

		[MarshalAs(UnmanagedType.I4)]
		public int ChassisType;

		/// <summary>
		/// With no StructLayout attribute, default sequential layout with 8-byte packing applies,
		/// so FromTime starts at offset 16 after 4 padding bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.U8)]
		public ulong FromTime;

		[MarshalAs(UnmanagedType.U8)]
		public ulong ToTime;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string HardwareInfoGUID;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string InitAlertServiceTag;
	}
}
