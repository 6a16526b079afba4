/*
 * Connects the analyzer to the analytics SDK plugin and turns client requests into analysis
 * results. InitClientSdk adopts the plugin and RegistrationAppId registers the client once DTP
 * reports Available. TaskAnalysis and the retrieval methods each lock _clientSdkSync, query DTP
 * status, re-register when it is unavailable, and return nothing while IsInitialized is false.
 * GetAnalysisResultBy converts the request's file times, maps the request id to a typed
 * TaskAnalysis call or an alert-history read, and hands the items to the matching AnalysisParser
 * method. The last hardware info GUID is kept in the registry between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.DataVault.Analysis;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.Utilities.Extensions;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf;
using LoggingExtensions;
using Microsoft.Win32;
using static Torritix.DataVault.DataProfile.TELNEVELRequestStruct;
using static Torritix.TechHub.Client.Analytics.StampedAlertDatatypeItem;
using static Torritix.TechHub.Sdk.BaseClientSdk.BaseClientSdk<Torritix.TechHub.Analytics.IClientRequestHandler>;

#nullable enable
namespace Torritix.DataVault.SybeFen
{
    /// <summary>
    /// Entrypoint of SybeFen client sdk operations
    /// </summary>
    public partial class SybeFenAnalyzer : BaseShim
    {
        
        /// <summary>
        /// Data Type retrieve phase 1 duration in second(s)
        /// </summary>
        private static readonly TimeSpan _phaseOneRetrievingDuration = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Log ID (for LogRelabeler)
        /// </summary>
        private const string LogId = nameof(SybeFenAnalyzer);

        /// <summary>
        /// Log object from framework.
        /// </summary>
        private readonly Torritix.Client.Framework.Common.ILog _log;

        /// <summary>
        /// CancellationTokenSource for CRH client unregistration.
        /// This CTS is used when Analytics Sdk calls its UnregisterAsync() method.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Current analytics plugin. It is null until a plugin is found and is replaced only in
        /// InitClientSdk under _clientSdkSync.
        /// </summary>
        private AnalyticsClientSdk? _clientSdk;

        /// <summary>
        /// Registry path of last hardware info GUID value name
        /// </summary>
        private static readonly string LastHardwareInfoGUIDKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix Inc.\DellDataVault";
        /// <summary>
        /// Registry value name of last hardware info GUID
        /// </summary>
        private static readonly string LastHardwareInfoGUIDValueName = @"LastHardwareInfoGUID";

        /// <summary>
        /// Serializes SDK access across all parts of this class. A C# lock is re-entrant, so
        /// RegistrationAppId can take it again when called from methods that already hold it.
        /// </summary>
        private readonly object _clientSdkSync = new object();
        /// <summary>
        /// Constructor
        /// </summary>
        public SybeFenAnalyzer()
        {
            // All parts of the class log through the shared export log.
            _log = DataProfileExport.Log;
            ShimLayerType = SubAgentType.AnalyticsSubAgent;
        }

        /// <summary>
        /// Initialize Analytics Client Sdk from the started plugins
        /// </summary>
        /// <param name="e">Event arguments from PluginsStarted event</param>
        public override void InitClientSdk(PluginsStartedEventArgs e, EventHandler<DtpAvailabilityEventArgs> changed)
        {
            // Takes the first AnalyticsClientSdk among the changed plugins. If none is present, or
            // it is the one already held, nothing changes.
            var clientSdk =
                (AnalyticsClientSdk?)e.ChangedPlugins
                    .FirstOrDefault(o => o is AnalyticsClientSdk);

            lock (_clientSdkSync)
            {
                if (clientSdk is not null && _clientSdk != clientSdk)
                {
                    // The availability handler moves from the old plugin to the new one, so it
                    // stays attached only to the current instance.
                    _clientSdk?.DtpAvailabilityChanged -= changed;
                    // Resetting IsInitialized below stops RegistrationAppId from returning early,
                    // so its next call registers with the new plugin.
                    _clientSdk = clientSdk;

                    _clientSdk.DtpAvailabilityChanged += changed;

                    _log.Info_($"{nameof(InitClientSdk)} initialized Analytics Client Sdk Plugin.");

                    IsInitialized = false;  // Enforce first initialization attempt
                }
            }
        }

        /// <summary>
        /// Stop alert subscription and unregister client if needed.
        /// </summary>
        /// <returns>Unregister result</returns>
        public override Task<bool>? UnregisterAsync()
        {
            // Unregister from Client Service.
            if (IsInitialized && _clientSdk is not null)
            {
                // Alert subscriptions are cancelled first; then the client is unregistered using
                // the token created at registration.
                if (IsSubscribed)
                {
                    StopAlertThread();
                    IsSubscribed = false;
                }
                return _clientSdk.UnregisterAsync(_cts!.Token);
            }

            // Null tells the caller that no unregister was attempted because the client was never
            // initialized or has no plugin.
            return null;
        }

        /// <summary>
        /// Registry to Analytics sub-agent
        /// </summary>
        public override void RegistrationAppId()
        {
            // Returns at once when already initialized with a plugin; otherwise it registers only
            // if DTP reports Available. IsInitialized is set before InitializeAsync, stays true
            // when the client was already registered, and goes back to false on any other failure,
            // so the next call tries again.
            try
            {
                lock (_clientSdkSync)
                {
                    if (IsInitialized && _clientSdk != null)
                    {
                        return;
                    }

                    var status = _clientSdk!.GetDtpStatusAsync().Result;
                    // The status is logged at error level whatever its value.
                    _log.Error($"{nameof(RegistrationAppId)} Analytics SubAgent status = {status}.");
                    if (status != DtpStatus.Available)
                    {
                        return;
                    }

                    IsInitialized = true;
                    // Make sure we try to register the client.
                    try
                    {
                        // A new token source for each attempt; UnregisterAsync later passes this
                        // token to the SDK.
                        _cts = new CancellationTokenSource();
                        // Registration is waited on synchronously while the lock is held.
                        _clientSdk!.InitializeAsync(_clientAppId, _cts.Token).GetAwaiter().GetResult();
                        IsAppIdRegistered = true;
                    }
                    catch (Torritix.TechHub.Sdk.Exceptions.Configuration.ClientAlreadyRegisteredException ex)
                    {
                        _log.Warning_().Trace_($"{nameof(RegistrationAppId)}: [DTPSHIM] TELNEVEL client has been registered already.\n{ex.Message}");
                        // An already-registered client counts as registered.
                        IsAppIdRegistered = true;
                    }
                    catch (Exception ex)
                    {
                        _log.Error_().Trace_($"{nameof(RegistrationAppId)}: [DTPSHIM] Failed to register ClientSdk.\n{ex.Message}");
                        IsInitialized = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the registration call itself, such as the status query.
                _log.Error_().Trace_($"{nameof(RegistrationAppId)}: [DTPSHIM] Failed to set AppId.\n{ex.Message}");
            }
        }

        /// <summary>
        /// Using client sdk interface to retrieve data from database
        /// </summary>
        /// <typeparam name="ProtobufType"></typeparam>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public List<Torritix.TechHub.Sdk.BaseClientSdk.StampedDatatypeItem<ProtobufType>>?
            TaskAnalysis<ProtobufType>(DateTimeOffset startTime = default,
                                        DateTimeOffset endTime = default)
            where ProtobufType : class, IMetadataProvider<AnalysisDatatypeMetadata>, IMessage<ProtobufType>, new()
        {
            // Returns null for a default start or a start after the end. Because endTime also has
            // a default, passing only startTime returns null: any real start is later than
            // DateTimeOffset.MinValue.
            if (startTime == default || startTime > endTime)
            {
                return null;
            }
            lock (_clientSdkSync)
            {
                if (_clientSdk is null)
                {
                    _log.Warning_($"{nameof(TaskAnalysis)}: ClientSdk is null");
                    return null;
                }

                // The same status check and re-registration as the other SDK-facing methods; the
                // IsInitialized check below decides whether to go on.
                var dtpStatus = _clientSdk.GetDtpStatusAsync().Result;
                if (dtpStatus != DtpStatus.Available)
                {
                    _log.Warning_($"{nameof(TaskAnalysis)}(): DTP is unavailable " +
                        $"due to the status is {dtpStatus}.");
                    IsInitialized = false;
                    RegistrationAppId(); // Reinit to make sure ClientSdk was initialized
                }

                if (!IsInitialized)
                {
                    _log.Warning_($"{nameof(TaskAnalysis)}: ClientSdk isn't initialized");
                    return null;
                }
                try
                {
                    // Filled by the background enumeration and returned to the caller.
                    List<Torritix.TechHub.Sdk.BaseClientSdk.StampedDatatypeItem<ProtobufType>> infos = new();
                    using var cancellationTokenSource = new CancellationTokenSource();
                    // Enumeration runs on the thread pool so the caller can limit it to
                    // TaskTimeout while holding the lock.
                    var analysisTask = Task.Run(async () =>
                    {
                        _log.Warning_($"{nameof(TaskAnalysis)}: [DTPSHIM] RunCustomAnalysisAsync " +
                            $"({typeof(ProtobufType)}" +
                            $", {startTime.ToLocalTime()}" +
                            $" - {endTime.ToLocalTime()}" +
                            $")");
                        var runner = _clientSdk.RunCustomAnalysisAsync<ProtobufType>(ItemId.All, startTime,
                                                                endTime,
                                                                cancellationTokenSource.Token);
                        await foreach (var info in runner)
                        {
                            infos.Add(info);
                        }
                    });

                    // False after TaskTimeout. A faulted task instead throws an AggregateException
                    // here, which the catch turns into null.
                    if (!analysisTask.Wait(TaskTimeout))
                    {
                        // Timeouted
                        _log.Error_().Warning_($"{nameof(TaskAnalysis)}: Canceling Client SDK testing task as it did not finish on time");
                        cancellationTokenSource.Cancel();
                        Task.WhenAny(analysisTask).Wait(); // the cancelled task stops adding to the list before it is returned
                    }
                    _log.Info_($"{nameof(TaskAnalysis)}.{typeof(ProtobufType).Name}: got total {infos.Count}");
                    // After a timeout this is the partial list collected before cancellation, not
                    // null.
                    return infos;
                }
                catch (Exception ex)
                {
                    _log.Error_().Debug_($"{nameof(TaskAnalysis)}: Failed to retrieves {typeof(ProtobufType).Name}.\n{ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Get analysis result from Analytics sub-agent.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="sybeFenCollector"></param>
        /// <returns></returns>
        public string GetAnalysisResultBy(TELNEVELRequestStruct args, SybeFenCollector sybeFenCollector)
        {
            // FromTime and ToTime are Windows file times (100-ns ticks since 1601 UTC), as
            // FromFileTime shows. A ToTime of 0, or a FromTime greater than ToTime, returns an
            // empty string.
            if (args.FromTime > args.ToTime || args.ToTime == 0)
            {
                _log.Error_($"{nameof(GetAnalysisResultBy)} returns an empty result: " +
                    $"the start [{args.FromTime}] > end [{args.ToTime}].");
                return string.Empty;
            }

            var startTime = System.DateTimeOffset.FromFileTime((long)args.FromTime);
            var endTime = System.DateTimeOffset.FromFileTime((long)args.ToTime);

            // Local helper that reads stored alerts of one type for the request range. It blocks
            // until the async stream is fully listed and returns null when the retrieval method
            // declines to start.
            IEnumerable<StampedAlertDatatypeItem>? RetrieveAlertHistoricalData(Type alertType)
            {
                var results = RetrieveClientAlertDataAsync(alertType, startTime, endTime, _cts.Token);
                if (results is null)
                {
                    return null;
                }
                // Blocks on the listing, using the token created at registration.
                return results.ToListAsync(_cts.Token).Result;
            }

            // The collector is registered with the parser before any parse method below runs.
            AnalysisParser.SetSybeFenCollector(sybeFenCollector);

            // Enable Wifi/SW info for Lite 2.x
            if (args.RequestId == (int)DDVLITE_ANALYSIS.INSIGHT_REQUIREMENT_DATA)
            {
                // Historical collection was removed in DTP 4.8 and ignore this warning
                var nullTimeSpanOffset = default(TimeSpan);
                var nullTime = default(DateTimeOffset);

                // The results of these collector calls and of the four TaskAnalysis calls are
                // discarded; this request type always returns an empty string.
                sybeFenCollector.RetrieveInfo<WiFiConnectEvent>(nullTime, nullTime, nullTimeSpanOffset);
                sybeFenCollector.RetrieveInfo<WirelessSecurityEvent>(nullTime, nullTime, nullTimeSpanOffset);
                sybeFenCollector.RetrieveInfo<BiosIqGenericEvent>(nullTime, nullTime, nullTimeSpanOffset);

                endTime = DateTimeOffset.UtcNow;    // 4.x Uptime XML doesn't require end time setting to "now", but 3.x requires
                TaskAnalysis<WiFiConnectAnalysis>(startTime, endTime);
                TaskAnalysis<WirelessSecurityAnalysis>(startTime, endTime);
                TaskAnalysis<OperatingSystemUptimeAnalysis>(startTime, endTime);
                TaskAnalysis<BiosIqGenericAnalysis>(startTime, endTime);
                return string.Empty;
            }

            // Each id picks one analysis or alert type and its parser, and the parser gets null
            // when TaskAnalysis or the alert read fails. The free-fall and WER/BSOD cases read
            // stored alert history and convert each item's Value to the concrete alert type. Any
            // other id gives an empty string.
            return args.RequestId switch
            {
                (int)DDVLITE_ANALYSIS.PHYSICAL_DISK_DATA => AnalysisParser.ParsePhysicalDiskAnalysis(args,
                    TaskAnalysis<PhysicalDiskAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.SMART_NVME_DATA => AnalysisParser.ParseSmartAnalysis(args,
                    TaskAnalysis<SmartAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.OS_SYSTEM_PERF_DATA => AnalysisParser.ParseOsSystemPerfAnalysis(args,
                    TaskAnalysis<OsSystemPerfAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.BRIGHTNESS_DATA => AnalysisParser.ParseBrightnessAnalysis(args,
                    TaskAnalysis<BrightnessAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.BATTERY_SESSION_DATA => AnalysisParser.ParseBatterySessionAnalysis(args,
                    TaskAnalysis<BatterySessionAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.CPU_DATA => AnalysisParser.ParseCpuAnalysis(args,
                    TaskAnalysis<CpuAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.THERMAL_DATA => AnalysisParser.ParseThermalAnalysis(args,
                    TaskAnalysis<ThermalAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.FAN_DATA => AnalysisParser.ParseFanAnalysis(args,
                    TaskAnalysis<FanAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.BATTERY_DATA => AnalysisParser.ParseBatteryAnalysis(args,
                    TaskAnalysis<BatteryAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.LID_STATE_DATA => AnalysisParser.ParseLidStateAnalysis(args,
                    TaskAnalysis<LidStateAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.NVIDIA_GRAPHICS_DATA => AnalysisParser.ParseNvidiaGraphicsAnalysis(args,
                    TaskAnalysis<NvidiaGraphicsAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.AMD_GRAPHICS_DATA => AnalysisParser.ParseAmdGraphicsAnalysis(args,
                    TaskAnalysis<AmdGraphicsAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.MEMORY_DATA => AnalysisParser.ParseMemoryAnalysis(args,
                    TaskAnalysis<MemoryAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.S3S5_DATA => AnalysisParser.ParseSuspendAndShutdownAnalysis(args,
                    TaskAnalysis<SuspendAndShutdownAnalysis>(startTime, endTime)),
                (int)DDVLITE_ANALYSIS.FREE_FALL_DATA => AnalysisParser.ParseFreeFallIncidentHistorical(
                    args, RetrieveAlertHistoricalData(typeof(FreefallEventAlert))?.Select(x => ((StampedDatatypeItem)x).Value.ChangeType<FreefallEventAlert>())),
                (int)DDVLITE_ANALYSIS.WER_BSOD_DATA => AnalysisParser.ParseWERBsodEvent(
                    args, RetrieveAlertHistoricalData(typeof(WERBsodAlert))?.Select(x => ((StampedDatatypeItem)x).Value.ChangeType<WERBsodAlert>())),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Writes at warning level, unlike LogError, which writes at error level.
        /// </summary>
        public void Log(string msg)
        {
            _log.Warning_(msg);
        }

        /// <summary>
        /// Returns the stored GUID, or the default Guid when the value is missing, blank or not
        /// parsable. A registry error is logged, but parsing still goes ahead on whatever string
        /// came back.
        /// </summary>
        public static Guid GetLastHardwareInfoGUID()
        {
            var (guidString, regError) = Utils.GetRegistryValueAndReSetIfTypeMismatched(LastHardwareInfoGUIDKeyName,
                                                                                LastHardwareInfoGUIDValueName,
                                                                                string.Empty,
                                                                                RegistryValueKind.String,
                                                                                string.Empty);
            if (!string.IsNullOrEmpty(regError))
            {
                DataProfileExport.Log.Error(regError);
            }
            Guid latestHardwareInfoGUID = default;
            try
            {
                // Whitespace is trimmed first, so a whitespace-only value also gives the default
                // Guid; any exception from trimming or parsing is logged.
                guidString = guidString.Trim();
                if (!string.IsNullOrEmpty(guidString))
                {
                    latestHardwareInfoGUID = Guid.Parse(guidString);
                }
            }
            catch (Exception ex)
            {
                DataProfileExport.Log.Error($"{nameof(GetLastHardwareInfoGUID)}: " + ex.Message);
            }
            return latestHardwareInfoGUID;
        }

        /// <summary>
        /// Null or empty input leaves the stored value unchanged. Any other string is written as
        /// given, without checking that it is a GUID.
        /// </summary>
        public void UpdateLastHardwareInfoGUID(string guidData)
        {
            if (string.IsNullOrEmpty(guidData) is false)
            {
                Utils.SetRegistryValue(LastHardwareInfoGUIDKeyName, LastHardwareInfoGUIDValueName,
                       RegistryValueKind.String, guidData);
            }
        }
    }
}
