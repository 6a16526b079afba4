/*
 * Turns stored analysis results and event alerts into fragments of tagged XML-like text, with one
 * public Parse method per kind of data. Each method writes into a StringBuilder through the
 * AppendElement, AppendIf and related extension helpers and returns the finished string. Most
 * methods return string.Empty at once when their input list is null or empty. Almost every element
 * is written only when ParamTable.IsEnabled reports the matching DpsParams flag. The GPU, battery,
 * physical disk and SMART parsers also read static or time-windowed records from the static
 * _collector and match them to each analysis item by ItemId, so SetSybeFenCollector has to be
 * called before any of them. Repeated sections carry a running Index and the request's
 * HardwareInfoGUID, and each section's start and end tags are separate calls that must stay
 * paired.
 */
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.SybeFen;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Datatypes.DeviceQuery;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SmartAttributeDetail = Torritix.TechHub.Datatypes.SmartAttributeDetail;
using Utils = Torritix.DataVault.DataProfile.Utils;

namespace Torritix.DataVault.Analysis;

/// <summary>
/// Stateless apart from _collector, so every caller shares one collector. Each Parse method builds
/// its own StringBuilder and touches nothing else between calls. Output depends only on the
/// arguments, the collector's data and the ParamTable flags at the moment of the call.
/// </summary>
public static class AnalysisParser
{
    #region Private constants

    /// <summary>
    /// Marks the aggregate CPU entry in ParseCpuAnalysis. An item whose ItemId equals this one
    /// produces the flat top-level CPU totals. Every other item produces Logical_Processor
    /// sections.
    /// </summary>
    private static readonly Torritix.TechHub.Sdk.Common.Identifiers.ItemId CpuTotalItemId = new(@"Cpu_total");

    #endregion Private constants

    #region Private fields

    /// <summary>
    /// Written only by SetSybeFenCollector and read by ParseAmdGraphicsAnalysis,
    /// ParseBatteryAnalysis, ParseNvidiaGraphicsAnalysis, ParsePhysicalDiskAnalysis and
    /// ParseSmartAnalysis. None of them checks it before use, so the setter must run first.
    /// </summary>
    private static Torritix.DataVault.SybeFen.SybeFenCollector _collector;

    #endregion Private fields

    #region Public methods

