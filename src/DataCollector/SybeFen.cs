/*
 * Hosts an agent with an instrumentation client SDK plugin and uses that SDK to read telemetry
 * datatypes. The constructor builds the agent configuration and subscribes to agent and plugin
 * events. When plugins start, the matching SDK plugin is captured, and its DTP availability
 * changes raise ClientSdkAvailable. Retrieval methods take a shared lock, check the SDK and DTP
 * status, and register the client through StartPeriodicRequestAsync(false) if needed. They then
 * stream items in a background task that is cancelled after five minutes. Performance-mode
 * switches cancel the periodic collection requests for every datatype in a fixed table and, in
 * performance mode, start them again.
 */
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.Injection;
using Torritix.DataVault.Reader;
using Torritix.DataVault.Utilities.Extensions;
using Torritix.DataVault.Utilities.Runtime;
using Torritix.TechHub.Client;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Common.Statistics;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Configuration;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.ErrorInfo;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Metadata;
using Torritix.UnifiedAgent.Common;
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.DataVault.DataCollector
{
    /// <summary>
    /// Dispose only stops the agent thread. It does not unregister the client SDK or detach any
    /// event handler.
    /// </summary>
    public class SybeFen : IDisposable
    {
        private const string LogId = "SybeFen";
        private readonly Agent _agent;
        private readonly Log _log;
        /// <summary>
        /// Holds the SDK plugin taken from OnPluginsStarted. It stays null until a started plugin
        /// batch contains an InstrumentationClientSdk, and while it is null every RetrieveInfo
        /// overload returns early.
        /// </summary>
        private InstrumentationClientSdk _clientSdk;
        private Guid _clientAppId;
        /// <summary>
        /// Set to true by StartPeriodicRequestAsync right after SetAppIdAsync. Cleared by
        /// Unregister. Once set, OnPluginsStarted stops replacing _clientSdk.
        /// </summary>
        private bool _clientSdkInitialized;
        /// <summary>
        /// Set after RegisterAsync succeeds or reports that the client is already registered. While
        /// it is false, each RetrieveInfo overload runs StartPeriodicRequestAsync(false) before
        /// collecting.
        /// </summary>
        private bool _appIdRegistered;
        /// <summary>
        /// Guards _clientSdk and both flags. Monitor locks are reentrant, and
        /// StartPeriodicRequestAsync takes this lock before its first await, so it still runs on
        /// the calling thread. A RetrieveInfo call that already holds the lock can therefore run it
        /// with Wait() and not block on itself.
        /// </summary>
        private readonly object _clientSdkSync = new object();
        /// <summary>
        /// Five minutes. This is how long the RetrieveInfo overloads and GetTaskResult wait before
        /// they cancel the shared token.
        /// </summary>
        private readonly TimeSpan TaskTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Only Unregister sets this, inside its finally block, so it becomes true even when
        /// unregistration throws.
        /// </summary>
        private bool _isStoppping;
        public bool IsStopping
		{
            get { return this._isStoppping; }
        }
        /// <summary>
        /// Raised with null event args when the SDK reports DtpStatus.Available. Handlers run while
        /// _clientSdkSync is held.
        /// </summary>
        public event EventHandler ClientSdkAvailable;

        //cache the data already retrieved from TD
        private Dictionary<Type, List<IMessage>> _datatypeCaches;

        private const bool PerfOn = true;
        private const bool PerfOff = false;
        /// <summary>
        /// Each row pairs a request id, used only to look up the collection interval, with the
        /// datatype used as the generic argument for the SDK calls. PERIODIC_SMART_INFO appears
        /// twice, so SmartDynamicInfo and SmartNvmeInfo get the same interval.
        /// </summary>
        private readonly (DDVLITE_REQUEST request, Type type)[] requestDatatypeTable =
        {
            (DDVLITE_REQUEST.PERIODIC_MEMORY_INFO,                            typeof(MemoryDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_PERF_INFO,                              typeof(OSSystemPerf)),
            (DDVLITE_REQUEST.PERIODIC_DISPLAY_INFO,                           typeof(BuiltInDisplayInfo)),
            (DDVLITE_REQUEST.PERIODIC_PM_CPU_DATA,                            typeof(CpuDynamicData)),
            (DDVLITE_REQUEST.PERIODIC_PHYSICAL_DISK_INFO,                     typeof(PhysicalDiskDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_BT_INFO,                                typeof(BluetoothDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_SMART_INFO,                             typeof(SmartDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_SMART_INFO,                             typeof(SmartNvmeInfo)),
            (DDVLITE_REQUEST.PERIODIC_LAN_DATA,                               typeof(LANDynamicData)),
            (DDVLITE_REQUEST.PERIODIC_WLAN_DATA,                              typeof(WLANDynamicData)),
            (DDVLITE_REQUEST.PERIODIC_FAN_DATA,                               typeof(FanData)),
            (DDVLITE_REQUEST.PERIODIC_THERMISTOR_INFO,                        typeof(ThermalInfo)),
            (DDVLITE_REQUEST.PERIODIC_BATTERY_INFO,                           typeof(BatteryDynamicData)),
            (DDVLITE_REQUEST.PERIODIC_NVIDIA_PERF_PLUGIN,                     typeof(NvidiaGraphicDynamicInfo)),
            (DDVLITE_REQUEST.PERIODIC_ATI_PERF_PLUGIN,                        typeof(AmdGraphicDynamicInfo)),
        };

        #region Initialization


        /// <summary>
        /// Only builds and wires the agent. Nothing runs until RunAndBlock or StartThread is
        /// called. clientAppId is stored here and sent to the SDK later by
        /// StartPeriodicRequestAsync.
        /// </summary>
        public SybeFen(
            Guid uniqueAgentGuid,
            Guid userProcessMutexGuid,
            string productName,
            string serviceName,
            string productVersion,
            string[] pluginWildcards,
            bool allowUnelevatedExecution,
            Guid clientAppId
        )
        {
            UnifiedAgentConfig config = new UnifiedAgentConfig(uniqueAgentGuid, userProcessMutexGuid);
            config.ProductName = productName;
            config.ProductVersion = productVersion;
            config.ServiceName = serviceName;
            config.PluginWildcards = pluginWildcards;
            config.AllowUnelevatedExecution = allowUnelevatedExecution;
            // Five 20-byte values are passed to the agent as the accepted certificate hashes.
            config.ValidCertificateHashes = new byte[][]
            {
                new byte[] { 97, 193, 209, 103, 65, 65, 38, 19, 35, 214, 145, 160, 70, 178, 89, 106, 115, 36, 7, 142 },
                new byte[] { 194, 113, 193, 127, 43, 127, 89, 43, 166, 164, 38, 124, 62, 152, 187, 243, 76, 141, 184, 196 },
                new byte[] { 38, 8, 38, 197, 171, 212, 32, 239, 195, 123, 225, 9, 255, 227, 105, 69, 103, 6, 12, 84 },
                new byte[] { 66, 213, 237, 51, 148, 178, 114, 103, 45, 74, 204, 251, 215, 254, 159, 200, 139, 232, 207, 89 },
                new byte[] { 40, 170, 122, 224, 229, 60, 249, 82, 114, 100, 210, 119, 194, 29, 243, 111, 127, 110, 238, 238 },
            };
            _agent = new Agent(config);
            _log = _agent.CreateLog(LogId);
            // DataProfileExport.Log is static, so the log of the most recently built instance is
            // used process-wide.
            DataProfileExport.Log = _log;

            // Handlers are attached before the agent starts, so the first plugin load and start
            // events are not missed.
            _agent.AgentNotificationsEventHandler += OnAgentNotificationsEventHandler;
            _agent.PluginManager.PluginsLoaded += OnPluginLoaded;
            _agent.PluginManager.PluginsStarted += OnPluginsStarted;
            _agent.PluginManager.PluginsStopped += OnPluginStopped;
            _clientAppId = clientAppId;
            _datatypeCaches = new Dictionary<Type, List<IMessage>>();
        }

        /// <summary>
        /// Blocks the caller for as long as the agent runs. StartThread is the non-blocking
        /// alternative.
        /// </summary>
        public void RunAndBlock()
        {
            if (_agent == null)
            {
                _log.Warning_("RunAndBlock agent is null.");
                return;
            }
            _agent.RunAndBlock();
        }

        public void StartThread()
        {
            if (_agent == null)
            {
                _log.Warning_("StartThread agent is null.");
                return;
            }
            _agent.StartThread();
        }

        public void StopThread()
        {
            if (_agent == null)
            {
                _log.Warning_("StopThread agent is null.");
                return;
            }
            _agent.StopThread();
        }

        public void StopAgent()
        {
            if (_agent == null)
            {
                _log.Warning_("StopAgent agent is null.");
                return;
            }
            _agent.StopAgent();
        }

        /// <summary>
        /// The agent thread is stopped only when it is still alive, so calling Dispose after
        /// StopThread does not stop it twice.
        /// </summary>
        public void Dispose()
        {
            _log.Debug_("Dispose Agent.StopThread()...");

            if (_agent == null)
            {
                _log.Error_("StartThread agent is null.");
            }
            else if (_agent.IsThreadAlive)
            {
                _agent.StopThread();
            }

            _log.Debug_("Dispose Agent.StopThread() returned.");

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs under the lock. It returns true when unregistration succeeds, when the SDK reports
        /// that the client is not registered, or when there was nothing to unregister. It returns
        /// false only for other exceptions. The finally block clears both flags in every case, so
        /// the next retrieval registers again.
        /// </summary>
        public bool Unregister()
        {
            lock (_clientSdkSync)
            {
                if (_clientSdkInitialized && _clientSdk != null)
                {
                    try
                    {
                        _clientSdk.UnregisterAsync()
                        .GetAwaiter().GetResult();
                        return true;
                    }
                    catch (ClientNotRegisteredException ex)
                    {
                        _log.Warning_("Error from SybeFen").Trace_("StartPeriodicRequestAsync: [DTPSHIM] TELNEVEL client has been unregistered already.\n" + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _log.Error_("OnPluginsStarted(): [DTPSHIM] UnregisterAsync " + ex.Message);
                        return false;
                    }
                    finally
                    {
                        _clientSdkInitialized = false;
                        _appIdRegistered = false;
                        _isStoppping = true;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Only logs the names of the loaded plugins.
        /// </summary>
        private void OnPluginLoaded(object sender, PluginsLoadedEventArgs e)
        {
            this.PluginLog(nameof(OnPluginLoaded), e.ChangedPlugins);
        }

        /// <summary>
        /// The status is logged before the null check, so changes that arrive before any SDK is
        /// captured are still recorded.
        /// </summary>
        private void DtpAvailabilityChanged(object sender, DtpAvailabilityEventArgs e)
        {
            _log.Info_(string.Format("{0} DtpStatus has changed to {1}.", nameof(DtpAvailabilityChanged), e.Status));
            if (_clientSdk == null)
            {
                _log.Error("DtpAvailabilityChanged event comes but sdk instance hasn't been established.");
                return;
            }

            lock (_clientSdkSync)
            {
                if (e.Status == DtpStatus.Available)
                {
                    ClientSdkAvailable.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Takes the first InstrumentationClientSdk among the changed plugins. It is stored only
        /// while _clientSdkInitialized is false, so a later batch can replace it until
        /// StartPeriodicRequestAsync has run. The handler is attached to each instance that gets
        /// stored.
        /// </summary>
        private void OnPluginsStarted(object sender, PluginsStartedEventArgs e)
        {
            PluginLog(nameof(OnPluginsStarted), e.ChangedPlugins);
            InstrumentationClientSdk instrumentationClientSdk = e.ChangedPlugins.FirstOrDefault(o => (o is InstrumentationClientSdk)) as InstrumentationClientSdk;
            if (instrumentationClientSdk != null)
            {
                lock (_clientSdkSync)
                {
                    if (!_clientSdkInitialized)
                    {
                        _clientSdk = instrumentationClientSdk;
                        _clientSdk.DtpAvailabilityChanged += DtpAvailabilityChanged;
                        _log.Info_("OnPluginsStarted initialized Client Sdk Plugin.");
                    }
                }
            }
        }

        /// <summary>
        /// Any plugin stop, whichever plugin it is, triggers Unregister.
        /// </summary>
        private void OnPluginStopped(object sender, PluginsStoppedEventArgs e)
        {
            PluginLog(nameof(OnPluginStopped), e.ChangedPlugins);
            Unregister();
        }

        private void OnAgentNotificationsEventHandler(object sender, AgentNotification e)
        {
            _log.Debug_($"{nameof(OnAgentNotificationsEventHandler)}(..., {e})");
        }

        /// <summary>
        /// Builds a string such as "[A] [B] " from each plugin's agent plugin info and writes it at
        /// debug level.
        /// </summary>
        private void PluginLog(string prefix, IReadOnlyCollection<IFrameworkPlugin> plugins)
        {
            StringBuilder plugins2 = new StringBuilder();
            foreach (IFrameworkPlugin plugin in plugins)
            {
                plugins2.Append("[" + (plugin as IAgentPlugin).GetAgentPluginInfo().PluginName + "] ");
            }
            _log.Debug_($"{prefix}: {plugins2}");
        }

        #endregion Initialization

        #region Periodic-request

        /// <summary>
        /// Cancels the requests one after another. A failure on one request is logged, and the
        /// remaining requests are still cancelled.
        /// </summary>
        private async Task CancelPeriodicRequestAsync(List<PeriodicCollectionRequest> requests)
        {
            foreach (var req in requests)
            {
                try
                {
                    await req.CancelAsync();
                }
                catch (Exception ex)
                {
                    _log.Error_("Error from SybeFen").Error_("CancelPeriodicRequestAsync: [DTPSHIM] cancel failed: " + ex.Message + "\n");
                }
            }
        }

        /// <summary>
        /// Under the lock it sets the app id, marks the SDK as initialized, unregisters, and
        /// registers again, so every call starts from a fresh registration. After the lock it
        /// cancels the existing periodic requests for every table row. In performance mode it then
        /// starts a new request per row. Reflection is used because each row's datatype is only
        /// known at run time. Errors are logged rather than thrown, so callers that Wait() on this
        /// task return normally.
        /// </summary>
        private async Task StartPeriodicRequestAsync(bool enablePerformanceMode)
        {
            try
            {
                lock (_clientSdkSync)
                {
                    // The app id has to be set before registering. If this call throws, the outer
                    // catch logs it and _clientSdkInitialized stays false.
                    _clientSdk.SetAppIdAsync(_clientAppId).Wait();
                    _clientSdkInitialized = true;
                    try
                    {
                        // A ClientNotRegisteredException here only means there was nothing to
                        // remove, so it is logged as a warning and registration goes ahead.
                        _clientSdk.UnregisterAsync()
                            .GetAwaiter().GetResult();
                    }
                    catch (ClientNotRegisteredException ex)
                    {
                        _log.Warning_("Error from SybeFen").Trace_("StartPeriodicRequestAsync: [DTPSHIM] TELNEVEL client has been unregistered already.\n" + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _log.Error_("Error from SybeFen").Trace_("StartPeriodicRequestAsync(): [DTPSHIM] UnregisterAsync " + ex.Message);
                    }

                    try
                    {
                        // ClientAlreadyRegisteredException is treated as success. Any other
                        // failure leaves _appIdRegistered false, so the next retrieval tries
                        // again.
                        _clientSdk
                        .RegisterAsync()
                        .GetAwaiter().GetResult();
                        _appIdRegistered = true;
                    }
                    catch (ClientAlreadyRegisteredException ex)
                    {
                        _log.Warning_("Error from SybeFen").Trace_("StartPeriodicRequestAsync: [DTPSHIM] TELNEVEL client has been registered already.\n" + ex.Message);
                        _appIdRegistered = true;
                    }
                    catch (Exception ex)
                    {
                        _log.Error_("Error from SybeFen").Trace_("StartPeriodicRequestAsync: [DTPSHIM] Failed to register ClientSdk.\n" + ex.Message);
                    }
                }

                _log.Info_("Entering " + (enablePerformanceMode ? "Performance" : "Common") + " mode");

                using (var cancellationTokenSource = new CancellationTokenSource())
                {
                    // Reset
                    foreach (var tup in requestDatatypeTable)
                    {
                        Type dataType = tup.Item2;
                        try
                        {
                            // Calls RetrievePeriodicCollectionRequestAsync for this row's datatype
                            // and casts the boxed result to an async sequence. It then reads the
                            // whole sequence into a list before cancelling each request. A failure
                            // for one row is logged, and the loop moves on to the next row.
                            var requests = await ((IAsyncEnumerable<PeriodicCollectionRequest>)typeof(InstrumentationClientSdk).GetMethod("RetrievePeriodicCollectionRequestAsync").MakeGenericMethod(dataType).Invoke(_clientSdk, new object[] { string.Empty, cancellationTokenSource.Token })).ToListAsync();
                            await CancelPeriodicRequestAsync(requests);
                        }
                        catch (Exception ex)
                        {
                            _log.Error_("StartPeriodicRequestAsync: [DTPSHIM] Failed to set RetrievePeriodicCollectionRequestAsync.\n" + ex.Message + "\n" + ex.StackTrace + "\n");
                        }
                    }


                    // Common mode stops after the reset, which leaves no periodic requests running
                    // for the table's datatypes.
                    if (!enablePerformanceMode)
                        return;

                    foreach (var tup in requestDatatypeTable)
                    {
                        DDVLITE_REQUEST request = tup.request;
                        Type dataType = tup.type;

                        try
                        {
                            // Starts a periodic request for this datatype. It repeats every
                            // getTimeInterval seconds and runs for 30 days, with the same token as
                            // the reset step.
                            await (Task<PeriodicCollectionRequest>)typeof(InstrumentationClientSdk).GetMethod("StartPeriodicCollectionRequestAsync").MakeGenericMethod(dataType).Invoke(_clientSdk,
                                new object[] { string.Empty, TimeSpan.FromSeconds(getTimeInterval(request, enablePerformanceMode)), TimeSpan.FromDays(30), cancellationTokenSource.Token }
                                );
                        }
                        catch (Exception ex)
                        {
                            _log.Error_("StartPeriodicRequestAsync: [DTPSHIM] Failed to set StartPeriodicCollectionRequestAsync.\n" + ex.Message + "\n");
                        }
                    }

                    return;
                }
                //
                // Helper to get the time interval for PerBus or TH request
                //
                uint getTimeInterval(DDVLITE_REQUEST request, bool performanceModeOn)
                {
                    if (!TimeConfiguration.TimeInterval[TimeConfiguration.ChassisType.Laptop].TryGetValue(request, out var interval))
                        return 24 * 60;

                    if (!enablePerformanceMode)
                    {
                        return interval.Common;
                    }
                    else
                    {
                        return interval.Performance;
                    }
                }


            }
            catch (Exception ex)
            {
                // Catches failures outside the per-row handlers, such as SetAppIdAsync throwing,
                // so the returned task always completes without an exception.
                _log.Error_("Error from SybeFen").Trace_("StartPeriodicRequestAsync: [DTPSHIM] Failed to set StartPeriodicRequestAsync.\n" + ex.Message);
            }
        }

        #endregion Periodic-request

        #region RetrieveDataApi

        /// <summary>
        /// On a cache miss it calls RetrieveInfo and caches the result only if it is non-empty. A
        /// null or empty result comes back as an empty list and is fetched again on the next call.
        /// For example, a first call that yields 3 items stores them, and later calls return those
        /// same 3 items without contacting the SDK.
        /// </summary>
        public List<ProtobufType> GetCacheOrRetrieveInfo<ProtobufType>()
            where ProtobufType : class, IMessage<ProtobufType>, IMetadataProvider<ICollectionDatatypeMetadata>, new()
        {
            if (!_datatypeCaches.TryGetValue(typeof(ProtobufType), out var cache_list))
            {
                try
                {
                    var items = this.RetrieveInfo<ProtobufType>();
                    var list = items?.Select(x => x.Value).ToList<ProtobufType>();

                    if (list != null && list.Any())
                    {
                        _datatypeCaches.Add(typeof(ProtobufType), new List<IMessage>(list));
                    }

                    return list ?? new List<ProtobufType>();

                }
                catch (Exception ex)
                {
                    _log.Error_("Error from SybeFen").Debug_($"GetCacheOrRetrieveInfo: Failed to collect {typeof(ProtobufType).Name}.\n{ex.Message}");
                    return new List<ProtobufType>();
                }
            }
            else
            {
                _log.Debug_($"GetCacheOrRetrieveInfo: data from CACHE for {typeof(ProtobufType).Name}");
                // Cached values are stored as IMessage and cast back to the requested type.
                return cache_list?.Select(x => { return ((ProtobufType)x); }).ToList<ProtobufType>() ?? new List<ProtobufType>();
            }
        }

        /// <summary>
        /// With both times left at default it runs a fresh collection, and otherwise it reads
        /// stored data for the given range. It returns null if the SDK is absent, DTP is
        /// unavailable, initialization failed, or collection throws. After a timeout it returns
        /// whatever items arrived before cancellation. The whole call holds the lock, so concurrent
        /// retrievals run one at a time.
        /// </summary>
        public List<StampedDatatypeItem<ProtobufType>> RetrieveInfo<ProtobufType>(DateTimeOffset startTime = default, DateTimeOffset endTime = default)
            where ProtobufType : class, IMessage<ProtobufType>, IMetadataProvider<ICollectionDatatypeMetadata>, new()
        {
            lock (_clientSdkSync)
            {
                if (_clientSdk == null)
                {
                    _log.Warning_("RetrieveInfo: ClientSdk is null");
                    return null;
                }

                // Blocks on the status query while holding the lock.
                DtpStatus dtpStatus = _clientSdk.GetDtpStatusAsync().Result;
                if (dtpStatus != DtpStatus.Available)
                {
                    _log.Warning_($"{nameof(RetrieveInfo)}(): DTP is unavailable due to the status is {dtpStatus}.");
                    return null;
                }

                // Registers lazily on the first retrieval. This runs on the current thread, which
                // already holds the lock.
                if (!_appIdRegistered)
                {
                    StartPeriodicRequestAsync(false).Wait();
                }

                if (!_clientSdkInitialized)
                {
                    _log.Warning_("RetrieveInfo: ClientSdk isn't initialized");
                    return null;
                }

                try
                {
                    var infos = new List<StampedDatatypeItem<ProtobufType>>();
                    var cancellationTokenSource = new CancellationTokenSource();

                    using (cancellationTokenSource)
                    {
                        // The stream is read on a pool thread so this thread can wait with a
                        // timeout and cancel the stream if it runs too long.
                        var retrieveTask = Task.Run(async () =>
                        {
                            IAsyncEnumerable<StampedDatatypeItem<ProtobufType>> enumerable;
                            if (startTime == default && endTime == default)
                            {
                                enumerable = _clientSdk.CollectDatatypeAsync<ProtobufType>(string.Empty, TimeSpan.Zero, cancellationTokenSource.Token);
                            }
                            else
                            {
                                _log.Warning_($"{nameof(RetrieveInfo)}: [DTPSHIM] RetrieveDatatypeAsync ({typeof(ProtobufType)} , {startTime} - {endTime})");
                                enumerable = _clientSdk.RetrieveDatatypeAsync<ProtobufType>(string.Empty, startTime, endTime, cancellationTokenSource.Token);
                            }

                            await foreach (var item in enumerable)
                            {
                                infos.Add(item);
							}

                        });
                        // A task that faults before the timeout makes Wait throw, and the catch
                        // below turns that into null.
                        if (!retrieveTask.Wait(TaskTimeout))
                        {
                            _log.Error_("Error from SybeFen").Warning_("RetrieveInfo: Canceling Client SDK testing task as it did not finish on time");
                            cancellationTokenSource.Cancel();
                            // WhenAny completes when the task ends and does not rethrow the task's
                            // exception, so waiting for a cancelled task here does not throw.
                            Task.WhenAny(retrieveTask).Wait(); // the cancelled task stops adding to the list before it is returned
                        }

                        _log.Info_($"{nameof(RetrieveInfo)}.{typeof(ProtobufType).Name}: got total {infos.Count}");

                        return infos;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error_("Error from SybeFen").Debug_("RetrieveInfo: Failed to collect " + typeof(ProtobufType).Name + ".\n" + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Return the task, so client can use task.IsCompleted to ensure cancellationTokenSource is valid.
        /// </summary>
        /// <typeparam name="ProtobufType"></typeparam>
        /// <param name="cancellationTokenSource"></param>
        /// <returns></returns>
        public async Task<List<StampedDatatypeItem<ProtobufType>>> TaskCollectionAsync<ProtobufType>(CancellationTokenSource cancellationTokenSource)
            where ProtobufType : class, IMessage<ProtobufType>, IMetadataProvider<ICollectionDatatypeMetadata>, new()
        {
            // Unlike RetrieveInfo, this takes no lock and checks neither DTP status nor
            // registration, and it uses _clientSdk as it is. The caller owns the token source and
            // can pass the task to GetTaskResult or to the list-based RetrieveInfo. Exceptions
            // reach whoever awaits the task.
            var infos = new List<StampedDatatypeItem<ProtobufType>>();

            await foreach (var item in _clientSdk.CollectDatatypeAsync<ProtobufType>(string.Empty, TimeSpan.Zero, cancellationTokenSource.Token))
            {
                infos.Add(item);
            }
            _log.Debug($"{nameof(TaskCollectionAsync)}.{typeof(ProtobufType).Name}: got total {infos.Count}");

            return infos;
        }

        /// <summary>
        /// Same as the overload above, but it reads stored items between startTime and endTime.
        /// </summary>
        public async Task<List<StampedDatatypeItem<ProtobufType>>> TaskCollectionAsync<ProtobufType>(CancellationTokenSource cancellationTokenSource, DateTimeOffset startTime, DateTimeOffset endTime)
            where ProtobufType : class, IMessage<ProtobufType>, IMetadataProvider<ICollectionDatatypeMetadata>, new()
        {
            var infos = new List<StampedDatatypeItem<ProtobufType>>();

            await foreach (var item in _clientSdk.RetrieveDatatypeAsync<ProtobufType>(string.Empty, startTime, endTime, cancellationTokenSource.Token))
            {
                infos.Add(item);
            }
            _log.Debug($"{nameof(TaskCollectionAsync)}.{typeof(ProtobufType).Name}: got total {infos.Count}");

            return infos;
        }

        /// <summary>
        /// Waits up to TaskTimeout. On timeout it cancels the token but does not wait again, so it
        /// returns null even if the task finishes later. A task that faulted before the timeout
        /// makes Wait throw, and that is also logged and turned into null.
        /// </summary>
        public List<StampedDatatypeItem<ProtobufType>> GetTaskResult<ProtobufType>(Task<List<StampedDatatypeItem<ProtobufType>>> task, CancellationTokenSource cancellationTokenSource)
            where ProtobufType : class, IMessage<ProtobufType>, IMetadataProvider<ICollectionDatatypeMetadata>, new()
        {
            try
            {
                if (!task.Wait(TaskTimeout))
                {
                    _log.Error_("Error from SybeFen").Debug_("GetTaskResult: Canceling Client SDK for " + typeof(ProtobufType).Name + " as it did not finish on time");
                    cancellationTokenSource.Cancel();
                }

                return task.IsCompletedSuccessfully ? task.Result : null;
            }
            catch (Exception ex)
            {
                _log.Error_("Error from SybeFen").Debug_($"{nameof(GetTaskResult)}: exception thrown for Task-{typeof(ProtobufType).Name} - {ex}");
                return null;
            }
        }

        /// <summary>
        /// Collects nothing itself. It checks the SDK and DTP status, registers if needed, then
        /// waits for all of the caller's tasks together. If they have not all finished within
        /// TaskTimeout, one shared token is cancelled. A null list returns at once, and a failure
        /// in any task is logged and not rethrown.
        /// </summary>
        public void RetrieveInfo(List<Task> retrieveInfoTaskList, CancellationTokenSource cancellationTokenSource)
        {
            if (retrieveInfoTaskList == null)
            {
                return;
            }

            lock (_clientSdkSync)
            {
                if (_clientSdk == null)
                {
                    _log.Warning_("RetrieveInfo: ClientSdk is null");
                    return;
                }

                DtpStatus dtpStatus = _clientSdk.GetDtpStatusAsync().Result;
                if (dtpStatus != DtpStatus.Available)
                {
                    _log.Warning_($"{nameof(RetrieveInfo)}(): DTP is unavailable due to the status is {dtpStatus}.");
                    return;
                }

                if (!_appIdRegistered)
                {
                    StartPeriodicRequestAsync(false).Wait();
                }

                if (!_clientSdkInitialized)
                {
                    _log.Warning_("RetrieveInfo: ClientSdk isn't initialized");
                    return;
                }

                try
                {
                    if (!Task.WhenAll(retrieveInfoTaskList).Wait(TaskTimeout))
                    {
                        cancellationTokenSource.Cancel();
                    }
                }
                catch (Exception ex)
                {
                    _log.Error_("Error from SybeFen").Debug_("RetrieveInfo: " + ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Collects like RetrieveInfo&lt;ProtobufType&gt; and converts each item with
        /// EntryDataType.ParseProtoBufData. Precondition failures return null, but a failure during
        /// collection or parsing returns an empty list.
        /// </summary>
        public List<EntryDataType> RetrieveInfo<ProtobufType, EntryDataType>(DateTimeOffset startTime = default(DateTimeOffset), DateTimeOffset endTime = default(DateTimeOffset))
            where ProtobufType : class, IMessage<ProtobufType>, IMetadataProvider<ICollectionDatatypeMetadata>, new()
            where EntryDataType : EntryDataBase, new()
        {
            lock (_clientSdkSync)
            {
                if (_clientSdk == null)
                {
                    _log.Warning_("RetrieveInfo: [DTPSHIM] ClientSdk is null");
                    return null;
                }

                DtpStatus dtpStatus = _clientSdk.GetDtpStatusAsync().Result;
                if (dtpStatus != DtpStatus.Available)
                {
                    _log.Error_($"{nameof(RetrieveInfo)}(): DTP is unavailable due to the status is {dtpStatus}.");
                    return null;
                }

                if (!_appIdRegistered)
                {
                    StartPeriodicRequestAsync(false).Wait();
                }

                if (!_clientSdkInitialized)
                {
                    _log.Warning_("RetrieveInfo: [DTPSHIM] ClientSdk isn't initialized");
                    return null;
                }

                try
                {
                    List<EntryDataType> ret = new List<EntryDataType>();

                    var cancellationTokenSource = new CancellationTokenSource();
                    using (cancellationTokenSource)
                    {
                        var retrieveTask = Task.Run(async () =>
                        {
                            IAsyncEnumerable<StampedDatatypeItem<ProtobufType>> enumerable;
                            if (startTime == default && endTime == default)
                            {
                                enumerable = _clientSdk.CollectDatatypeAsync<ProtobufType>(string.Empty, TimeSpan.Zero, cancellationTokenSource.Token);
                            }
                            else
                            {
                                _log.Warning_($"{nameof(RetrieveInfo)}: [DTPSHIM] RetrieveDatatypeAsync ({typeof(ProtobufType)} , {startTime} - {endTime})");
                                enumerable = _clientSdk.RetrieveDatatypeAsync<ProtobufType>(string.Empty, startTime, endTime, cancellationTokenSource.Token);
                            }
                            // Gives each distinct ItemId a dense id in order of first appearance.
                            // For the sequence "a", "b", "a", the ids are 0, 1 and 0. An item with
                            // a null ItemId keeps whatever id the previous item left, and the
                            // parser can change id through ref, with the change carried into the
                            // next item.
                            uint id = 0;
                            var itemIdTable = new Dictionary<string, uint>();

                            var enumerator = enumerable.GetAsyncEnumerator();

                            try
                            {

                                while (await enumerator.MoveNextAsync())
                                {
                                    var item = enumerator.Current;

                                    if (item.ItemId != null && !itemIdTable.TryGetValue(item.ItemId, out id))
                                    {
                                        itemIdTable[item.ItemId] = id = (uint)itemIdTable.Count;
                                    }

                                    EntryDataType entryData = new EntryDataType();
                                    // The timestamp is passed as a Windows file time:
                                    // 100-nanosecond ticks since 1601 UTC, cast to ulong.
                                    switch (entryData.ParseProtoBufData(item.Value, (ulong)item.Timestamp.ToFileTime(), item?.ItemId, ref id))
                                    {
                                        // ParserOK and any value not listed keep the entry.
                                        // ParserSkip drops it. ParserError throws, which faults
                                        // the task, makes Wait throw, and ends in the empty-list
                                        // catch below.
                                        case ParserResult.ParserOK:
                                        default:
                                            ret.Add(entryData);
                                            break;
                                        case ParserResult.ParserSkip:
                                            break;
                                        case ParserResult.ParserError:
                                            throw new ApplicationException($"RetrieveInfo<{typeof(EntryDataType).Name}>(): ParseProtoBufData not support {typeof(ProtobufType).Name} data");
                                    }
                                }
                                


                            }
                            finally
                            {
                                // The enumerator is disposed even when parsing throws or the token
                                // is cancelled.
                                await enumerator.DisposeAsync();
                            }

                        });
                        if (!retrieveTask.Wait(TaskTimeout))
                        {
                            _log.Warning_("RetrieveInfo: Canceling Client SDK testing task as it did not finish on time");
                            cancellationTokenSource.Cancel();
                            // WhenAny does not rethrow the task's exception, so the entries parsed
                            // before cancellation are still returned.
                            Task.WhenAny(retrieveTask).Wait(); // the cancelled task stops adding to the list before it is returned
                        }

                        _log.Info_($"{nameof(RetrieveInfo)}: Get total {ret.Count} item(s) for {typeof(ProtobufType).Name}");

                        return ret;
                    } //end of using

                }
                catch (Exception ex)
                {
                    _log.Error_("Error from SybeFen").Trace_($"{nameof(RetrieveInfo)}: Failed to collect {typeof(EntryDataType)}.\n{ex}");
                    return new List<EntryDataType>();
                }

            }
        }

        /// <summary>
        /// Blocks until every table datatype has been reset and restarted with performance
        /// intervals. It also registers the client again.
        /// </summary>
        public void EnablePerformanceMode()
        {
            StartPeriodicRequestAsync(enablePerformanceMode: true).Wait();
        }

        /// <summary>
        /// Blocks until every table datatype's periodic request is cancelled. The client is
        /// registered again, but no new requests are started.
        /// </summary>
        public void DisablePerformanceMode()
        {
            StartPeriodicRequestAsync(enablePerformanceMode: false).Wait();
        }

        /// <summary>
        /// Uses _clientSdk with no lock or null check and blocks until the SDK answers.
        /// </summary>
        public DatatypeRestrictions RetrieveDatatypeRestrictions(CancellationTokenSource cancellationTokenSource)
        {
            return this._clientSdk.GetCurrentDatatypeRestrictionsAsync(cancellationTokenSource.Token).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Writes the message at warning level, whatever its content.
        /// </summary>
        public void Log(string msg)
        {
            _log.Warning_(msg);
        }

        #endregion.
    }
}
