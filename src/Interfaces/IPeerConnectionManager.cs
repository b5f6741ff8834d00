/*
 * Declares the peer side of an agent: PublishPlugin records a plugin and serves it to peers that
 * link in, RequestConnectToPeer opens a link to another agent and reports the outcome only through
 * the three events, and RetrieveInterface returns a proxy to a plugin over such a link.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.UnifiedAgent.RemotePlugin.Common;

namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    /// <summary>
    /// Serves this agent's plugins to its peers and links it to theirs.
    /// </summary>
    internal interface IPeerConnectionManager : IDisposable
    {
        bool IsDisposed { get; }

        event EventHandler<AgentDeets> PeerConnectedEvent;
        event EventHandler<AgentDeets> PeerDisconnectedEvent;
        event EventHandler<AgentDeets> PeerConnectFailedEvent;

        IReadOnlyDictionary<Guid, LocalPublishedPlugin> LocalPublishedPlugins { get; }

        void PublishPlugin(PublishedPluginInfo pluginInfo, object plugin);
        bool IsPeerConnected(AgentDeets peerDeets);
        void RequestConnectToPeer(AgentDeets peerDeets, CancellationToken cancellationToken);
        object RetrieveInterface(Type interfaceType, PublishedPluginInfo pluginInfo);
    }
}
