/*
 * Gathers collected data, analysis results and alerts and uploads them through a transmission
 * client plugin, tracking whether that plugin is registered and available. InitClientSdk stores
 * the plugin, RegistrationAppId initializes it once the plugin reports Available, and
 * TransmitDatatype gathers items for a list of datatypes and sends them as one batch.
 * SendDataToServer is the entry point: it reads registry upload flags, picks the time window, runs
 * one transmission per data category, and writes a new last-upload timestamp when every
 * transmission reports success. The collector and analyzer that supply the data are static, so all
 * instances share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.Utilities.Extensions;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Client.Transmission;
using Torritix.TechHub.Common;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions.Configuration;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.Transmission;
using LogExtensions = Torritix.DataVault.Utilities.Extensions.LogExtensions;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Threading;
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using System.Collections.Immutable;

namespace Torritix.DataVault.SybeFen;

/// <summary>
/// Shim for the transmission sub-agent; IsInitialized and IsAppIdRegistered on the base class
/// record the registration state that the methods below set and check.
/// </summary>
public class SybeFenTransmission : BaseShim
{
    /// <summary>
    /// Selects both which source is queried in TransmitDatatype and which schema and priority
    /// GetConfigurationBy returns.
    /// </summary>
    public enum TDUTypeId
    {
        RealTimeAlertId = 1,
        AnalyticalAlertId = 2,
        AnalysisId = 3,
        CollectionId = 4
    }

    private const string LogId = nameof(SybeFenTransmission);
    private readonly ILog _log;
    private static readonly IEnumerable<Type> allCollectDatatypes = GetAllDatatypes<AmdGraphicStaticInfo, CollectionDatatypeMetadata>();
    private static readonly IEnumerable<Type> allAnalyticsDataTypes = GetAllDatatypes<AmdGraphicsAnalysis, AnalysisDatatypeMetadata>();
    /// <summary>
    /// Created by a successful RegistrationAppId; its token is the one UnregisterAsync passes to
    /// the plugin.
    /// </summary>
    private CancellationTokenSource _cts = null;
    private readonly ClientAppId _clientAppId = new("00000000-0000-0000-0000-000000000000");
    /// <summary>
    /// Upper bound on how long a single TransmitDatatype call waits for its gather-and-send task
    /// before cancelling it.
    /// </summary>
    private readonly TimeSpan TaskTimeout = TimeSpan.FromMinutes(5.0);
    /// <summary>
    /// Guards _clientSdk and the initialization flags so plugin swaps, registration and
    /// transmissions do not interleave.
    /// </summary>
    private readonly object _clientSdkSync = new();
    private TransmissionClientSdk _clientSdk = null;
    public SybeFenTransmission()
    {
        _log = DataProfileExport.Log;
        ShimLayerType = SubAgentType.TransmissionSubAgent;
    }

    public override void InitClientSdk(PluginsStartedEventArgs e, EventHandler<DtpAvailabilityEventArgs> changed)
    {
        // Only the first changed plugin that is a TransmissionClientSdk is used; if none is
        // present the current plugin is kept.
        TransmissionClientSdk? sdk = e.ChangedPlugins.FirstOrDefault(static o => o is TransmissionClientSdk) as TransmissionClientSdk;
        lock (_clientSdkSync)
        {
            if (sdk != null && _clientSdk != sdk)
            {
                // Moves the availability handler from the old plugin to the new one, so the
                // handler stays attached to exactly the plugin in use.
                _clientSdk?.DtpAvailabilityChanged -= changed;
                _clientSdk = sdk;
                _clientSdk.DtpAvailabilityChanged += changed;
                _log.Info_("InitClientSdk initialized Transmission Client Sdk Plugin.");
                // Cleared so the next RegistrationAppId or TransmitDatatype initializes the newly
                // attached plugin instead of treating it as ready.
                IsInitialized = false;
            }
        }
    }

    public override Task<bool> UnregisterAsync()
    {
        if (IsInitialized && _clientSdk != null)
        {
            return _clientSdk.UnregisterAsync(_cts.Token);
        }
        return null;
    }

    public override void RegistrationAppId()
    {
        try
        {
            lock (_clientSdkSync)
            {
                // A plugin that is already initialized is left alone, so repeated calls do not
                // re-register it.
                if (IsInitialized && _clientSdk != null)
                {
                    return;
                }
                // Blocks on the status query; any exception it raises is caught by the outer
                // handler and only logged.
                DtpStatus status = _clientSdk.GetDtpStatusAsync().Result;
                _log.Error($"{nameof(RegistrationAppId)} Transmission SubAgent status = {status}.");
                if (status is not DtpStatus.Available)
                {
                    return;
                }
                // Set before InitializeAsync runs; the generic catch below clears it again if
                // initialization fails.
                IsInitialized = true;
                try
                {
                    _cts = new CancellationTokenSource();
                    _clientSdk.InitializeAsync(_clientAppId, _cts.Token).GetAwaiter().GetResult();
                    IsAppIdRegistered = true;
                }
                catch (ClientAlreadyRegisteredException e)
                {
                    _log.Warning_($"Error from {LogId}").Trace_($"RegistrationAppId: [DTPSHIM] TELNEVEL client has been registered already.\n{e.Message}");
                    IsAppIdRegistered = true;
                }
                catch (Exception ex)
                {
                    _log.Error_($"Error from {LogId}").Trace_($"RegistrationAppId: [DTPSHIM] Failed to register ClientSdk.\n{ex.Message}");
                    IsInitialized = false;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error_($"Error from {LogId}").Trace_($"RegistrationAppId: [DTPSHIM] Failed to set AppId.\n{ex.Message}");
        }
    }

    /// <summary>
    /// Runs func once per datatype in order, checking the token before each one, and returns one
    /// (type, items) pair per type. A type whose items are all missing or empty adds no pair, and a
    /// type whose call throws adds (type, null), so one failing type does not stop the rest.
    /// </summary>
    private async Task<IEnumerable<(Type dataType, IEnumerable<TStamp> ts)>> OnDemandSdkActionAsync<TStamp, TMetadata>(IEnumerable<Type> datatypes, Func<Type, Task<IEnumerable<TStamp>>> func, CancellationToken ct)
        where TStamp : StampedDatatypeItem
        where TMetadata : IDatatypeMetadata
    {
        var allData = new List<(Type dataType, IEnumerable<TStamp> ts)>();
        var count = datatypes.Count();
        foreach (var (t, i) in datatypes.Select((t, i) => (t, i)))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                _log.Warning_($"Gathering {t.Name} ({i + 1}/{count})...");

                var list = await func(t);
                if (list?.Any() is true)
                {
                    // Keeps the first item for each ItemId plus Timestamp text, so two items with
                    // the same id and timestamp become one; the grouping is evaluated later,
                    // whenever the sequence is enumerated.
                    list = list.GroupBy(c => $"{c.ItemId}{c.Timestamp}").Select(s => s.First());
                    lock (allData)
                    {
                        allData.Add((t, list));
                    }
                }
                _log.Warning_($"[{t.Name}] Found {list.Count()} items!");
            }
            catch (Exception e)
            {
                _log.Warning_($"Failed to collect {t.Name}: {e.Message}");
                lock (allData)
                {
                    allData.Add((t, null));
                }
            }
        }
        return allData;
    }

    /// <summary>
    /// The reference datatype only chooses which assembly is scanned; the result is every public
    /// type there that implements IMetadataProvider of the given metadata type.
    /// </summary>
    public static IEnumerable<Type> GetAllDatatypes<TReferenceDatatype, TMetadata>()
    where TReferenceDatatype : class, IMessage<TReferenceDatatype>, new()
    where TMetadata : class, IDatatypeMetadata
    {
        var assembly = Assembly.GetAssembly(typeof(TReferenceDatatype));
        var types = assembly.GetExportedTypes();
        return types.Where(t => t.IsAssignableTo(typeof(IMetadataProvider<TMetadata>)));
    }

    private static TransmissionConfiguration GetConfigurationBy(TDUTypeId typeId)
    {
        // Real-time alerts are sent with Critical priority and every other category with High; an
        // unknown id gives null.
        TransmissionConfiguration config = typeId switch
        {
            TDUTypeId.RealTimeAlertId => TransmissionDataConfig.InitTDUConfiguration(TransmissionDataConfig.SchemaId.AlertId, Priority.Critical),
            TDUTypeId.AnalyticalAlertId => TransmissionDataConfig.InitTDUConfiguration(TransmissionDataConfig.SchemaId.AlertId, Priority.High),
            TDUTypeId.AnalysisId => TransmissionDataConfig.InitTDUConfiguration(TransmissionDataConfig.SchemaId.AnalysisId, Priority.High),
            TDUTypeId.CollectionId => TransmissionDataConfig.InitTDUConfiguration(TransmissionDataConfig.SchemaId.CollectionId, Priority.High),
            _ => null
        };
        return config;
    }

    /// <summary>
    /// Holds the lock for the whole call, which may take up to TaskTimeout, so other callers wait
    /// behind it. Returns false when there is no plugin, it cannot be initialized, the task times
    /// out or it throws; otherwise true, including when nothing was found and nothing was sent.
    /// </summary>
    public bool TransmitDatatype(IList<Type> datatypes, TDUTypeId tduTypeId, DateTimeOffset fromTime = default, DateTimeOffset toTime = default)
    {
        TransmissionId id = null;
        lock (_clientSdkSync)
        {
            if (_clientSdk == null)
            {
                _log.Warning_($"TransmitDatatype: ClientSdk is null");
                return false;
            }
            var status = _clientSdk.GetDtpStatusAsync().Result;
            // When the plugin is not available, registration is retried right away; Monitor locks
            // are re-entrant, so RegistrationAppId can take the same lock on this thread.
            if (status is not DtpStatus.Available)
            {
                _log.Warning_($"{nameof(TransmitDatatype)}(): DTP is unavailable due to the status is {status}.");
                IsInitialized = false;
                RegistrationAppId();
            }
            if (IsInitialized is false)
            {
                _log.Warning_($"TransmitDatatype: ClientSdk isn't initialized");
                return false;
            }

            using var ct = new CancellationTokenSource();
            try
            {
                // Runs the async gathering on the thread pool so this synchronous method can bound
                // its wait with TaskTimeout.
                var task = Task.Run(async () =>
                {
                    var list = new List<PayloadUnit>();
                    switch (tduTypeId)
                    {
                        case TDUTypeId.RealTimeAlertId or TDUTypeId.AnalyticalAlertId:
                            list.AddRange((await OnDemandSdkActionAsync<StampedAlertDatatypeItem, AlertDatatypeMetadata>(datatypes, async (t) =>
                            {
                                // Alert and analysis queries use the fromTime and toTime passed
                                // in, which are default values when the caller omits them.
                                return await _analyzer.RetrieveClientAlertDataAsync(t, fromTime, toTime, ct.Token).ToListAsync(ct.Token);
                            }, ct.Token)).Select(x => TransmissionDataConfig.CreatePayloadUnit(x, y => y.ToAlertDatatypeItem())));
                            break;
                        case TDUTypeId.AnalysisId:
                            list.AddRange((await OnDemandSdkActionAsync<StampedAnalysisDatatypeItem, AnalysisDatatypeMetadata>(datatypes, async (t) =>
                            {
                                return await _analyzer.RetrieveClientAnalysisDataAsync(t, fromTime, toTime, ct.Token).ToListAsync(ct.Token);
                            }, ct.Token)).Select(x => TransmissionDataConfig.CreatePayloadUnit(x, y => y.ToAnalysisDatatypeItem())));
                            break;
                        case TDUTypeId.CollectionId:
                            list.AddRange((await OnDemandSdkActionAsync<StampedCollectionDatatypeItem, CollectionDatatypeMetadata>(datatypes, async (t) =>
                            {
                                // Collection ignores the time window and asks the collector with a
                                // fixed one-day span.
                                return await _collector.CollectDatatypeAsync(t, TimeSpan.FromDays(1), ct.Token).ToListAsync(ct.Token);
                            }, ct.Token)).Select(x => TransmissionDataConfig.CreatePayloadUnit(x, y => y.ToCollectionDatatypeItem())));
                            break;
                        default: break;
                    }
                    // An empty batch is never sent, which leaves id null and still returns true.
                    if (list?.Any() is true)
                    {
                        // id is captured by the lambda so the TransmissionId can be logged after
                        // the wait.
                        id = await _clientSdk.TransmitAsync(list, GetConfigurationBy(tduTypeId), ct.Token);
                    }
                });
                // On timeout the token is cancelled so the gathering and transmit calls that still
                // use it can stop; a task that throws makes Wait raise an exception, which the
                // catch below turns into false.
                if (!task.Wait(TaskTimeout))
                {
                    _log.Error_($"Error from {LogId}").Warning_($"TransmitDatatype: Canceling Client SDK testing task as it did not finish on time");
                    ct.Cancel();
                    return false;
                }
                _log.Info_($"TransmitDatatype: Get TransmissionId: {id}");
                return true;
            }
            catch (Exception ex)
            {
                _log.Error_($"Error from {LogId}").Debug_($"TransmitDatatype: Failed to retrieves {string.Join(", ", datatypes.Select(x => x.Name))}.\n{ex.Message}");
                return false;
            }
        }
    }
    /// <summary>
    /// Each flag is a registry DWORD that defaults to 0; any value above 0 turns the upload on.
    /// Error text returned by the read is logged without stopping.
    /// </summary>
    private void GetUploadStateFromRegistry(out bool shouldSendDailyData, out bool shouldSendHighPriorityAlerts)
    {
        var (sendDailyData, sendDailyDataError) = Utils.GetRegistryValueAndReSetIfTypeMismatched(@"HKEY_LOCAL_MACHINE\SOFTWARE\TORRITIX\Torritix.DataVault.DataCollector.SubAgent\UploadConfiguration\", "SendDailyData", 0, RegistryValueKind.DWord, 0);
        if (!string.IsNullOrEmpty(sendDailyDataError))
        {
            DataProfileExport.Log.Error(sendDailyDataError);
        }
        var (highPriorityAlerts, highPriorityAlertsError) = Utils.GetRegistryValueAndReSetIfTypeMismatched(@"HKEY_LOCAL_MACHINE\SOFTWARE\TORRITIX\Torritix.DataVault.DataCollector.SubAgent\UploadConfiguration\", "SendHighPriorityAlerts", 0, RegistryValueKind.DWord, 0);
        if (!string.IsNullOrEmpty(highPriorityAlertsError))
        {
            DataProfileExport.Log.Error(highPriorityAlertsError);
        }
        shouldSendDailyData = sendDailyData > 0;
        shouldSendHighPriorityAlerts = highPriorityAlerts > 0;
    }

    /// <summary>
    /// Sends the tripped alertsand analysis data.
    /// </summary>
    public void SendDataToServer(TELNEVELRequestStruct args, SybeFenCollector collector, SybeFenAnalyzer analyzer)
    {
        // FromTime and ToTime are Windows file times; a ToTime of 0 or a start after the end
        // rejects the request before anything is sent.
        if (args.FromTime > args.ToTime || args.ToTime == 0)
        {
            _log.Error_($"{nameof(SendDataToServer)} returns an empty result: the start [{args.FromTime}] > end [{args.ToTime}].");
            return;
        }
        var ft = DateTimeOffset.FromFileTime((long)args.FromTime);
        var reportFileTime = Utils.GetFileTimestampDataFromTELNEVELRegistry(@"LastUploadDataToAstraTimeStamp");
        var rgStoredLastFileTime = Utils.AdjustLastDatetimeToValidRange(reportFileTime);
        // The window starts at the later of the requested start and the stored last-upload time,
        // so data sent by an earlier run is not requested again.
        ft = ft > rgStoredLastFileTime ? ft : rgStoredLastFileTime;

        var ed = DateTimeOffset.UtcNow;
        SetSybeFenCollectorAndAnalyser(collector, analyzer);
        try
        {
            GetUploadStateFromRegistry(out var shouldSendDaily, out var shouldSendHighPriority);
            if (shouldSendDaily || shouldSendHighPriority)
            {
                _log.Info($"{nameof(SendDataToServer)}: prepare data range from {(ft == rgStoredLastFileTime ? "registry" : "report")} time [{ft}] to now [{ed}].");
            }
            // &= on bool always evaluates its right side, so every category is still transmitted
            // after one fails, and transmitted stays false once any call returns false.
            var transmitted = true;
            if (shouldSendDaily)
            {
                transmitted &= TransmitDatatype(allCollectDatatypes.ToImmutableList(), TDUTypeId.CollectionId);
                transmitted &= TransmitDatatype(allAnalyticsDataTypes.ToImmutableList(), TDUTypeId.AnalysisId, ft, ed);
                transmitted &= TransmitDatatype(allAnalyticalAlertDataTypes.ToImmutableList(), TDUTypeId.AnalyticalAlertId, ft, ed);
            }
            if (shouldSendHighPriority)
            {
                transmitted &= TransmitDatatype(allRealTimeAlertDataTypes.ToImmutableList(), TDUTypeId.RealTimeAlertId, ft, ed);
            }
            // The new timestamp is the end of the window and is only stored when every
            // transmission succeeded, so a failed run is retried from the same start next time.
            if ((shouldSendDaily || shouldSendHighPriority) && transmitted)
            {
                Utils.SetRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix Inc.\DellDataVault\", "LastUploadDataToAstraTimeStamp", RegistryValueKind.QWord, ed.ToFileTime());
            }
        }
        catch (Exception ex)
        {
            _log.Error_($"Error from {LogId}").Warning_($"Failed to collect and transmit: {ex}");
        }
    }

    /// <summary>
    /// Sets static fields, so the collector and analyzer apply to all instances and must be set
    /// before TransmitDatatype runs.
    /// </summary>
    public static void SetSybeFenCollectorAndAnalyser(SybeFenCollector collector, SybeFenAnalyzer analyzer)
    {
        _collector = collector;
        _analyzer = analyzer;
    }
    private static SybeFenCollector _collector = null;
    private static SybeFenAnalyzer _analyzer = null;
    /// <summary>
    /// The real-time alert types are listed explicitly; the analytical alert set below is every
    /// alert type with metadata except these.
    /// </summary>
    private readonly static IEnumerable<Type> allRealTimeAlertDataTypes =
        [
            typeof(BsodAlert),
            typeof(BatterySoftFailureAlert),
            typeof(BatteryPermanentFailureAlert),
            typeof(ThermalTripAlert),
            typeof(BiosLedBiosLogAlert),
            typeof(EpsaScanFailureAlert),
            typeof(CableStatusChangeAlert),
            typeof(FreefallEventAlert),
            typeof(WERBsodAlert)
        ];
    /// <summary>
    /// Static initializers run in textual order, so this line relies on allRealTimeAlertDataTypes
    /// being declared above it; moving it earlier would pass null to Except.
    /// </summary>
    private readonly static IEnumerable<Type> allAnalyticalAlertDataTypes = GetAllDatatypes<CpuHighActivityAlert, AlertDatatypeMetadata>().Except(allRealTimeAlertDataTypes);
}
