using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	/// <summary>
	/// This schema will contain info about all the installed ATI GPUs.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct AtiInfoGpuDataProfile
	{

		/// <summary>
		/// The Unicode CharSet makes each 256-character buffer 512 bytes, so the struct totals
		/// 3×512+4 = 1540 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]

		public string AdapterName;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string SwVersionString;
		
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string BiosVersionString;

		// megabytes
		public uint FrameBufferSizeMB;
		}
}
