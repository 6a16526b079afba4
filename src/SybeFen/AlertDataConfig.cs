using System;
using System.Collections.Generic;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Metadata.Interfaces;

namespace Torritix.DataVault.SybeFen
{
    /// <summary>
    /// Shared registry defining all alert types, rules, and XML metadata.
    /// </summary>
    public static class AlertDataConfig
    {
        /// <summary>
        /// Defines how each alert is evaluated in AlertManager.
        /// </summary>
        public enum CheckRule
        {
            /// <summary>
            /// Evaluated when new periodic data arrives. 
            /// [Subscribed]
            /// Note: PeriodicDatatype is designed for data that occurs AT MOST ONCE every 24 hours. 
            /// Used when ClientCheckFrequency is driven by periodic collector data.
            /// </summary>
            PeriodicDataType = 1,

            /// <summary>
            /// Evaluated after each 24-hour summary generation. 
            /// [Subscribed]
            /// </summary>
            SingleSummaryType,

            /// <summary>
            /// Requires both the latest and previous 24-hour summaries. 
            /// [Subscribed]
            /// </summary>
            TwoSummariesType,

            /// <summary>
            /// Evaluated when new periodic data arrives for hooked periodic datatypes which are NOT a subscription model. 
            /// [NotSubscribed]
            /// Note: PeriodicDatatype is designed for data that occurs AT MOST ONCE every 24 hours. 
            /// Used when AlertManager will trigger off a subcribed EventCollector data and use this NonSubscribePeriodicDataType alert to be created.
            /// </summary>
            NonSubscribePeriodicDataType
        }

        /// <summary>
        /// Describes the localized XML knowledge content associated with an alert.
        /// Each instance stores the unique alert GUID and its user-facing message resource key.
        /// </summary>
        public record AlertXmlInfo(Guid guid, string msg)
        {
            public AlertXmlInfo(string guid, string msg) : this(new Guid(guid), msg)
            {               
            }
        }

        /// <summary>
        /// Defines how AlertManager should process a given alert type.
        /// Each instance specifies:
        /// - The evaluation rule (periodic vs. summary based)
        /// - The alert's .NET type
        /// - Its XML metadata (GUID + message key)
        /// - Optional parameter object for summary-based alerts (e.g., thresholds)
        /// </summary>
        public record AlertTypeParser(CheckRule rule, Type type, AlertXmlInfo xmlInfo, IAlertParameters? param=null);

