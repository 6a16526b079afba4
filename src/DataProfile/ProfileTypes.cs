/*
 * The shared record header, a wide-string wrapper and the code enums for periodic and summary
 * records.
 */
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	/// <summary>
	/// Pack = 1 makes the header 20 bytes (4 + 4 + 8 + 4) rather than the 24 that default alignment
	/// would give by padding after structLength.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PeriodicEntryHDR
	{
		public uint TypeCode;
		public uint SubCode;
		public ulong TimeStamp;
		public uint structLength;
	}

	/// <summary>
	/// Unlike the other structs, this one marshals as Unicode: its 256 slots are UTF-16 units, so
	/// the buffer is 512 bytes, where the ANSI strings elsewhere take one byte per slot.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
	public struct NativeWChar
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string WideStr;
	}

	// Apart from SUMMARY, chosen clear of the TypeCodes written as literals (1, 3, 11, 14, 21).
	public enum Profile_PeriodicTableTypes
	{
		PERIODIC_TABLE_TYPE_CPUDATA = 2,
		PERIODIC_TABLE_TYPE_MEMORYDATA = 4,
		PERIODIC_TABLE_TYPE_NETWORKDATA = 5,
		PERIODIC_TABLE_TYPE_EVENTPERIODICDATA = 6,
		PERIODIC_TABLE_TYPE_DISPLAYINFO0007 = 7,
		PERIODIC_TABLE_TYPE_DYNAMICDISKDATA0108 = 8,
		PERIODIC_TABLE_TYPE_BATTERYINFO = 9,
		PERIODIC_TABLE_TYPE_ADAPTERPERIODICDATA = 10,
		PERIODIC_TABLE_TYPE_BLUETOOTHDATA = 12,
		PERIODIC_TABLE_TYPE_PIPINFODATA = 13,
		PERIODIC_TABLE_TYPE_PERFORMANCEREDUCE = 15,
		PERIODIC_TABLE_TYPE_POWERPLANDATA0111 = 16,
		PERIODIC_TABLE_TYPE_ANTIVIRUSINFODATA0201 = 17,
		PERIODIC_TABLE_TYPE_DISKTEMPERATURE = 18,
		PERIODIC_TABLE_TYPE_NVPERFGPU = 19,
		PERIODIC_TABLE_TYPE_ATIPERFGPU = 20,
		PERIODIC_TABLE_TYPE_SMIOCCURRENCE = 22,
		PERIODIC_TABLE_TYPE_WERBSODEVENTINFO = 23,
		PERIODIC_TABLE_TYPE_SUMMARY = 127
	}

	// Summary SubCodes, chosen clear of those written as literals (1-7, 0x11, 0x13, 0x15).
	public enum SummaryType
	{
		PERIODIC_TABLE_TYPE_OSINFO = 8,
		PERIODIC_TABLE_TYPE_MONITORINFO = 9,
		PERIODIC_TABLE_TYPE_NVINFOGPU = 10,
		PERIODIC_TABLE_TYPE_ATIINFOGPU = 11,
		PERIODIC_TABLE_TYPE_WWANINFO = 12
	}

	public enum Profile_SubSummaryTypes
	{
		/// <summary>
		/// One past SummaryType's highest value (12), so the two sets don't collide.
		/// </summary>
		HARDWAREINFO = 13
	}

	public enum PowerState
	{
		/// <summary>
		/// Two value groups share this enum and 1 has two names, so ToString on 1 may give either
		/// name.
		/// </summary>
		WLAN_POWER_POWERSTATE_ONBAT = 0,
		WLAN_POWER_POWERSTATE_ONAC = 1,
		WPSTATUS_DEVICE_AVAILABLE = 1,
		WPSTATUS_RADIO_ON = 2,
		WPSTATUS_RADIO_CONNECTED = 4
	}

	// Values of DPS_TIMER_TABLE_TYPE: DTTT_COMMON, DTTT_PERFORMANCE.
	public enum DefaultDataSpeed
	{
		DefaultPerpetual = 0,
		DefaultFast = 1
	}

	public enum RequestType
	{
	}
}
