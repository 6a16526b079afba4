/*
 * Packs one BIOS log event: a header and severity, a timestamp split into separate fields, the
 * event source and type, a description, raw text and an event code.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct BiosLogDataProfile
	{
		public PeriodicEntryHDR EntryHdr;
		public int Severity;

		//timestamp 
		public Int16 Year;
		public byte Month;
		public byte Day;
		public byte Hour;
		public byte Minute;
		public byte Second;
		public int EventSource;
		public int EventType;

		public NativeWChar EventDescr;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string RawData;
		public UInt16 EventCode;
	}
}
