/*
 * Builds summary-type alert XML for a request window and gives callers direct access to stored
 * analysis and alert data. CheckSummaryResult walks each configured single- or two-summary alert
 * type and calls GetAlertDataBy for it. GetAlertDataBy runs the default or custom alert through
 * the SDK and parses only the first returned item with GetSummaryDataAlertContent.
 * CheckSummaryResult then wraps the combined text once and exports it as one file. The last
 * hardware info GUID is loaded into AlertParser before parsing, and the request's GUID is stored
 * afterwards. Each SDK call follows the same lock, status check and re-registration steps as the
 * other parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.DataVault.Analysis;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.Utilities.Extensions;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using LoggingExtensions;

namespace Torritix.DataVault.SybeFen
{
    public partial class SybeFenAnalyzer : BaseShim
    {
        /// <summary>
        /// Returns the parsed XML fragment for one configured type. It returns an empty string when
        /// the window is invalid, the SDK is unusable, nothing comes back, or the call fails. It
        /// blocks for up to TaskTimeout.
        /// </summary>
        public string GetAlertDataBy(AlertDataConfig.AlertTypeParser parserInfo, TELNEVELRequestStruct args)
        {
            // Request times are Windows file times, converted to DateTimeOffset values in local
            // time.
            var startTime = System.DateTimeOffset.FromFileTime((long)args.FromTime);
            var endTime = System.DateTimeOffset.FromFileTime((long)args.ToTime);

            var logPrefix = $"GetAlertDataBy({parserInfo.type.Name})";
            var logFromTimeToTime = $"{startTime.ToLocalTime()} - {endTime.ToLocalTime()}";

            string exportAlert = string.Empty;
            if (startTime == default || startTime > endTime)
            {
                return exportAlert;
            }
            lock (_clientSdkSync)
            {
                if (_clientSdk is null)
                {
                    _log.Warning_($"{logPrefix}: ClientSdk is null");
                    return exportAlert;
                }

                var dtpStatus = _clientSdk.GetDtpStatusAsync().Result;
                if (dtpStatus != DtpStatus.Available)
                {
                    _log.Warning_($"{logPrefix}: DTP is unavailable " +
                        $"due to the status is {dtpStatus}.");
                    IsInitialized = false;
                    RegistrationAppId(); // Reinit to make sure ClientSdk was initialized
                }

                if (!IsInitialized)
                {
                    _log.Warning_($"{logPrefix}: ClientSdk isn't initialized");
                    return exportAlert;
                }

                try
                {
                    using var cancellationTokenSource = new CancellationTokenSource();
                    var result = Task.Run(async () =>
                    {
                        string sdkCallLog = string.Empty;
                        IAsyncEnumerable<StampedAlertDatatypeItem> results;
                        // A config entry without param uses the SDK's default alert rules; an
                        // entry with param runs a custom alert with that parameter.
                        if (parserInfo.param is null)
                        {
                            sdkCallLog = $"ClientSdk.{nameof(_clientSdk.RunDefaultAlertAsync)}" +
                                $"({parserInfo.type.Name}, {logFromTimeToTime})";
                            _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: ...");
                            results = _clientSdk.RunDefaultAlertAsync(parserInfo.type,
                                ItemId.All, startTime, endTime,
                                cancellationTokenSource.Token);
                        }
                        else
                        {
                            sdkCallLog = $"ClientSdk.{nameof(_clientSdk.RunCustomAlertAsync)}" +
                                $"({parserInfo.type.Name}, {logFromTimeToTime})";
                            _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: ...");
                            results = _clientSdk.RunCustomAlertAsync(parserInfo.type,
                                                                        ItemId.All,
                                                                        startTime, endTime,
                                                                        parserInfo.param,
                                                                        cancellationTokenSource.Token);
                        }

                        // itemCount also gates parsing: only the first item, at itemCount 0, is
                        // turned into XML, using the config's GUID, and later items are only
                        // counted for the log.
                        uint itemCount = 0;
                        await foreach (var alertData in results)
                        {
                            if (itemCount == 0) // Assume all objects in results are as the same GUID
                            {
                                exportAlert += GetSummaryDataAlertContent(alertData, parserInfo.xmlInfo.guid,
                                                                            args);
                            }
                            itemCount++;
                        }
                        _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: got {itemCount} item(s)");
                    }).Wait(TaskTimeout);

                    // On timeout the token is cancelled and exportAlert is returned as it stands;
                    // it is empty unless the first item was already parsed.
                    if (!result)
                    {
                        // Timeouted
                        _log.Error_().Warning_($"{logPrefix}: Canceling ClientSdk RunAlert task since not finish on time");
                        cancellationTokenSource.Cancel();
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the task arrive through Wait as an AggregateException;
                    // exportAlert is still returned below.
                    _log.Error_().Debug_($"{logPrefix}: ClientSdk RunAlert task failed!\n{ex.Message}");
                }
                return exportAlert;
            }
        }
        /// <summary>
        /// Uses the same validation as GetAnalysisResultBy. For example, FromTime 5 with ToTime 3,
        /// or any ToTime of 0, logs an error and returns an empty string without reading or writing
        /// the registry.
        /// </summary>
        public string CheckSummaryResult(TELNEVELRequestStruct args)
        {
            if (args.FromTime > args.ToTime || args.ToTime == 0)
            {
                _log.Error_($"{nameof(CheckSummaryResult)} returns an empty result: " +
                    $"the start [{args.FromTime}] > end [{args.ToTime}].");
                return string.Empty;
            }

            string retXml = string.Empty;
            // Must be set before the loop. UpdateLastHardwareInfoGUID overwrites the registry
            // value at the end, so a later read would return this request's own GUID.
            AlertParser.PreviousHardwareInfoGUID = GetLastHardwareInfoGUID();
            var alertCheckTypeList = AlertDataConfig.AllAlertDataTypes.Where(x =>
                x.rule is AlertDataConfig.CheckRule.SingleSummaryType
                or AlertDataConfig.CheckRule.TwoSummariesType);
            // Fragments are joined in config order; a type that returns nothing adds nothing.
            foreach(var parserInfo in alertCheckTypeList)
            {
                retXml += GetAlertDataBy(parserInfo, args);
            }

            // Only a non-empty result is wrapped and exported, as one file for all types. An empty
            // result still updates the stored GUID below.
            if (!string.IsNullOrEmpty(retXml))
            {
                retXml = ExportAlert.sXmlLogHead + "\n" + ExportAlert.sXmlHead + _serviceTag + "</ServiceTag>\n" + retXml + "</GandalfAlerts>";
                ExportAlert.ToFile(retXml);
            }

            UpdateLastHardwareInfoGUID(args.HardwareInfoGUID);

            return retXml;
        }
        /// <summary>
        /// Finds the summary config entry that matches both the item's runtime type and the given
        /// GUID, then dispatches on its rule. No match, or a parser exception, gives an empty
        /// string.
        /// </summary>
        private string GetSummaryDataAlertContent(StampedAlertDatatypeItem alertData, Guid guid,
                                                   TELNEVELRequestStruct args)
        {
            string exportAlert = string.Empty;
            try
            {
                var parserInfo = AlertDataConfig.AllAlertDataTypes
                .Where(x => x.rule is AlertDataConfig.CheckRule.SingleSummaryType
                            or AlertDataConfig.CheckRule.TwoSummariesType)
                .Where(x =>
                x.type == alertData?.Value.GetType() &&
                x.xmlInfo.guid == guid).FirstOrDefault();

                if (parserInfo is not null)
                {
                    exportAlert = parserInfo.rule switch
                    {
                        // Parser guarantees nonempty item will NOT return empty string
                        AlertDataConfig.CheckRule.PeriodicDataType =>
                        AlertParser.ParseCommonPeriodicDataAlert(alertData!, new TELNEVELRequestStruct()),
                        AlertDataConfig.CheckRule.SingleSummaryType =>
                            AlertParser.ParseCommonSingleSummaryAlert(alertData!, guid, args),
                        AlertDataConfig.CheckRule.TwoSummariesType =>
                        AlertParser.ParseCommonTwoSummariesAlert(alertData!, guid, args),
                        _ => string.Empty
                    };
                }
            }
            catch (Exception)
            {
                _log.Warning_("GetSummaryDataAlertContent: parse [" + alertData?.Value.GetType().Name + "] occurring exception");
            }
            return exportAlert;
        }

        /// <summary>
        /// Retreive analysis data from DB.
        /// </summary>
        /// <param name="datatypeType">Data type for retrieval</param>
        /// <param name="fromTime">From time in local time zone</param>
        /// <param name="toTime">To time in local time zone</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Task for historical data retrieval</returns>
        public IAsyncEnumerable<StampedAnalysisDatatypeItem>?
            RetrieveClientAnalysisDataAsync(Type datatypeType, DateTimeOffset fromTime, DateTimeOffset toTime,
                                            CancellationToken ct)
        {
            // Only obtaining the stream happens under the lock. The caller enumerates it after the
            // lock is released, and errors raised during that enumeration are not caught here.
            // Null means the SDK is missing or not initialized, or the call threw.
            lock (_clientSdkSync)
            {
                if (_clientSdk is null)
                {
                    _log.Warning_($"{nameof(RetrieveClientAnalysisDataAsync)}: [DTPSHIM] ClientSdk is null");
                    return null;
                }

                // An unavailable status is logged at error level here, and re-registration is
                // tried before the IsInitialized check.
                var dtpStatus = _clientSdk.GetDtpStatusAsync().Result;
                if (dtpStatus != DtpStatus.Available)
                {
                    _log.Error_($"{nameof(RetrieveClientAnalysisDataAsync)}(): DTP is unavailable " +
                        $"due to the status is {dtpStatus}.");
                    IsInitialized = false;
                    RegistrationAppId(); // Reinit to make sure ClientSdk was initialized
                }

                if (!IsInitialized)
                {
                    _log.Warning_($"{nameof(RetrieveClientAnalysisDataAsync)}: [DTPSHIM] ClientSdk isn't initialized");
                    return null;
                }
                try
                {
                    return _clientSdk.RetrieveClientAnalysisDataAsync(datatypeType,
                                                                   ItemId.All,
                                                                   fromTime, toTime, ct);
                }
                catch (Exception ex)
                {
                    _log.Error_().Trace_($"{nameof(RetrieveClientAnalysisDataAsync)}: Failed to collect {datatypeType}.\n{ex}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Retreive alert data from DB.
        /// </summary>
        /// <param name="datatypeType">Data type for retrieval</param>
        /// <param name="fromTime">From time in local time zone</param>
        /// <param name="toTime">To time in local time zone</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Task for historical data retrieval</returns>
        public IAsyncEnumerable<StampedAlertDatatypeItem>?
             RetrieveClientAlertDataAsync(Type datatypeType,
                                         DateTimeOffset fromTime,
                                         DateTimeOffset toTime,
                                         CancellationToken ct)
        {
            // Follows the same pattern for stored alerts. The helper in GetAnalysisResultBy lists
            // this stream synchronously for the free-fall and WER/BSOD requests.
            lock (_clientSdkSync)
            {
                if (_clientSdk is null)
                {
                    _log.Warning_($"{nameof(RetrieveClientAlertDataAsync)}: [DTPSHIM] ClientSdk is null");
                    return null;
                }

                var dtpStatus = _clientSdk.GetDtpStatusAsync().Result;
                if (dtpStatus != DtpStatus.Available)
                {
                    _log.Error_($"{nameof(RetrieveClientAlertDataAsync)}(): DTP is unavailable " +
                        $"due to the status is {dtpStatus}.");
                    IsInitialized = false;
                    RegistrationAppId(); // Reinit to make sure ClientSdk was initialized
                }

                if (!IsInitialized)
                {
                    _log.Warning_($"{nameof(RetrieveClientAlertDataAsync)}: [DTPSHIM] ClientSdk isn't initialized");
                    return null;
                }
                try
                {
                    return _clientSdk.RetrieveClientAlertDataAsync(datatypeType, ItemId.All, fromTime, toTime, ct);
                }
                catch (Exception ex)
                {
                    _log.Error_().Trace_($"{nameof(RetrieveClientAlertDataAsync)}: Failed to collect {datatypeType}.\n{ex}");
                    return null;
                }
            }
        }

    }
}
