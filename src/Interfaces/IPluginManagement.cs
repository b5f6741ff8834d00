/*
 * Declares what a caller uses to take part in plugin sharing: Start connects to the managing
 * agent, and RpcSystemAvailableEvent reports when its registry can be used. Lookups and publishing
 * go through that registry. The peer members link to the agent that publishes a plugin, so that
 * GetInterfaceAsync can hand out a proxy to it. The shown callers subscribe to each event before
 * making the call that can raise it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torritix.UnifiedAgent.RemotePlugin.Common;

namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    /// <summary>
    /// The local agent's link to the managing agent and to its peers; created by
    /// PluginManagementClientFactory.Create and started with Start.
    /// </summary>
    public interface IPluginManagement : IDisposable
    {
        void Start();

        bool RpcSystemAvailable { get; }
        bool IsDisposed { get; }

        event EventHandler RpcSystemAvailableEvent;
        event EventHandler RpcSystemUnavailableEvent;
        event EventHandler<PublishedPluginInfo> RemotePluginPublishedEvent;
        event EventHandler<PublishedPluginInfo> RemotePluginLostEvent;

        event EventHandler<AgentDeets> PeerConnectedEvent;
        event EventHandler<AgentDeets> PeerDisconnectedEvent;
        event EventHandler<AgentDeets> PeerConnectFailedEvent;

        ValueTask<bool> IsPluginAvailableAsync(Guid pluginId);
        ValueTask<bool> IsPluginAvailableAsync(Type interfaceType);
        ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId);
        ValueTask<List<PublishedPluginInfo>> GetPluginInfoAsync(Type interfaceType);

        ValueTask PublishPluginAsync(PublishedPluginInfo pluginInfo, object plugin);

        bool IsPeerConnected(AgentDeets peerDeets);
        void RequestConnectToPeer(AgentDeets peerDeets, CancellationToken cancellationToken);
        /// <summary>
        /// The example and the tests wait for PeerConnectedEvent before calling this. The tests
        /// expect InvalidOperationException when there is no link to the publishing agent.
        /// </summary>
        ValueTask<object> GetInterfaceAsync(Type interfaceType, PublishedPluginInfo pluginInfo);
    }
}
