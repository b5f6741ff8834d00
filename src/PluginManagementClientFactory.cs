using Torritix.Client.Framework.Common;
using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Client
{
    /// <summary>
    /// The start of the library: creates the client of an agent; call Start on it to connect.
    /// </summary>
    public static class PluginManagementClientFactory
    {
        public static IPluginManagement Create(AgentDeets agentDeets, ITransportFactories transportFactories, int connectionTimeout, ILog logger)
        {
            return new PluginManagementClient(agentDeets, transportFactories, new PeerConnectionManager(agentDeets, transportFactories, connectionTimeout, logger), connectionTimeout, logger);
        }
    }
}
