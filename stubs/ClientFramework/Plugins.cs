// Stand-in for the Torritix Client Framework's plug-in interfaces: what the agent loads and starts.
namespace Torritix.Client.Framework.Common
{
    public interface IFrameworkPlugin
    {
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public sealed record AgentPluginInfo(string PluginName);

    public interface IAgentPlugin : Torritix.Client.Framework.Common.IFrameworkPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
    }
}