        /// <summary>
        /// The authoritative list of all alert types, their rules, XML GUIDs, and parameter models.
        /// AlertManager can dynamically enable/disable alerts by switching rule or parameter values.
        /// </summary>
        public static List<AlertTypeParser> AllAlertDataTypes = new()
        {
            // Create subscribed alerts using AlertEventMonitor which then comes into AlertsManager.

            // AlertEventMonitor: webcam_data, dimm_data, cable_status_change
            // ResiliencyEventMonitor: bsod_data, battery_data, temperature_data
            #region Subscribed PeriodicDataType Alerts 
            new AlertTypeParser(CheckRule.PeriodicDataType, typeof(BsodAlert), new AlertXmlInfo("5B811466-32B7-438F-A153-129257C58370", "Kernel crash was detected.")),
            new AlertTypeParser(CheckRule.PeriodicDataType, typeof(BatterySoftFailureAlert), new AlertXmlInfo("B497E10C-F071-4E13-8012-25562B8C96DB", "Battery soft failures were detected.")),
            new AlertTypeParser(CheckRule.PeriodicDataType, typeof(BatteryPermanentFailureAlert), new AlertXmlInfo("F5582FF5-B18F-4851-B0E8-4E1E9011A29B", "Battery permanent failures were detected.")),
            new AlertTypeParser(CheckRule.PeriodicDataType, typeof(ThermalTripAlert), new AlertXmlInfo("D1BFC6AA-08E0-4DB9-B7EB-21384CD22F00", "Thermal Fan related BIOS logs.")),
            new AlertTypeParser(CheckRule.PeriodicDataType, typeof(BiosLedBiosLogAlert), new AlertXmlInfo("1934928B-EACF-4FEC-9B7C-4E12669915EB", "BIOS LED code detected.")),
            new AlertTypeParser(CheckRule.PeriodicDataType, typeof(EpsaScanFailureAlert), new AlertXmlInfo("AB118D05-6C16-4492-99C4-9F47F9DFF6C9", "EPSA Scan Failure")),
            new AlertTypeParser(CheckRule.PeriodicDataType, typeof(FreefallEventAlert), new AlertXmlInfo("5CA7BED7-F7F3-44C2-8D63-C9B3ED43EB87", "Free fall incident were detected.")),
            new AlertTypeParser(CheckRule.PeriodicDataType, typeof(WERBsodAlert), new AlertXmlInfo("D5D1E04C-65C8-452A-82FF-987E8C7C7C3E", "Windows Error Reporting (WER) 1001 BlueScreen (BSOD) event related to a system kernel crash was detected.")),
            #endregion Subscribed PeriodicDataType Alerts

            // Create NOT subscribed alerts using AlertEventMonitor which then comes into AlertsManager.

            // Use NonSubscribePeriodicDataType to tie to AlertEventMonitor dime_data. 
            #region NotSubscribed PeriodicDataType Alerts
            new AlertTypeParser(CheckRule.NonSubscribePeriodicDataType, typeof(CableStatusChangeAlert), new AlertXmlInfo("C3E8FCD0-E783-4819-A4BE-F3590066FC77", "Cable status change detected.")),
            #endregion NotSubscribed PeriodicDataType Alerts

            // Subscribed to storage_performance_summary periodic summary data for these alerts.
            #region storage_performance_summary data type alerts
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(StorageReallocatedSectorCountIncreasedAlert), 
                new AlertXmlInfo("E46822A6-5852-4248-9704-EBC18D24748F", "Reallocated sector count has increased."),
                new ReallocatedSectorCountIncreasedAlertParameters(150, 5000)),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageReallocatedSectorCountTooHighAlert), new AlertXmlInfo("3DA14BBF-F9FB-4535-B211-718EBFA5F273", "Reallocated sector count is high.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(BatteryLargeDropCapacityAlert), new AlertXmlInfo("3DED4CB3-B78B-4D9A-8085-F80A9DC94968", "Large drop in battery capacity detected.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(CpuHighActivityAlert), new AlertXmlInfo("E4E298FA-274D-4D24-82B9-D060240D9BEC", "High CPU Activity detected.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageHighReadActivityAlert), new AlertXmlInfo("8E7ED763-D652-4121-B3E5-DB23E7E3783A", "High Disk Read Activity detected.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageHighWriteActivityAlert), new AlertXmlInfo("0C452304-EA9C-4EA0-989F-3E00EEFEF850", "High Disk Write Activity detected.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(HighForcedShutDownAlert), new AlertXmlInfo("9CACF92A-2EAE-4ADF-86D9-34700C2F464C", "High forced shutdowns detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(StorageIncreasedFreeFallAlert), new AlertXmlInfo("CBE4128D-92D6-4C35-983F-158136DDF0A5", "Increase in HDD free fall events.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(PagingHighActivityAlert), new AlertXmlInfo("669CE796-99A3-4A24-ABF9-3444104F1F89", "High paging activity was detected.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(BatteryLowRemainingCapacityAlert), new AlertXmlInfo("3A2ED213-014E-48AE-8C34-D1B8F4E6E834", "Remaining Battery Capacity is low.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageHighTemperatureAlert), new AlertXmlInfo("9D96BBC0-8EFF-4D51-AC4E-84B62E7E07E8", "High hard disk temperatures detected.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(CpuHighTemperatureAlert), new AlertXmlInfo("1AEF28E9-9018-4869-839E-5BBC24847A5F", "High CPU/MB temperatures detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(SystemModelChangeAlert), new AlertXmlInfo("59D16AB7-C8F9-4E61-BF85-86DC04A328C3", "System Model name change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(BiosVersionChangeAlert), new AlertXmlInfo("9E9E56E4-B9F0-4C95-B53F-A7A64EBA1F68", "BIOS version change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(OperatingSystemChangeAlert), new AlertXmlInfo("A5F9FB3C-9121-4D7F-B446-7F0B6F5C9A6F", "Operating system change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(MotherboardChangeAlert), new AlertXmlInfo("807C3B89-AFC9-4A67-BDA6-B833D758BFC4", "Motherboard change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(StorageDiskChangeDetectAlert), new AlertXmlInfo("5AE18D33-1C10-4E6E-997A-CFF7643ED220", "Disk change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(LanMacChangeAlert), new AlertXmlInfo("BA4900CA-EEB4-4268-8199-6713AEB3BC19", "LAN Adapter MAC change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(WlanMacChangeAlert), new AlertXmlInfo("4777E2BC-2045-4564-A50E-7C7E579A7CFC", "WLAN Adapter MAC change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(WwanDeviceChangeAlert), new AlertXmlInfo("BD996575-D88C-4162-A791-7D94F9DFB018", "WWAN Device change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(BatteryModuleChangeAlert), new AlertXmlInfo("CD2C6AFD-DCDA-432F-9D35-D9DD3193447B", "Battery name change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(MemorySizeChangeAlert), new AlertXmlInfo("D4784622-669C-4BF9-8B6D-DD2985597D5E", "Memory change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(MemoryDimmChangeAlert), new AlertXmlInfo("71A5083E-DC91-460C-9568-78CB755731AE", "DIMM change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(BluetoothMacChangeAlert), new AlertXmlInfo("AEE47C87-E4F7-456C-A336-BD909DEB8D78", "Bluetooth adapter address change detected.")),
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(BatterySerialNumberChangeAlert), new AlertXmlInfo("A9788374-B002-4106-802E-C9588E1BEDB0", "Battery Serial Number change detected.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageReallocatedSectorCountCrossThresholdAlert), new AlertXmlInfo("BC5B6CC0-43BD-4948-B023-0C45EBAA9037", "Reallocated sector count has crossed threshold.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageRawReadErrorRateCrossThresholdAlert), new AlertXmlInfo("C1EA1B53-E531-4AE7-8ED8-E346A9EF19F8", "Raw read error rate has crossed threshold.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageSpinUpTimeCrossThresholdAlert), new AlertXmlInfo("594199E7-DACC-4328-A9ED-5B5F7889F22C", "Spin up time has crossed threshold.")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(DesktopFanFailureAlert), new AlertXmlInfo("785E1EA3-6728-436D-A440-AE3DEE318231", "Fan Failure Detected")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageHighReservedBlockCountsAlert), new AlertXmlInfo("3CDB711B-9236-4A3E-8DD2-CCB8FD76A2B2", "High Number of Reserved Block Counts")),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageHighWearLevelingCountAlert), new AlertXmlInfo("9A0D7E42-BAD8-49BA-B4D4-8E8F8FF2F277", "High Wear Leveling Count Reported"),
                    new HighWearLevelingCountAlertParameters(2700, 5000, ["SM841", "PM810", "PM830", "CM851"])),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageHighWearLevelingCountAlert), new AlertXmlInfo("2BFB734A-80AF-4E12-82C7-112F23218E83", "High Wear Leveling Count Reported"),
                    new HighWearLevelingCountAlertParameters(1080, 5000, ["PM841", "PM851", "PM871"])),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageHighProgramEraseCycleCountAlert), new AlertXmlInfo("F6F2A81D-3D35-48F0-AC3E-A9DEA8DDF408", "Percentage Program Erase cycle remaining below threshold")),

            // These 3 storage_performance_summary alerts will conflict with active_user data summaries using the same guids.
            // Either coordinate which individual storage_performance_summary alerts to enable and disable to avoid the conflict.
            // Or coordinate to enable and disable all active_user data summary using the same XML knowledgebase articles.
            new AlertTypeParser(CheckRule.TwoSummariesType, typeof(StorageReallocatedSectorCountIncreasedAlert),
                new AlertXmlInfo("7BF18883-AAA7-4622-BA65-6F6D7A74C3B0", "Reallocated sector count has increased."),
                new ReallocatedSectorCountIncreasedAlertParameters(120, 4950)),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageReallocatedSectorCountTooHighAlert), new AlertXmlInfo("93962FD9-A880-4713-B733-76096320F691", "Reallocated sector count is too high."),
                new ReallocatedSectorCountTooHighAlertParameters(1450, 4950)),
            new AlertTypeParser(CheckRule.SingleSummaryType, typeof(StorageReallocatedSectorCountCrossThresholdAlert), new AlertXmlInfo("98C0200F-E7F0-4C24-9060-DA25FAC9EE7A", "Reallocated Sector Count SMART threshold exceeded"),
                new ReallocatedSectorCountCrossThresholdAlertParameters(7))            
            #endregion storage_performance_summary data type alerts
        };
    }
}
