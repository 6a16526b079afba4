/*
 * Turns stamped alert items into XML fragment strings, each holding a single Alert element, in
 * three shapes: periodic-data alerts, single-summary alerts and two-summary alerts. Each public
 * Parse method looks up the alert's runtime type in AlertDataConfig.AllAlertDataTypes. For
 * periodic data it also uses a local tag table. It returns an empty string when any lookup fails,
 * and otherwise chains StringBuilder AppendElement calls with one indent level per nesting depth.
 * Periodic BSOD, WER BSOD and EPSA alerts share state through registry timestamps: the validity
 * check reads the last stored time and the detail writer overwrites it, so the check must run
 * first. Summary alerts add SummaryData blocks whose Instance comes from the item id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Torritix.DataVault.SybeFen;
using Torritix.DataVault.DataProfile;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Datatypes;
using static Torritix.DataVault.SybeFen.AlertDataConfig;
using static Torritix.DataVault.DataProfile.Utils;

namespace Torritix.DataVault.Analysis
{
    public static class AlertParser
    {
        
        /// <summary>
        /// Ties one periodic alert type to the text written in its RuleType element and to the name
        /// of the element that wraps its details.
        /// </summary>
        private record RuleTypeTagData(Type AlertType,string RuleTypeData,string ElementName);

        /// <summary>
        /// Looked up with FirstOrDefault on the exact runtime type, so a subclass finds no entry
        /// and only the first row for a type counts. Rows may share tags: both battery failure
        /// kinds use PeriodicDataBattery, and thermal trip and BIOS LED alerts both write RuleType
        /// PeriodicData inside a PeriodicDataBiosLog element.
        /// </summary>
        private static List<RuleTypeTagData> PeriodicDataRuleTypeTags = new()
        {
            new(typeof(BsodAlert), "PeriodicDataBSOD", "PeriodicDataBSOD"),
            new(typeof(BatterySoftFailureAlert), "PeriodicDataBattery", "PeriodicDataBattery"),
            new(typeof(BatteryPermanentFailureAlert), "PeriodicDataBattery", "PeriodicDataBattery"),
            new(typeof(CableStatusChangeAlert),"PeriodicDataCableStatus","PeriodicDataCableStatus"),
            new(typeof(ThermalTripAlert),"PeriodicData","PeriodicDataBiosLog"),
            new(typeof(BiosLedBiosLogAlert),"PeriodicData","PeriodicDataBiosLog"),
            new(typeof(EpsaScanFailureAlert),"PeriodicDataEPSA","PeriodicDataEPSA"),
            new(typeof(FreefallEventAlert),"PeriodicDataFreeFall","PeriodicDataFreeFall"),
            new(typeof(WERBsodAlert),"PeriodicDataWERBSOD","PeriodicDataWERBSOD"),
        };

        #region PeriodicData
        /// <summary>
        /// Builds the XML for a periodic-data alert. It returns an empty string when the value is
        /// null, when its type has no row in the tag table or in the config, when the config rule
        /// is neither PeriodicDataType nor NonSubscribePeriodicDataType, when the config has no
        /// xmlInfo, or when the timestamp check rejects it.
        /// </summary>
        public static string ParseCommonPeriodicDataAlert(StampedAlertDatatypeItem alertData, TELNEVELRequestStruct args = default)
        {
            var alertDataType = alertData?.Value?.GetType();
            if (alertDataType == null) return string.Empty;

            // Exact type equality, so the tag table must list each concrete alert type; an
            // unlisted type yields no XML even if the config knows it.
            var rule = PeriodicDataRuleTypeTags.FirstOrDefault(x => x.AlertType == alertDataType);


            if (rule    == null) return string.Empty;



            // A second, independent lookup: the config supplies the rule GUID, message and parse
            // rule, while the tag table row supplies the RuleType text and the wrapper element
            // name.
            AlertTypeParser? alertDataInfo = AlertDataConfig.AllAlertDataTypes.FirstOrDefault(x => x.type == alertDataType);
            if (alertDataInfo == null) return string.Empty;
            CheckRule alertDataParseRule = alertDataInfo.rule;
            if (alertDataParseRule != CheckRule.PeriodicDataType && alertDataParseRule != CheckRule.NonSubscribePeriodicDataType) return string.Empty;
            AlertXmlInfo? alertXmlInfo = alertDataInfo.xmlInfo;
            if (alertXmlInfo == null) return string.Empty;

            // Check last two timestamp
            // If multiple periodic data are sent, keep only the newest one but send all alert events
            if(!IsAlertDataValid(alertData)) return string.Empty;

            StringBuilder xmlStr = new StringBuilder();

            // Runs after IsAlertDataValid because AppendPeriodicDataDetail overwrites the stored
            // registry timestamp for BSOD, WER BSOD and EPSA alerts; swapping the order would
            // compare each alert with its own time. AlertId is a fresh braced upper-case GUID on
            // every call, so identical input never gives identical output. The wrapper's start and
            // end tags are written separately so the details land between them at level 3.
            _ = xmlStr
                .AppendElement(1, "Alert")
                .AppendElement(2, "AlertId", Guid.NewGuid().ToString("B").ToUpper() ?? "")
                .AppendElement(2, "RuleGuid", alertXmlInfo.guid.ToString("B").ToUpper())
                .AppendElement(2, "RuleType", rule.RuleTypeData)
                .AppendElement(2, "DateTime", alertData.Timestamp.LocalDateTime.ToString("yyyy-MM-ddTHH:mm:sszzz"))
                .AppendElement(2, "Message", alertXmlInfo.msg)
                .AppendElement(2,rule.ElementName, ExportStyle.OnlyStartTag)
                .AppendPeriodicDataDetail(3,alertData)
                .AppendElement(2,rule.ElementName, ExportStyle.OnlyEndTag)
                .AppendElement(1, "Alert", ExportStyle.OnlyEndTag);

            return xmlStr.ToString();
        }

        /// <summary>
        /// Only BSOD, WER BSOD and EPSA alerts are checked, each against its own registry value
        /// read through GetFileTimestampDataFromTELNEVELRegistry. EPSA uses the
        /// LastBiosLogAlertTimeStamp name, the same one the EPSA branch of AppendPeriodicDataDetail
        /// writes. Every other type passes, including thermal trip and BIOS LED alerts.
        /// </summary>
        private static bool IsAlertDataValid(StampedAlertDatatypeItem? alertData)
        {
            if (alertData == null) return false;
            if(alertData.Value is BsodAlert bsodAlert)
                return SybeFen.Utils.IsTimestampValid(bsodAlert.BsodPeriodicData.BugCheckTime,SybeFen.Utils.GetFileTimestampDataFromTELNEVELRegistry("LastBsodAlertTimeStamp"));
            if (alertData.Value is WERBsodAlert werBsodAlert)
                return SybeFen.Utils.IsTimestampValid(werBsodAlert.WERBsodPeriodicData.EventTime!, SybeFen.Utils.GetFileTimestampDataFromTELNEVELRegistry("LastWERBsodAlertTimeStamp"));
            if (alertData.Value is EpsaScanFailureAlert epsaScanFailureAlert)
                return SybeFen.Utils.IsTimestampValid(epsaScanFailureAlert.Timestamp!, SybeFen.Utils.GetFileTimestampDataFromTELNEVELRegistry("LastBiosLogAlertTimeStamp"));
            return true;
        }

        /// <summary>
        /// Writes the type-specific child elements for one periodic alert. For BSOD, WER BSOD and
        /// EPSA alerts it also records that alert's time in a registry QWord as a Windows FILETIME
        /// (100-nanosecond ticks since 1601 UTC), so that IsAlertDataValid can compare the next
        /// alert against it. A type with no branch adds nothing and returns the builder unchanged.
        /// </summary>
        private static StringBuilder AppendPeriodicDataDetail(this StringBuilder exportResult, int tabNumber, StampedAlertDatatypeItem alertData)
        {
            if(alertData.Value is BsodAlert bsodAlert)
            {
                var result = bsodAlert.BsodPeriodicData;
                // BugCheck_Time is converted to UTC and written without an offset, unlike the
                // alert's own DateTime element. The stack entries are placed between the dump file
                // name and the driver fields, so their position in the XML follows this chain.
                _ = exportResult.AppendElement(tabNumber, "BugCheck_Time", result.BugCheckTime.ToDateTime().ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"))
                    .AppendElement(tabNumber, "BugCheck_String", result.BugCheckString)
                    .AppendElement(tabNumber, "BugCheck_FileName", result.DumpFilePath)
                    .AppendBugCheckStack(result.BugCheckStack)
                    .AppendElement(tabNumber, "BugCheck_TopDriver_ServiceName", result.BugCheckTopDriverServiceName, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheck_TopDriver_FriendlyName", result.BugCheckTopDriverFriendlyName, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheck_TopDriver_Version", result.BugCheckTopDriverVersion, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheck_TopDriver_ImagePath", result.BugCheckTopDriverImagePath, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheck_ReportId", result.BugCheckReportID, ExportStyle.FullExport, null, true);

                // Stored only after all elements are appended; if an append throws, the previous
                // timestamp stays in the registry.
                SybeFen.Utils.SetRegistryValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Torritix Inc.\\DellDataVault\\", "LastBsodAlertTimeStamp", Microsoft.Win32.RegistryValueKind.QWord,result.BugCheckTime.ToDateTimeOffset().ToFileTime());
            }
            else if (alertData.Value is WERBsodAlert werBsodAlert)
            {
                var result = werBsodAlert.WERBsodPeriodicData;
                // The same event time is written twice, once converted to UTC and once to local
                // time, and both strings carry a zzz offset.
                _ = exportResult.AppendElement(tabNumber, "EventLoggedTimeUTC"      , result.EventTime.ToDateTime().ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz"))
                    .AppendElement(tabNumber, "EventLoggedTimeLocal"    , result.EventTime.ToDateTime().ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz"))
                    .AppendElement(tabNumber, "ReportId"                , result.ReportId)
                    .AppendElement(tabNumber, "FaultBucket"             , result.FaultBucket, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BucketType"              , result.BucketType, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "HashedBucket"            , result.HashedBucket, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheckDescription"     , result.BugCheckDescription, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheckCode"            , result.BugCheckCode, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheckParameter1"      , result.BugCheckParam1, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheckParameter2"      , result.BugCheckParam2, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheckParameter3"      , result.BugCheckParam3, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "BugCheckParameter4"      , result.BugCheckParam4, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "OSVersion"               , result.OSVersion, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "ServicePack"             , result.ServicePack, ExportStyle.FullExport, null, true)
                    .AppendElement(tabNumber, "Product"                 , result.Product, ExportStyle.FullExport, null, true);

                // Same registry pattern as the BSOD branch but under its own value name, so BSOD
                // and WER BSOD times are tracked separately.
                SybeFen.Utils.SetRegistryValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Torritix Inc.\\DellDataVault\\", "LastWERBsodAlertTimeStamp", Microsoft.Win32.RegistryValueKind.QWord, result.EventTime.ToDateTimeOffset().ToFileTime());
            }
            else if (alertData.Value is BatterySoftFailureAlert batterySoftFailureAlert)
            {
                // BatteryNum is fixed at 1 here. MACode is lowercase hex padded to at least four
                // digits with a 0x prefix: a code of 10 gives 0x000a, while a wider value such as
                // 0x12345 prints all its digits.
                _ = exportResult
                    .AppendElement(tabNumber, "BatteryNum", 1u)
                    .AppendElement(tabNumber, "MACode", $"0x{batterySoftFailureAlert.ManufacturerAccessCode:x4}")
                    .AppendElement(tabNumber, "ePPID", batterySoftFailureAlert.Eppid);
            }
            else if (alertData.Value is BatteryPermanentFailureAlert batteryPermanentFailureAlert)
            {
                // Same three elements as the soft-failure branch, filled from the
                // permanent-failure type's own fields.
                _ = exportResult
                    .AppendElement(tabNumber, "BatteryNum", 1u)
                    .AppendElement(tabNumber, "MACode", $"0x{batteryPermanentFailureAlert.ManufacturerAccessCode:x4}")
                    .AppendElement(tabNumber, "ePPID", batteryPermanentFailureAlert.Eppid);
            }
            else if (alertData.Value is CableStatusChangeAlert cableStatusChangeAlert)
            {
                // The name, current state and previous state are each turned into report text by
                // GetReportString.
                _ = exportResult
                    .AppendElement(tabNumber, "CableName", cableStatusChangeAlert.Name.GetReportString())
                    .AppendElement(tabNumber, "CableStatus", cableStatusChangeAlert.CurrentState.GetReportString())
                    .AppendElement(tabNumber, "OldCableStatus", cableStatusChangeAlert.PreviousState.GetReportString());
            }
            else if (alertData.Value is ThermalTripAlert thermalTripAlert)
            {
                // Fixed EventSource and EventType values come first; EventCode and EventDescr
                // follow only when the code is a key of ThermalDict.
                exportResult
                    .AppendElement(3, "EventSource", "0x2")
                    .AppendElement(3, "EventType", "0x1")
                    .AppendEventCodeAndDescr((uint)thermalTripAlert.EventCode);
            }
            else if (alertData.Value is BiosLedBiosLogAlert biosLedBiosLogAlert)
            {
                // EventCode is upper-case hex with no padding, so 255 becomes 0xFF. The
                // description comes from the data's attributes, not from a table.
                var result = biosLedBiosLogAlert.BiosLedBiosLogPeriodicData;
                _ = exportResult
                    .AppendElement(3, "EventSource", "0x2")
                    .AppendElement(3, "EventType", "0xF")
                    .AppendElement(3, "EventCode", $"0x{((uint)result.EventCode):X}")
                    .AppendElement(3, "EventDescr", result.Attributes.Description);
            }
            else if (alertData.Value is EpsaScanFailureAlert epsaScanFailureAlert)
            {
                // Classifies the diagnostic version by range, checked in the listed order; gaps
                // such as 0x1000–0x11FF or 0x5000–0x98FF fall to Unknown. For example, 0x0310
                // gives " MpMemory". Each label starts with a space because it is concatenated
                // directly after "Fail".
                var DiagType = epsaScanFailureAlert.DiagnosticVersion switch
                {
                    >= 0x0300 and < 0x1000 => " MpMemory",
                    >= 0x1200 and < 0x3000 => " TorritixDiag",
                    >= 0x9900 and <= 0x9999 => " Unreleased",
                    >= 0x3000 and < 0x5000 => " PSA",
                    _ => " Unknown"
                };
                // Splits ErrorCode into its upper and lower 16 bits, each as four upper-case hex
                // digits: 0x00020005 gives Error 0002:0005. With version 0x0310 the text reads
                // "Fail MpMemory V0310 Error 0002:0005. Validate Code : ", followed by the
                // validation code, a space and the description.
                string epsaText =
                    "Fail" + DiagType + " V" + $"{epsaScanFailureAlert.DiagnosticVersion:X04}" +
                    $" Error {(epsaScanFailureAlert.ErrorCode >> 16):X04}" + ":" + $"{(epsaScanFailureAlert.ErrorCode & 0xFFFF):X04}" +
                    "." + " Validate Code : " + epsaScanFailureAlert.ValidationCode + " " + epsaScanFailureAlert.Description;
                // Time is local time with no offset. ErrorCode repeats the same high:low split
                // used inside the Descr text.
                _ = exportResult
                    .AppendElement(3, "Time", epsaScanFailureAlert.Timestamp.ToDateTimeOffset().LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ss"))
                    .AppendElement(3, "Descr", epsaText)
                    .AppendElement(3, "ErrorCode", $"{(epsaScanFailureAlert.ErrorCode >> 16):X4}"+":"+$"{((epsaScanFailureAlert.ErrorCode & 0xFFFF)):X4}" )
                    .AppendElement(3, "ValidationCode", epsaScanFailureAlert.ValidationCode);

                // Uses the value name that IsAlertDataValid reads for EPSA alerts, so the stored
                // time advances only once a report has been built.
                SybeFen.Utils.SetRegistryValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Torritix Inc.\\DellDataVault\\", "LastBiosLogAlertTimeStamp", Microsoft.Win32.RegistryValueKind.QWord, epsaScanFailureAlert.Timestamp.ToDateTimeOffset().ToFileTime());
            }
            else if (alertData.Value is FreefallEventAlert freefallEventAlert)
            {
                // Start is written as a decimal FILETIME count in UTC rather than as a date
                // string.
                _ = exportResult
                    .AppendElement(3, "Start_FileTimestamp", $"{freefallEventAlert.Start.ToDateTime().ToFileTimeUtc()}" );
            }

            return exportResult;
        }

        /// <summary>
        /// Appends one element per stack entry, named with a one-based index: a three-entry stack
        /// gives BugCheck_Stack1 to BugCheck_Stack3, and an empty stack adds nothing. Each entry
        /// passes through HTMLFixer first. The indent is fixed at 3, matching where
        /// AppendPeriodicDataDetail places BSOD details.
        /// </summary>
        public static StringBuilder AppendBugCheckStack(this StringBuilder result, RepeatedField<string> bugCheckStack)
        {
            foreach (int i in Enumerable.Range(0, bugCheckStack.Count))
            {
                _ = result.AppendElement(3, $"BugCheck_Stack{i+1}", bugCheckStack.ElementAtOrDefault(i)?.HTMLFixer(), ExportStyle.FullExport, null, true);
            }
            return result;
        }
        #endregion

        #region ThermalTrip
        /// <summary>
        /// Each key is a single bit and lookups need an exact match, so a code with two bits set,
        /// such as 0x3, finds no entry.
        /// </summary>
        private static readonly IReadOnlyDictionary<uint, string> ThermalDict = new Dictionary<uint, string>()
        {
            {0x00000001,	@"Fan 1 stopped" },
            {0x00000002,	@"Critical temperature shutdown" },
            {0x00000004,	@"Fan 2 stopped" },
            {0x00000008,	@"System board thermal trip" },
            {0x00000010,	@"Open circuit to remote diode" },
            {0x00000020,	@"Thermal sensor is stuck or not responding" },
            {0x00000040,	@"Cannot access thermal sensor" },
            {0x00000080,	@"CPU thermal trip" }
        };

        /// <summary>
        /// Writes EventCode and EventDescr only for codes found in ThermalDict; for 0x80 it writes
        /// 0x80 and "Thermal CPU thermal trip". An unknown code leaves the builder as it was, so
        /// the thermal alert then carries only EventSource and EventType.
        /// </summary>
        public static StringBuilder AppendEventCodeAndDescr(this StringBuilder result, uint eventCode)
        {
            if (ThermalDict.TryGetValue(eventCode, out string? descr))
            {
                _ = result.AppendElement(3, "EventCode", $"0x{eventCode:X}", ExportStyle.FullExport)
                    .AppendElement(3, "EventDescr", $"Thermal {descr}");
            }

            return result;
        }
        #endregion

        #region SingleSummaryAlert
        /// <summary>
        /// Builds a SingleSummary alert for the config entry whose runtime type and rule GUID both
        /// match, so one alert type can map to several rules that the caller tells apart by GUID.
        /// Returns an empty string for a null value or when no entry matches.
        /// </summary>
        public static string ParseCommonSingleSummaryAlert(StampedAlertDatatypeItem alertData, Guid guid, TELNEVELRequestStruct args = default)
        {
            var alertDataType = alertData?.Value?.GetType();
            if (alertDataType == null) return string.Empty;
            AlertXmlInfo? alertXmlInfo = AlertDataConfig.AllAlertDataTypes.FirstOrDefault(x => x.type == alertDataType && x.xmlInfo.guid == guid)?.xmlInfo;
            if (alertXmlInfo == null) return string.Empty;

            StringBuilder xmlStr = new StringBuilder();

            // args.HardwareInfoGUID must parse as a GUID; Guid.Parse throws on null or malformed
            // text, and the exception leaves this method. Here that GUID is written upper-cased in
            // its default hyphenated form without braces, while the rule and alert ids use the
            // braced form.
            _ = xmlStr
                .AppendElement(1, "Alert")
                .AppendElement(2, "AlertId", Guid.NewGuid().ToString("B").ToUpper() ?? "")
                .AppendElement(2, "RuleGuid", alertXmlInfo.guid.ToString("B").ToUpper())
                .AppendElement(2, "RuleType", "SingleSummary")
                .AppendElement(2, "DateTime", (alertData.Timestamp.LocalDateTime.ToString("yyyy-MM-ddTHH:mm:sszzz")))
                .AppendElement(2, "Message", alertXmlInfo.msg)
                .AppendElement(2, "SingleSummary", ExportStyle.OnlyStartTag)
                .AppendElement(3, "HardwareInfoGuid", Guid.Parse(args.HardwareInfoGUID).ToString()?.ToUpper() ?? "")
                .AppendSummaryDataByAlert(3, alertData)
                .AppendElement(2, "SingleSummary", ExportStyle.OnlyEndTag)
                .AppendElement(1, "Alert", ExportStyle.OnlyEndTag);

            return xmlStr.ToString();
        }
        #endregion

        #region TwoSummariesAlert
        /// <summary>
        /// Hardware info GUID from the previous report. While it is Guid.Empty,
        /// ParseCommonTwoSummariesAlert logs an error and produces nothing. It is public and
        /// static, so every caller in the process shares it.
        /// </summary>
        public static Guid PreviousHardwareInfoGUID = Guid.Empty;
        
        /// <summary>
        /// Builds a TwoSummaries alert that names both the current and the previous hardware info
        /// GUID, each braced and upper-cased. The previous-GUID check runs before any lookup, so
        /// with no previous report even an alert with no config match logs the error.
        /// </summary>
        public static string ParseCommonTwoSummariesAlert(StampedAlertDatatypeItem alertData, Guid guid, TELNEVELRequestStruct args = default)
        {
            if (PreviousHardwareInfoGUID == Guid.Empty)
            {
                DataProfileExport.Log.Error("ParseCommonTwoSummariesAlert: The previous HardwareInfoGUID was empty, this is the first report in the system.");
                return string.Empty;
            }
            
            var alertDataType = alertData?.Value?.GetType();
            if (alertDataType == null) return string.Empty;
            AlertXmlInfo? alertXmlInfo = AlertDataConfig.AllAlertDataTypes.FirstOrDefault(x => x.type == alertDataType && x.xmlInfo.guid == guid)?.xmlInfo;
            if (alertXmlInfo == null) return string.Empty;

            StringBuilder xmlStr = new StringBuilder();

            // Same Alert envelope as the single-summary form, apart from RuleType, the wrapper
            // element and the added Prev_HardwareInfoGuid. Guid.Parse on args throws for malformed
            // text here as well.
            _ = xmlStr
               .AppendElement(1, "Alert")
               .AppendElement(2, "AlertId", Guid.NewGuid().ToString("B").ToUpper() ?? "")
               .AppendElement(2, "RuleGuid", alertXmlInfo.guid.ToString("B").ToUpper())
               .AppendElement(2, "RuleType", "TwoSummaries")
               .AppendElement(2, "DateTime", (alertData.Timestamp.LocalDateTime).ToString("yyyy-MM-ddTHH:mm:sszzz"))
               .AppendElement(2, "Message", alertXmlInfo.msg)
               .AppendElement(2, "TwoSummaries", ExportStyle.OnlyStartTag)
               .AppendElement(3, "HardwareInfoGuid", Guid.Parse(args.HardwareInfoGUID).ToString("B").ToUpper() ?? "")
               .AppendElement(3, "Prev_HardwareInfoGuid", PreviousHardwareInfoGUID.ToString("B").ToUpper() ?? "")
               .AppendSummaryDataByAlert(3,alertData)
               .AppendElement(2, "TwoSummaries", ExportStyle.OnlyEndTag)
               .AppendElement(1, "Alert", ExportStyle.OnlyEndTag);

            return xmlStr.ToString();
        }
        #endregion
       
        #region AlertTypes

        /// <summary>
        /// Device segment of the summary path built in AppendCommonSummaryData, for example Smart
        /// in /DCSA_Summary_Log/Hardware_Info/Smart/ePPID.
        /// </summary>
        private const string BatteryDeviceName = "Battery";
        private const string SmartDeviceName = "Smart";
        private const string DesktopFanName = "DTFan";
        private const string DiskDeviceName = "Disk";

        /// <summary>
        /// Last segment of that path, naming the summary field whose value is written in Data.
        /// </summary>
        private const string EppidElement = "ePPID";
        private const string ModelElement = "Model";
        private const string IndexElement = "Index";
        private const string LocationElement = "Location";

        #endregion AlertTypes

        #region SummaryData

        /// <summary>
        /// Picks the fields to report for each summary alert type and writes one SummaryData block
        /// per field. Three types pass true as the last argument and so add a Src of SummaryOld:
        /// the large capacity drop, the increased reallocated sector count and the increased
        /// free-fall alerts. The reserved block count alert writes three blocks: ePPID, Model and
        /// Index. A type with no branch adds no SummaryData blocks.
        /// </summary>
        private static StringBuilder AppendSummaryDataByAlert(this StringBuilder exportResult, int tabNumber, StampedAlertDatatypeItem alertData)
        {
            // Computed once for every type. Types not handled in GetInstanceByAlertDataOrDefault
            // get 0, such as the desktop fan and wear-leveling alerts, so the fan's Index is
            // written as "0".
            var instanceData = GetInstanceByAlertDataOrDefault(alertData);
            if (alertData.Value is BatteryLargeDropCapacityAlert)
                exportResult
                    .AppendCommonSummaryData(tabNumber, BatteryDeviceName, EppidElement, instanceData, 
                        ((BatteryLargeDropCapacityAlert)alertData.Value).EPPID, true);
            else if (alertData.Value is StorageReallocatedSectorCountIncreasedAlert)
                exportResult
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                        ((StorageReallocatedSectorCountIncreasedAlert)alertData.Value).Eppid, true);
            else if (alertData.Value is StorageIncreasedFreeFallAlert)
                exportResult
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                        ((StorageIncreasedFreeFallAlert)alertData.Value).Eppid, true);
            else if (alertData.Value is BatteryLowRemainingCapacityAlert)
                exportResult
                    .AppendCommonSummaryData(tabNumber, BatteryDeviceName, EppidElement, instanceData,
                         ((BatteryLowRemainingCapacityAlert)alertData.Value).EPPID);
            else if (alertData.Value is StorageReallocatedSectorCountTooHighAlert)
                exportResult
                .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                    ((StorageReallocatedSectorCountTooHighAlert)alertData.Value).Eppid);
            else if (alertData.Value is StorageHighTemperatureAlert)
                exportResult
                .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                    ((StorageHighTemperatureAlert)alertData.Value).Eppid);
            else if (alertData.Value is StorageReallocatedSectorCountCrossThresholdAlert)
                exportResult
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                        ((StorageReallocatedSectorCountCrossThresholdAlert)alertData.Value).Eppid);
            else if (alertData.Value is StorageRawReadErrorRateCrossThresholdAlert)
                exportResult
                .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                    ((StorageRawReadErrorRateCrossThresholdAlert)alertData.Value).Eppid);
            else if (alertData.Value is StorageSpinUpTimeCrossThresholdAlert)
                exportResult
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                        ((StorageSpinUpTimeCrossThresholdAlert)alertData.Value).Eppid);
            else if (alertData.Value is StorageHighReservedBlockCountsAlert)
                exportResult
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                        ((StorageHighReservedBlockCountsAlert)alertData.Value).Eppid)
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, ModelElement, instanceData,
                        ((StorageHighReservedBlockCountsAlert)alertData.Value).ModelName)
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, IndexElement, instanceData,
                        instanceData.ToString());
            else if (alertData.Value is DesktopFanFailureAlert)
                exportResult
                    .AppendCommonSummaryData(tabNumber, DesktopFanName, IndexElement, instanceData,
                        instanceData.ToString())
                    .AppendCommonSummaryData(tabNumber, DesktopFanName, LocationElement, instanceData,
                        ((DesktopFanFailureAlert)alertData.Value).Name);
            else if (alertData.Value is StorageHighWearLevelingCountAlert)
            {
                // Writes ePPID and Model blocks; each one is skipped on its own when its value is
                // null or empty.
                exportResult
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                        ((StorageHighWearLevelingCountAlert)alertData.Value).Eppid)
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, ModelElement, instanceData,
                        ((StorageHighWearLevelingCountAlert)alertData.Value).ModelName);
            }
            else if (alertData.Value is StorageHighProgramEraseCycleCountAlert)
            {
                exportResult
                    .AppendCommonSummaryData(tabNumber, SmartDeviceName, EppidElement, instanceData,
                        ((StorageHighProgramEraseCycleCountAlert)alertData.Value).Eppid);
            }
            else if (alertData.Value is StorageHighReadActivityAlert)
            {
                // Read and write activity alerts report under the Disk device name rather than
                // Smart.
                exportResult
                    .AppendCommonSummaryData(tabNumber, DiskDeviceName, EppidElement, instanceData,
                        ((StorageHighReadActivityAlert)alertData.Value).Eppid);
            }
            else if (alertData.Value is StorageHighWriteActivityAlert)
            {
                exportResult
                    .AppendCommonSummaryData(tabNumber, DiskDeviceName, EppidElement, instanceData,
                        ((StorageHighWriteActivityAlert)alertData.Value).Eppid);
            }

            return exportResult;
        }

        /// <summary>
        /// Writes one SummaryData block, or nothing when data is null or empty. For device Smart,
        /// element ePPID, instance 1 and data X it writes Path
        /// /DCSA_Summary_Log/Hardware_Info/Smart/ePPID, Instance 1 and Data X, one level deeper
        /// than the SummaryData tags. When isTwoSummaries is true, a Src of SummaryOld comes first.
        /// </summary>
        private static StringBuilder AppendCommonSummaryData(this StringBuilder exportResult, int tabNumber,
            string deviceName, string elementName, uint instance, string data, bool isTwoSummaries = false)
        {

            // Checking before the start tag keeps the open and close tags paired, because a
            // skipped block writes neither of them.
            if (string.IsNullOrEmpty(data)) return exportResult;
            
            _ = exportResult
                .AppendElement(tabNumber, "SummaryData", ExportStyle.OnlyStartTag);

            if (isTwoSummaries)
            {
                _ = exportResult
                    .AppendElement(tabNumber + 1, "Src", "SummaryOld", ExportStyle.FullExport);
            }

            _ = exportResult
                .AppendElement(tabNumber + 1, "Path",
                    "/DCSA_Summary_Log/Hardware_Info/" + deviceName + "/" + elementName,
                    ExportStyle.FullExport)
                .AppendElement(tabNumber + 1, "Instance", instance)
                .AppendElement(tabNumber + 1, "Data", data, ExportStyle.FullExport)
                .AppendElement(tabNumber, "SummaryData", ExportStyle.OnlyEndTag);

            return exportResult;
        }

        /// <summary>
        /// Finds the device index for an alert. Disk alerts take whatever GetDiskNumberByItemID
        /// writes to its out argument, and that call's return value is discarded. Battery alerts
        /// map item numbers 1 and 2 to 0 and 1. Every other type gets 0.
        /// </summary>
        private static uint GetInstanceByAlertDataOrDefault(StampedAlertDatatypeItem alertData)
        {
            uint instance = 0;
            if (alertData.Value is StorageReallocatedSectorCountTooHighAlert or StorageHighTemperatureAlert
                or StorageReallocatedSectorCountCrossThresholdAlert
                or StorageRawReadErrorRateCrossThresholdAlert or StorageSpinUpTimeCrossThresholdAlert or StorageHighReservedBlockCountsAlert)
            {
                alertData.ItemId.GetDiskNumberByItemID(out instance);
            }
            else if (alertData.Value is BatteryLargeDropCapacityAlert or BatteryLowRemainingCapacityAlert)
            {
                alertData.ItemId.GetBatteryNumberByItemID(out instance);
                // Converts a one-based battery number to zero-based, so 2 becomes 1.
                if (instance is >= 1 and <= 2)
                    return (instance - 1);
                
                DataProfileExport.Log.Error($"GetInstanceByAlertDataOrDefault: Battery index value {instance} is out of range.");
                // Out-of-range numbers, including 0, return uint.MaxValue (4294967295). That value
                // is then written as the Instance text; the block is not dropped.
                return uint.MaxValue;
            }

            return instance;
        }

        #endregion

    }
}
