using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.UnifiedAgent.RemotePlugin.Common;

namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    /// <summary>
    /// What the managing agent serves to each agent, under the "IRemoteManagement:" prefix.
    /// </summary>
    public interface IRemoteManagement
    {
        event EventHandler<PublishedPluginInfo> PluginPublishedEvent;
        event EventHandler<PublishedPluginInfo> PluginLostEvent;

        ValueTask RegisterSubAgentAsync(AgentDeets agentDeets);
        ValueTask RegisterPluginAsync(PublishedPluginInfo pluginInfo);
        ValueTask<bool> IsPluginAvailableAsync(Guid pluginId);
        /// <summary>
        /// By-type calls take the interface's full name, matched against the names in
        /// InterfaceTypes.
        /// </summary>
        ValueTask<bool> IsPluginAvailableByTypeAsync(string interfaceFullName);
        ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId);
        ValueTask<List<PublishedPluginInfo>> GetPluginInfoByTypeAsync(string interfaceFullName);
    }
}
