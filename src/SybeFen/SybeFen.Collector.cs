/*
 * Wraps an instrumentation client SDK plugin so that synchronous callers can register an app id,
 * read current or stored datatype items, and switch periodic collection between two modes.
 * InitClientSdk stores the plugin. RegistrationAppId then checks that the DTP status is Up and
 * initializes the client, and the retrieve and collect methods run that registration again
 * whenever the status is not Up. These methods share _clientSdk and IsInitialized under one lock,
 * and RetrieveInfo holds that lock while it blocks on a background task bounded by a timeout.
 * Switching modes cancels the existing periodic requests for the tabled datatypes and restarts
 * them with per-request intervals in performance mode only.
 */
using Torritix.Client.Framework.Common;
using Torritix.DataVault.DataProfile;
using static Torritix.DataVault.DataProfile.TimeConfiguration;
using Torritix.DataVault.Utilities.Extensions;

using Torritix.TechHub.Client;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions.Configuration;

using Google.Protobuf;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.DataVault.SybeFen
{
    public class SybeFenCollector : BaseShim
    {
        private const string LogId = "SybeFenCollector";

        /// <summary>
        /// Flag values passed to StartPeriodicRequestAsync by EnablePerformanceMode and
        /// DisablePerformanceMode.
        /// </summary>
        private const bool PerfOn = true;
        private const bool PerfOff = false;

        private readonly ILog _log;
        /// <summary>
        /// Guards _clientSdk and IsInitialized, which InitClientSdk, RegistrationAppId,
        /// RetrieveInfo and CollectDatatypeAsync read and change from any thread.
        /// </summary>
        private readonly object _clientSdkSync = new object();
        private InstrumentationClientSdk? _clientSdk;
        private readonly ClientAppId _clientAppId
            = new ClientAppId("00000000-0000-0000-0000-000000000000");

        /// <summary>
        /// Created by each successful pass through RegistrationAppId and reused by UnregisterAsync,
        /// so it belongs to the most recent registration.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Upper bound on how long RetrieveInfo blocks on its background task before cancelling it;
        /// BsodEvent reads get 15 more minutes.
        /// </summary>
        private readonly TimeSpan TaskTimeout = TimeSpan.FromMinutes(5);

        private Dictionary<Type, List<IMessage>> _datatypeCaches;

        /// <summary>
        /// Pairs each periodic request kind, which selects the interval, with the datatype handed
        /// to the SDK. PERIODIC_SMART_INFO appears twice, so both SMART types are started and
        /// cancelled with the same interval.
        /// </summary>
        private readonly (DDVLITE_REQUEST, Type)[] requestDatatypeTable =
        {
            (DDVLITE_REQUEST.PERIODIC_MEMORY_INFO, typeof(TechHub.Datatypes.MemoryDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_PERF_INFO, typeof(TechHub.Datatypes.OSSystemPerf)),
            (DDVLITE_REQUEST.PERIODIC_DISPLAY_INFO, typeof(TechHub.Datatypes.BuiltInDisplayInfo)),
            (DDVLITE_REQUEST.PERIODIC_PM_CPU_DATA, typeof(TechHub.Datatypes.CpuDynamicData)),
            (DDVLITE_REQUEST.PERIODIC_PHYSICAL_DISK_INFO, typeof(TechHub.Datatypes.PhysicalDiskDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_BT_INFO, typeof(TechHub.Datatypes.BluetoothDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_SMART_INFO, typeof(TechHub.Datatypes.SmartDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_SMART_INFO, typeof(TechHub.Datatypes.SmartNvmeInfo)),
            (DDVLITE_REQUEST.PERIODIC_LAN_DATA, typeof(TechHub.Datatypes.LANDynamicData)),
            (DDVLITE_REQUEST.PERIODIC_WLAN_DATA, typeof(TechHub.Datatypes.WLANDynamicData)),
            (DDVLITE_REQUEST.PERIODIC_FAN_DATA, typeof(TechHub.Datatypes.FanData)),
            (DDVLITE_REQUEST.PERIODIC_THERMISTOR_INFO, typeof(TechHub.Datatypes.ThermalInfo)),
            (DDVLITE_REQUEST.PERIODIC_BATTERY_INFO, typeof(TechHub.Datatypes.BatteryDynamicData)),
            (DDVLITE_REQUEST.PERIODIC_NVIDIA_PERF_PLUGIN, typeof(TechHub.Datatypes.NvidiaGraphicDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_ATI_PERF_PLUGIN, typeof(TechHub.Datatypes.AmdGraphicDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_POWER_SOURCE, typeof(TechHub.Datatypes.PowerSource)),
            (DDVLITE_REQUEST.PERIODIC_MODERN_STANDBY, typeof(TechHub.Datatypes.ModernStandbyData)),
            (DDVLITE_REQUEST.PERIODIC_WER_BSOD_EVENT, typeof(TechHub.Datatypes.WERBsodEvent)),
        };

        /// <summary>
        /// Takes the shared log and marks this shim as the instrumentation sub-agent layer; no SDK
        /// is attached until InitClientSdk runs.
        /// </summary>
        public SybeFenCollector()
        {
            _log = DataProfileExport.Log;
            _datatypeCaches = new Dictionary<Type, List<IMessage>>();
            ShimLayerType = SubAgentType.InstrumentationSubAgent;
        }

        /// <summary>
        /// This function is called from main stream to initialize input parameters for collector shim
        /// </summary>
        public override void InitClientSdk(PluginsStartedEventArgs? e, EventHandler<DtpAvailabilityEventArgs> changed)
        {
            // Uses the first InstrumentationClientSdk among the changed plugins; a null event or a
            // list without one leaves the current client untouched.
            InstrumentationClientSdk? iSdk = e?.ChangedPlugins
                .FirstOrDefault(o => o is InstrumentationClientSdk) as InstrumentationClientSdk;
            lock (_clientSdkSync)
            {
                // Receiving the same instance again does nothing, which avoids subscribing the
                // handler twice.
                if (iSdk is not null && _clientSdk != iSdk)
                {
                    // Moves the availability handler from the old client to the new one so that
                    // only the current client raises it.
                    _clientSdk?.DtpAvailabilityChanged -= changed;
                    _clientSdk = iSdk;
                    _clientSdk.DtpAvailabilityChanged += changed;
                    _log.Info_("InitClientSdk initialized Instrumentation Client Sdk Plugin.");
                    // Clearing the flag makes the next RegistrationAppId check status and
                    // initialize the new client instead of returning early.
                    IsInitialized = false;
                }
            }
        }

        public override Task<bool>? UnregisterAsync()
        {
            // Returns null rather than a task when no registered client exists.
            if (!IsInitialized || _clientSdk is null)
            {
                return null;
            }
            // Uses the token source that RegistrationAppId creates right after it sets
            // IsInitialized.
            return _clientSdk.UnregisterAsync(_cts!.Token);
        }

        /// <summary>
        /// Cancels each request independently: a failed cancel is logged and the remaining requests
        /// are still cancelled.
        /// </summary>
        private async Task CancelPeriodicRequestAsync(List<PeriodicCollectionRequest> requests)
        {
            foreach (PeriodicCollectionRequest request in requests)
            {
                try
                {
                    await request.CancelAsync();
                } catch (Exception ex)
                {
                    _log.Error_("Error from SybeFenCollector").Error_($"CancelPeriodicRequestAsync: [DTPSHIM] cancel failed: {ex.Message}\n");
                }
            }

            return;
        }

        private async Task StartPeriodicRequestAsync(bool enablePerformanceMode)
        {
            try
            {
                // Registers first so the SDK is initialized before requests are queried. If
                // registration fails, the calls below fail per datatype and are only logged.
                RegistrationAppId();

                _log.Info_($"Entering {(enablePerformanceMode ? "Performance" : "Common")} mode");

                // This token is never cancelled here, so the SDK calls run to completion; it only
                // covers the retrieve and start calls and is disposed when the method returns.
                using var cts = new CancellationTokenSource();

                // Clean other provider's requests, if they exist.
                foreach ((DDVLITE_REQUEST request, Type datatype) in requestDatatypeTable)
                {
                    // Each datatype has its own try, so one failing query does not stop the
                    // cleanup of the rest.
                    try
                    {
                        var requests = await _clientSdk!.RetrievePeriodicCollectionRequestAsync(datatype,
                                                                                                ItemId.All,
                                                                                                cts.Token).ToListAsync();
                        await CancelPeriodicRequestAsync(requests);
                    } catch (Exception ex)
                    {
                        _log.Error_($"{nameof(StartPeriodicRequestAsync)}: [DTPSHIM] Failed to set RetrievePeriodicCollectionRequestAsync.\n{ex.Message}\n{ex.StackTrace}\n");
                    }
                }

                // Common mode only clears the periodic requests and starts none.
                if (enablePerformanceMode == false)
                {
                    return;
                }

                foreach ((DDVLITE_REQUEST request, Type datatype) in requestDatatypeTable)
                {
                    try
                    {
                        // Each datatype is collected for 30 days at its own period. Because the
                        // flag is always true at this point, the Performance interval is used; a
                        // request kind with no configured entry gets 1440 seconds.
                        await _clientSdk!.StartPeriodicCollectionRequestAsync(datatype,
                                                                              ItemId.All,
                                                                              TimeSpan.FromSeconds(GetRequestTimePeriodBySeconds(request, enablePerformanceMode)),
                                                                              TimeSpan.FromDays(30),
                                                                              cts.Token);
                    } catch (Exception ex)
                    {
                        _log.Error_("StartPeriodicRequestAsync: [DTPSHIM] Failed to set StartPeriodicCollectionRequestAsync.\n" + ex.Message + "\n");
                    }
                }

            } catch (Exception ex)
            {
                _log.Error_("Error from SybeFenCollector").Trace_("StartPeriodicRequestAsync: [DTPSHIM] Failed to set StartPeriodicRequestAsync.\n" + ex.Message);
            }

            return;
        }

        public override void RegistrationAppId()
        {
            try
            {
                // Monitor locks are re-entrant, so RetrieveInfo and CollectDatatypeAsync can call
                // this while they already hold the lock.
                lock (_clientSdkSync)
                {
                    // An initialized client is left alone, so repeated calls cost nothing once
                    // registration has succeeded.
                    if (IsInitialized && _clientSdk is not null)
                    {
                        return;
                    }

                    // Blocks on the status call. A null client throws here, and the outer catch
                    // logs the exception.
                    var status = _clientSdk!.GetDtpStatusAsync().Result;
                    _log.Error($"{nameof(RegistrationAppId)} Instrumentation SubAgent status = {status}.");

                    // When the status is not Up, the method returns with IsInitialized unchanged,
                    // so callers that cleared it see an uninitialized client.
                    if (status != DtpStatus.Up)
                    {
                        return;
                    }

                    // Set before InitializeAsync. A client that reports it is already registered
                    // counts as success, while any other failure clears the flag again so the next
                    // call retries.
                    IsInitialized = true;

                    try
                    {
                        _cts = new CancellationTokenSource();
                        _clientSdk!.InitializeAsync(_clientAppId, _cts.Token).GetAwaiter().GetResult();
                        IsAppIdRegistered = true;
                    } catch (ClientAlreadyRegisteredException ex)
                    {
                        _log.Warning_("Error from SybeFenCollector").Trace_("RegistrationAppId: [DTPSHIM] TELNEVEL client has been registered already.\n" + ex.Message);
                        IsAppIdRegistered = true;
                    } catch (Exception ex)
                    {
                        _log.Error_("Error from SybeFenCollector").Trace_("RegistrationAppId: [DTPSHIM] Failed to register ClientSdk.\n" + ex.Message);
                        IsInitialized = false;
                    }
                }
            } catch (Exception ex)
            {
                _log.Error_("Error from SybeFenCollector").Trace_("RegistrationAppId: [DTPSHIM] Failed to set AppId.\n" + ex.Message);
            }

            return;
        }

        /// <summary>
        /// Reads current data no older than maximumAge; the default times make the main overload
        /// take its collect branch.
        /// </summary>
        public List<StampedDatatypeItem<ProtobufType>>? RetrieveInfo<ProtobufType>(TimeSpan maximumAge)
            where ProtobufType : class, IMessage<ProtobufType>, TechHub.Sdk.Metadata.IMetadataProvider<TechHub.Metadata.ICollectionDatatypeMetadata>, new() =>
            RetrieveInfo<ProtobufType>(default(DateTimeOffset), default(DateTimeOffset), maximumAge);

        public List<StampedDatatypeItem<ProtobufType>>? RetrieveInfo<ProtobufType>(
            DateTimeOffset startTime = default,
            DateTimeOffset endTime = default,
            TimeSpan maximumAge = default)
            where ProtobufType : class, IMessage<ProtobufType>, TechHub.Sdk.Metadata.IMetadataProvider<TechHub.Metadata.ICollectionDatatypeMetadata>, new()
        {
            var protobufTypeName = typeof(ProtobufType).Name;
            var logPrefix = $"{nameof(RetrieveInfo)}<{protobufTypeName}>";

            // The lock is held for the whole wait below, so concurrent callers queue behind a read
            // that can last up to 20 minutes.
            lock (_clientSdkSync)
            {
                if (_clientSdk is null)
                {
                    _log.Warning_($"{logPrefix}: ClientSdk is null");
                    return null;
                }

                // A status other than Up clears the flag and tries to register again; if that
                // fails, the check below returns null.
                var status = _clientSdk!.GetDtpStatusAsync().Result;
                if (status != DtpStatus.Up)
                {
                    _log.Warning_($"{logPrefix}: DTP is unavailable due to the status is {status}.");
                    IsInitialized = false;
                    RegistrationAppId();
                }

                if (IsInitialized == false)
                {
                    _log.Warning_($"{logPrefix}: ClientSdk isn't initialized");
                    return null;
                }

                try
                {
                    var stampedDatatypeItems = new List<StampedDatatypeItem<ProtobufType>>();
                    using var cancellationTokenSource = new CancellationTokenSource();
                    var sdkCallLog = string.Empty;
                    // Runs the async enumeration on the thread pool so this synchronous method can
                    // wait on it with a timeout.
                    var collectRetrieveTask = Task.Run(async () =>
                    {
                        // Collects current data when a maximum age is given or no time range is
                        // set, and otherwise reads stored data for the range. For example, a start
                        // and end time with a zero age retrieves that window, while any non-zero
                        // age ignores the times.
                        if (maximumAge != TimeSpan.Zero || (startTime == default && endTime == default))
                        {
                            sdkCallLog = $"ClientSdk.{nameof(_clientSdk.CollectDatatypeAsync)}<{protobufTypeName}>()";
                            _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: ...");
                            await foreach (var stampedDatatypeItem
                                in _clientSdk.CollectDatatypeAsync<ProtobufType>(ItemId.All, maximumAge, cancellationTokenSource.Token))
                            {
                                stampedDatatypeItems.Add(stampedDatatypeItem);
                            }
                        }
                        else
                        {
                            sdkCallLog = $"ClientSdk.{nameof(_clientSdk.RetrieveDataAsync)}<{protobufTypeName}>({startTime.ToLocalTime()} - {endTime.ToLocalTime()})";
                            _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: ...");
                            await foreach (var stampedDatatypeItem
                                in _clientSdk.RetrieveDataAsync<ProtobufType>(ItemId.All, startTime, endTime, cancellationTokenSource.Token))
                            {
                                stampedDatatypeItems.Add(stampedDatatypeItem);
                            }
                        }
                    });
                    // Matches by simple type name, so BsodEvent reads wait 5 + 15 = 20 minutes
                    // instead of 5.
                    var delayExtension = protobufTypeName == typeof(BsodEvent).Name
                                         ? TimeSpan.FromMinutes(15)
                                         : TimeSpan.Zero;
                    if (delayExtension != TimeSpan.Zero)
                    {
                        _log.Warning_($"{logPrefix}: Starting ClientSdk collect/retrieve task. (waiting for {(TaskTimeout + delayExtension).TotalMinutes} minutes)");
                    }
                    // Wait returns false on timeout. If the task faults before then, Wait throws
                    // an AggregateException and the catch below returns null.
                    if (!collectRetrieveTask.Wait(TaskTimeout + delayExtension))
                    {
                        _log.Error_("Error from SybeFenCollector").Warning_($"{logPrefix}: Canceling ClientSdk collect/retrieve task due to not finish on time");
                        // After cancelling, the items gathered so far are still returned. Waiting
                        // through Task.WhenAny completes without rethrowing the task's
                        // cancellation or error.
                        cancellationTokenSource.Cancel();
                        Task.WhenAny(collectRetrieveTask).Wait(); // the cancelled task stops adding to the list before it is returned
                    }
                    _log.Info_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: got total {stampedDatatypeItems.Count} item(s)");
                    return stampedDatatypeItems;

                }
                catch (Exception ex)
                {
                    // A null result means failure here, not an empty read.
                    _log.Error_("Error from SybeFenCollector").Debug_($"{logPrefix}: CliendSdk collect/retrieve failed!\n" + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Works like the single-type overload, but converts each SDK item into an EntryDataType
        /// through its ParseProtoBufData and returns those entries.
        /// </summary>
        public List<EntryDataType>? RetrieveInfo<ProtobufType, EntryDataType>(
            DateTimeOffset startTime = default,
            DateTimeOffset endTime = default,
            TimeSpan maximumAge = default)
            where ProtobufType : class, IMessage<ProtobufType>, TechHub.Sdk.Metadata.IMetadataProvider<TechHub.Metadata.ICollectionDatatypeMetadata>, new()
            where EntryDataType : EntryDataBase, new()
        {
            var protobufTypeName = typeof(ProtobufType).Name;
            var entryDataTypeName = typeof(EntryDataType).Name;
            var logPrefix = $"{nameof(RetrieveInfo)}<{protobufTypeName},{entryDataTypeName}>";

            lock (_clientSdkSync)
            {
                if (_clientSdk is null)
                {
                    _log.Warning_($"{logPrefix}: ClientSdk is null");
                    return null;
                }

                var status = _clientSdk!.GetDtpStatusAsync().Result;
                if (status != DtpStatus.Up)
                {
                    _log.Error_($"{logPrefix}: DTP is unavailable due to the status is {status}.");
                    IsInitialized = false;
                    RegistrationAppId();
                }

                if (IsInitialized == false)
                {
                    _log.Warning_($"{logPrefix}: ClientSdk isn't initialized");
                    return null;
                }

                try
                {
                    var entries = new List<EntryDataType>();
                    using var cancellationTokenSource = new CancellationTokenSource();

                    var sdkCallLog = string.Empty;
                    // Counts every item received, including the ones the parser skips, so it can
                    // exceed entries.Count.
                    var itemCount = (uint)0;
                    var collectRetrieveTask = Task.Run(async () =>
                    {
                        var modelId = default(uint);
                        // Gives each distinct ItemId a sequential number in order of first
                        // appearance. For ids A, B, A the items get 0, 1, 0; an item with a null
                        // ItemId keeps the previous value, including any change the parser made
                        // through ref.
                        var modelId_table = new Dictionary<ItemId, uint>();
                        // Same branch rule as the other overload, since a default TimeSpan equals
                        // TimeSpan.Zero.
                        if (maximumAge != default || (startTime == default && endTime == default))
                        {
                            sdkCallLog = $"CliendSdk.{nameof(_clientSdk.CollectDatatypeAsync)}<{protobufTypeName}>()";
                            _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: ...");
                            await foreach (var stampedDatatypeItem
                                in _clientSdk.CollectDatatypeAsync<ProtobufType>(ItemId.All, maximumAge, cancellationTokenSource.Token))
                            {
                                itemCount++;
                                if (stampedDatatypeItem.ItemId is not null)
                                {
                                    if (!modelId_table.TryGetValue(stampedDatatypeItem.ItemId, out modelId))
                                    {
                                        modelId_table[stampedDatatypeItem.ItemId] = modelId = (uint)modelId_table.Count;
                                    }
                                }

                                var entry = new EntryDataType();
                                // The timestamp is passed as a Windows file time (100-nanosecond
                                // ticks since 1601 UTC). Changes the parser makes to modelId are
                                // not written back to the table.
                                var parserResult = entry.ParseProtoBufData(stampedDatatypeItem.Value,
                                                                           (ulong)stampedDatatypeItem.Timestamp.ToFileTime(),
                                                                           stampedDatatypeItem?.ItemId,
                                                                           ref modelId);
                                // Skipped items are counted but not added.
                                if (parserResult == ParserResult.ParserSkip)
                                {
                                    ;
                                }
                                else if (parserResult == ParserResult.ParserError)
                                {
                                    // Throwing faults the task, so the catch below discards any
                                    // entries parsed so far and returns an empty list.
                                    throw new ApplicationException($"{logPrefix}: ParseProtoBufData not support {protobufTypeName} data");
                                }
                                else
                                {
                                    entries.Add(entry);
                                }
                            }
                        }
                        else
                        {
                            sdkCallLog = $"CliendSdk.{nameof(_clientSdk.RetrieveDataAsync)}<{protobufTypeName}>({startTime.ToLocalTime()} - {endTime.ToLocalTime()})";
                            _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: ...");
                            await foreach (var stampedDatatypeItem
                                in _clientSdk.RetrieveDataAsync<ProtobufType>(ItemId.All, startTime, endTime, cancellationTokenSource.Token))
                            {
                                itemCount++;
                                if (stampedDatatypeItem.ItemId is not null)
                                {
                                    if (!modelId_table.TryGetValue(stampedDatatypeItem.ItemId, out modelId))
                                    {
                                        modelId_table[stampedDatatypeItem.ItemId] = modelId = (uint)modelId_table.Count;
                                    }
                                }

                                var entry = new EntryDataType();
                                var parserResult = entry.ParseProtoBufData(stampedDatatypeItem.Value,
                                                                           (ulong)stampedDatatypeItem.Timestamp.ToFileTime(),
                                                                           stampedDatatypeItem?.ItemId,
                                                                           ref modelId);
                                if (parserResult == ParserResult.ParserSkip)
                                {
                                    ;
                                }
                                else if (parserResult == ParserResult.ParserError)
                                {
                                    throw new ApplicationException($"{logPrefix}: ParseProtoBufData not support {protobufTypeName} data");
                                }
                                else
                                {
                                    entries.Add(entry);
                                }
                            }
                        }
                        _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: got {itemCount} item(s)");
                    });
                    // Only the base timeout applies here; this overload has no BsodEvent
                    // extension.
                    if (!collectRetrieveTask.Wait(TaskTimeout))
                    {
                        _log.Warning_($"{logPrefix}: Canceling ClientSdk collect/retrieve task due to not finish on time");
                        cancellationTokenSource.Cancel();
                        Task.WhenAny(collectRetrieveTask).Wait(); // the cancelled task stops adding to the list before it is returned
                    }
                    _log.Info_($"{logPrefix}: ClientSdk got total {entries.Count} item(s)");
                    return entries;
                }
                catch (Exception ex)
                {
                    _log.Error_("Error from SybeFenCollector").Trace_($"{logPrefix}: ClientSdk collect/retrieve task failed!\n{ex}");
                    // Unlike the other overload, failure returns an empty list, while null still
                    // means the SDK was missing or not initialized.
                    return new List<EntryDataType>();
                }
            }
        }
        public void EnablePerformanceMode()
        {
            // Blocks the caller until the cancel and restart pass finishes.
            StartPeriodicRequestAsync(PerfOn).Wait();
        }

        /// <summary>
        /// Blocks while the tabled periodic requests are cancelled; none are restarted.
        /// </summary>
        public void DisablePerformanceMode()
        {
            StartPeriodicRequestAsync(PerfOff).Wait();
        }

        public void UpdateDataForNextAlert()
        {
            // Each call takes the collect branch with a zero maximum age and discards the result.
            // The calls run one after another, and each can block for up to 5 minutes.
            _ = RetrieveInfo<OperatingSystemInfo>();
            _ = RetrieveInfo<BiosInfo>();
            _ = RetrieveInfo<TechHub.Datatypes.BluetoothStaticInfo>();
            _ = RetrieveInfo<TechHub.Datatypes.LANStaticData>();
            _ = RetrieveInfo<DimmInfo>();
            _ = RetrieveInfo<MemoryStaticInfo>();
            _ = RetrieveInfo<SystemboardInfo>();
            _ = RetrieveInfo<SystemInformation>();
            _ = RetrieveInfo<TechHub.Datatypes.WLANStaticData>();
            _ = RetrieveInfo<WWANData>();
        }

        public TechHub.Common.Utilities.DatatypeRestrictions RetrieveDatatypeRestrictions(CancellationTokenSource cancellationTokenSource)
        {
            // Blocks on the caller's token with no status check or registration, so InitClientSdk
            // must already have set a client.
            return _clientSdk!.GetCurrentDatatypeRestrictionsAsync(cancellationTokenSource.Token).GetAwaiter().GetResult();
        }
        public void Log(string msg)
        {
            _ = _log.Warning_(msg);
        }

        /// <summary>
        /// Returns the SDK sequence without enumerating it. The lock and checks cover only
        /// obtaining the sequence; errors raised while the caller enumerates it happen outside this
        /// method.
        /// </summary>
        public IAsyncEnumerable<TechHub.Client.Instrumentation.StampedCollectionDatatypeItem>?
            CollectDatatypeAsync(Type datatypeType, TimeSpan maximumAge, CancellationToken ct)
        {
            lock (_clientSdkSync)
            {
                if (_clientSdk is null)
                {
                    _log.Warning_($"{nameof(CollectDatatypeAsync)}: [DTPSHIM] ClientSdk is null");
                    return null;
                }

                var status = _clientSdk!.GetDtpStatusAsync().Result;
                if (status != DtpStatus.Up)
                {
                    _log.Error_($"{nameof(CollectDatatypeAsync)}(): DTP is unavailable due to the status is {status}.");
                    IsInitialized = false;
                    RegistrationAppId();
                }

                if (IsInitialized == false)
                {
                    _log.Warning_($"{nameof(CollectDatatypeAsync)}: [DTPSHIM] ClientSdk isn't initialized");
                    return null;
                }

                try
                {
                    return _clientSdk!.CollectDatatypeAsync(datatypeType, ItemId.All, maximumAge, ct);
                }
                catch (Exception ex)
                {
                    _log.Error_("Error from SybeFenCollector").Trace_($"{nameof(CollectDatatypeAsync)}: Failed to collect {datatypeType}.\n{ex}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Looks up the interval for a request kind in the Laptop chassis table, whatever the
        /// machine. When no entry exists it returns 24 * 60 = 1440, which the caller passes to
        /// TimeSpan.FromSeconds, giving 24 minutes.
        /// </summary>
        private static uint GetRequestTimePeriodBySeconds(DDVLITE_REQUEST request,
                                                          bool performanceModeOn)
        {
            if (!TimeInterval[Torritix.DataVault.DataProfile.TimeConfiguration.ChassisType.Laptop].TryGetValue(request,
                                                                                                           out var interval))
            {
                // default value if no settings.
                return 24 * 60;
            }

            // Chooses the performance or common interval from the same entry.
            return performanceModeOn ? interval.Performance : interval.Common;
        }
    }
}
