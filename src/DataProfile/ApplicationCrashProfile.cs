/*
 * Defines the fixed-size, unpadded byte image of one application crash record. A periodic entry
 * header comes first, then the application and module names, versions and timestamps, then the
 * exception code and faulting offset, process data, paths and package details. Field order and
 * every SizeConst set the offset of all later fields, so reordering or resizing any one field
 * shifts everything after it.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential,Pack=1)]
	public struct ApplicationCrashDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] AppName;

		/// <summary>
		/// With the default ANSI character set, this string takes 256 bytes inline and holds at
		/// most 255 characters, because the last slot keeps the terminating null.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string AppVersion;

		public ulong AppTimestamp;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] ModuleName;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string ModuleVersion;

		public ulong ModuleTimestamp;
		public uint ExceptionCode;
		public ulong FaultingOffset;
		public uint ProcessId;
		public ulong AppStartTime;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
		public byte[] AppPath;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
		public byte[] ModulePath;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string ReportId;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public byte[] PackageName;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string PackageAppId;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string TimeCreated;
	}
}
