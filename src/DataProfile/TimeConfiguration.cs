/*
 * Only laptops have a table, so callers must handle a chassis or request with no entry: the
 * dictionary indexer throws KeyNotFoundException, where TryGetValue returns false.
 */
using System.Collections.Generic;

namespace Torritix.DataVault.DataProfile {

	// Periodic collection intervals in seconds, per chassis type and request.
	public static class TimeConfiguration
	{
		public enum ChassisType
		{
			Laptop = 2
		}

		/// <summary>
		/// For example PERIODIC_PM_CPU_DATA gives 300 s Common and 30 s Performance; most
		/// Performance values are a tenth of Common, while SMART drops from 86400 s (a day) to 3600
		/// s. readonly fixes only the reference, so entries can still change at run time.
		/// </summary>
		public static readonly Dictionary<ChassisType, Dictionary<DDVLITE_REQUEST, (uint Common, uint Performance)>> TimeInterval = new()
		{
			[ChassisType.Laptop] = new()
			{
				[DDVLITE_REQUEST.PERIODIC_MEMORY_INFO] = (600, 60),
				[DDVLITE_REQUEST.PERIODIC_PERF_INFO] = (600, 60),
				[DDVLITE_REQUEST.PERIODIC_DISPLAY_INFO] = (900, 60),
				[DDVLITE_REQUEST.PERIODIC_PM_CPU_DATA] = (300, 30),
				[DDVLITE_REQUEST.PERIODIC_PHYSICAL_DISK_INFO] = (600, 60),
				[DDVLITE_REQUEST.PERIODIC_BT_INFO] = (3600, 300),
				[DDVLITE_REQUEST.PERIODIC_SMART_INFO] = (86400, 3600),
				[DDVLITE_REQUEST.PERIODIC_LAN_DATA] = (600, 60),
				[DDVLITE_REQUEST.PERIODIC_WLAN_DATA] = (600, 60),
				[DDVLITE_REQUEST.PERIODIC_FAN_DATA] = (300, 30),
				[DDVLITE_REQUEST.PERIODIC_THERMISTOR_INFO] = (300, 30),
				[DDVLITE_REQUEST.PERIODIC_BATTERY_INFO] = (600, 60),
				[DDVLITE_REQUEST.PERIODIC_NVIDIA_PERF_PLUGIN] = (300, 30),
				[DDVLITE_REQUEST.PERIODIC_ATI_PERF_PLUGIN] = (300, 30),
				[DDVLITE_REQUEST.PERIODIC_POWER_SOURCE] = (600, 60),
				[DDVLITE_REQUEST.PERIODIC_MODERN_STANDBY] = (3600, 600),
				[DDVLITE_REQUEST.PERIODIC_WER_BSOD_EVENT] = (3600, 600),
			}
		};
	}
}
