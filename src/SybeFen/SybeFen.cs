/*
 * MainShim owns the collector, analyzer and transmission shims and connects them to the agent's
 * plugin lifecycle events. When plugins start, each shim's InitClientSdk receives
 * DtpAvailabilityChanged as its callback. On a Registered status, shims that are not yet
 * initialized are asked to register, and ClientSdkAvailable is raised only when no shim other than
 * the transmission one is still uninitialized. When plugins stop, Unregister runs unless it has
 * already finished. _clientSdkSync serializes initialization, availability handling and
 * unregistration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Torritix.TechHub.Sdk.Common;
using DCAgent = Torritix.Client.Framework.Agent;
using DCCommon = Torritix.Client.Framework.Common;
using DCInterfaces = Torritix.Client.Framework.Interfaces;
using Torritix.DataVault.Utilities.Extensions;
using Torritix.DataVault.DataProfile;

namespace Torritix.DataVault.SybeFen
{
    /// <summary>
    /// MainShim reads and writes these public fields under its own lock: IsInitialized decides
    /// which shims get RegistrationAppId, and ShimLayerType exempts the transmission shim from
    /// blocking availability.
    /// </summary>
    public abstract class BaseShim
    {
        public bool IsInitialized;
        public bool IsStopped;
        public bool IsAppIdRegistered = false;
        public object ObjSync;
        public SubAgentType ShimLayerType;

        /// <summary>
        /// Implementations receive the plugin-start arguments and the handler to attach for SDK
        /// availability changes.
        /// </summary>
        public abstract void InitClientSdk(DCCommon.PluginsStartedEventArgs e, EventHandler<TechHub.Sdk.BaseClientSdk.DtpAvailabilityEventArgs> changed);
        public abstract void RegistrationAppId();
        public abstract Task<bool> UnregisterAsync();
    }

    /// <summary>
    /// 1). Handle shim message from Data Profile plugin.
    /// 2). Interact with Tech Hub Client SDK.
    /// </summary>
    public class MainShim
    {
        private List<BaseShim> _shimList = new List<BaseShim>();

        private object _clientSdkSync = new object();

        // External module register this event to monitor CoreClient available status.
        public event EventHandler ClientSdkAvailable;

        public DCCommon.ILog GetLog() { return _log; }

        /// <summary>
        /// Constructor: register Torritix Client Framework events
        /// </summary>
        public MainShim(DCAgent.Agent agent, DCCommon.ILog log)
        {
            _agent = agent;
            _log = log;
            // Sets the shared static log that DataProfileExport users, including ExportAlert,
            // write errors to.
            DataProfileExport.Log = _log;

            // List order sets the order in which shims are initialized, registered and
            // unregistered.
            _shimList.Add(new SybeFenCollector());
            _shimList.Add(new SybeFenAnalyzer());
            _shimList.Add(new SybeFenTransmission());

            // register PluginLoaded event
            _agent.AgentNotificationsEventHandler += OnAgentNotificationsEventHandler;
            _agent.PluginManager.PluginsLoaded += OnPluginLoaded;
            _agent.PluginManager.PluginsStarted += OnPluginsStarted;
            _agent.PluginManager.PluginsStopped += OnPluginStopped;
        }

        public TargetShimClass GetShimObject<TargetShimClass>() where TargetShimClass : BaseShim
        {
            // Returns the first shim of the requested type, or null if none matches.
            return _shimList.Where(x => x is TargetShimClass).FirstOrDefault() as TargetShimClass;
        }

        public bool Unregister()
        {
            _log.Info("UnRegistration flow is in progress");
            var result = true;
            lock (_clientSdkSync)
            {
                if (_shimList == null)
                {
                    return false;
                }
                foreach (var shim in _shimList)
                {
                    try
                    {
                        if (shim == null)
                        {
                            _log.Error("Unexpected null encountered in shim list!");
                            continue;
                        }

                        // Blocks on the async unregister while still holding the lock, so shims
                        // are unregistered one after another.
                        shim?.UnregisterAsync()?.GetAwaiter().GetResult();
                    }
                    catch (TechHub.Sdk.Exceptions.Configuration.ClientNotRegisteredException ex)
                    {
                        // An already-unregistered client counts as success: result stays true and
                        // the shim is still reset below.
                        _log.Warning_("Error from SybeFen").Trace_("Unregister: [DTPSHIM] TELNEVEL client has been unregistered already." + "\n" + ex.Message);
                    }
                    catch ( Exception ex)
                    {
                        // Any other failure sets the result to false and skips the reset, so that
                        // shim keeps its IsInitialized state.
                        _log.Error_("Unregister(): [DTPSHIM] UnregisterAsync " + ex.Message);
                        result = false;
                        continue;
                    }

                    // Reset
                    try
                    {
                        shim.IsInitialized = false;
                        shim.IsStopped = true;
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }

            // Set even when a shim failed, so OnPluginStopped will not try again.
            _unregistered = true;
            _log.Info("UnRegistration flow is done");
            return result;
        }

        public bool UnRegistered { get => _unregistered; }

        /// <summary>
        /// On Plugin Loaded
        /// Framework: At this point all Plugins have been loaded into the agent and initialized. This event is fired before they are started.
        /// </summary>
        private void OnPluginLoaded(object sender, DCCommon.PluginsLoadedEventArgs e)
        {
            PluginLog("OnPluginLoaded", e.ChangedPlugins);
        }

        private void DtpAvailabilityChanged(object sender, TechHub.Sdk.BaseClientSdk.DtpAvailabilityEventArgs e)
        {
            _log.Info_($"{nameof(DtpAvailabilityChanged)} DtpStatus has changed to {e.Status} from {sender}.");

            // Statuses other than Registered are only logged.
            if (e.Status != TechHub.Sdk.BaseClientSdk.DtpStatus.Registered)
            {
                return;
            }

            lock (_clientSdkSync)
            {
                // The query is lazy, so it is evaluated when enumerated and reflects the
                // IsInitialized values at that moment.
                var failed = _shimList?.Where(x => !x.IsInitialized);
                if (failed?.Any() == true)
                {
                    foreach (var toInit in failed)
                    {
                        toInit.RegistrationAppId();
                    }

                    // Checked again after the registration attempts, because RegistrationAppId is
                    // expected to set IsInitialized.
                    var stillNotInitialized = _shimList?.Where(x => !x.IsInitialized);
                    // An uninitialized transmission shim alone does not hold back availability,
                    // but any other uninitialized shim causes every remaining uninitialized shim
                    // to be logged and the event to be suppressed.
                    if (stillNotInitialized.Any(x => x.ShimLayerType != SubAgentType.TransmissionSubAgent))
                    {
                        foreach (var item in stillNotInitialized)
                        {
                            _log.Error($"{nameof(DtpAvailabilityChanged)} availability event from {sender} comes but {item} instance hasn't been established.");
                        }

                        return;
                    }
                }

                _log.Info($"DtpAvailabilityChanged all sdk instance has been initialized, notify TELNEVELDataCollector.Service.");
                // Raised on every Registered event that reaches this point, and while the lock is
                // still held.
                ClientSdkAvailable(this, null);
            }
        }

        /// <summary>
        /// On Plugins Started
        /// Framework: Called when all the Plugins are started, use this to perform any actions with Plugins that require other Plugins to be loaded.
        /// </summary>
        private void OnPluginsStarted(object sender, DCCommon.PluginsStartedEventArgs e)
        {
            PluginLog("OnPluginsStarted", e.ChangedPlugins);

            lock (_clientSdkSync)
            {
                // Because DtpAvailabilityChanged takes the same lock, a callback arriving on
                // another thread waits until every shim has run InitClientSdk.
                foreach (var shim in _shimList)
                {
                    shim.InitClientSdk(e, DtpAvailabilityChanged);
                }                
            }
        }

        /// <summary>
        /// On Plugin Stopped
        /// Framework: Called when the Plugins are stopped.
        /// </summary>
        private void OnPluginStopped(object sender, DCCommon.PluginsStoppedEventArgs e)
        {
            PluginLog("OnPluginStopped", e.ChangedPlugins);
            // Prevents a second unregistration after Unregister has already finished, whether it
            // ran here or was called directly.
            if (_unregistered)
            {
                return;
            }

            Unregister();
        }

        /// <summary>
        /// On Agent Notification
        /// </summary>
        private void OnAgentNotificationsEventHandler(object sender, DCCommon.AgentNotification e)
        {
            _log.Debug_($"{nameof(OnAgentNotificationsEventHandler)}(..., {e})");
        }

        #region Logging

        private void PluginLog(string prefix, IReadOnlyCollection<DCCommon.IFrameworkPlugin> plugins)
        {
            var sb = new StringBuilder();
            foreach (var plugin in plugins)
            {
                // Appends each plugin's name from its IAgentPlugin info, so plugins A and B log as
                // "OnPluginsStarted: [A] [B] ".
                sb.Append($"[{(plugin as DCInterfaces.IAgentPlugin).GetAgentPluginInfo().PluginName}] ");
            }

            _log.Debug_($"{prefix}: {sb}");
        }
        #endregion Logging


        private const string LogId = "SybeFen";
        private readonly DCAgent.Agent _agent;
        private readonly DCCommon.ILog _log;
        /// <summary>
        /// Written only by Unregister, and read by OnPluginStopped and UnRegistered.
        /// </summary>
        private bool _unregistered;
    }
}