    /// <summary>
    /// Writes one Graphics section per analysis item that has matching static GPU info, all wrapped
    /// in a single TelnevelPlugin element that carries the plugin code, DLL name and file version
    /// as attributes. Items without static info are skipped and do not consume an index. Returns an
    /// empty string if the list is empty, the static collection is null, or no item matched.
    /// </summary>
    public static string ParseAmdGraphicsAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<AmdGraphicsAnalysis>> infoList)
    {
        // The comparison with true covers two cases in one test. A null list gives null, which is
        // not true, and an empty list gives false, so both return early.
        if (infoList?.Any() != true)
            return string.Empty;

        // The static info is fetched with no time range, unlike the dynamic battery and SMART
        // data. Each analysis item is later matched against it by ItemId.
        var gpuInfoCollection = _collector.RetrieveInfo<Torritix.TechHub.Datatypes.AmdGraphicStaticInfo>();

        if (gpuInfoCollection == null)
            return string.Empty;

        var exportResult = new StringBuilder();

        // Counts the Graphics sections written so far. It serves as their Index, as the signal to
        // open the wrapper before the first one, and as the test for closing the wrapper at the
        // end.
        var index = 0;
        foreach (var item in infoList)
        {
            var gpuUsage = item.Value;
            // FirstOrDefault takes the first static record with the same ItemId. If two records
            // share an id, only the first one is used.
            var staticGpuInfo = gpuInfoCollection.Where(x => x.ItemId == item.ItemId).FirstOrDefault()?.Value;
            if (staticGpuInfo != null)
            {
                // The wrapper start tag and the single HardwareInfoGUID are emitted just before
                // the first matched GPU. If no item matches, nothing is written at all.
                if (index == 0)
                {
                    exportResult
                        .AppendElement(1, @"TelnevelPlugin Code=""130"" Dll=""AtiPerf.dll"" FileVersion=""8.0.0.0""", exportStyle: Utils.ExportStyle.OnlyStartTag)
                        .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID);
                }

                // index++ inside the interpolation writes the current value and then advances it.
                // The first matched GPU therefore gets Index 0, and the if at 53 does not fire
                // again. Temperature passes null as its second value because only utilization and
                // fan speed have a zero-percent share here.
                exportResult
                    .AppendElement(2, "Graphics", exportStyle: Utils.ExportStyle.OnlyStartTag)
                    .AppendElement(3, "Index", $"{index++}")
                    .AppendElement(3, "Name", staticGpuInfo.Name)
                    .AppendElement(3, "Driver_Version", staticGpuInfo.DriverVersion)
                    .AppendElement(3, "BIOS_Version", staticGpuInfo.BiosVersion)
                    .AppendElement(3, "FrameBufferMB", staticGpuInfo.FrameBufferMB)
                    .AppendGraphicsElement(@"GpuUtilization", gpuUsage.GpuUtilization, gpuUsage.GpuUtilization0InPct)
                    .AppendGraphicsElement(@"FanSpeedPct", gpuUsage.FanSpeedInPercentage, gpuUsage.FanSpeed0InPct)
                    .AppendGraphicsElement(@"Temperature", gpuUsage.TemperatureInCelsius, null)
                    .AppendElement(2, "Graphics", exportStyle: Utils.ExportStyle.OnlyEndTag)
                    ;

            }
        }

        // Closes the wrapper only if it was opened, which keeps start and end tags balanced. For
        // example, three items with only the second matched give index 1, so one Graphics section
        // and both wrapper tags are written. With no matches, index stays 0 and the result is
        // empty.
        if (index > 0)
            exportResult
                .AppendElement(1, "TelnevelPlugin", exportStyle: Utils.ExportStyle.OnlyEndTag)
                ;

        return exportResult.ToString();
    }

    /// <summary>
    /// Writes one Battery section per analysis item that has static battery data. Each section
    /// holds identity fields, the latest full-charge capacity within the request window, discharge,
    /// charge and dwell statistics, and a BMUData block with the raw analytics as hex. Items
    /// without static data are skipped and get no index.
    /// </summary>
    public static string ParseBatteryAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<BatteryAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var staticInfoCollection = _collector.RetrieveInfo<Torritix.TechHub.Datatypes.BatteryStaticData>();

        // Only the static collection is required. The dynamic and raw collections may be null, and
        // the lookups below tolerate that through null-conditional access.
        if (staticInfoCollection == null)
            return string.Empty;

        // FromTime and ToTime are taken as Windows FILETIME values, converted to DateTimeOffset,
        // and used to restrict the dynamic readings to the request's time window.
        var dynamicInfoCollection = _collector.RetrieveInfo<Torritix.TechHub.Datatypes.BatteryDynamicData>(startTime: DateTimeOffset.FromFileTime((long)args.FromTime), endTime: DateTimeOffset.FromFileTime((long)args.ToTime));

        // Raw analytics are fetched without a time range, so the newest window does not limit
        // them.
        var rawAnalyticsCollection = _collector.RetrieveInfo<Torritix.TechHub.Datatypes.BatteryAnalyticsData>();

        var exportResult = new StringBuilder();

        // Advanced only when a Battery section is written. The Index values therefore stay
        // contiguous even when some items are skipped.
        var index = 0;
        foreach (var item in infoList)
        {
            // A missing static record makes the whole item silently skipped, including its charge
            // and discharge data.
            var staticBattInfo = staticInfoCollection.Where(x => x.ItemId == item.ItemId).FirstOrDefault()?.Value;
            if (staticBattInfo != null)
            {
                var data = item.Value;
                var exportDischargeResult = data.DischargeData;
                var exportChargeResult = data.ChargeData;
                var exportDwellResult = data.DwellData;

                // The date format escapes the slashes, so they come out literally instead of as
                // the culture's date separator. When ManufactureDate is null, a fixed fallback
                // date string is written instead. FullChargeCapacity takes the last dynamic record
                // for this ItemId, in the order the collector returned them.
                exportResult
                    .AppendElement(1, "Battery", exportStyle: Utils.ExportStyle.OnlyStartTag)
                    .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID)
                    .AppendElement(2, "Index", $"{index++}")
                    .AppendElement(2, "Manufacture_Date", staticBattInfo.ManufactureDate?.ToDateTime().ToString(@"yyyy\/MM\/dd") ?? "2000/01/01")
                    .AppendElement(2, "Serial_Number", staticBattInfo.SerialNumber)
                    .AppendElement(2, "Chemistry", staticBattInfo.Chemistry)
                    .AppendElement(2, "Design_Capacity_mAH", staticBattInfo.DesignCapacityInmAh)
                    .AppendElement(2, "Name", staticBattInfo.Name)
                    .AppendElement(2, "Mfg_Name", staticBattInfo.Manufacturer)
                    .AppendElement(2, "FullChargeCapacity", dynamicInfoCollection?.Where(x => x.ItemId == item.ItemId).LastOrDefault()?.Value?.FullChargeCapacityInmAh, neverExportEmpty: true)
                    ;
                // Cycle_Count, unlike most battery fields, is controlled by its own parameter.
                if (ParamTable.IsEnabled(DpsParams.BATT_CYCLECOUNT))
                {
                    exportResult
                        .AppendElement(2, "Cycle_Count", data.CycleCount, defaultValue: 0);
                }
                // ePPID is omitted entirely when the static value is null or empty, rather than
                // written as an empty element.
                if (!string.IsNullOrEmpty(staticBattInfo.Eppid))
                {
                    exportResult
                        .AppendElement(2, "ePPID", staticBattInfo.Eppid);
                }

                // Discharge_Time_mins is always written. The detailed discharge statistics follow
                // only when that time is not 0, and for a nullable property a null also passes the
                // `is not 0` test. Each inner group is passed as a lambda to AppendIf with its own
                // ParamTable flag. Every lambda appends to the same exportResult, so the output
                // follows the chain order, and the charge and dwell blocks come after the
                // discharge block regardless of which groups were emitted.
                exportResult
                    .AppendElement(2, "Discharge_Time_mins", exportDischargeResult.DischargeTimeInMinutes, defaultValue: 0)
                    .AppendIf(exportDischargeResult.DischargeTimeInMinutes is not 0,
                        () => exportResult
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_DEPTH_OF_DISCHARGE), () =>
                            exportResult
                                .AppendElement(2, "Discharge_Depth_0_5_Pct", exportDischargeResult.DischargeDepthSessionLe5)
                                .AppendElement(2, "Discharge_Depth_5_10_Pct", exportDischargeResult.DischargeDepthSession5To10)
                                .AppendElement(2, "Discharge_Depth_10_20_Pct", exportDischargeResult.DischargeDepthSession10To20)
                                .AppendElement(2, "Discharge_Depth_20_40_Pct", exportDischargeResult.DischargeDepthSession20To40)
                                .AppendElement(2, "Discharge_Depth_40_60_Pct", exportDischargeResult.DischargeDepthSession40To60)
                                .AppendElement(2, "Discharge_Depth_60_80_Pct", exportDischargeResult.DischargeDepthSession60To80)
                                .AppendElement(2, "Discharge_Depth_80_100_Pct", exportDischargeResult.DischargeDepthSessionGt80)
                            )
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_START_OF_DISCHARGE), () =>
                            exportResult
                                .AppendElement(2, "Discharge_Start_Point_100_94_Pct", exportDischargeResult.DischargeStartLevelSessionGt94)
                                .AppendElement(2, "Discharge_Start_Point_94_70_Pct", exportDischargeResult.DischargeStartLevelSessionGt70To94)
                                .AppendElement(2, "Discharge_Start_Point_70_50_Pct", exportDischargeResult.DischargeStartLevelSessionGt50To70)
                                .AppendElement(2, "Discharge_Start_Point_50_30_Pct", exportDischargeResult.DischargeStartLevelSessionGt30To50)
                                .AppendElement(2, "Discharge_Start_Point_30_10_Pct", exportDischargeResult.DischargeStartLevelSessionGt10To30)
                                .AppendElement(2, "Discharge_Start_Point_0_10_Pct", exportDischargeResult.DischargeStartLevelSessionLe10)
                            )
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_END_OF_DISCHARGE), () =>
                            exportResult.AppendElement(2, "Discharge_Sessions_With_End_10_15", exportDischargeResult.DischargeEndLevelSession10To15)
                                .AppendElement(2, "Discharge_Sessions_With_End_5_10", exportDischargeResult.DischargeEndLevelSession5To10)
                                .AppendElement(2, "Discharge_Sessions_With_End_LT_5", exportDischargeResult.DischargeEndLevelSessionLt5)
                            )
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_DISCHARGE_TEMP), () =>
                            exportResult.AppendStatisticsToReport(
                            "Discharge_Temp_Avg", exportDischargeResult.DischargeTemperaturInKelvin.Average, exportDischargeResult.DischargeTemperaturInKelvin.StandardDeviation, exportDischargeResult.DischargeTemperaturInKelvin.Maximum, exportDischargeResult.DischargeTemperaturInKelvin.Minimum
                            )
                        )
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_DISCHARGE_CURRENT), () =>
                            exportResult.AppendStatisticsToReport(
                                "Discharge_mA_Avg", exportDischargeResult.DischargeCurrent.Average, exportDischargeResult.DischargeCurrent.StandardDeviation, exportDischargeResult.DischargeCurrent.Maximum, exportDischargeResult.DischargeCurrent.Minimum
                            )
                        )
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_DISCHARGE_VOLTAGE), () =>
                            exportResult.AppendStatisticsToReport(
                                "Discharge_mV_Avg", exportDischargeResult.DischargeVoltage.Average, exportDischargeResult.DischargeVoltage.StandardDeviation, exportDischargeResult.DischargeVoltage.Maximum, exportDischargeResult.DischargeVoltage.Minimum
                            )
                        )
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_DISCHARGE_POWER), () =>
                            exportResult.AppendStatisticsToReport(
                                "Discharge_Power_W_Avg", exportDischargeResult.DischargePower.Average, exportDischargeResult.DischargePower.StandardDeviation, exportDischargeResult.DischargePower.Maximum, exportDischargeResult.DischargePower.Minimum
                            )
                        )
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_DISCHARGE_POWER_BINS), () =>
                            exportResult.AppendElement(2, "Discharge_Power_0_5W_Pct", exportDischargeResult.DischargePowerPercentageLt5)
                                .AppendElement(2, "Discharge_Power_5_10W_Pct", exportDischargeResult.DischargePowerPercentage5To10)
                                .AppendElement(2, "Discharge_Power_10_15W_Pct", exportDischargeResult.DischargePowerPercentage10To15)
                                .AppendElement(2, "Discharge_Power_15_20W_Pct", exportDischargeResult.DischargePowerPercentage15To20)
                                .AppendElement(2, "Discharge_Power_20_25W_Pct", exportDischargeResult.DischargePowerPercentage20To25)
                                .AppendElement(2, "Discharge_Power_25_30W_Pct", exportDischargeResult.DischargePowerPercentage25To30)
                                .AppendElement(2, "Discharge_Power_30_40W_Pct", exportDischargeResult.DischargePowerPercentage30To40)
                                .AppendElement(2, "Discharge_Power_40_50W_Pct", exportDischargeResult.DischargePowerPercentage40To50)
                                .AppendElement(2, "Discharge_Power_50_60W_Pct", exportDischargeResult.DischargePowerPercentage50To60)
                                .AppendElement(2, "Discharge_Power_GT60W_Pct", exportDischargeResult.DischargePowerPercentageGe60)
                            )
                    )
                  .AppendElement(2, "Charge_Time_mins", exportChargeResult.ChargeTimeInMinutes, defaultValue: 0)
                  .AppendIf(exportChargeResult.ChargeTimeInMinutes is not 0,
                        () => exportResult
                        .AppendElement(2, "Charge_Number_Full_Charge_Sessions", exportChargeResult.FullChargeSessionNumber)
                        .AppendElement(2, "Charge_Number_Partial_Charge_Sessions", exportChargeResult.PartialChargeSessionNumber)
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_CHARGE_TEMP), () =>
                            exportResult.AppendStatisticsToReport(
                            "Charge_Temp_Avg", exportChargeResult.ChargeTemperaturInKelvin.Average, exportChargeResult.ChargeTemperaturInKelvin.StandardDeviation, exportChargeResult.ChargeTemperaturInKelvin.Maximum, exportChargeResult.ChargeTemperaturInKelvin.Minimum
                        ))
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_CHARGE_CURRENT), () =>
                            exportResult.AppendStatisticsToReport(
                                "Charge_mA_Avg", exportChargeResult.ChargeCurrent.Average, exportChargeResult.ChargeCurrent.StandardDeviation, exportChargeResult.ChargeCurrent.Maximum, exportChargeResult.ChargeCurrent.Minimum
                        ))
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_CHARGE_VOLTAGE), () =>
                            exportResult.AppendStatisticsToReport(
                                "Charge_mV_Avg", exportChargeResult.ChargeVoltage.Average, exportChargeResult.ChargeVoltage.StandardDeviation, exportChargeResult.ChargeVoltage.Maximum, exportChargeResult.ChargeVoltage.Minimum
                        ))
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_CHARGE_POWER), () =>
                        {
                            // Charge power is kept in two bands split at a relative state of
                            // charge of 60: at or below it, and above it.
                            var onLSOC60 = exportChargeResult.ChargePowerWhenRSOCLessThanOrEqualTo60;
                            var onGTSOC60 = exportChargeResult.ChargePowerWhenRSOCGreaterThan60;
                            // Each band is written only when both its Maximum and Minimum are
                            // non-null. A band with no samples then adds no statistics line, while
                            // the other band can still appear.
                            return exportResult
                            .AppendIf(onLSOC60.Maximum != null && onLSOC60.Minimum != null, () =>
                                exportResult.AppendStatisticsToReport(
                                    "Charge_Power_W_RSOC_LE_60_Avg", onLSOC60.Average, onLSOC60.StandardDeviation, onLSOC60.Maximum, onLSOC60.Minimum
                            ))
                            .AppendIf(onGTSOC60.Maximum != null && onGTSOC60.Minimum != null, () =>
                                exportResult.AppendStatisticsToReport(
                                    "Charge_Power_W_RSOC_LGT_60_Avg", onGTSOC60.Average, onGTSOC60.StandardDeviation, onGTSOC60.Maximum, onGTSOC60.Minimum
                            ));
                        })
                    )
                  .AppendElement(2, "Dwell_Time_mins", exportDwellResult.DwellTimeInMinutes, defaultValue: 0)
                  .AppendIf(exportDwellResult.DwellTimeInMinutes is not 0,
                        () => exportResult
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_DWELL_AVG_RSOC), () =>
                            exportResult.AppendElement(2, "Dwell_Avg_RSOC_Level", exportDwellResult.DwellRSOCLevelAverage))
                        .AppendIf(ParamTable.IsEnabled(DpsParams.BATT_DWELL_TEMP), () =>
                            exportResult.AppendStatisticsToReport(
                                "Dwell_Temp_Avg", exportDwellResult.DwellTemperaturInKelvin.Average, exportDwellResult.DwellTemperaturInKelvin.StandardDeviation, exportDwellResult.DwellTemperaturInKelvin.Maximum, exportDwellResult.DwellTemperaturInKelvin.Minimum
                        ))
                    )
                  .AppendElement(2, "BMUData", exportStyle: Utils.ExportStyle.OnlyStartTag);

                // Looks up the first raw analytics record for this battery and converts it to hex.
                // A missing collection, record or payload all reach AnalysisRawDataToHex as null.
                var rawData = AnalysisRawDataToHex(rawAnalyticsCollection?.Where(x => x.ItemId == item.ItemId).FirstOrDefault()?.Value?.RawAnalytics);
                // hasRawData is false both for no payload and for a payload of only zero bytes.
                // Either case reports Absent and omits BatteryAnalyticsRaw.
                if (rawData.hasRawData)
                {
                    exportResult
                        .AppendElement(3, "BatteryAnalytics", @"Present")
                        .AppendElement(3, "BatteryAnalyticsRaw", @"<![CDATA[" + rawData.hexString + @"]]>")
                        ;
                }
                else
                {
                    exportResult
                        .AppendElement(3, "BatteryAnalytics", "Absent")
                        ;
                }

                // Closes BMUData, opened at the end of the chain at 134, and then Battery, opened
                // at 111. This order must mirror the opening order.
                exportResult
                    .AppendElement(2, "BMUData", exportStyle: Utils.ExportStyle.OnlyEndTag)
                    .AppendElement(1, "Battery", exportStyle: Utils.ExportStyle.OnlyEndTag)
                    ;
            }
        }
        return exportResult.ToString();
    }

    /// <summary>
    /// Renders every byte as two lowercase hex digits followed by a space. For example, bytes 0x00,
    /// 0x1A and 0xFF give "00 1a ff ". It also reports whether any byte was non-zero.
    /// </summary>
    private static (bool hasRawData, string hexString) AnalysisRawDataToHex(ByteString rawAnalytics)
    {
        // Null and zero-length inputs return early, with an empty string and no content.
        if (rawAnalytics == null || rawAnalytics.Length <= 0)
            return (false, string.Empty);

        // Starts false and becomes true at the first non-zero byte. An all-zero payload still
        // produces a full hex string but reports no content.
        bool hasContent = false;
        // Capacity 1 + 3 × 8 × 1024 = 24577 characters holds 8192 bytes at three characters each
        // without regrowing. Larger payloads simply make the builder grow.
        var hexString = new StringBuilder(1 + 3 * 8 * 1024);
        var bytes = rawAnalytics.ToByteArray();
        foreach (var b in bytes)
        {
            if (b != 0)
                hasContent = true;
            // The x2 format pads to two digits. A byte of 0x0A becomes "0a", not "a", so every
            // byte takes exactly three characters including the trailing space.
            hexString.AppendFormat(@"{0:x2} ", b);
        }
        return (hasContent, hexString.ToString());
    }

    /// <summary>
    /// Writes top-level power-session counters from the first analysis item only. Hours_On is
    /// written for any chassis, while the AC, battery and insertion counters and the battery
    /// session duration bins are written only for laptops.
    /// </summary>
    public static string ParseBatterySessionAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<BatterySessionAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var exportResult = new StringBuilder();

        // Only the first element is read. Any further items in the list do not affect the output.
        var exportResultOne = infoList.ElementAtOrDefault(0)?.Value;

        if (ParamTable.IsEnabled(DpsParams.PM_TOTALTIMEON))
        {
            exportResult.AppendElement(1, "Hours_On", exportResultOne.HoursOn, true);
        }

        // ChassisType arrives as an int and is compared with the enum value cast to int.
        if (args.ChassisType == (int)TimeConfiguration.ChassisType.Laptop)
        {
            if (ParamTable.IsEnabled(DpsParams.PM_TOTALTIMEONAC))
            {
                exportResult.AppendElement(1, "Hours_On_AC", exportResultOne.HoursOnAc, true, defaultValue: 0f);
            }
            if (ParamTable.IsEnabled(DpsParams.PM_TOTALTIMEONBATT))
            {
                exportResult.AppendElement(1, "Hours_On_Batt", exportResultOne.HoursOnBattery, true, defaultValue: 0f);
            }
            if (ParamTable.IsEnabled(DpsParams.PM_NUMACINSERTIONS))
            {
                exportResult.AppendElement(1, "No_Of_AC_Insertions", exportResultOne.NumberOfAcInsertion, defaultValue: 0);
            }
            if (ParamTable.IsEnabled(DpsParams.PM_NUMBATTINSERTIONS))
            {
                exportResult.AppendElement(1, "Number_Of_Battery_Insertions", exportResultOne.NumberOfBatteryInsertion, defaultValue: 0);
            }
            if (ParamTable.IsEnabled(DpsParams.PM_NUMBATTSESSIONS))
            {
                exportResult.AppendElement(1, "Number_Of_Battery_Sessions", exportResultOne.NumberOfBatterySession, defaultValue: 0);
            }
            // The nine bins run from 0–30 minutes up to 12 hours and more, each written with a
            // default of 0 and all under one flag.
            if (ParamTable.IsEnabled(DpsParams.PM_BATTSESSIONBINS))
            {
                exportResult.AppendElement(1, "Battery_Sessions_0_30mins", exportResultOne.BatterySession0To30Mins, defaultValue: 0)
                    .AppendElement(1, "Battery_Sessions_30min_1hr", exportResultOne.BatterySession31MinsTo1Hr, defaultValue: 0)
                    .AppendElement(1, "Battery_Sessions_1_2hr", exportResultOne.BatterySession1HrTo2Hrs, defaultValue: 0)
                    .AppendElement(1, "Battery_Sessions_2_3hr", exportResultOne.BatterySession2HrsTo3Hrs, defaultValue: 0)
                    .AppendElement(1, "Battery_Sessions_3_4hr", exportResultOne.BatterySession3HrsTo4Hrs, defaultValue: 0)
                    .AppendElement(1, "Battery_Sessions_4_6hr", exportResultOne.BatterySession4HrsTo6Hrs, defaultValue: 0)
                    .AppendElement(1, "Battery_Sessions_6_8hr", exportResultOne.BatterySession6HrsTo8Hrs, defaultValue: 0)
                    .AppendElement(1, "Battery_Sessions_8_12hr", exportResultOne.BatterySession8HrsTo12Hrs, defaultValue: 0)
                    .AppendElement(1, "Battery_Sessions_GT12hr", exportResultOne.BatterySessionGreaterThanOrEqualTo12Hrs, defaultValue: 0);
            }
        }

        return exportResult.ToString();
    }

    /// <summary>
    /// Writes the average LCD brightness on AC and on battery from the first analysis item. Each
    /// value is controlled by its own flag.
    /// </summary>
    public static string ParseBrightnessAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<BrightnessAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var exportResult = new StringBuilder();

        var exportResultOne = infoList.ElementAtOrDefault(0)?.Value;

        // If neither average has a value, nothing is written, even when the flags are on. If only
        // one has a value, the other is still written with its default of 0.
        if (exportResultOne is null || (!exportResultOne.BrightnessAvgOnAdapter.HasValue && !exportResultOne.BrightnessAvgOnBattery.HasValue))
            return string.Empty;

        if (ParamTable.IsEnabled(DpsParams.LCD_AVGBRIGHTNESSAC))
        {
            exportResult.AppendElement(1, "LCD_Avg_Brightness_AC_Pct", exportResultOne.BrightnessAvgOnAdapter, defaultValue: 0f);
        }

        if (ParamTable.IsEnabled(DpsParams.LCD_AVGBRIGHTNESSBATT))
        {
            exportResult.AppendElement(1, "LCD_Avg_Brightness_DC_Pct", exportResultOne.BrightnessAvgOnBattery, defaultValue: 0f);
        }

        return exportResult.ToString();
    }

    /// <summary>
    /// Writes CPU usage, throttling and C-state data. The aggregate item, identified by
    /// CpuTotalItemId, gives top-level totals. Every other item contributes one Logical_Processor
    /// section per logical processor it holds.
    /// </summary>
    public static string ParseCpuAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<CpuAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var exportResult = new StringBuilder();

        // Shared across all non-total items. If two items hold 4 and 2 logical processors, their
        // sections are numbered 0–3 and then 4–5.
        int index = 0;

        foreach (var item in infoList)
        {
            var data = item.Value;
            // Relies on ItemId equality against the fixed Cpu_total id. The position of the total
            // item in the list does not matter.
            if (item.ItemId == CpuTotalItemId)
            {
                // Usage and C-state figures come from TotalPhysicalProcessor, while throttling at
                // 384 is read from the item itself.
                var totalCpuResult = data.TotalPhysicalProcessor;

                if (ParamTable.IsEnabled(DpsParams.PM_PCTPROCTIME))
                {
                    // The average is followed by six usage bins, from exactly 0% up to 81–100%.
                    exportResult.AppendElement(1, "Avg_CPU_Consumption", totalCpuResult.UsageStatistics.Average, true)
                                .AppendElement(1, "CPU_0_Pct", totalCpuResult.Usage0InPct)
                                .AppendElement(1, "CPU_1_20_Pct", totalCpuResult.Usage1To20InPct)
                                .AppendElement(1, "CPU_20_40_Pct", totalCpuResult.Usage21To40InPct)
                                .AppendElement(1, "CPU_40_60_Pct", totalCpuResult.Usage41To60InPct)
                                .AppendElement(1, "CPU_60_80_Pct", totalCpuResult.Usage61To80InPct)
                                .AppendElement(1, "CPU_80_100_Pct", totalCpuResult.Usage81To100InPct);
                }
                if (ParamTable.IsEnabled(DpsParams.PM_PCTCPUTHROTTLE))
                {
                    exportResult.AppendElement(1, "Avg_CPU_Throttle", data.ThrottleStatistics.Average, true)
                                .AppendElement(1, "Throttle_0_Pct", data.Throttle0InPct)
                                .AppendElement(1, "Throttle_1_25_Pct", data.Throttle1To25InPct)
                                .AppendElement(1, "Throttle_25_50_Pct", data.Throttle26To50InPct)
                                .AppendElement(1, "Throttle_50_75_Pct", data.Throttle51To75InPct)
                                .AppendElement(1, "Throttle_75_100_Pct", data.Throttle76To100InPct);
                }
                // The C-state averages are written in the order C1, C2, C3, C0. Consumers that
                // depend on element order see C0 last.
                if (ParamTable.IsEnabled(DpsParams.PM_PCTCSTATES))
                {
                    exportResult.AppendElement(1, "C1_State_Pct", totalCpuResult.C1StatePercentageAverage)
                        .AppendElement(1, "C2_State_Pct", totalCpuResult.C2StatePercentageAverage)
                        .AppendElement(1, "C3_State_Pct", totalCpuResult.C3StatePercentageAverage)
                        .AppendElement(1, "C0_State_Pct", totalCpuResult.C0StatePercentageAverage);
                }
            }
            else
            {
                // Per-processor sections share PM_PCTPROCTIME with the total usage block, so
                // turning that flag off removes both.
                if (ParamTable.IsEnabled(DpsParams.PM_PCTPROCTIME))
                {
                    foreach (var logicalProcessor in data.LogicalProcessors)
                    {
                        exportResult.AppendElement(1, "Logical_Processor", exportStyle: Utils.ExportStyle.OnlyStartTag)
                            .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID).
                            AppendElement(2, "Index", $"{index++}")
                            .AppendElement(2, "Used_Pct", logicalProcessor.AverageCpuUsed)
                            .AppendElement(2, "Avg_Utilization_Pct", logicalProcessor.UsageStatistics.Average)
                            .AppendElement(1, "Logical_Processor", exportStyle: Utils.ExportStyle.OnlyEndTag);
                    }
                }
            }


        }

        return exportResult.ToString();
    }

    /// <summary>
    /// Writes one fan section per analysis item, including the name as Location, duty cycle,
    /// latest, peak and average RPM, and an RPM distribution. Unlike the GPU and disk parsers,
    /// every item is written and gets an index.
    /// </summary>
    public static string ParseFanAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<FanAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var exportResult = new StringBuilder();

        int index = 0;
        // The element name depends only on chassis type: NBFan for laptops and DTFan for
        // everything else. The matching end tag at 515 reuses the same variable.
        string elementName = args.ChassisType == (int)TimeConfiguration.ChassisType.Laptop ? @"NBFan" : @"DTFan";
        foreach (var data in infoList.Select(x => x.Value))
        {
            exportResult
                .AppendElement(1, elementName, exportStyle: Utils.ExportStyle.OnlyStartTag)
                .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID)
                .AppendElement(2, "Index", $"{index++}")
                .AppendElement(2, "Location", data.Name)
                ;

            if (ParamTable.IsEnabled(DpsParams.FAN_DUTYCYCLE))
            {
                exportResult
                    .AppendElement(2, "Fan_Duty_Cycle_Pct", data.FanDutyCyclePercentage)
                    ;
            }
            if (ParamTable.IsEnabled(DpsParams.FAN_RPM))
            {
                // RPM is the latest sample, Peak_Fan_RPM the maximum and Average_Fan_RPM the mean,
                // all from the same FanRPM statistics.
                exportResult
                    .AppendElement(2, "RPM", data.FanRPM.Latest)
                    ;
            }
            if (ParamTable.IsEnabled(DpsParams.FAN_MAXRPM))
            {
                exportResult
                    .AppendElement(2, "Peak_Fan_RPM", data.FanRPM.Maximum)
                    ;
            }
            if (ParamTable.IsEnabled(DpsParams.FAN_AVGRPM))
            {
                exportResult
                    .AppendElement(2, "Average_Fan_RPM", data.FanRPM.Average)
                    ;
            }

            if (ParamTable.IsEnabled(DpsParams.FAN_BINS))
            {
                // The laptop distribution wins whenever it is present, regardless of chassis type,
                // and the desktop one is used only as a fallback. If neither is present, no bins
                // are written even with the flag on.
                if (data.LaptopFanRpm is not null)
                {
                    var laptopFanRpmDist = data.LaptopFanRpm;
                    exportResult
                        .AppendElement(2, "RPM_0_Pct", laptopFanRpmDist.Rpm0Percentage)
                        .AppendElement(2, "RPM_0_1000_Pct", laptopFanRpmDist.Rpm0To1000Percentage)
                        .AppendElement(2, "RPM_1000_1700_Pct", laptopFanRpmDist.Rpm1000To1700Percentage)
                        .AppendElement(2, "RPM_1700_2200_Pct", laptopFanRpmDist.Rpm1700To2200Percentage)
                        .AppendElement(2, "RPM_2200_2600_Pct", laptopFanRpmDist.Rpm2200To2600Percentage)
                        .AppendElement(2, "RPM_2600_2900_Pct", laptopFanRpmDist.Rpm2600To2900Percentage)
                        .AppendElement(2, "RPM_2900_3100_Pct", laptopFanRpmDist.Rpm2900To3100Percentage)
                        .AppendElement(2, "RPM_3100_3300_Pct", laptopFanRpmDist.Rpm3100To3300Percentage)
                        .AppendElement(2, "RPM_3300_3600_Pct", laptopFanRpmDist.Rpm3300To3600Percentage)
                        .AppendElement(2, "RPM_3600_3900_Pct", laptopFanRpmDist.Rpm3600To3900Percentage)
                        .AppendElement(2, "RPM_3900_4200_Pct", laptopFanRpmDist.Rpm3900To4200Percentage)
                        .AppendElement(2, "RPM_4200_4600_Pct", laptopFanRpmDist.Rpm4200To4600Percentage)
                        .AppendElement(2, "RPM_4600_5100_Pct", laptopFanRpmDist.Rpm4600To5100Percentage)
                        .AppendElement(2, "RPM_5100_5600_Pct", laptopFanRpmDist.Rpm5100To5600Percentage)
                        .AppendElement(2, "RPM_5600_6200_Pct", laptopFanRpmDist.Rpm5600To6200Percentage)
                        .AppendElement(2, "RPM_6200_7000_Pct", laptopFanRpmDist.Rpm6200To7000Percentage)
                        .AppendElement(2, "RPM_GT7000_Pct", laptopFanRpmDist.RpmGt7000Percentage)
                        ;
                }
                else if (data.DesktopFanRpm is not null)
                {
                    // The desktop bins are narrower at the low end and top out at a "greater than
                    // 6000" bin, against 7000 for the laptop layout.
                    var desktopFanRpmDist = data.DesktopFanRpm;
                    exportResult
                        .AppendElement(2, "RPM_0_Pct", desktopFanRpmDist.Rpm0Percentage)
                        .AppendElement(2, "RPM_0_500_Pct", desktopFanRpmDist.Rpm0To500Percentage)
                        .AppendElement(2, "RPM_500_900_Pct", desktopFanRpmDist.Rpm500To900Percentage)
                        .AppendElement(2, "RPM_900_1100_Pct", desktopFanRpmDist.Rpm900To1100Percentage)
                        .AppendElement(2, "RPM_1100_1300_Pct", desktopFanRpmDist.Rpm1100To1300Percentage)
                        .AppendElement(2, "RPM_1300_1600_Pct", desktopFanRpmDist.Rpm1300To1600Percentage)
                        .AppendElement(2, "RPM_1600_1900_Pct", desktopFanRpmDist.Rpm1600To1900Percentage)
                        .AppendElement(2, "RPM_1900_2300_Pct", desktopFanRpmDist.Rpm1900To2300Percentage)
                        .AppendElement(2, "RPM_2300_2700_Pct", desktopFanRpmDist.Rpm2300To2700Percentage)
                        .AppendElement(2, "RPM_2700_3100_Pct", desktopFanRpmDist.Rpm2700To3100Percentage)
                        .AppendElement(2, "RPM_3100_3500_Pct", desktopFanRpmDist.Rpm3100To3500Percentage)
                        .AppendElement(2, "RPM_3500_4000_Pct", desktopFanRpmDist.Rpm3500To4000Percentage)
                        .AppendElement(2, "RPM_4000_4500_Pct", desktopFanRpmDist.Rpm4000To4500Percentage)
                        .AppendElement(2, "RPM_4500_5000_Pct", desktopFanRpmDist.Rpm4500To5000Percentage)
                        .AppendElement(2, "RPM_5000_5500_Pct", desktopFanRpmDist.Rpm5000To5500Percentage)
                        .AppendElement(2, "RPM_5500_6000_Pct", desktopFanRpmDist.Rpm5500To6000Percentage)
                        .AppendElement(2, "RPM_GT6000_Pct", desktopFanRpmDist.RpmGt6000Percentage)
                        ;
                }
            }
            // Written for every fan, whichever optional groups above were skipped, so every start
            // tag from 434 is closed.
            exportResult
                .AppendElement(1, elementName, exportStyle: Utils.ExportStyle.OnlyEndTag);

        }
        return exportResult.ToString();
    }

    /// <summary>
    /// Lists free-fall incidents for laptops, one section per distinct start time in chronological
    /// order. Other chassis types get an empty string.
    /// </summary>
    public static string ParseFreeFallIncidentHistorical(TELNEVELRequestStruct args, IEnumerable<FreefallEventAlert> infoList)
    {
        if (args.ChassisType != (int)TimeConfiguration.ChassisType.Laptop)
            return string.Empty;

        var exportResult = new StringBuilder();

        int index = 0;
        // DistinctBy keeps the first alert for each Start value, and OrderBy then sorts ascending.
        // Two alerts with the same Start produce one section.
        foreach (var item in infoList.DistinctBy(x => x.Start).OrderBy(x => x.Start))
        {
            // The start time is written as a FILETIME number. When Start is null, the value passed
            // is null.
            exportResult
                .AppendElement(1, "FreeFallIncident", exportStyle: Utils.ExportStyle.OnlyStartTag)
                .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID)
                .AppendElement(2, "Index", $"{index++}")
                .AppendElement(2, "Start_FileTimestamp", item.Start?.ToDateTime().ToFileTimeUtc())
                .AppendElement(1, "FreeFallIncident", exportStyle: Utils.ExportStyle.OnlyEndTag)
                ;
        }
        return exportResult.ToString();
    }

    /// <summary>
    /// Writes lid transitions and open and closed hours for laptops only. A laptop with no analysis
    /// data still gets the elements, filled with zeros.
    /// </summary>
    public static string ParseLidStateAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<LidStateAnalysis>> infoList)
    {
        if (args.ChassisType != (int)TimeConfiguration.ChassisType.Laptop)
            return string.Empty;

        var exportResult = new StringBuilder();

        LidStateAnalysis data;
        // The assignment inside the condition sets data only when the list has items. The null
        // test then makes sure the first item's value exists before it is used.
        if (infoList?.Any() == true && (data = infoList.ElementAtOrDefault(0)?.Value) is not null)
        {
            return exportResult.AppendLidState(data.LidTransitions, data.LidHoursOpen, data.LidHoursClosed).ToString();
        }
        else
        {
            // Falls back to zero counts, so a laptop report keeps the same set of lid elements
            // whether or not data exists.
            return exportResult.AppendLidState(0, 0, 0).ToString();
        }
    }

    /// <summary>
    /// Shared by both branches of ParseLidStateAnalysis, so the flags are checked in one place.
    /// Returns the same builder for chaining.
    /// </summary>
    private static StringBuilder AppendLidState(this StringBuilder exportResult, int? LidTransitions, float? LidHoursOpen, float? LidHoursClosed)
    {
        if (ParamTable.IsEnabled(DpsParams.PM_NUMLIDTRANSITIONS))
        {
            exportResult.AppendElement(1, "Lid_Transitions", LidTransitions);
        }

        // Open and closed hours share PM_LIDSTATE, while the transition count has its own flag.
        if (ParamTable.IsEnabled(DpsParams.PM_LIDSTATE))
        {
            exportResult.AppendElement(1, "Lid_Hours_Open", LidHoursOpen, true)
                        .AppendElement(1, "Lid_Hours_Closed", LidHoursClosed, true);
        }

        return exportResult;
    }

    /// <summary>
    /// Writes paging statistics and free and available memory distributions for each analysis item.
    /// Everything is controlled by the single MEMORY_EVENTS flag, checked before any work.
    /// </summary>
    public static string ParseMemoryAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<MemoryAnalysis>> infoList)
    {
        if (infoList?.Any() != true || !ParamTable.IsEnabled(DpsParams.MEMORY_EVENTS))
            return string.Empty;

        var exportResult = new StringBuilder();

        // Each item writes the same top-level element names. Several items therefore produce
        // repeated element names, one after another.
        foreach (var item in infoList.Select(x => x.Value))
        {
            exportResult
                .AppendElement(1, "pgs_per_sec_pct", item.PagesPerSecondInPct)
                .AppendElement(1, "min_pgs_per_sec", item.PagesPerSecond.Minimum)
                .AppendElement(1, "max_pgs_per_sec", item.PagesPerSecond.Maximum)
                .AppendElement(1, "avg_pgs_per_sec", item.PagesPerSecond.Average, true)
                .AppendFreeOrAvailableGroup("Free", item.Free)
                .AppendFreeOrAvailableGroup("Avail", item.Available)
                ;

        }
        return exportResult.ToString();
    }

    /// <summary>
    /// Writes 13 memory-size bins whose names are built from the prefix. For example, "Free" plus
    /// "Mem_0_256MB_Pct" gives FreeMem_0_256MB_Pct, and "Avail" gives AvailMem_0_256MB_Pct.
    /// </summary>
    private static StringBuilder AppendFreeOrAvailableGroup(this StringBuilder exportResult, string pctName, MemoryInPct pctInfo)
    {
        // A missing distribution adds nothing, so one group can appear without the other.
        if (pctInfo is null)
            return exportResult;
        return exportResult.AppendElement(1, pctName + "Mem_0_256MB_Pct", pctInfo.Memory0To256MbInPct, true)
            .AppendElement(1, pctName + "Mem_256_512MB_Pct", pctInfo.Memory256To512MbInPct, true)
            .AppendElement(1, pctName + "Mem_512_768MB_Pct", pctInfo.Memory512To768MbInPct, true)
            .AppendElement(1, pctName + "Mem_768_1024MB_Pct", pctInfo.Memory768To1024MbInPct, true)
            .AppendElement(1, pctName + "Mem_1024_1280MB_Pct", pctInfo.Memory1024To1280MbInPct, true)
            .AppendElement(1, pctName + "Mem_1280_1536MB_Pct", pctInfo.Memory1280To1536MbInPct, true)
            .AppendElement(1, pctName + "Mem_1536_1792MB_Pct", pctInfo.Memory1536To1792MbInPct, true)
            .AppendElement(1, pctName + "Mem_1792_2048MB_Pct", pctInfo.Memory1792To2048MbInPct, true)
            .AppendElement(1, pctName + "Mem_2048_2304MB_Pct", pctInfo.Memory2048To2304MbInPct, true)
            .AppendElement(1, pctName + "Mem_2304_2560MB_Pct", pctInfo.Memory2304To2560MbInPct, true)
            .AppendElement(1, pctName + "Mem_2560_2816MB_Pct", pctInfo.Memory2560To2816MbInPct, true)
            .AppendElement(1, pctName + "Mem_2816_3072MB_Pct", pctInfo.Memory2816To3072MbInPct, true)
            .AppendElement(1, pctName + "Mem_GT3072MB_Pct", pctInfo.MemoryGT3072MbInPct, true);
    }


    /// <summary>
    /// Same structure as ParseAmdGraphicsAnalysis, with a different plugin code and DLL attribute.
    /// Each Graphics section adds memory, engine and bus utilization in place of fan speed.
    /// </summary>
    public static string ParseNvidiaGraphicsAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<NvidiaGraphicsAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var gpuInfoCollection = _collector.RetrieveInfo<Torritix.TechHub.Datatypes.NvidiaGraphicStaticInfo>();

        // Returns empty when the collector has no static records, even when analysis items exist.
        if (gpuInfoCollection == null)
            return string.Empty;

        var exportResult = new StringBuilder();

        var index = 0;
        foreach (var item in infoList)
        {
            var gpuUsage = item.Value;
            var staticGpuInfo = gpuInfoCollection.Where(x => x.ItemId == item.ItemId).FirstOrDefault()?.Value;
            if (staticGpuInfo != null)
            {
                // The wrapper and its single HardwareInfoGUID are written only before the first
                // matched GPU, and index counts only matched items.
                if (index == 0)
                {
                    exportResult
                        .AppendElement(1, @"TelnevelPlugin Code=""129"" Dll=""NvidiaPerf.dll"" FileVersion=""8.0.0.0""", exportStyle: Utils.ExportStyle.OnlyStartTag)
                        .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID);
                }

                exportResult
                    .AppendElement(2, "Graphics", exportStyle: Utils.ExportStyle.OnlyStartTag)
                    .AppendElement(3, "Index", $"{index++}")
                    .AppendElement(3, "Name", staticGpuInfo.Name)
                    .AppendElement(3, "Driver_Version", staticGpuInfo.DriverVersion)
                    .AppendElement(3, "BIOS_Version", staticGpuInfo.BiosVersion)
                    .AppendElement(3, "FrameBufferMB", staticGpuInfo.FrameBufferMb)
                    .AppendGraphicsElement(@"GpuUtilization", gpuUsage.GpuUtilization, gpuUsage.GpuUtilization0InPct)
                    .AppendGraphicsElement(@"MemUtilization", gpuUsage.MemoryUtilization, gpuUsage.MemoryUtilization0InPct)
                    .AppendGraphicsElement(@"EngineUtilization", gpuUsage.EngineUtilization, gpuUsage.EngineUtilization0InPct)
                    .AppendGraphicsElement(@"BusUtilization", gpuUsage.BusUtilization, gpuUsage.BusUtilization0InPct)
                    .AppendGraphicsElement(@"Temperature", gpuUsage.TemperatureInCelsius, null)
                    .AppendElement(2, "Graphics", exportStyle: Utils.ExportStyle.OnlyEndTag)
                    ;
            }
        }

        // Closes the wrapper only when at least one Graphics section was written, so an
        // all-unmatched list yields an empty string.
        if (index > 0)
            exportResult
                .AppendElement(1, "TelnevelPlugin", exportStyle: Utils.ExportStyle.OnlyEndTag)
                ;

        return exportResult.ToString();
    }

    /// <summary>
    /// Writes processor queue length and thread count statistics from the first analysis item only.
    /// </summary>
    public static string ParseOsSystemPerfAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<OsSystemPerfAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var exportResult = new StringBuilder();

        var exportResultOne = infoList.ElementAtOrDefault(0)?.Value;

        if (ParamTable.IsEnabled(DpsParams.PERF_PQL))
        {
            // Average, minimum and maximum are written only when Statistics exists. The nine PQL
            // bins that follow are written whenever the flag is on.
            if (exportResultOne.PQL.Statistics != null)
            {
                exportResult.AppendElement(1, "Average_PQL", exportResultOne.PQL.Statistics.Average, true)
                    .AppendElement(1, "Min_PQL", exportResultOne.PQL.Statistics.Minimum)
                    .AppendElement(1, "Max_PQL", exportResultOne.PQL.Statistics.Maximum);
            }

            // The bins cover lengths 0 to 5 individually, then 6–10 and 11–20 under the 5_10 and
            // 10_20 names, and then anything above 20.
            exportResult.AppendElement(1, "PQL_0_Pct", exportResultOne.PQL.Length0InPct, true)
                .AppendElement(1, "PQL_1_Pct", exportResultOne.PQL.Length1InPct, true)
                .AppendElement(1, "PQL_2_Pct", exportResultOne.PQL.Length2InPct, true)
                .AppendElement(1, "PQL_3_Pct", exportResultOne.PQL.Length3InPct, true)
                .AppendElement(1, "PQL_4_Pct", exportResultOne.PQL.Length4InPct, true)
                .AppendElement(1, "PQL_5_Pct", exportResultOne.PQL.Length5InPct, true)
                .AppendElement(1, "PQL_5_10_Pct", exportResultOne.PQL.Length6To10InPct, true)
                .AppendElement(1, "PQL_10_20_Pct", exportResultOne.PQL.Length11To20InPct, true)
                .AppendElement(1, "PQL_GT20_Pct", exportResultOne.PQL.LengthGT20InPct, true);
        }

        if (ParamTable.IsEnabled(DpsParams.PERF_THREADS))
        {
            if (exportResultOne.ThreadCount.Statistics != null)
            {
                exportResult.AppendElement(1, "Average_ThreadCount", exportResultOne.ThreadCount.Statistics.Average, true)
                    .AppendElement(1, "Min_ThreadCount", exportResultOne.ThreadCount.Statistics.Minimum)
                    .AppendElement(1, "Max_ThreadCount", exportResultOne.ThreadCount.Statistics.Maximum);
            }
            // Std_Dev_ThreadCount comes from ThreadCount itself, not from its Statistics, so it is
            // written even when Statistics is null.
            exportResult.AppendElement(1, "Std_Dev_ThreadCount", exportResultOne.ThreadCount.StandardDeviation, true);
        }

        return exportResult.ToString();
    }

    /// <summary>
    /// Writes one Disk section per analysis item whose static info exists and has a non-empty Guid,
    /// including identity, optional timing and byte counts, and up to 16 Partition sections.
    /// </summary>
    public static string ParsePhysicalDiskAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<PhysicalDiskAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var staticInfoCollection = _collector.RetrieveInfo<PhysicalDiskStaticInfo>();

        if (staticInfoCollection == null)
            return string.Empty;

        var exportResult = new StringBuilder();
        // Advanced at 778, only after a disk is fully written, so the Index and the DISKn name
        // agree. The first written disk gets Index 0 and Name DISK0.
        var index = 0;
        foreach (var item in infoList)
        {
            var staticDiskInfo = staticInfoCollection.Where(x => x.ItemId == item.ItemId).FirstOrDefault()?.Value;
            // A disk without a Guid is skipped entirely, because the Guid ties each partition back
            // to its disk in DiskGUID.
            if (staticDiskInfo != null && !string.IsNullOrEmpty(staticDiskInfo.Guid))
            {
                var diskInfo = item.Value;
                // The static Eppid goes through neverExportEmpty. DiskGUID repeats the Guid that
                // was checked above.
                exportResult.AppendElement(1, "Disk", exportStyle: Utils.ExportStyle.OnlyStartTag)
                .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID)
                .AppendElement(2, "Index", $"{index}")
                .AppendElement(2, "Name", $"DISK{index}")
                .AppendElement(2, "Make_Model", staticDiskInfo.MakeModel)
                .AppendElement(2, "Size_MB", staticDiskInfo.Size)
                .AppendElement(2, "ePPID", staticDiskInfo.Eppid, neverExportEmpty: true)
                .AppendElement(2, "DiskGUID", staticDiskInfo.Guid);

                if (ParamTable.IsEnabled(DpsParams.DISK_AVGPCTREADTIME))
                {
                    exportResult.AppendElement(2, "Read_Time_Pct", diskInfo.ReadTimePercentageAvg);
                }
                if (ParamTable.IsEnabled(DpsParams.DISK_AVGPCTWRITETIME))
                {
                    exportResult.AppendElement(2, "Write_Time_Pct", diskInfo.WriteTimePercentageAvg);
                }
                if (ParamTable.IsEnabled(DpsParams.DISK_AVGPCTIDLETIME))
                {
                    exportResult.AppendElement(2, "Idle_Time_Pct", diskInfo.IdleTimePercentageAvg);
                }
                if (ParamTable.IsEnabled(DpsParams.DISK_ESTREAD))
                {
                    exportResult.AppendElement(2, "Bytes_Read_MB", diskInfo.TotalByteReadInMB);
                }
                if (ParamTable.IsEnabled(DpsParams.DISK_ESTWRITE))
                {
                    exportResult.AppendElement(2, "Bytes_Write_MB", diskInfo.TotalByteWriteInMB);
                }

                if (staticDiskInfo.Partitions.Any())
                {
                    // Restarts at 0 for each disk. It advances inside the interpolation below, so
                    // after writing the nth partition it equals n.
                    int partitionIndex = 0;
                    foreach (var partition in staticDiskInfo.Partitions)
                    {
                        exportResult.AppendElement(2, "Partition", exportStyle: Utils.ExportStyle.OnlyStartTag)
                                      .AppendElement(3, "HardwareInfoGUID", args.HardwareInfoGUID)
                                      .AppendElement(3, "DiskGUID", staticDiskInfo.Guid)
                                      .AppendElement(3, "Index", $"{partitionIndex++}")
                                      .AppendElement(3, "Name", partition.Name)
                                      .AppendElement(3, "Size_MB", partition.Size)
                                      .AppendElement(2, "Partition", exportStyle: Utils.ExportStyle.OnlyEndTag);
                        // Checked after the increment, so writing stops once 16 partitions are
                        // out. A disk with 20 partitions exports indices 0–15.
                        if (partitionIndex >= 16)
                            break;
                    }
                }
                exportResult.AppendElement(1, "Disk", exportStyle: Utils.ExportStyle.OnlyEndTag);
                index++;
            }
        }



        return exportResult.ToString();
    }

    /// <summary>
    /// Writes one Smart section per analysis item that has static SMART info. Each section combines
    /// temperature statistics, per-attribute values from the newest SATA reading, and NVMe health,
    /// taken from either filter-driver or NVMe data. The device is named SSD or SMART from the
    /// physical disk type.
    /// </summary>
    public static string ParseSmartAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<SmartAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var staticDiskInfoCollection = _collector.RetrieveInfo<SmartStaticInfo>();
        var staticPhysicalDiskInfoCollection = _collector.RetrieveInfo<PhysicalDiskStaticInfo>();

        // Both static collections are required. Missing physical disk info would otherwise make
        // every disk lose its SSD flag.
        if (staticDiskInfoCollection == null || staticPhysicalDiskInfoCollection == null)
            return string.Empty;

        // The request's FILETIME bounds are converted once and reused for all four time-windowed
        // queries below.
        var fromTimestamp = DateTimeOffset.FromFileTime((long)args.FromTime);
        var toTimestamp = DateTimeOffset.FromFileTime((long)args.ToTime);

        // Each dynamic collection is sorted newest first, so the later FirstOrDefault per ItemId
        // picks the most recent reading in the window.
        var rawSataCollection = _collector.RetrieveInfo<SmartDynamicInfo>(fromTimestamp, toTimestamp).OrderByDescending(x => x.Timestamp);
        var rawFilterDriverCollection = _collector.RetrieveInfo<AuxiliaryStorageItem>(fromTimestamp, toTimestamp).OrderByDescending(x => x.Timestamp);
        var rawNVMeCollection = _collector.RetrieveInfo<SmartNvmeInfo>(fromTimestamp, toTimestamp).OrderByDescending(x => x.Timestamp);
        // This collection alone is accessed with ?., so a null result leaves
        // identifyControllerData null for every disk instead of stopping the export.
        var nvmeIdentifyControllerData = _collector.RetrieveInfo<NvmeIdentifyControllerData>(fromTimestamp, toTimestamp)?.OrderByDescending(x => x.Timestamp);

        // The export stops and logs an error only when all three reading sources are empty. Any
        // one of them is enough to continue.
        if (!rawSataCollection.Any() && !rawNVMeCollection.Any() && !rawFilterDriverCollection.Any())
        {
            DataProfileExport.Log.Error($"ParseSmartAnalysis: can not obtain SATA and NVME results.");
            return string.Empty;
        }

        var exportResult = new StringBuilder();
        var indexSmart = 0;
        foreach (var item in infoList)
        {
            var smartData = item.Value;
            // A null analysis value or a missing static record skips the item without advancing
            // indexSmart.
            if (smartData is null)
                continue;

            var staticSmartInfo = staticDiskInfoCollection.Where(x => x.ItemId == item.ItemId).FirstOrDefault()?.Value;
            if (staticSmartInfo is null)
                continue;

            var dynamicSmartInfo = rawSataCollection.Where(x => x.ItemId == item.ItemId).FirstOrDefault()?.Value;
            // Filter-driver records are keyed differently. Their DeviceInstanceId is prefixed with
            // "Disk_" and compared as a string with ItemId.ToString(), so an instance id X matches
            // an item whose id text is Disk_X.
            var auxiliaryStorageItem = rawFilterDriverCollection.Where(x => "Disk_" + x.Value?.Content?.DeviceInstanceId == item.ItemId.ToString()).FirstOrDefault()?.Value;
            var nvmeInfo = rawNVMeCollection.Where(x => x.ItemId == item.ItemId).FirstOrDefault()?.Value;
            var identifyControllerData = nvmeIdentifyControllerData?.Where(x => x.ItemId == item.ItemId)?.FirstOrDefault()?.Value;
            // isSSD is false both for non-SSD disks and for disks with no physical disk record.
            var isSSD = staticPhysicalDiskInfoCollection.Where(x => x.ItemId == item.ItemId).FirstOrDefault()?.Value?.Type == PhysicalDiskStaticInfo.Types.DiskType.Ssd;

            // The filter-driver ePPID is trimmed of whitespace, then of NUL and 0x08 characters,
            // and cut to at most 20 characters. A 25-character value keeps its first 20, and a
            // 12-character value is kept whole.
            var filterDriverEppid = auxiliaryStorageItem?.Content?.Nvme?.IdentifyControllerData?.VendorSpecificInfo?.CustomizedControllerData?.Eppid?.Raw.ToString().Trim().Trim('\0', (char)0x08) is { } rawEppid ? rawEppid[..Math.Min(20, rawEppid.Length)] : null;
            // The static and controller values get the same trimming but no length cap.
            var staticSmartEppid = staticSmartInfo?.Eppid?.Trim().Trim('\0', (char)0x08);
            var controllerEppid = identifyControllerData?.CustomizedControllerData?.Eppid?.Trim().Trim('\0', (char)0x08);
            // Precedence is static SMART info, then filter driver, then identify-controller data.
            // The first value that is neither null nor empty wins, and string.Empty is used when
            // all three are empty.
            var eppid = new List<string> { staticSmartEppid, filterDriverEppid, controllerEppid }.FirstOrDefault(x => !string.IsNullOrEmpty(x), string.Empty);

            // Each ExportSmartAttribute call is skipped on its own when its flag is off or the
            // newest SATA reading lacks that attribute. A disk with no SATA reading gets only the
            // header, temperatures and NVMe health.
            exportResult.AppendElement(1, "Smart", exportStyle: Utils.ExportStyle.OnlyStartTag)
                .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID)
                .AppendElement(2, "Index", $"{indexSmart++}")
                .AppendElement(2, "Name", isSSD ? "SSD" : "SMART")
                .AppendElement(2, "ePPID", eppid, neverExportEmpty: true)
                .AppendElement(2, "Model", staticSmartInfo.ModelName)
                .AppendIf(ParamTable.IsEnabled(DpsParams.SMART_TEMP),
                            () => exportResult.AppendElement(2, "Temp_Avg", smartData.TemperatureAverage, true)
                                .AppendElement(2, "Temp_Std_Dev", smartData.TemperatureStandardDeviation, true)
                                .AppendElement(2, "Temp_Max", smartData.TemperatureMax)
                                .AppendElement(2, "Temp_Min", smartData.TemperatureMin)
                                .AppendElement(2, "Temp_0_30_Pct", smartData.Temperature0To30InPct)
                                .AppendElement(2, "Temp_30_40_Pct", smartData.Temperature31To40InPct)
                                .AppendElement(2, "Temp_40_50_Pct", smartData.Temperature41To50InPct)
                                .AppendElement(2, "Temp_50_60_Pct", smartData.Temperature51To60InPct)
                                .AppendElement(2, "Temp_60_70_Pct", smartData.Temperature61To70InPct)
                                .AppendElement(2, "Temp_70_80_Pct", smartData.Temperature71To80InPct)
                                .AppendElement(2, "Temp_GT_80_Pct", smartData.TemperatureGreaterThan80InPct))
                .ExportSmartAttribute(dynamicSmartInfo?.ShockEvent,"Shock_Events", DpsParams.SMART_SHOCKEVENTS)
                .ExportSmartAttribute(dynamicSmartInfo?.TotalBlocksRead, "Blks_Read", DpsParams.SMART_TOTALBLKSREAD)
                .ExportSmartAttribute(dynamicSmartInfo?.TotalBlocksWritten, "Blks_Written", DpsParams.SMART_TOTALBLKSWRITTEN)
                .ExportSmartAttribute(dynamicSmartInfo?.StartStopCount, "Start_Stop_Count", DpsParams.SMART_STARTSTOPCOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.LoadUnloadCycleCount, "Load_Unload_Cycle_Count", DpsParams.SMART_LOADUNLOADCYCLECOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.PowerOnHour, "Power_On_Hours", DpsParams.SMART_POH)
                .ExportSmartAttribute(dynamicSmartInfo?.ReallocSectorCount, "ReAlloc_Sector_Count", DpsParams.SMART_REALLOCSECTORCOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.HeadFlyingHours, "Head_Flying_Hours", DpsParams.SMART_HEADFLYINGHOURS)
                .ExportSmartAttribute(dynamicSmartInfo?.RawReadErrorRate, "Raw_Read_Error_Rate", DpsParams.SMART_RAWREADERRORRATE)
                .ExportSmartAttribute(dynamicSmartInfo?.SpinUpTime, "Spin_Up_Time", DpsParams.SMART_SPINUPTIME)
                .ExportSmartAttribute(dynamicSmartInfo?.FreeFallCount, "Free_Fall_Count", DpsParams.SMART_FFCOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.PowerCycleCount, "Power_Cycle_Count", DpsParams.SMART_POWERCYCLECOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.ProgramFailCount, "Program_Fail_Count", DpsParams.SMART_PROGRAMFAILCOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.EraseFailCount, "Erase_Fail_Count", DpsParams.SMART_ERASEFAILCOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.WearLevelingCount, "Wear_Leveling_Count", DpsParams.SMART_WEARLEVELINGCOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.UsedReservedBlockCount, "User_Rsvd_Block_Count", DpsParams.SMART_USERRSVDBLOCKCOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.UsedReservedBlockCountTotal, "User_Rsvd_Block_Count_Total", DpsParams.SMART_USERRSVDBLOCKCOUNTTOTAL)
                .ExportSmartAttribute(dynamicSmartInfo?.UnusedReservedBlockCount, "Unused_Rsvd_Block_Count", DpsParams.SMART_UNUSEDRSVDBLOCKCOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.ProgramFailCountTotal, "Program_Fail_Count_Total", DpsParams.SMART_PROGRAMFAILCOUNTTOTAL)
                .ExportSmartAttribute(dynamicSmartInfo?.EraseFailCountTotal, "Erase_Fail_Count_Total", DpsParams.SMART_ERASEFAILCOUNTTOTAL)
                .ExportSmartAttribute(dynamicSmartInfo?.UncorrectableErrorCount, "Uncorrectable_Error_Count", DpsParams.SMART_UNCORRECTABLEERRORCOUNT)
                .ExportSmartAttribute(dynamicSmartInfo?.EccRate, "Ecc_Rate", DpsParams.SMART_ECCRATE)
                .ExportSmartAttribute(dynamicSmartInfo?.ProgramEraseCycleCount, "Program_Erase_Cycle_Count", DpsParams.SMART_PROGRAMERASECYCLECOUNT)
                .ExportNVMeHealthToReport(nvmeInfo, auxiliaryStorageItem)
                .AppendElement(1, "Smart", exportStyle: Utils.ExportStyle.OnlyEndTag)
                ;
        }

        return exportResult.ToString();
    }

    /// <summary>
    /// Writes four elements per attribute: the raw value, then the _Normalized, _Worst and
    /// _Threshold values under the same base name. For example, Power_On_Hours gives
    /// Power_On_Hours_Worst.
    /// </summary>
    private static StringBuilder ExportSmartAttribute(this StringBuilder exportResult, SmartAttributeDetail attribute, string attributeName, DpsParams dpsParams)
    {
        // Both conditions must hold. A disabled flag suppresses the attribute even when data
        // exists.
        if (ParamTable.IsEnabled(dpsParams) && attribute is not null)
        {
            exportResult.AppendElement(2, attributeName, attribute.RawValue, ignoreSpecialValues: true)
                     .AppendElement(2, attributeName + "_Normalized", attribute.Normal, ignoreSpecialValues: true)
                     .AppendElement(2, attributeName + "_Worst", attribute.Worst, ignoreSpecialValues: true)
                     .AppendElement(2, attributeName + "_Threshold", attribute.Threshold, ignoreSpecialValues: true);
        }

        return exportResult;
    }

    /// <summary>
    /// Subtracts 273 and clamps at zero, and null is read as 0. So 300 gives 27, 250 gives 0, and
    /// null gives 0. The result is never null despite the nullable return type.
    /// </summary>
    private static int? KelvinToValidCelsius(int? kelvin)
    {
        //Some special value auch as 0 or negative, we will handle them as 0C.
        return Math.Max(0, kelvin.GetValueOrDefault() - 273);
    }

    /// <summary>
    /// Writes an NVMe_Health block from filter-driver data. It has the same element names as
    /// ExportNVMeHealthToReport, but the source fields are non-nullable, so the flags and several
    /// counters are cast directly.
    /// </summary>
    private static StringBuilder ExportNVMeHealthFromAuxiliaryStorageItemToReport(this StringBuilder exportResult, AuxiliaryStorageItem auxiliaryStorageItem)
    {
        if (auxiliaryStorageItem is null)
            return exportResult;

        // Content and Nvme are dereferenced without checks. Only a null auxiliaryStorageItem is
        // handled, at 905.
        var healthinfo = auxiliaryStorageItem.Content.Nvme.HealthInfo;
        var customizedHealthinfo = auxiliaryStorageItem.Content.Nvme.CustomizedHealthInfo;

        // Critical-warning flags become 1 or 0. The large counters go through TryParseByteString,
        // and temperatures go through KelvinToValidCelsius, so they are clamped at 0 °C.
        exportResult
            .AppendElement(2, "NVMe_Health", exportStyle: Utils.ExportStyle.OnlyStartTag)
            .AppendElement(3, "AvailableSpaceLow", healthinfo.CriticalWarning.LowAvailableSpace ? 1 : 0)
            .AppendElement(3, "TemperatureThreshold", healthinfo.CriticalWarning.OutOfTemperatureThreshold ? 1 : 0)
            .AppendElement(3, "ReliabilityDegraded", healthinfo.CriticalWarning.DegradedReliability ? 1 : 0)
            .AppendElement(3, "ReadOnly", healthinfo.CriticalWarning.ReadOnly ? 1 : 0)
            .AppendElement(3, "VolatileMemoryBackupDeviceFailed", healthinfo.CriticalWarning.FailedVolatileMemoryBackupDevice ? 1 : 0)
            .AppendElement(3, "Temperature", KelvinToValidCelsius(healthinfo.CompositeTemperature))
            .AppendElement(3, "AvailableSpare", healthinfo.AvailableSpare, defaultValue: 0)
            .AppendElement(3, "AvailableSpareThreshold", healthinfo.AvailableSpareThreshold, defaultValue: 0)
            .AppendElement(3, "PercentageUsed", healthinfo.PercentageUsed, defaultValue: 0)
            .AppendElement(3, "DataUnitRead", healthinfo.DataUnitRead.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "DataUnitWritten", healthinfo.DataUnitWritten.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "HostReadCommands", healthinfo.HostReadCommands.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "HostWrittenCommands", healthinfo.HostWrittenCommands.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "ControllerBusyTime", healthinfo.ControllerBusyTime.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "PowerCycle", healthinfo.PowerCycles.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "PowerOnHours", healthinfo.PowerOnHours.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "UnsafeShutdowns", healthinfo.UnsafeShutdowns.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "MediaErrors", healthinfo.MediaAndDataIntegrityErrors.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "ErrorInfoLogEntryCount", healthinfo.NumberOfErrorInformationLogEntries.TryParseByteString(), defaultValue: 0)
            .AppendElement(3, "WarningCompositeTemperatureTime", (int)healthinfo.WarningCompositeTemperatureTime, defaultValue: 0)
            .AppendElement(3, "CriticalCompositeTemperatureTime", (int)healthinfo.CriticalCompositeTemperatureTime, defaultValue: 0)
            .AppendElement(3, "TemperatureSensor1", KelvinToValidCelsius(healthinfo.TemperatureSensor1))
            .AppendElement(3, "TemperatureSensor2", KelvinToValidCelsius(healthinfo.TemperatureSensor2))
            .AppendElement(3, "TemperatureSensor3", KelvinToValidCelsius(healthinfo.TemperatureSensor3))
            .AppendElement(3, "TemperatureSensor4", KelvinToValidCelsius(healthinfo.TemperatureSensor4))
            .AppendElement(3, "TemperatureSensor5", KelvinToValidCelsius(healthinfo.TemperatureSensor5))
            .AppendElement(3, "TemperatureSensor6", KelvinToValidCelsius(healthinfo.TemperatureSensor6))
            .AppendElement(3, "TemperatureSensor7", KelvinToValidCelsius(healthinfo.TemperatureSensor7))
            .AppendElement(3, "TemperatureSensor8", KelvinToValidCelsius(healthinfo.TemperatureSensor8))
            .AppendElement(3, "ThermalMgmtTemperature1TransitionCount", (int)healthinfo.ThermalMgmtTemperature1TransitionCount, defaultValue: 0)
            .AppendElement(3, "ThermalMgmtTemperature2TransitionCount", (int)healthinfo.ThermalMgmtTemperature2TransitionCount, defaultValue: 0)
            .AppendElement(3, "TotalTimeForThermalMgmtTemperature1", (int)healthinfo.TotalTimeForThermalMgmtTemperature1, defaultValue: 0)
            .AppendElement(3, "TotalTimeForThermalMgmtTemperature2", (int)healthinfo.TotalTimeForThermalMgmtTemperature2, defaultValue: 0)
            ;

        // When customized health info exists, five counters are written as constant 0 whatever the
        // input, followed by four values read from the customized data.
        if (customizedHealthinfo != null)
        {
            _ = exportResult
            .AppendElement(3, "ReAssignedSectorCount", 0f)
            .AppendElement(3, "ProgramFailCountWorstCaseComponent", 0f)
            .AppendElement(3, "ProgramFailCountSSDTotal", 0f)
            .AppendElement(3, "EraseFailCountWorstCaseComponent", 0f)
            .AppendElement(3, "EraseFailCountSSDTotal", 0f)
            .AppendElement(3, "WearLevelingCount", customizedHealthinfo.WearLevelingCount, defaultValue: 0)
            .AppendElement(3, "UsedReservedBlockCountWorstCaseComponent", customizedHealthinfo.UsedReservedBlockCountWorstCaseComponent, defaultValue: 0)
            .AppendElement(3, "UsedReservedBlockCountSSDTotal", customizedHealthinfo.UsedReservedBlockCountSsdTotal, defaultValue: 0)
            .AppendElement(3, "ReservedBlockCountSSDTotal", (int)customizedHealthinfo.ReservedBlockCountSsdTotal, defaultValue: 0);
        }

        // Written on every path past the null check, closing the tag opened at 911.
        exportResult
        .AppendElement(2, "NVMe_Health", exportStyle: Utils.ExportStyle.OnlyEndTag);

        return exportResult;
    }

    /// <summary>
    /// Chooses the NVMe health source. Filter-driver data takes precedence, then the basic
    /// SmartNvmeInfo when it has HealthInfo, and otherwise nothing is written.
    /// </summary>
    private static StringBuilder ExportNVMeHealthToReport(this StringBuilder exportResult, SmartNvmeInfo basicInfo, AuxiliaryStorageItem auxiliaryStorageItem)
    {
        // When filter-driver data exists, the basic info is ignored, even if it is newer.
        if (auxiliaryStorageItem is not null)
            return exportResult.ExportNVMeHealthFromAuxiliaryStorageItemToReport(auxiliaryStorageItem);

        // Without HealthInfo there is nothing to report, so no empty NVMe_Health element is
        // written.
        if (basicInfo?.HealthInfo == null)
            return exportResult;

        var healthinfo = basicInfo.HealthInfo;
        var customizedHealthinfo = basicInfo.CustomizedHealthInfo;

        // The critical-warning fields are nullable here and read through .Value. The typed
        // defaults 0u and 0ul match the unsigned field types of this source.
        exportResult
            .AppendElement(2, "NVMe_Health", exportStyle: Utils.ExportStyle.OnlyStartTag)
            .AppendElement(3, "AvailableSpaceLow", healthinfo.CriticalWarning.LowAvailableSpace.Value ? 1 : 0)
            .AppendElement(3, "TemperatureThreshold", healthinfo.CriticalWarning.OutOfTemperatureThreshold.Value ? 1 : 0)
            .AppendElement(3, "ReliabilityDegraded", healthinfo.CriticalWarning.DegradedReliability.Value ? 1 : 0)
            .AppendElement(3, "ReadOnly", healthinfo.CriticalWarning.ReadOnly.Value ? 1 : 0)
            .AppendElement(3, "VolatileMemoryBackupDeviceFailed", healthinfo.CriticalWarning.FailedVolatileMemoryBackupDevice.Value ? 1 : 0)
            .AppendElement(3, "Temperature", KelvinToValidCelsius(healthinfo.CompositeTemperature))
            .AppendElement(3, "AvailableSpare", healthinfo.AvailableSpare, defaultValue: 0u)
            .AppendElement(3, "AvailableSpareThreshold", healthinfo.AvailableSpareThreshold, defaultValue: 0u)
            .AppendElement(3, "PercentageUsed", healthinfo.PercentageUsed, defaultValue: 0u)
            .AppendElement(3, "DataUnitRead", healthinfo.DataUnitRead.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "DataUnitWritten", healthinfo.DataUnitWritten.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "HostReadCommands", healthinfo.HostReadCommands.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "HostWrittenCommands", healthinfo.HostWrittenCommands.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "ControllerBusyTime", healthinfo.ControllerBusyTime.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "PowerCycle", healthinfo.PowerCycles.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "PowerOnHours", healthinfo.PowerOnHours.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "UnsafeShutdowns", healthinfo.UnsafeShutdowns.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "MediaErrors", healthinfo.MediaAndDataIntegrityErrors.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "ErrorInfoLogEntryCount", healthinfo.NumberOfErrorInfoLogEntries.TryParseByteString(), defaultValue: 0ul)
            .AppendElement(3, "WarningCompositeTemperatureTime", healthinfo.WarningCompositeTemperatureTime, defaultValue: 0u)
            .AppendElement(3, "CriticalCompositeTemperatureTime", healthinfo.CriticalCompositeTemperatureTime, defaultValue: 0u)
            .AppendElement(3, "TemperatureSensor1", KelvinToValidCelsius(healthinfo.TemperatureSensor1))
            .AppendElement(3, "TemperatureSensor2", KelvinToValidCelsius(healthinfo.TemperatureSensor2))
            .AppendElement(3, "TemperatureSensor3", KelvinToValidCelsius(healthinfo.TemperatureSensor3))
            .AppendElement(3, "TemperatureSensor4", KelvinToValidCelsius(healthinfo.TemperatureSensor4))
            .AppendElement(3, "TemperatureSensor5", KelvinToValidCelsius(healthinfo.TemperatureSensor5))
            .AppendElement(3, "TemperatureSensor6", KelvinToValidCelsius(healthinfo.TemperatureSensor6))
            .AppendElement(3, "TemperatureSensor7", KelvinToValidCelsius(healthinfo.TemperatureSensor7))
            .AppendElement(3, "TemperatureSensor8", KelvinToValidCelsius(healthinfo.TemperatureSensor8))
            .AppendElement(3, "ThermalMgmtTemperature1TransitionCount", healthinfo.ThermalMgmtTemperature1TransitionCount, defaultValue: 0u)
            .AppendElement(3, "ThermalMgmtTemperature2TransitionCount", healthinfo.ThermalMgmtTemperature2TransitionCount, defaultValue: 0u)
            .AppendElement(3, "TotalTimeForThermalMgmtTemperature1", healthinfo.TotalTimeForThermalMgmtTemperature1, defaultValue: 0u)
            .AppendElement(3, "TotalTimeForThermalMgmtTemperature2", healthinfo.TotalTimeForThermalMgmtTemperature2, defaultValue: 0u)
            ;

        // Same pattern as in the filter-driver variant: five constant zeros followed by the
        // customized counters.
        if (customizedHealthinfo != null)
        {
            exportResult
            .AppendElement(3, "ReAssignedSectorCount", 0f)
            .AppendElement(3, "ProgramFailCountWorstCaseComponent", 0f)
            .AppendElement(3, "ProgramFailCountSSDTotal", 0f)
            .AppendElement(3, "EraseFailCountWorstCaseComponent", 0f)
            .AppendElement(3, "EraseFailCountSSDTotal", 0f)
            .AppendElement(3, "WearLevelingCount", customizedHealthinfo.WearLevelingCount, defaultValue: 0u)
            .AppendElement(3, "UsedReservedBlockCountWorstCaseComponent", customizedHealthinfo.UsedReservedBlockCountWorstCaseComponent, defaultValue: 0u)
            .AppendElement(3, "UsedReservedBlockCountSSDTotal", customizedHealthinfo.UsedReservedBlockCountSsdTotal, defaultValue: 0u)
            .AppendElement(3, "ReservedBlockCountSSDTotal", customizedHealthinfo.ReservedBlockCountSsdTotal, defaultValue: 0u);
        }
        // Closes the tag opened at 979. Together with the early returns, every path writes either
        // a balanced NVMe_Health block or nothing.
        exportResult
            .AppendElement(2, "NVMe_Health", exportStyle: Utils.ExportStyle.OnlyEndTag);

        return exportResult;
    }

    /// <summary>
    /// Writes shutdown and suspend counters, total suspend time and suspend duration bins. Unlike
    /// most parsers, it does not return early on a null or empty list, so the elements still appear
    /// with their defaults.
    /// </summary>
    public static string ParseSuspendAndShutdownAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<SuspendAndShutdownAnalysis>> infoList)
    {
        var exportResult = new StringBuilder();

        // A null list or an empty one both leave exportResultOne null. Every read below uses ?.
        // and a default value.
        var exportResultOne = infoList != null ? infoList.ElementAtOrDefault(0)?.Value : null;

        if (ParamTable.IsEnabled(DpsParams.PM_NUMS5EVENTS))
        {
            exportResult.AppendElement(1, "S5_Requests", exportResultOne?.ShutdownRequestsCounter, defaultValue: 0u);
        }
        if (ParamTable.IsEnabled(DpsParams.PM_NUMS3EVENTS))
        {
            exportResult.AppendElement(1, "S3_Requests", exportResultOne?.SuspendRequestsCounter, defaultValue: 0u);
        }
        if (ParamTable.IsEnabled(DpsParams.PM_TIMEINS3))
        {
            // TotalSuspendTime is converted to a TimeSpan and written as fractional minutes, so 90
            // seconds becomes 1.5.
            exportResult.AppendElement(1, "S3_mins", exportResultOne?.TotalSuspendTime?.ToTimeSpan().TotalMinutes, defaultValue: 0.0);
        }

        // Seven bins, from 0–30 minutes up to 960 minutes and more, all under one flag.
        if (ParamTable.IsEnabled(DpsParams.PM_S3BINS))
        {
            exportResult.AppendElement(1, "S3_Event_Bin_0_30_mins", exportResultOne?.SuspendEventBin0To30Mins, defaultValue: 0u)
                        .AppendElement(1, "S3_Event_Bin_30_60_mins", exportResultOne?.SuspendEventBin30To60Mins, defaultValue: 0u)
                        .AppendElement(1, "S3_Event_Bin_60_120_mins", exportResultOne?.SuspendEventBin60To120Mins, defaultValue: 0u)
                        .AppendElement(1, "S3_Event_Bin_120_240_mins", exportResultOne?.SuspendEventBin120To240Mins, defaultValue: 0u)
                        .AppendElement(1, "S3_Event_Bin_240_480_mins", exportResultOne?.SuspendEventBin240To480Mins, defaultValue: 0u)
                        .AppendElement(1, "S3_Event_Bin_480_960_mins", exportResultOne?.SuspendEventBin480To960Mins, defaultValue: 0u)
                        .AppendElement(1, "S3_Event_Bin_GT_960_mins", exportResultOne?.SuspendEventBinGreaterThanOrEqualTo960Mins, defaultValue: 0u);
        }

        return exportResult.ToString();
    }

    /// <summary>
    /// Writes one Thermistor section per analysis item, with a readable location name, optional
    /// temperature statistics and nine temperature bins.
    /// </summary>
    public static string ParseThermalAnalysis(TELNEVELRequestStruct args, List<StampedDatatypeItem<ThermalAnalysis>> infoList)
    {
        if (infoList?.Any() != true)
            return string.Empty;

        var exportResult = new StringBuilder();
        int index = 0;
        foreach (var item in infoList.Select(x => x.Value))
        {
            // The location enum is mapped to a fixed label by GetLocationString, and the section
            // is opened before the flagged fields.
            exportResult.AppendElement(1, "Thermistor", exportStyle: Utils.ExportStyle.OnlyStartTag)
                .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID)
                .AppendElement(2, "Index", $"{index++}")
                .AppendElement(2, "Location", GetLocationString(item.Location));

            // Temp is the latest sample. Peak, average, minimum and standard deviation come from
            // the same statistics object, each under its own flag.
            if (ParamTable.IsEnabled(DpsParams.THERM_TEMP))
            {
                exportResult.AppendElement(2, "Temp", item.TemperatureInCelsius.Latest);
            }
            if (ParamTable.IsEnabled(DpsParams.THERM_MAXTEMP))
            {
                exportResult.AppendElement(2, "Peak_Temp", item.TemperatureInCelsius.Maximum);
            }
            if (ParamTable.IsEnabled(DpsParams.THERM_AVGTEMP))
            {
                exportResult.AppendElement(2, "Avg_Temp", item.TemperatureInCelsius.Average);
            }
            if (ParamTable.IsEnabled(DpsParams.THERM_MINTEMP))
            {
                exportResult.AppendElement(2, "Min_Temp", item.TemperatureInCelsius.Minimum);
            }
            if (ParamTable.IsEnabled(DpsParams.THERM_STDDEVTEMP))
            {
                exportResult.AppendElement(2, "Std_Dev_Temp", item.TemperatureInCelsius.StandardDeviation);
            }
            if (ParamTable.IsEnabled(DpsParams.THERM_BINS))
            {
                exportResult.AppendElement(2, "Temp_0_30C_Pct", item.TemperatureInCelsiusLe30Percentage)
                        .AppendElement(2, "Temp_30_40C_Pct", item.TemperatureInCelsius30To40Percentage)
                        .AppendElement(2, "Temp_40_50C_Pct", item.TemperatureInCelsius40To50Percentage)
                        .AppendElement(2, "Temp_50_60C_Pct", item.TemperatureInCelsius50To60Percentage)
                        .AppendElement(2, "Temp_60_70C_Pct", item.TemperatureInCelsius60To70Percentage)
                        .AppendElement(2, "Temp_70_80C_Pct", item.TemperatureInCelsius70To80Percentage)
                        .AppendElement(2, "Temp_80_90C_Pct", item.TemperatureInCelsius80To90Percentage)
                        .AppendElement(2, "Temp_90_100C_Pct", item.TemperatureInCelsius90To100Percentage)
                        .AppendElement(2, "Temp_GT100C_Pct", item.TemperatureInCelsiusGt100Percentage);
            }
            // Always written, so each Thermistor start tag is closed whichever optional fields
            // were skipped.
            exportResult.AppendElement(1, "Thermistor", exportStyle: Utils.ExportStyle.OnlyEndTag);
        }

        return exportResult.ToString();
    }

    /// <summary>
    /// Maps each of the 14 named ThermalLocation values to a label ending in "Thermistor".
    /// </summary>
    private static string GetLocationString(ThermalLocation location)
    {
        switch (location)
        {
            case ThermalLocation.Cpu:
                return @"CPU Thermistor";
            case ThermalLocation.Video:
                return @"Video Thermistor";
            case ThermalLocation.Sodimm:
                return @"SODIMM Thermistor";
            case ThermalLocation.Other:
                return @"Other Thermistor";
            case ThermalLocation.Ambient:
                return @"Ambient Thermistor";
            case ThermalLocation.Hdd:
                return @"HDD Thermistor";
            case ThermalLocation.InternalCpu:
                return @"Internal CPU Thermistor";
            case ThermalLocation.Sodimm2:
                return @"SODIMM2 Thermistor";
            case ThermalLocation.Chipset:
                return @"Chipset Thermistor";
            case ThermalLocation.Unknown:
                return @"Unknown Thermistor";
            case ThermalLocation.Charger:
                return @"Charger Thermistor";
            case ThermalLocation.BackPanel:
                return @"BackPanel Thermistor";
            case ThermalLocation.Memory3:
                return @"Memory3 Thermistor";
            case ThermalLocation.Lte:
                return @"Lte Thermistor";
            // Any value outside the listed cases, such as an enum value added later, gets the
            // Undefined label instead of an exception.
            default:
                return @"Undefined Thermistor";
        }
    }

    /// <summary>
    /// Writes one crash section per distinct WER report, ordered by event time, with the time in
    /// two renderings and every non-empty bucket, bug-check and OS field.
    /// </summary>
    public static string ParseWERBsodEvent(TELNEVELRequestStruct args, IEnumerable<WERBsodAlert> infoList)
    {
        var exportResult = new StringBuilder();

        int index = 0;
        // DistinctBy keeps the first alert for each ReportId before sorting, so duplicate alerts
        // for one report give one section.
        foreach (var item in infoList.DistinctBy(x => x.WERBsodPeriodicData.ReportId).OrderBy(x => x.WERBsodPeriodicData.EventTime))
        {
            WERBsodEvent data = item.WERBsodPeriodicData;
            // The same event time is written twice, once after ToUniversalTime and once after
            // ToLocalTime, both in a quoted-literal pattern ending in the zzz offset. The optional
            // fields use neverExportEmpty.
            exportResult.AppendElement(1, "System_Crash_Info_WER_BSOD", exportStyle: Utils.ExportStyle.OnlyStartTag)
                .AppendElement(2, "HardwareInfoGUID", args.HardwareInfoGUID)
                .AppendElement(2, "Index", $"{index++}")
                .AppendElement(2, "EventLoggedTimeUTC", data.EventTime.ToDateTime().ToUniversalTime().ToString(@"yyyy'-'MM'-'dd'T'HH':'mm':'sszzz"))
                .AppendElement(2, "EventLoggedTimeLocal", data.EventTime.ToDateTime().ToLocalTime().ToString(@"yyyy'-'MM'-'dd'T'HH':'mm':'sszzz"))
                .AppendElement(2, "ReportId", data.ReportId)
                .AppendElement(2, "FaultBucket", data.FaultBucket, neverExportEmpty: true)
                .AppendElement(2, "BucketType", data.BucketType, neverExportEmpty: true)
                .AppendElement(2, "HashedBucket", data.HashedBucket, neverExportEmpty: true)
                .AppendElement(2, "BugCheckDescription", data.BugCheckDescription, neverExportEmpty: true)
                .AppendElement(2, "BugCheckCode", data.BugCheckCode, neverExportEmpty: true)
                .AppendElement(2, "BugCheckParameter1", data.BugCheckParam1, neverExportEmpty: true)
                .AppendElement(2, "BugCheckParameter2", data.BugCheckParam2, neverExportEmpty: true)
                .AppendElement(2, "BugCheckParameter3", data.BugCheckParam3, neverExportEmpty: true)
                .AppendElement(2, "BugCheckParameter4", data.BugCheckParam4, neverExportEmpty: true)
                .AppendElement(2, "OSVersion", data.OSVersion, neverExportEmpty: true)
                .AppendElement(2, "ServicePack", data.ServicePack, neverExportEmpty: true)
                .AppendElement(2, "Product", data.Product, neverExportEmpty: true)
                .AppendElement(1, "System_Crash_Info_WER_BSOD", exportStyle: Utils.ExportStyle.OnlyEndTag);
        }

        return exportResult.ToString();
    }

    /// <summary>
    /// Must be called before any collector-backed parser. A later call replaces the collector for
    /// every subsequent call, since the field is static.
    /// </summary>
    public static void SetSybeFenCollector(SybeFenCollector collector)
    {
        _collector = collector;
    }

    #endregion Public methods
}
