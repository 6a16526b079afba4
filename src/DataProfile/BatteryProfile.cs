using System;
using System.Runtime.InteropServices;

namespace Torritix.DataVault.DataProfile {

	/// <summary>
	/// Seven signed 16-bit fields take 14 bytes after the header. Voltage in millivolts tops out at
	/// 32767.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct BatteryInfoDataProfile
	{
		public PeriodicEntryHDR EntryHdr;

		public Int16 BatteryEntryNum;

		/// *	Battery Number (Primary/Secondary)
		public Int16 BatteryNum;

		/// *	MA Code for this battery
		public Int16 MACode;

		/// *	Temperature in celcius
		public Int16 TemperatureInCelsius;

		/// *	Voltage (Millivolts)
		public Int16 Voltage;

		/// *	Current (Milliamperes)
		public Int16 Current;

		/// *	Remaining Capacity (Percentage)
		public Int16 RSOC;
	}
}
