/*
 * Fills fixed-layout profile records from collected telemetry messages, with one extension method
 * per record type that takes the record by ref so every write lands in the caller's struct. Most
 * parsers return early on a null message, otherwise stamp EntryHdr with a table type code, a sub
 * code, a timestamp and the marshalled struct size, and then copy fields, substituting 0, -1,
 * all-ones or fixed strings for missing values. AMD and NVIDIA GPUs, logical drives, batteries and
 * SMART disks each keep a static dictionary that turns an ItemId into a slot number. Callers fetch
 * that number first, pass it to the matching parser, and empty most of these maps through their
 * Clean method. The CPU parsers build results across calls: ParseCpuData advances a caller-owned
 * index and adds to a throttle list, and ParseCpuTotalData writes the summary values.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Torritix.DataVault.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using SecurityProductInfo = Torritix.TechHub.Datatypes.SecurityProductInfo;

namespace Torritix.DataVault.DataProfile;

/// <summary>
/// DataProfile Parser extension
/// </summary>
public static partial class DataProfileParserExtension
{
	/// <summary>
	/// Fills the antivirus record from one product entry; a null entry leaves the record exactly as
	/// the caller passed it.
	/// </summary>
	public static void ParseAntiVirusInfo(this ref AntiVirusSummaryData data, SecurityProductInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_ANTIVIRUSINFODATA0201;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 1;
		// The length is the unmanaged size of the whole struct layout from Marshal.SizeOf, so it
		// depends only on the struct type and not on which fields get filled below.
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.DisplayName = info.Name?.ToUtf8FixedLengthBuffer(256);
		// A missing product state is written as 0.
		data.ProductState = (int)(info.ProductState ?? 0);
	}

	/// <summary>
	/// Stamps a summary-type header without touching SubCode, so the caller's sub code survives;
	/// copies name, publisher, version, install date and application GUID.
	/// </summary>
	public static void ParseInstalledApplicationInfo(this ref ApplicationSummaryDataProfile data, InstalledApplicationInfo info, ulong collectionTime)
	{
		if (info == null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Name = info.Name?.ToUtf8FixedLengthBuffer(128);
		data.Publisher = info.Publisher?.ToUtf8FixedLengthBuffer(128);
		data.Version = info.Version;
		// InstallDate stays as the caller left it when the message has no date.
		if (info.InstallDate is not null)
		{
			// Protobuf's ToDateTimeOffset gives a zero offset, so this is the UTC calendar date,
			// written month first with literal hyphens whatever the current culture's separator
			// is.
			data.InstallDate = info.InstallDate.ToDateTimeOffset().ToString("MM'-'dd'-'yyyy");
		}

		data.ApplicationGuid = info.ApplicationGuid;
	}

	/// <summary>
	/// Assigns each AMD GPU ItemId a zero-based slot in the order ids are first seen; it lives for
	/// the process until CleanAmdGraphicDynamicIndexCache empties it.
	/// </summary>
	private static Dictionary<ItemId, uint> AmdGraphicDynamicItemIdToIndex = [];

	/// <summary>
	/// A known id returns its stored slot and an unseen one takes the current count, so ids
	/// arriving as A, B, A get 0, 1, 0 and slots stay dense from zero.
	/// </summary>
	public static void GetAmdGraphicDynamicIndexByItemID(ItemId itemId, out uint index)
	{
		if (!AmdGraphicDynamicItemIdToIndex.TryGetValue(itemId, out index))
		{
			index = (uint)AmdGraphicDynamicItemIdToIndex.Count;
			AmdGraphicDynamicItemIdToIndex.Add(itemId, index);
		}
	}

	/// <summary>
	/// After clearing, the next id seen gets slot 0 again, so a GPU can land in a different slot
	/// than it had before the clear.
	/// </summary>
	public static void CleanAmdGraphicDynamicIndexCache()
	{
		AmdGraphicDynamicItemIdToIndex.Clear();
	}

	/// <summary>
	/// Writes one GPU's live readings into slot index of the shared per-GPU record, with index
	/// coming from GetAmdGraphicDynamicIndexByItemID; index must be below the GpuData length or the
	/// array access throws.
	/// </summary>
	public static void ParseAmdGraphicDynamicInfo(this ref AtiPerfDataProfile data, AmdGraphicDynamicInfo info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		// Type, sub code and size are written on every call, so a record reached first through a
		// nonzero index still gets a valid header.
		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_ATIPERFGPU;
		data.EntryHdr.SubCode = 0;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// Slot 0 starts a new snapshot: only this branch sets TimeStamp and resets NumGpus to 1,
		// so GPU 0 has to be parsed before the others, or a count left from an earlier snapshot
		// carries over.
		if (index == 0)
		{
			data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_ATIPERFGPU;
			data.EntryHdr.SubCode = 0;
			data.EntryHdr.TimeStamp = collectionTime;
			data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

			data.NumGpus = 1;
		}

		// The count only grows to the highest slot plus one; parsing slots 0, 2 and 1 gives 1,
		// then 3, then stays 3.
		data.NumGpus = (byte)Math.Max(data.NumGpus, index + 1);

		data.GpuData[index].GpuIndex = index;
		// A missing usage is stored as 0xFFFFFFFF, with all bits set, rather than 0, so a reader
		// can tell "unknown" apart from an idle GPU.
		data.GpuData[index].GpuUtilization = info.Usage ?? 0xFFFFFFFF;
		// Fan speed and temperature use uint.MaxValue for the same all-bits-set missing marker.
		data.GpuData[index].FanSpeedPercent = (uint)(info.FanPercentage ?? uint.MaxValue);
		data.GpuData[index].TemperatureC = (uint)(info.Temperature ?? uint.MaxValue);
	}

	/// <summary>
	/// Fills slot index of the AMD GPU summary record; when index is not 0 the header's type, sub
	/// code and size are not written here, so slot 0 must be parsed into the same record first.
	/// </summary>
	public static void ParseAmdGraphicStaticInfo(this ref AtiPerfSummaryDataProfile data, AmdGraphicStaticInfo info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		if (index == 0)
		{
			data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
			data.EntryHdr.SubCode = (uint)SummaryType.PERIODIC_TABLE_TYPE_ATIINFOGPU;
			data.EntryHdr.TimeStamp = collectionTime;
			data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

			data.NumGpus = 1;
		}

		// Same growth rule as the dynamic parser, where NumGpus becomes the highest slot seen plus
		// one.
		data.NumGpus = (byte)Math.Max(data.NumGpus, index + 1);

		// Unlike the dynamic parser, TimeStamp is refreshed on each call, so the last GPU parsed
		// sets the record's time.
		data.EntryHdr.TimeStamp = collectionTime;
		data.GpuInfo[index].AdapterName = info.Name;
		data.GpuInfo[index].SwVersionString = info.DriverVersion;
		data.GpuInfo[index].BiosVersionString = info.BiosVersion;
		// FrameBufferMB has to be present: calling Value on an empty nullable throws
		// InvalidOperationException.
		data.GpuInfo[index].FrameBufferSizeMB = (uint)info.FrameBufferMB!.Value;
	}

	/// <summary>
	/// Fills one battery's live readings; index is the zero-based battery position and is only read
	/// here despite being passed by ref.
	/// </summary>
	public static void ParseBatteryDynamicData(this ref BatteryInfoDataProfile data, BatteryDynamicData info, ulong collectionTime, ref uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_BATTERYINFO;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x2;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// Battery numbers are one-based, so index 0 becomes 1, and BatteryNum mirrors the same
		// value.
		data.BatteryEntryNum = (short)(index + 1u);
		data.BatteryNum = data.BatteryEntryNum;
		// Each reading falls back to -1 when absent, which keeps "not reported" distinct from a
		// real zero.
		data.MACode = info.ManufacturerAccessCode.HasValue ? (short)info.ManufacturerAccessCode.Value : (short)-1;
		// Kelvin becomes Celsius by subtracting 273 in integer arithmetic, for example 300 K is
		// stored as 27.
		data.TemperatureInCelsius = (info.TemperatureInKelvin.HasValue) ? (short)(info.TemperatureInKelvin.Value - 273) : (short)-1;
		data.Voltage = (info.VoltageInmV.HasValue) ? (short)info.VoltageInmV.Value : (short)-1;
		data.Current = (info.CurrentInmA.HasValue) ? (short)info.CurrentInmA.Value : (short)-1;
		data.RSOC = (info.CurrentChargePercentage.HasValue) ? (short)info.CurrentChargePercentage.Value : (short)-1;
	}

	/// <summary>
	/// Maps battery ItemIds to one-based numbers 1 and 2; unlike the GPU and disk maps it has no
	/// Clean method in this class.
	/// </summary>
	private static Dictionary<ItemId, uint> BatterySummaryItemIdToIndex = [];

	/// <summary>
	/// Returns true with the stored number for a known id, or adds an unseen id as count plus one;
	/// once two ids are held, a third gets 3, is logged, is not added, and the method returns false
	/// while index still holds 3.
	/// </summary>
	public static bool GetBatteryNumberByItemID(this ItemId itemId, out uint index)
	{
		if (!BatterySummaryItemIdToIndex.TryGetValue(itemId, out index))
		{
			index = (uint)BatterySummaryItemIdToIndex.Count + 1;
			if (index > 2)
			{
				// Joins the held keys with ", " so the log line lists the known ids followed by
				// the rejected one.
				string oldKeys = "";
				foreach (var key in BatterySummaryItemIdToIndex.Keys)
				{
					oldKeys += key + ", ";
				}

				DataProfileExport.Log.Debug($"{nameof(GetBatteryNumberByItemID)}: Obtain more than three batteries, [{oldKeys}{itemId}]");
				return false;
			}

			BatterySummaryItemIdToIndex.Add(itemId, index);
		}

		return true;
	}

	/// <summary>
	/// Adds cycle count and full charge capacity to the battery summary without touching the
	/// header, so it relies on ParseBatteryStaticData or the caller to stamp it; missing values
	/// become 0.
	/// </summary>
	public static void ParseBatteryCycleCountData(this ref BatterySummaryDataProfile data, BatteryDynamicData info)
	{
		if (info is null)
		{
			return;
		}

		data.CycleCount = info.CycleCount ?? 0;
		data.FCC = info.FullChargeCapacityInmAh ?? 0;
	}

	/// <summary>
	/// Records the raw analytics bytes as hex text and keeps one flag bit in Padding set exactly
	/// when some byte is nonzero.
	/// </summary>
	public static void ParseBatteryAnalyticsData(this ref BatterySummaryDataProfile data, BatteryAnalyticsData info)
	{
		// 0xFFFBFFFF has only bit 18 (0x40000) clear, so this drops that one flag; clearing it
		// before the null and empty check means a missing blob also leaves the flag off.
		data.Padding &= 0xFFFBFFFF; // Clear analytics_available before checking battery analytics data
		if (info is null || info.RawAnalytics.Length <= 0)
		{
			return;
		}

		StringBuilder stringBuilder = new();
		// An all-zero blob still produces hex text but leaves the flag clear.
		foreach (var analytics in info.RawAnalytics.ToByteArray())
		{
			if (analytics != 0x00)
			{
				// (256 * 4) * 256 is 262144, which is 0x40000, the same bit cleared above.
				data.Padding |= (256 * 4) * 256; // Mark analytics_available, data available by OEMAnalytics GetBatteryAnalytics API
			}

			// Each byte becomes two lowercase hex digits and a space, so bytes 0x0A, 0x00 give "0a
			// 00 " with a trailing space.
			stringBuilder.AppendFormat("{0:x2} ", analytics);
		}

		data.RawAnalytics = stringBuilder.ToString();
	}

	/// <summary>
	/// Fills the static battery summary; the battery position goes in the upper half of the sub
	/// code.
	/// </summary>
	public static void ParseBatteryStaticData(this ref BatterySummaryDataProfile data, BatteryStaticData info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		// Summary sub codes put the low code in the lower 16 bits and index above them, for
		// example index 2 gives 0x2 | 0x20000 = 0x00020002.
		data.EntryHdr.SubCode = 0x2 | (index << 0x10);
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// The manufacture date is formatted year/month/day with literal slashes, and a fixed
		// fallback string is used when it is missing.
		data.Date = info.ManufactureDate?.ToDateTime().ToString("yyyy'/'MM'/'dd") ?? "2000/01/01";
		data.Serial = info.SerialNumber ?? 0;
		data.Chemistry = info.Chemistry;
		// Design capacity is stored as decimal text, or as an empty string when absent.
		data.DesignCapacity = info.DesignCapacityInmAh?.ToString() ?? string.Empty;
		data.Name = info.Name?.ToUtf8FixedLengthBuffer(256);
		data.MfgName = info.Manufacturer?.ToUtf8FixedLengthBuffer(256);
		data.ePPID = info.Eppid;
	}

	/// <summary>
	/// The static and dynamic Bluetooth parsers write the same header and index, so either can run
	/// first on a record; this one adds name and MAC address.
	/// </summary>
	public static void ParseBluetoothStaticInfo(this ref BluetoothSummaryData data, uint index, BluetoothStaticInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_BLUETOOTHDATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Index = index;
		data.Name = info.Name?.ToUtf8FixedLengthBuffer(256);
		data.Address = info.MacAddress;
	}

	/// <summary>
	/// Adds power state and radio flags to the Bluetooth record.
	/// </summary>
	public static void ParseBluetoothDynamicInfo(this ref BluetoothSummaryData data, uint index, BluetoothDynamicInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_BLUETOOTHDATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Index = index;

		// Only OnAc counts as AC power; every other PowerStatus value, including an unset one,
		// maps to battery.
		bool deviceOnAC = info.PowerStatus == PowerStatus.OnAc;
		data.ACState = (byte)(deviceOnAC
			? PowerState.WLAN_POWER_POWERSTATE_ONAC
			: PowerState.WLAN_POWER_POWERSTATE_ONBAT);
		// DEVICE_AVAILABLE is always set, and the radio bits are added only when the nullable
		// flags are exactly true, so a null counts as off.
		data.BTFlags = (byte)(PowerState.WPSTATUS_DEVICE_AVAILABLE |
							  (info.RadioOn == true ? PowerState.WPSTATUS_RADIO_ON : 0) |
							  (info.RadioConnected == true ? PowerState.WPSTATUS_RADIO_CONNECTED : 0));
	}

	/// <summary>
	/// Fills the cable record with a broken-down local time and the cable name and state as report
	/// strings.
	/// </summary>
	public static void ParseCableInfo(this ref CableDataProfile data, CableInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_PIPINFODATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x0;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// collectionTime is read as a Windows file time, and FromFileTime converts it to local
		// time, so the split fields below are local wall-clock values.
		var t = DateTime.FromFileTime((long)collectionTime);
		data.LocalTimeYear = (ushort)t.Year;
		data.LocalTimeMonth = (ushort)t.Month;
		// DayOfWeek is cast from the .NET enum, so Sunday is 0 and Saturday is 6.
		data.LocalTimeDayOfWeek = (ushort)t.DayOfWeek;
		data.LocalTimeDay = (ushort)t.Day;
		data.LocalTimeHour = (ushort)t.Hour;
		data.LocalTimeMinute = (ushort)t.Minute;
		data.LocalTimeSecond = (ushort)t.Second;
		data.LocalTimeMilliseconds = (ushort)t.Millisecond;

		data.CableName = info.Name.GetReportString();
		// A name with no report string is logged with its numeric value and the method returns
		// before CableStatus is set, leaving a stamped header with an empty name.
		if (string.IsNullOrEmpty(data.CableName))
		{
			DataProfileExport.Log.Error_($"{nameof(ParseCableInfo)}: obtain undefined CableName ID ({(int)info.Name})");
			return;
		}
		data.CableStatus = info.CurrentState.GetReportString();
	}

	/// <summary>
	/// Returns ParserSkip and leaves the record untouched when the event or its EventTime is
	/// missing, otherwise fills the record and returns ParserSuccess.
	/// </summary>
	public static ParserResult ParseDiagnosticPerformanceEvent(
		this ref DiagnosticsPerformanceDataProfile data,
		DiagnosticPerformanceEvent? info
	)
	{
		if (info is null)
		{
			return ParserResult.ParserSkip;
		}

		if (info.EventTime is null)
		{
			return ParserResult.ParserSkip;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_PERFORMANCEREDUCE;
		// The header time is the event's own time as a Windows file time, not a collection time.
		data.EntryHdr.TimeStamp = (ulong)info.EventTime.ToDateTime().ToFileTime();
		data.EntryHdr.SubCode = 1;

		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.EventID = (uint?)info.EventID ?? 0;
		data.Message = info.EventDescription;
		// Local times include the UTC offset through zzz, for example a suffix such as +02:00,
		// with literal separators that do not follow the culture.
		data.TimeCreated = info.EventTime.ToDateTime().ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz");
		data.IncidentTime = info.StartTime.ToDateTime().ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz");
		data.Name = info.DiagnosticsName?.ToUtf8FixedLengthBuffer(256);
		// The numeric durations and the degradation flag default to 0 or false when missing.
		data.DegradationTimeInMs = info.DegradationTimeInMs ?? 0;
		data.TotalTimeInMs = info.TotalTimeInMs ?? 0;
		data.FriendlyName = info.DiagnosticsFriendlyName?.ToUtf8FixedLengthBuffer(256);
		data.Version = info.DiagnosticsVersion;
		data.DurationInMs = info.DurationInMs ?? 0;
		data.IsDegradation = info.IsDegradation ?? false;

		return ParserResult.ParserSuccess;
	}


	/// <summary>
	/// Fills one memory module's summary in the slot named by index; index is read but not changed.
	/// </summary>
	public static void ParseDimmInfo(this ref DimmSummaryDataProfile data, DimmInfo info, ulong collectionTime, ref uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		// 0x11 is the low sub code, and the module index sits in the upper 16 bits, so index 1
		// gives 0x00010011.
		data.EntryHdr.SubCode = 0x11 | (index << 0x10);
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Index = index;
		data.Manufacturer = info.Manufacturer;
		data.Part = info.PartNumber;
		data.Location = info.Location;
		data.Serial = info.SerialNumber;
	}

	/// <summary>
	/// Brightness defaults to 0, and ACPresent stores the numeric value of the PowerStatus enum.
	/// </summary>
	public static void ParseDisplayInfo(this ref DisplayInfoPeriodicData data, BuiltInDisplayInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_DISPLAYINFO0007;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Brightness = (ushort)(info.Brightness ?? 0);
		data.ACPresent = (ushort)info.PowerStatus;
	}

	/// <summary>
	/// Mirrors ParseInstalledApplicationInfo without the application GUID, and also leaves SubCode
	/// as the caller set it.
	/// </summary>
	public static void ParseDriverInfo(this ref DriverSummaryDataProfile data, DriverInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Name = info.Name?.ToUtf8FixedLengthBuffer(128);
		data.Publisher = info.Publisher?.ToUtf8FixedLengthBuffer(128);
		data.Version = info.Version;
		if (info.InstallDate is not null)
		{
			data.InstallDate = info.InstallDate.ToDateTimeOffset().ToString("MM'-'dd'-'yyyy");
		}
	}

	/// <summary>
	/// Fills the hardware summary's identity fields; later Parse* methods on HardwareInfoSummData
	/// add CPU, video, display, restart and restriction details to the same record.
	/// </summary>
	public static void ParseGenericSystemInfo(this ref HardwareInfoSummData data, SystemInformation info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = (uint)Profile_SubSummaryTypes.HARDWAREINFO;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.ServiceTag = info.ServiceTag;
		data.SystemAssetTag = info.AssetTag;
		data.SystemModel = info.Name;
		data.HostName = info.Hostname;
		data.BiosVersion = info.BiosVersion;
		// The raw chassis code and the catalogued chassis category are kept as two separate
		// numbers.
		data.RawChassisType = (uint)info.ChassisType;
		data.ChassisType = (uint)info.ChassisCatalogue;
		// The first power-on date is written as UTC yyyyMMdd, or null when absent.
		data.FirstBootDate = info.FirstPowerDate?.ToDateTime().ToUniversalTime().ToString("yyyyMMdd");
	}

	/// <summary>
	/// Only the motherboard EPPID is copied, and the header is left alone.
	/// </summary>
	public static void ParseEPPIDFromSystemboardInfo(this ref HardwareInfoSummData data, SystemboardInfo? info)
	{
		if (info is null)
		{
			return;
		}

		data.MotherboardEPPID = info.BaseboardEPPID;
	}

	/// <summary>
	/// Replaces CpuInfo with a tab-indented markup fragment; name "X" with 4 cores and 8 logical
	/// processors gives "\t&lt;Processor_Information&gt;X[Cores 4] [Logical processors
	/// 8]&lt;/Processor_Information&gt;\n" followed by a speed line.
	/// </summary>
	public static void ParseCpuStaticInfo(this ref HardwareInfoSummData data, CpuStaticInfo info)
	{
		if (info is null)
		{
			return;
		}

		var cpuInfo = new StringBuilder();
		cpuInfo.Append("\t<Processor_Information>");
		// An empty or null name leaves the element empty, and missing counts print as 0.
		cpuInfo.Append(string.IsNullOrEmpty(info.Name) ? string.Empty : $"{info.Name}[Cores {info.NumberOfCores ?? 0}] [Logical processors {info.NumberOfLogicalProcessors ?? 0}]");
		cpuInfo.Append("</Processor_Information>\n");
		cpuInfo.Append($"\t<Processor_Speed>{info.MaxClockSpeedMHz ?? 0}</Processor_Speed>\n");
		// This assignment overwrites CpuInfo while ParseProcessorInfo appends to it, so this
		// method has to run before the per-processor calls or it erases their output.
		data.CpuInfo = cpuInfo.ToString();

		data.CpuSpeed = info.MaxClockSpeedMHz ?? 0;
	}

	/// <summary>
	/// Appends one &lt;Processor&gt; block per call to CpuInfo, and does nothing unless both the
	/// static and the dynamic data are present.
	/// </summary>
	public static void ParseProcessorInfo(this ref HardwareInfoSummData data, ItemId itemId, CpuStaticInfo? cpuStatic, CpuDynamicData? cpuDynamic)
	{
		if (cpuStatic is null || cpuDynamic is null)
		{
			return;
		}

		var cpuInfo = new StringBuilder();
		cpuInfo.Append("\t<Processor>\n");

		// The DeviceID is the ItemId text with underscores and colons removed and then uppercased,
		// so "a_b:c" becomes "ABC"; an all-items id prints a placeholder instead.
		cpuInfo.Append($"\t\t<DeviceID>{(itemId.IsAll ? "Unknown DeviceID" : itemId.ToString().Replace("_", "").Replace(":", "").ToUpper())}</DeviceID>\n");
		cpuInfo.Append($"\t\t<Name>{(string.IsNullOrEmpty(cpuStatic.Name) ? "Unknown Name" : cpuStatic.Name)}</Name>\n");
		// These nullable values are interpolated directly, so a missing value yields an empty
		// element rather than 0.
		cpuInfo.Append($"\t\t<NumberOfCores>{cpuStatic.NumberOfCores}</NumberOfCores>\n");
		cpuInfo.Append($"\t\t<NumberOfLogicalProcessor>{cpuStatic.NumberOfLogicalProcessors}</NumberOfLogicalProcessor>\n");
		cpuInfo.Append($"\t\t<CurrentClockSpeed>{cpuDynamic.CurrentClockSpeedMHz}</CurrentClockSpeed>\n");
		cpuInfo.Append($"\t\t<MaxClockSpeed>{cpuStatic.MaxClockSpeedMHz}</MaxClockSpeed>\n");

		cpuInfo.Append("\t</Processor>\n");

		// Concatenating to a null CpuInfo yields just the new block, so this also works when
		// ParseCpuStaticInfo never ran.
		data.CpuInfo += cpuInfo;
	}

	/// <summary>
	/// Copies the video controller name and dedicated memory, with missing memory written as 0.
	/// </summary>
	public static void ParseVideoAdapterInfo(this ref HardwareInfoSummData data, VideoAdapterInfo info)
	{
		if (info is null)
		{
			return;
		}

		data.VideoControllerName = info.Name;
		data.VideoControllerRam = (uint)(info.DedicatedVideoMemoryInBytes ?? 0);
	}

	/// <summary>
	/// Sets the display count as given, with no header change.
	/// </summary>
	public static void ParseDisplayCountInfo(this ref HardwareInfoSummData data, uint number)
	{
		data.NumDisplays = number;
	}

	/// <summary>
	/// Restart and shutdown times are rendered in local time with Utils.DateTimeFormatString under
	/// the invariant culture; a missing time becomes null.
	/// </summary>
	public static void ParseOsRestartShutdownInfo(this ref HardwareInfoSummData data, OsRestartShutdownInfo info)
	{
		if (info == null)
		{
			return;
		}

		data.LastRestart = info.LastRestartTime?.ToDateTime().ToLocalTime().ToString(Utils.DateTimeFormatString, CultureInfo.InvariantCulture);
		data.LastShutDown = info.LastShutdownTime?.ToDateTime().ToLocalTime().ToString(Utils.DateTimeFormatString, CultureInfo.InvariantCulture);
	}

	public static void ParseOsBootInfo(this ref HardwareInfoSummData data, OsBootInfo info)
	{
		if (info == null)
		{
			return;
		}

		data.LastStart = info.LastStartTime?.ToDateTime().ToLocalTime().ToString(Utils.DateTimeFormatString, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Picks the default timer table type: a null restriction set gives Perpetual, any blocked or
	/// throttled datatype gives Fast, and otherwise Perpetual.
	/// </summary>
	public static void ParseDatatypeRestrictionsInfo(this ref HardwareInfoSummData data, DatatypeRestrictions info)
	{
		if (info is null)
		{
			data.DefaultTimerTableType = (uint)DefaultDataSpeed.DefaultPerpetual;
			return;
		}

		data.DefaultTimerTableType = info.BlockedDatatypes.Any()
			? (uint)DefaultDataSpeed.DefaultFast
			: info.ThrottledDatatypes.Any()
				? (uint)DefaultDataSpeed.DefaultFast
				: (uint)DefaultDataSpeed.DefaultPerpetual;
	}

	/// <summary>
	/// Fills the kernel crash record; a null event or a missing BugCheckTime is logged and leaves
	/// the record untouched.
	/// </summary>
	public static void ParseBsodEvent(this ref KernelCrashDataProfile data, BsodEvent? info, ulong collectionTime)
	{
		if (info == null)
		{
			DataProfileExport.Log.Error("ParseWERBsodEvent: null event");
			return;
		}

		if (info.BugCheckTime == null)
		{
			DataProfileExport.Log.Error("ParseBsodEvent: No BugCheckTime data");
			return;
		}

		data.EntryHdr.TypeCode = 11;
		data.EntryHdr.SubCode = 1;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// The bug check time is written as UTC without an offset suffix.
		data.BugCheckTime = info.BugCheckTime.ToDateTime().ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
		data.BugCheckString = info.BugCheckString;
		data.BugCheckFileName = info.DumpFilePath;
		// At most 10 stack frames are kept; a stack of 14 gives NumStackFrames 10, and the check
		// below logs the larger source count.
		data.NumStackFrames = Math.Min(10, (uint)info.BugCheckStack.Count);
		if (data.NumStackFrames < info.BugCheckStack.Count)
		{
			DataProfileExport.Log.Error($"{nameof(ParseBsodEvent)}: the number of StackFrames from DTP is bigger than the TELNEVEL definition (BsodEvent.BugCheckStack size = {info.BugCheckStack.Count})");
		}

		// The 10-slot array is allocated only when the record has none yet, so a reused record
		// keeps its array and any frames beyond the new count.
		data.BugCheckStack ??= new StackString[10];
		foreach (var index in Enumerable.Range(0, (int)(data.NumStackFrames)))
		{
			// Each copied frame passes through HTMLFixer, and a frame that is absent or null
			// stores null.
			data.BugCheckStack[index].data = info.BugCheckStack.ElementAtOrDefault(index)?.HTMLFixer();
		}

		data.BugCheckTopDriverServiceName = info.BugCheckTopDriverServiceName;
		data.BugCheckTopDriverFriendlyName = info.BugCheckTopDriverFriendlyName;
		data.BugCheckTopDriverVersion = info.BugCheckTopDriverVersion;
		data.BugCheckTopDriverImagePath = info.BugCheckTopDriverImagePath;
		data.BugCheckReportId = info.BugCheckReportID;
		data.KernelModeCrashDumpSetting = info.KernelModeCrashDumpSetting;
	}

	/// <summary>
	/// Fills the WER bug check record; a null event or a missing EventTime is logged and leaves the
	/// record untouched.
	/// </summary>
	public static void ParseWERBsodEvent(this ref WERBsodEventDataProfile data, WERBsodEvent? info, ulong collectionTime)
	{
		if (info == null)
		{
			DataProfileExport.Log.Error("ParseWERBsodEvent: null event");
			return;
		}

		if (info.EventTime == null)
		{
			DataProfileExport.Log.Error("ParseWERBsodEvent: No EventTime data");
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_WERBSODEVENTINFO;
		data.EntryHdr.SubCode = 1;
		data.EntryHdr.TimeStamp = collectionTime; // system boot time
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// The same event time is stored twice, once converted to UTC and once to local time, both
		// in the same offset-bearing format.
		data.EventLoggedTimeUTC = info.EventTime.ToDateTime().ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz");
		data.EventLoggedTimeLocal = info.EventTime.ToDateTime().ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz");
		data.ReportId = info.ReportId;
		data.FaultBucket = info.FaultBucket;
		data.BucketType = info.BucketType;
		data.HashedBucket = info.HashedBucket;
		data.BugCheckDescription = info.BugCheckDescription;
		data.BugCheckCode = info.BugCheckCode;
		data.BugCheckParam1 = info.BugCheckParam1;
		data.BugCheckParam2 = info.BugCheckParam2;
		data.BugCheckParam3 = info.BugCheckParam3;
		data.BugCheckParam4 = info.BugCheckParam4;
		data.OSVersion = info.OSVersion;
		data.ServicePack = info.ServicePack;
		data.Product = info.Product;
	}

	/// <summary>
	/// Maps logical drive ItemIds to zero-based slots in first-seen order, and is emptied by
	/// CleanLogicalDriveIndexCache.
	/// </summary>
	private static Dictionary<ItemId, uint> LogicalDriveSummaryItemIdToIndex = [];

	/// <summary>
	/// Works like the GPU lookup (known id keeps its slot, a new id takes the count) but returns a
	/// bool, which is true on every path.
	/// </summary>
	public static bool GetLogicalDriveIndexByItemID(ItemId itemId, out uint index)
	{
		if (!LogicalDriveSummaryItemIdToIndex.TryGetValue(itemId, out index))
		{
			index = (uint)LogicalDriveSummaryItemIdToIndex.Count;
			LogicalDriveSummaryItemIdToIndex.Add(itemId, index);
		}

		return true;
	}

	public static void CleanLogicalDriveIndexCache()
	{
		LogicalDriveSummaryItemIdToIndex.Clear();
	}

	/// <summary>
	/// Fills the logical drive summary; the drive index goes in both the upper half of the sub code
	/// and the Index field.
	/// </summary>
	public static void ParseLogicalDriveStaticInfo(this ref LogicalDriveSummaryData data, LogicalDriveStaticInfo info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x4 | (index << 0x10);
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Type = (uint)info.Type;
		data.Index = index;
		data.Name = info.Name;
		// Size in MB defaults to 0 when missing.
		data.SizeMB = info.TotalSizeInMB ?? 0;
	}

	/// <summary>
	/// Adds free space only when the record's Name equals the message's Name, so the static parser
	/// must first fill this record for the same drive or the call does nothing.
	/// </summary>
	public static void ParseLogicalDriveDynamicInfo(this ref LogicalDriveSummaryData data, LogicalDriveDynamicInfo info, ulong collectionTime)
	{
		if (info is null || data.Name != info.Name)
		{
			return;
		}

		data.EntryHdr.TimeStamp = collectionTime;
		data.FreeSpaceMB = info.FreeSpaceInMB ?? 0;
	}

	/// <summary>
	/// Stamps the memory summary and stores total RAM in bytes.
	/// </summary>
	public static void ParseMemoryStaticInfo(this ref MemorySummaryDataProfile data, MemoryStaticInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 5;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// TotalCapacityInBytes has to be present: casting a null nullable to ulong throws
		// InvalidOperationException.
		data.SystemRamSize = (ulong)info?.TotalCapacityInBytes!;
	}

	/// <summary>
	/// Converts paging and memory counters to whole-number record fields; all three source values
	/// have to be present for the casts to succeed.
	/// </summary>
	public static void ParseMemoryDynamicInfo(this ref MemoryDataProfile data, MemoryDynamicInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_MEMORYDATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.PagesPerSec = (uint)info?.PagesPerSecond!;
		// Free memory goes from KB to MB by multiplying by 1/1024, and the cast drops the
		// fraction, so 2,097,152 KB gives 2048 and 1,500 KB gives 1.
		data.FreeMem = (uint)(info?.FreeMemoryInKiloBytes * (1.0 / 1024))!;
		// Available memory goes from bytes to MB through 1/1048576, so 4,294,967,296 bytes gives
		// 4096.
		data.AvailMem = (uint)(info?.AvailableMemoryInBytes * (1.0 / 1048576))!;
	}

	/// <summary>
	/// Fills one monitor's summary; index goes into the upper half of the sub code and into Index.
	/// </summary>
	public static void ParseMonitorInfo(this ref MonitorInfoSummData data, uint index, MonitorInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = (uint)SummaryType.PERIODIC_TABLE_TYPE_MONITORINFO | (index << 0x10);
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Index = index;
		data.TorritixMonitor = info.IsTorritixMonitor ?? false;
		data.ModelName = info.ModelName;
		// When the monitor flag is true the serial number is stored as a ServiceTag; otherwise it
		// is stored in Serial, and the other field is left untouched.
		if (data.TorritixMonitor)
		{
			data.ServiceTag = info.SerialNumber;
		}
		else
		{
			data.Serial = info.SerialNumber;
		}
		data.VendorSpecificData = info.VendorSpecificData;
		data.DriverVersion = info.DriverVersion;
	}

	/// <summary>
	/// The LAN and WLAN parsers share one NetworkDataProfile layout and the same header, so static
	/// and dynamic parts can fill one record in either order.
	/// </summary>
	public static void ParseLANStaticData(this ref NetworkDataProfile data, LANStaticData info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_NETWORKDATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Name = info.Name;
		data.MACAddress = info.MACAddress;
	}

	public static void ParseLANDynamicData(this ref NetworkDataProfile data, LANDynamicData info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_NETWORKDATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// SpeedInMbps has to be present; it is multiplied by 1000, so 1000 Mbps is stored as
		// 1,000,000.
		data.LinkSpeed = (uint)info.SpeedInMbps!.Value * 1000u;
		// Throughput is asked for only when connected, otherwise it is 0; ConnectionStatus has to
		// be present for the bool cast, and a missing BytesTotal is passed as 0.
		data.BytesPerSec = (bool)info.ConnectionStatus ? CalculateBytesPerSec.GetData(info.BytesTotal ?? 0) : 0;
		// ACState is 1 only for OnAc and 0 for every other power status.
		data.ACState = info.PowerStatus == PowerStatus.OnAc ? (byte)1 : (byte)0;
		data.WLanFlags = 0;
		// The new total is handed to the shared CalculateBytesPerSec after GetData has already run
		// with it, and LAN and WLAN feed the same calculator.
		if (info.BytesTotal!=null) {
			CalculateBytesPerSec.UpdateBytesTotal((uint)info.BytesTotal);
		}
	}

	public static void ParseWLANStaticData(this ref NetworkDataProfile data, WLANStaticData info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_NETWORKDATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Name = info.Name;
		data.MACAddress = info.MACAddress;
	}

	public static void ParseWLANDynamicData(this ref NetworkDataProfile data, WLANDynamicData info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_NETWORKDATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// Same units rule as the LAN parser: Mbps times 1000, with SpeedInMbps required.
		data.LinkSpeed = (uint)info.SpeedInMbps!.Value * 1000u;
		data.BytesPerSec = (bool)info.ConnectionStatus ? CalculateBytesPerSec.GetData(info.BytesTotal ?? 0) : 0;
		data.ACState = info.PowerStatus == PowerStatus.OnAc ? (byte)1 : (byte)0;
		// DEVICE_AVAILABLE is always set, the radio bits follow RadioOn and ConnectionStatus, and
		// both have to be present because Value is read directly.
		data.WLanFlags = (byte)(PowerState.WPSTATUS_DEVICE_AVAILABLE | (info.RadioOn!.Value ? PowerState.WPSTATUS_RADIO_ON : 0) | (info.ConnectionStatus!.Value ? PowerState.WPSTATUS_RADIO_CONNECTED : 0));
		// As in the LAN parser, the stored total is updated only after GetData and only when
		// BytesTotal is present.
		if (info.BytesTotal != null)
		{
			CalculateBytesPerSec.UpdateBytesTotal((uint)info.BytesTotal.Value);
		}
	}

	/// <summary>
	/// Fills one mobile broadband summary; index sets the upper half of the sub code and is not
	/// changed.
	/// </summary>
	public static void ParseWWANData(this ref WWANSummaryDataProfile data, WWANData info, ulong collectionTime, ref uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = (uint)SummaryType.PERIODIC_TABLE_TYPE_WWANINFO | (index << 0x10);
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// The IMEI is printed as a 15-digit zero-padded number, so 12345 gives "000000000012345",
		// and a missing IMEI prints fifteen zeros.
		data.Imei = info.IMEINumber.GetValueOrDefault().ToString("D15");
		data.Name = info.Model;
	}

	/// <summary>
	/// Maps NVIDIA GPU ItemIds to zero-based slots, and is emptied by
	/// CleanNvidiaGraphicDynamicIndexCache.
	/// </summary>
	private static Dictionary<ItemId, uint> NvidiaPerfDynamicItemIdToIndex = [];

	/// <summary>
	/// Same first-seen numbering as the AMD lookup: a new id gets the current count.
	/// </summary>
	public static void GetNvidiaPerfDynamicIndexByItemID(ItemId itemId, out uint index)
	{
		if (!NvidiaPerfDynamicItemIdToIndex.TryGetValue(itemId, out index))
		{
			index = (uint)NvidiaPerfDynamicItemIdToIndex.Count;
			NvidiaPerfDynamicItemIdToIndex.Add(itemId, index);
		}
	}

	public static void CleanNvidiaGraphicDynamicIndexCache()
	{
		NvidiaPerfDynamicItemIdToIndex.Clear();
	}

	/// <summary>
	/// Follows the AMD dynamic pattern: header fields on every call, TimeStamp and a reset of
	/// NumGpus to 1 only for slot 0, then the count grows to the highest slot plus one.
	/// </summary>
	public static void ParseNvidiaPerfDynamicInfo(this ref NvidiaPerfDataProfile data, NvidiaGraphicDynamicInfo info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_NVPERFGPU;
		data.EntryHdr.SubCode = 0;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		if (index == 0)
		{
			data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_NVPERFGPU;
			data.EntryHdr.SubCode = 0;
			data.EntryHdr.TimeStamp = collectionTime;
			data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

			data.NumGpus = 1;
		}

		data.NumGpus = (byte)Math.Max(data.NumGpus, index + 1);

		// Each missing utilization or fan value is stored as 0xFFFFFFFF.
		data.GpuData[index].GpuUtilization = info.GpuUtilization ?? 0xFFFFFFFF;
		data.GpuData[index].MemUtilization = info.MemUtilization ?? 0xFFFFFFFF;
		data.GpuData[index].EngineUtilization = info.EngineUtilization ?? 0xFFFFFFFF;
		data.GpuData[index].BusUtilization = info.BusUtilization ?? 0xFFFFFFFF;
		data.GpuData[index].FanSpeedPercent = info.FanSpeedPercent ?? 0xFFFFFFFF;
		// A missing temperature becomes -1, which the unchecked cast turns into 0xFFFFFFFF, the
		// same marker as the other fields.
		data.GpuData[index].TemperatureC = (uint)(info.TemperatureCelsius ?? -1);
	}

	/// <summary>
	/// Follows the AMD static pattern: the header is written only for slot 0, TimeStamp on every
	/// call, and FrameBufferMb must be present or Value throws.
	/// </summary>
	public static void ParseNvidiaPerfStaticInfo(this ref NvidiaPerfSummaryDataProfile data, NvidiaGraphicStaticInfo info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		if (index == 0)
		{
			data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
			data.EntryHdr.SubCode = (uint)SummaryType.PERIODIC_TABLE_TYPE_NVINFOGPU;
			data.EntryHdr.TimeStamp = collectionTime;
			data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

			data.NumGpus = 1;
		}

		data.NumGpus = (byte)Math.Max(data.NumGpus, index + 1);

		data.EntryHdr.TimeStamp = collectionTime;
		data.GpuInfo[index].AdapterName = info.Name;
		data.GpuInfo[index].SwVersionString = info.DriverVersion;
		data.GpuInfo[index].BiosVersionString = info.BiosVersion;
		data.GpuInfo[index].FrameBufferSizeMB = info.FrameBufferMb!.Value;
	}

	/// <summary>
	/// Fills the OS summary, with four of the string fields going through ToUtf8FixedLengthBuffer
	/// at different lengths (260, 128, 64 and 64).
	/// </summary>
	public static void ParseOperatingSystemInfo(this ref OperatingSystemInformationSummData data, OperatingSystemInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = (uint)SummaryType.PERIODIC_TABLE_TYPE_OSINFO;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.OSVersion = info.OSVersion?.ToUtf8FixedLengthBuffer(260);
		data.Caption = info.Name?.ToUtf8FixedLengthBuffer(128);
		data.EditionID = info.EditionID?.ToUtf8FixedLengthBuffer(64);
		data.OSArchitecture = info.OSArchitecture?.ToUtf8FixedLengthBuffer(64);
		data.BuildBranch = info.BuildBranch;
		data.Codename = info.Codename;
		data.MarketName = info.MarketName;
		data.ReleaseId = info.ReleaseId;
		data.Version = info.Version;
		data.CurrentMajorVersionNumber = info.CurrentMajorVersionNumber;
		data.CurrentMinorVersionNumber = info.CurrentMinorVersionNumber;
		data.CurrentVersion = info.CurrentVersion;
		data.CurrentBuildNumber = info.CurrentBuildNumber;
		data.UBR = info.UpdateBuildRevision;
		// Only the first MUI language is kept, and an empty list gives an empty string.
		data.MUILanguage = info.MUILanguage.Count > 0 ? info.MUILanguage[0] : string.Empty;
		data.OSLanguage = info.OSLanguage;
		data.Locale = info.Locale.ToString();
		// The CSD version and build number are written as "N/A" regardless of input.
		data.CSDVersion = "N/A";
		data.CSDBuildNumber = "N/A";
		data.ServicePackMajorVersion = info.ServicePackMajorVersion;
		data.ServicePackMinorVersion = info.ServicePackMinorVersion;
	}
	/// <summary>
	/// Stores processor queue length and thread count, each 0 when missing.
	/// </summary>
	public static void ParsePerfInfo(this ref PerfEventEntryPeriodicData data, OSSystemPerf info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_EVENTPERIODICDATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.ProcessorQueueLength = (uint)(info.ProcessorQueueLength ?? 0);
		data.ThreadCount = (uint)(info.Threads ?? 0);
	}

	/// <summary>
	/// Fills one physical disk's summary with disk number, identity and up to 16 partitions.
	/// </summary>
	public static void ParsePhysicalDiskInfo(this ref PhysicalDiskDataProfile data, PhysicalDiskStaticInfo? info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1 | (index << 0x10);
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.DiskNum = index;
		data.DiskGUID = info.Guid;
		// A blank GUID is replaced with a new random uppercase GUID, so such a disk gets a
		// different GUID on every call.
		if (string.IsNullOrWhiteSpace(data.DiskGUID))
		{
			data.DiskGUID = Guid.NewGuid().ToString("D").ToUpper();
		}
		data.SizeMB = info.Size ?? 0;
		data.Type = info.Type.ToString();
		// The device id is built from the index, for example index 2 gives "//Physical2".
		data.DiskDeviceId = $"//Physical{index}";
		data.EPPID = info.Eppid;
		data.MakeModel = info.MakeModel;

		var i = 0;
		foreach (var partition in info.Partitions)
		{
			// Only the first 16 partitions are copied; reaching the 17th ends the method, since
			// nothing follows the loop.
			if (i >= 16)
			{
				return;
			}

			data.Partition[i].Name = partition.Name;
			data.Partition[i].SizeMB = partition.Size ?? 0;
			i++;
		}
	}

	/// <summary>
	/// Fills a disk's live I/O record; percentages default to 0, and DiskNum is the index passed
	/// in.
	/// </summary>
	public static void ParsePhysicalDiskDynamicInfo(this ref PhysicalDiskDynamicDataProfile data, PhysicalDiskDynamicInfo? info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_DYNAMICDISKDATA0108;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.DiskNum = index;
		data.PercentDiskReadTime = (uint)(info.ReadTimePercentage ?? 0);
		data.PercentDiskWriteTime = (uint)(info.WriteTimePercentage ?? 0);
		data.PercentIdleTime = (uint)(info.IdleTimePercentage ?? 0);
		// MB counts become bytes by multiplying by 1048576 in 64-bit arithmetic, so 3 MB gives
		// 3,145,728.
		data.EstimatedReadsBytes = (long)(info.ByteReadInMB ?? 0) * 1048576L;
		data.EstimatedWritesBytes = (long)(info.ByteWriteInMB ?? 0) * 1048576L;
	}

	/// <summary>
	/// Writes the CPU totals record; nothing is written when the sample, its value or its processor
	/// list is missing, or when cpuNumber is not positive.
	/// </summary>
	public static void ParseCpuTotalData(this ref CpuDataEntryPeriodicData data, StampedDatatypeItem<CpuDynamicData>? info, short cpuNumber, short avgThrottle)
	{
		if (info is null || info.Value is null || cpuNumber <= 0 || info.Value.Processors.Count <= 0)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_CPUDATA;
		// The header time is the sample's own timestamp converted to a Windows file time.
		data.EntryHdr.TimeStamp = (ulong)info.Timestamp.ToFileTime();
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.NumProcessors = cpuNumber;
		// The C-state percentages and utilization are all taken from the first Processors entry,
		// each defaulting to 0.
		data.C1 = (short?)info.Value.Processors[0].PercentC1Time ?? 0;
		data.C2 = (short?)info.Value.Processors[0].PercentC2Time ?? 0;
		data.C3 = (short?)info.Value.Processors[0].PercentC3Time ?? 0;
		// avgThrottle is used as given, and the caller computes it, for example from the list
		// ParseCpuData fills.
		data.Throttle = avgThrottle;
		data.Utilization = (short?)info.Value.Processors[0].PercentProcessorTime ?? 0;
	}

	/// <summary>
	/// Copies per-processor utilization into PercentProcessorTime starting at the caller's index
	/// and advances that index, so successive samples fill consecutive slots of one record.
	/// </summary>
	public static void ParseCpuData(this ref CpuDataEntryPeriodicData data, StampedDatatypeItem<CpuDynamicData>? info, CpuStaticInfo staticInfo, ref int index, List<int> throttle)
	{
		if (info is null || info.Value is null || info.Value.Processors.Count <= 0)
		{
			return;
		}

		foreach (var performance in info.Value.Processors)
		{
			// The array is filled up to slot 255; at 256 the method returns at once, which also
			// skips the throttle calculation below.
			if (index >= 256)
			{
				return;
			}
			// Each percentage is cast to a byte, and a missing one is written as 0.
			data.PercentProcessorTime[index] = (byte)(performance.PercentProcessorTime ?? 0);
			index++;
		}

		// Throttle is 100 minus current speed as a percent of max, in integer math; current 1800
		// MHz and max 2400 MHz give 180000 / 2400 = 75, so 25 is added to the list.
		if (info.Value.CurrentClockSpeedMHz != null && staticInfo != null && staticInfo.MaxClockSpeedMHz != null && staticInfo.MaxClockSpeedMHz > 0)
		{
			throttle.Add((int)(100 - ((info.Value.CurrentClockSpeedMHz * 100u) / staticInfo.MaxClockSpeedMHz!)));
		}

	}


	/// <summary>
	/// Stores the adapter's dynamic design power in watts, with a missing, zero or negative value
	/// written as 0.
	/// </summary>
	public static void ParseAdapterTypeInfo(this ref AdapterTypeDataProfile data, ChargerDynamicInfo info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_ADAPTERPERIODICDATA;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x4;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.AdapterWatts = (uint)(((info.DesignPowerDynamicInWatts ?? 0) <= 0) ? 0 : info.DesignPowerDynamicInWatts!.Value);
	}

	/// <summary>
	/// Records whether the lid opened; the header time comes from the event, and collectionTime is
	/// not used.
	/// </summary>
	public static void ParseLidStateInfo(this ref LidStateEntryData data, LidStateChangeEvent info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_ADAPTERPERIODICDATA;
		data.EntryHdr.SubCode = 0x3;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		// Only LidOpened gives 1; any other change type gives 0.
		data.LidOpen = info.StateChange == LidStateChangeEvent.Types.ChangeType.LidOpened ? 1u : 0u;
		// If the timestamp conversion throws, the exception is logged at debug level and TimeStamp
		// keeps whatever value the record already had.
		try
		{
			data.EntryHdr.TimeStamp = (ulong)info.Timestamp.ToDateTime().ToFileTime();
		}
		catch (Exception ex)
		{
			DataProfileExport.Log.Debug(ex, "Exception when fetching out time-stamp for lid state");
		}
	}

	/// <summary>
	/// Fills the power plan record; AC and DC settings are stored as decimal strings, with "0" for
	/// anything missing.
	/// </summary>
	public static void ParsePowerPlan(this ref PowerPlanDataProfile data, PowerPlan info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_POWERPLANDATA0111;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Name = info.Name?.ToUtf8FixedLengthBuffer(256);
		// A brightness above 100 is stored as "0", and so is a missing one; 80 gives "80" and 150
		// gives "0".
		data.AcDisplayBrightness = (info.ACMode.DisplayBrightnessPercentage ?? 0) > 100 ? "0" : info.ACMode.DisplayBrightnessPercentage.GetValueOrDefault().ToString();
		data.AcSleepAfter = info.ACMode.SleepAfterSeconds?.ToString() ?? "0";
		data.AcTurnOffDisplay = info.ACMode.TurnOffDisplayAfterSeconds?.ToString() ?? "0";
		data.DcDisplayBrightness = (info.DCMode.DisplayBrightnessPercentage ?? 0) > 100 ? "0" : info.DCMode.DisplayBrightnessPercentage.GetValueOrDefault().ToString();
		data.DcSleepAfter = info.DCMode.SleepAfterSeconds?.ToString() ?? "0";
		data.DcTurnOffDisplay = info.DCMode.TurnOffDisplayAfterSeconds?.ToString() ?? "0";
		// Active has to be present for the bool cast, and it is rendered as "Yes" or "No".
		data.Active = (bool)info.Active! ? "Yes" : "No";
	}

	/// <summary>
	/// Maps disk ItemIds to zero-based disk numbers using prefix matching, and is emptied by
	/// CleanDiskNumberIndexCache.
	/// </summary>
	private static Dictionary<ItemId, uint> SmartSummaryItemIdToIndex = [];

	public static bool GetDiskNumberByItemID(this ItemId itemId, out uint index)
	{
		// Find ItemId by input partial ItemId
		// For Ex. Physical1 - This_computer:DISK_Physical1
		// Note that this logic depends on the additional of string is at the tail.
		// Dictionary key - the_partial - the_longest
		var itemIdStr = itemId.ToString();
		// A stored key matches when either string starts with the other, so the same disk found
		// under a shorter or longer id maps to one number.
		var pair = SmartSummaryItemIdToIndex.Where(x => itemIdStr.StartsWith(x.Key.ToString()) || x.Key.ToString().StartsWith(itemIdStr));

		// More than one matching key makes the result ambiguous, so it is logged and the method
		// returns false with index 0.
		if (pair.Count() > 1)
		{
			DataProfileExport.Log.Error($"{nameof(GetDiskNumberByItemID)}: Found more than 1 similar ItemId: {itemId}");
			index = 0;
			return false;
		}

		// A single match reuses that disk's number, and no match takes the next number, which
		// equals the current count.
		index = pair.Any() ? pair.First().Value : (uint)SmartSummaryItemIdToIndex.Count;

		// Stored numbers run from 0 to count minus 1, so only a new id can equal the count, and
		// only new ids are added.
		if (index == SmartSummaryItemIdToIndex.Count)
		{
			SmartSummaryItemIdToIndex.Add(itemId, index);
		}

		return true;
	}

	public static void CleanDiskNumberIndexCache()
	{
		SmartSummaryItemIdToIndex.Clear();
	}

	/// <summary>
	/// Marks the SMART record present and fills disk number, model and EPPID, with the disk index
	/// in the upper half of the sub code.
	/// </summary>
	public static void ParseDiskSmartBasicInfo(this ref DiskSmartDataProfile data, SmartStaticInfo info, NvmeIdentifyControllerData? nvmeInfo, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x6 | (index << 0x10);
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);
		data.Present = true;
		data.DiskNum = (int)index;
		data.Model = info.ModelName;
		// A blank SMART EPPID falls back to the NVMe controller's customized EPPID, and then to an
		// empty string.
		data.Eppid = string.IsNullOrWhiteSpace(info.Eppid) ? nvmeInfo?.CustomizedControllerData?.Eppid ?? string.Empty : info.Eppid;
	}

	/// <summary>
	/// Fills every SMART attribute slot without touching the header; a missing attribute gets
	/// all-ones raw value and 255 for normal, worst and threshold.
	/// </summary>
	public static void ParseDiskSmartAttributeInfo(this ref DiskSmartDataProfile data, SmartDynamicInfo info)
	{
		// Builds one detail with the missing markers first and overwrites each field that the
		// source supplies, so a partly filled attribute keeps markers only for its absent parts.
		SmartAttributeDetail parseAttributeDetail(Torritix.TechHub.Datatypes.SmartAttributeDetail? s)
		{
			SmartAttributeDetail detail = new()
			{
				RawValue = 0xFFFFFFFFFFFFFFFFUL,
				Normal = 255,
				Worst = 255,
				Threshold = 255
			};
			if (s != null)
			{
				detail.RawValue = s.RawValue ?? 0xFFFFFFFFFFFFFFFFUL;
				detail.Normal = (byte)(s.Normal ?? 255);
				detail.Worst = (byte)(s.Worst ?? 255);
				detail.Threshold = (byte)(s.Threshold ?? 255);
			}
			return detail;
		}

		if (info is null)
		{
			return;
		}

		data.SmartAttributesDetails.ShockEvents = parseAttributeDetail(info.ShockEvent);
		data.SmartAttributesDetails.TotalBlksWritten = parseAttributeDetail(info.TotalBlocksWritten);
		data.SmartAttributesDetails.TotalBlksRead = parseAttributeDetail(info.TotalBlocksRead);
		data.SmartAttributesDetails.StartStopCount = parseAttributeDetail(info.StartStopCount);
		data.SmartAttributesDetails.LoadUnloadCycleCount = parseAttributeDetail(info.LoadUnloadCycleCount);
		data.SmartAttributesDetails.POH = parseAttributeDetail(info.PowerOnHour);
		data.SmartAttributesDetails.ReallocSectorCount = parseAttributeDetail(info.ReallocSectorCount);
		data.SmartAttributesDetails.HeadFlyingHours = parseAttributeDetail(info.HeadFlyingHours);
		// Temperature keeps only the raw value cast to uint, with 0xFFFFFFFF when the attribute or
		// its raw value is missing.
		data.SmartAttributesDetails.Temp = (uint?)info.Temperature?.RawValue ?? 0xFFFFFFFF;
		data.SmartAttributesDetails.RawReadErrorRate = parseAttributeDetail(info.RawReadErrorRate);
		data.SmartAttributesDetails.SpinUpTime = parseAttributeDetail(info.SpinUpTime);
		data.SmartAttributesDetails.FreeFallCount = parseAttributeDetail(info.FreeFallCount);
		data.SmartAttributesDetails.PowerCycleCount = parseAttributeDetail(info.PowerCycleCount);
		data.SmartAttributesDetails.ProgramFailCount = parseAttributeDetail(info.ProgramFailCount);
		data.SmartAttributesDetails.EraseFailCount = parseAttributeDetail(info.EraseFailCount);
		data.SmartAttributesDetails.WearLevelingCount = parseAttributeDetail(info.WearLevelingCount);
		data.SmartAttributesDetails.UserRsvdBlockCount = parseAttributeDetail(info.UsedReservedBlockCount);
		data.SmartAttributesDetails.UserRsvdBlockCountTotal = parseAttributeDetail(info.UsedReservedBlockCountTotal);
		data.SmartAttributesDetails.UnusedRsvdBlockCount = parseAttributeDetail(info.UnusedReservedBlockCount);
		data.SmartAttributesDetails.ProgramFailCountTotal = parseAttributeDetail(info.ProgramFailCountTotal);
		data.SmartAttributesDetails.EraseFailCountTotal = parseAttributeDetail(info.EraseFailCountTotal);
		data.SmartAttributesDetails.UncorrectableErrorCount = parseAttributeDetail(info.UncorrectableErrorCount);
		data.SmartAttributesDetails.EccRate = parseAttributeDetail(info.EccRate);
		data.SmartAttributesDetails.ProgramEraseCycleCount = parseAttributeDetail(info.ProgramEraseCycleCount);
	}

	/// <summary>
	/// Shares the disk temperature table type with ParseNvmeHealthInfo and uses sub code 1, while
	/// the NVMe record uses sub code 2.
	/// </summary>
	public static void ParseSmartDiskTemperature(this ref SmartDiskTemperatureDataProfile data, SmartDynamicInfo info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_DISKTEMPERATURE;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.DiskNum = index;
		data.Temp = (uint?)info.Temperature?.RawValue ?? 0xFFFFFFFF;
	}

	/// <summary>
	/// Fills NVMe health data; nothing is written unless both the message and its HealthInfo are
	/// present.
	/// </summary>
	public static void ParseNvmeHealthInfo(this ref NvmeHealthInfoDataProfile data, SmartNvmeInfo info, ulong collectionTime, uint index)
	{
		if (info is null || info.HealthInfo is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_DISKTEMPERATURE;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x2;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.DiskNum = index;
		// Each critical warning flag is false when unreported.
		data.AvailableSpaceLow = info.HealthInfo.CriticalWarning.LowAvailableSpace ?? false;
		data.TemperatureThreshold = info.HealthInfo.CriticalWarning.OutOfTemperatureThreshold ?? false;
		data.ReliabilityDegraded = info.HealthInfo.CriticalWarning.DegradedReliability ?? false;
		data.ReadOnly = info.HealthInfo.CriticalWarning.ReadOnly ?? false;
		data.VolatileMemoryBackupDeviceFailed = info.HealthInfo.CriticalWarning.FailedVolatileMemoryBackupDevice ?? false;
		data.Temperature = (ushort)(info.HealthInfo.CompositeTemperature ?? 0);
		data.AvailableSpare = (byte)(info.HealthInfo.AvailableSpare ?? 0);
		data.AvailableSpareThreshold = (byte)(info.HealthInfo.AvailableSpareThreshold ?? 0);
		data.PercentageUsed = (byte)(info.HealthInfo.PercentageUsed ?? 0);
		// The counters go through Utils.TryParseByteString, and any that yield no value are stored
		// as 0.
		data.DataUnitRead = Utils.TryParseByteString(info.HealthInfo.DataUnitRead) ?? 0;
		data.DataUnitWritten = Utils.TryParseByteString(info.HealthInfo.DataUnitWritten) ?? 0;
		data.HostReadCommands = Utils.TryParseByteString(info.HealthInfo.HostReadCommands) ?? 0;
		data.HostWrittenCommands = Utils.TryParseByteString(info.HealthInfo.HostWrittenCommands) ?? 0;
		data.ControllerBusyTime = Utils.TryParseByteString(info.HealthInfo.ControllerBusyTime) ?? 0;
		data.PowerCycle = Utils.TryParseByteString(info.HealthInfo.PowerCycles) ?? 0;
		data.PowerOnHours = Utils.TryParseByteString(info.HealthInfo.PowerOnHours) ?? 0;
		data.UnsafeShutdowns = Utils.TryParseByteString(info.HealthInfo.UnsafeShutdowns) ?? 0;
		data.MediaErrors = Utils.TryParseByteString(info.HealthInfo.MediaAndDataIntegrityErrors) ?? 0;
		data.ErrorInfoLogEntryCount = Utils.TryParseByteString(info.HealthInfo.NumberOfErrorInfoLogEntries) ?? 0;
		data.WarningCompositeTemperatureTime = info.HealthInfo.WarningCompositeTemperatureTime ?? 0;
		data.CriticalCompositeTemperatureTime = info.HealthInfo.CriticalCompositeTemperatureTime ?? 0;
		data.TemperatureSensor1 = (ushort)(info.HealthInfo.TemperatureSensor1 ?? 0);
		data.TemperatureSensor2 = (ushort)(info.HealthInfo.TemperatureSensor2 ?? 0);
		data.TemperatureSensor3 = (ushort)(info.HealthInfo.TemperatureSensor3 ?? 0);
		data.TemperatureSensor4 = (ushort)(info.HealthInfo.TemperatureSensor4 ?? 0);
		data.TemperatureSensor5 = (ushort)(info.HealthInfo.TemperatureSensor5 ?? 0);
		data.TemperatureSensor6 = (ushort)(info.HealthInfo.TemperatureSensor6 ?? 0);
		data.TemperatureSensor7 = (ushort)(info.HealthInfo.TemperatureSensor7 ?? 0);
		data.TemperatureSensor8 = (ushort)(info.HealthInfo.TemperatureSensor8 ?? 0);

		// Without customized health data the method stops here, leaving HasProprietaryValue and
		// the vendor fields as they were.
		if (info.CustomizedHealthInfo is null)
		{
			return;
		}

		data.HasProprietaryValue = true;
		// These five counters are written as 0 whatever the input holds.
		data.ReAssignedSectorCount = 0x00;
		data.ProgramFailCountWorstCaseComponent = 0x00;
		data.ProgramFailCountSSDTotal = 0x00;
		data.EraseFailCountWorstCaseComponent = 0x00;
		data.EraseFailCountSSDTotal = 0x00;
		data.WearLevelingCount = (byte)(info.CustomizedHealthInfo.WearLevelingCount ?? 0);
		data.UsedReservedBlockCountWorstCaseComponent = (byte)(info.CustomizedHealthInfo.UsedReservedBlockCountWorstCaseComponent ?? 0);
		data.UsedReservedBlockCountSSDTotal = (byte)(info.CustomizedHealthInfo.UsedReservedBlockCountSsdTotal ?? 0);
		data.ReservedBlockCountSSDTotal = info.CustomizedHealthInfo.ReservedBlockCountSsdTotal ?? 0;
	}

	/// <summary>
	/// Stores the SMI registers and call details, with missing registers written as 0.
	/// </summary>
	public static void ParseSmiOccurrence(this ref SmiOccurrencePeriodicEntry data, SmiOccurrence info, ulong collectionTime)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SMIOCCURRENCE;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x1;
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Eax = info.Eax ?? 0;
		data.Ebx = info.Ebx ?? 0;
		data.Ecx = info.Ecx ?? 0;
		data.Edx = info.Edx ?? 0;
		data.UseTransferBuffer = info.UseTransferBuffer ?? false;
		// Duration becomes milliseconds as seconds times 1000 plus nanoseconds divided by
		// 1,000,000, so 2 s and 500,000,000 ns give 2500.
		data.DurationInMs = ((ulong)info.Duration.Seconds * 1000) + ((ulong)info.Duration.Nanos / 1000000);
		data.Name = info.Name;
		data.Command = info.Command;
		data.SubCommand = info.SubCommand;
		data.Key = info.Key.Value;
	}

	/// <summary>
	/// Fills one update's summary; the update name is stored as Id and the publisher as Caption,
	/// with the index in the upper half of the sub code.
	/// </summary>
	public static void ParseUpdateInfo(this ref UpdateSummaryDataProfile data, UpdateInfo info, ulong collectionTime, uint index)
	{
		if (info is null)
		{
			return;
		}

		data.EntryHdr.TypeCode = (uint)Profile_PeriodicTableTypes.PERIODIC_TABLE_TYPE_SUMMARY;
		data.EntryHdr.TimeStamp = collectionTime;
		data.EntryHdr.SubCode = 0x15 | (index << 0x10);
		data.EntryHdr.structLength = (uint)Marshal.SizeOf(data);

		data.Id = info.Name;
		data.Caption = info.Publisher;

		// As in the application and driver parsers, InstallDate is the UTC date in month-first
		// form and is left unchanged when absent.
		if (info.InstallDate is not null)
		{
			data.InstallDate = info.InstallDate.ToDateTimeOffset().ToString("MM'-'dd'-'yyyy");
		}
	}

	private static readonly ItemId CpuTotalItemId = new ItemId("Cpu_total");
	private static readonly ItemId PcCpuTotalItemId = new ItemId("PC_Cpu_total");
}
