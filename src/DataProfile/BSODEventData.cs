/*
 * Defines two record layouts for copying into or out of unmanaged memory: one holds a bug check
 * event's report details, and one holds a WWAN device summary. Each starts with a PeriodicEntryHDR
 * and stores every text field as an inline fixed-size character buffer, so each struct has a
 * constant size.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile
{
    /// <summary>
    /// Pack = 1 removes padding, so each field's offset is the sum of the sizes before it;
    /// reordering or resizing any field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WERBsodEventDataProfile
    {
        public PeriodicEntryHDR EntryHdr;

        /// <summary>
        /// ByValTStr keeps SizeConst characters inline, and that count includes the null
        /// terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string EventLoggedTimeUTC;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string EventLoggedTimeLocal;
        
        /// <summary>
        /// Longer text is truncated: a 70-character report ID is stored as its first 63 characters
        /// plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ReportId;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string FaultBucket;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string BucketType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string HashedBucket;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string BugCheckDescription;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string BugCheckCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string BugCheckParam1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string BugCheckParam2;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string BugCheckParam3;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string BugCheckParam4;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string OSVersion;
       
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ServicePack;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Product;
    }

    /// <summary>
    /// WWAN Device Summary data profile.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WWANSummaryDataProfile
    {
        /// <summary>Entry header</summary>
        public PeriodicEntryHDR EntryHdr;
        /// <summary>WWAN device IMEI</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Imei;
        /// <summary>WWAN device name</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string Name;
    }
}
