// Stand-in for the Torritix Client Framework agent: holds the plug-ins, raises the plug-in events, creates logs.
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Common
{
    public sealed class PluginsLoadedEventArgs(IReadOnlyCollection<IFrameworkPlugin> changedPlugins) : EventArgs { public IReadOnlyCollection<IFrameworkPlugin> ChangedPlugins { get; } = changedPlugins; }
    public sealed class PluginsStartedEventArgs(IReadOnlyCollection<IFrameworkPlugin> changedPlugins) : EventArgs { public IReadOnlyCollection<IFrameworkPlugin> ChangedPlugins { get; } = changedPlugins; }
    public sealed class PluginsStoppedEventArgs(IReadOnlyCollection<IFrameworkPlugin> changedPlugins) : EventArgs { public IReadOnlyCollection<IFrameworkPlugin> ChangedPlugins { get; } = changedPlugins; }
    public sealed class AgentNotification : EventArgs { }
}

namespace Torritix.Client.Framework.Agent
{
    public sealed class PluginManager
    {
        public event EventHandler<PluginsLoadedEventArgs>? PluginsLoaded;
        public event EventHandler<PluginsStartedEventArgs>? PluginsStarted;
        public event EventHandler<PluginsStoppedEventArgs>? PluginsStopped;
        internal void Start(IReadOnlyCollection<IFrameworkPlugin> plugins)
        {
            PluginsLoaded?.Invoke(this, new PluginsLoadedEventArgs(plugins));
            PluginsStarted?.Invoke(this, new PluginsStartedEventArgs(plugins));
        }
        internal void Stop(IReadOnlyCollection<IFrameworkPlugin> plugins) => PluginsStopped?.Invoke(this, new PluginsStoppedEventArgs(plugins));
    }

    public sealed class Agent(IEnumerable<IFrameworkPlugin> plugins)
    {
        private readonly IReadOnlyCollection<IFrameworkPlugin> _plugins = plugins.ToList().AsReadOnly();
        public PluginManager PluginManager { get; } = new PluginManager();
#pragma warning disable CS0067 // nothing on this machine sends agent notifications
        public event EventHandler<AgentNotification>? AgentNotificationsEventHandler;
#pragma warning restore CS0067
        public ILog CreateLog(string id) => new StandardErrorLog(id);
        public void StartThread() => PluginManager.Start(_plugins);
        public void StopThread() => PluginManager.Stop(_plugins);
    }
}
