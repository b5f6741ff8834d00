/*
 * Handles the peer side of one agent. A background loop accepts links from peers on the pipe
 * endpoint named by this agent's Id and serves every published plugin on each of them.
 * RequestConnectToPeer opens outgoing links, and RetrieveInterface attaches proxies to those
 * links. Interfaces are served, and proxies attached, with method names prefixed by the plugin Id
 * and a colon, so both ends must use the same Id. _lock guards both link collections and the swap
 * of the published-plugin map, and Dispose cancels the accept loop and disposes every link.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using StreamJsonRpc;

namespace Torritix.UnifiedAgent.RemotePlugin.Client
{
    /// <summary>
    /// Listens on this agent's endpoint (its Id) and serves every local plugin on every incoming
    /// link; links to peers on request, and gives proxies to their plugins.
    /// </summary>
    internal class PeerConnectionManager : IPeerConnectionManager
    {
        private readonly ITransportFactories _transportFactories;
        /// <summary>
        /// In milliseconds; passed on as the timeoutMilliseconds of each outgoing ConnectAsync.
        /// </summary>
        private readonly int _connectionTimeout;
        private readonly ILog _Logger;
        private readonly CancellationTokenSource _disposalCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Held by ListenAsync, PublishPlugin and the link handlers, so that serving and recording
        /// happen as one step.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Immutable so that LocalPublishedPlugins can hand out the current map without locking;
        /// each publish swaps in a new map under _lock.
        /// </summary>
        private ImmutableDictionary<Guid, LocalPublishedPlugin> _localPublishedPlugins = ImmutableDictionary<Guid, LocalPublishedPlugin>.Empty;
        /// <summary>
        /// Links opened by peers to this agent; each serves every local plugin, and each is removed
        /// when it drops.
        /// </summary>
        private readonly List<JsonRpc> _incomingLinks = new List<JsonRpc>();
        /// <summary>
        /// Outgoing links keyed by the peer's agent Id; only these carry proxies, and
        /// RetrieveInterface looks them up here.
        /// </summary>
        private readonly Dictionary<Guid, JsonRpc> _peerLinks = new Dictionary<Guid, JsonRpc>();

        public PeerConnectionManager(AgentDeets agentDeets, ITransportFactories transportFactories, int connectionTimeout, ILog logger)
        {
            _transportFactories = transportFactories;
            _connectionTimeout = connectionTimeout;
            _Logger = logger;

            // Started from the constructor and never awaited; the loop runs until Dispose cancels
            // the token.
            _ = ListenAsync(transportFactories.CreatePeerServerStreamProvider(agentDeets.Id.ToString()), _disposalCancellationSource.Token);
        }

        public bool IsDisposed { get; private set; }

        public event EventHandler<AgentDeets> PeerConnectedEvent;
        public event EventHandler<AgentDeets> PeerDisconnectedEvent;
        public event EventHandler<AgentDeets> PeerConnectFailedEvent;

        public IReadOnlyDictionary<Guid, LocalPublishedPlugin> LocalPublishedPlugins => _localPublishedPlugins;

        private async Task ListenAsync(IServerTransportStreamController server, CancellationToken cancellationToken)
        {
            while (true)
            {
                TransportConnection connection;
                try
                {
                    // The stub server disposes its pipe before rethrowing, so a cancelled accept
                    // leaves nothing open.
                    connection = await server.AcceptAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                JsonRpc rpc = JsonRpcFactories.CreatePeerRpc(connection.Stream.FullDuplexStream, _Logger);
                // Registered before StartListening, so a link that drops at once is still removed.
                rpc.Disconnected += (sender, args) => { lock (_lock) { _incomingLinks.Remove(rpc); } };
                // PublishPlugin holds the same lock while it serves existing links and stores the
                // plugin. A plugin published concurrently therefore either is already in the map
                // read here or finds this link in _incomingLinks afterwards, so it is served on
                // this link exactly once.
                lock (_lock)
                {
                    foreach (LocalPublishedPlugin plugin in _localPublishedPlugins.Values)
                    {
                        Serve(rpc, plugin.PluginInfo, plugin.Plugin);
                    }
                    _incomingLinks.Add(rpc);
                }
                // Targets are added before listening, so the first request already finds them;
                // plugins published later rely on AllowModificationWhileListening.
                rpc.StartListening();
            }
        }

        private static void Serve(JsonRpc rpc, PublishedPluginInfo pluginInfo, object plugin)
        {
            foreach (Type type in pluginInfo.RetrievedTypes)
            {
                // For plugin Id g, the method AddAsync is reached as "g:AddAsync". Two plugins
                // with the same interface on one link therefore do not clash, and
                // RetrieveInterface uses the same prefix.
                rpc.AddLocalRpcTarget(type, plugin, new JsonRpcTargetOptions { MethodNameTransform = CommonMethodNameTransforms.Prepend($"{pluginInfo.Id}:") });
            }
        }

        public void PublishPlugin(PublishedPluginInfo pluginInfo, object plugin)
        {
            lock (_lock)
            {
                foreach (JsonRpc rpc in _incomingLinks)
                {
                    // Adding targets to a link that is already listening works because
                    // CreatePeerRpc sets AllowModificationWhileListening.
                    Serve(rpc, pluginInfo, plugin);
                }
                // SetItem replaces a stored entry that has the same Id instead of throwing.
                _localPublishedPlugins = _localPublishedPlugins.SetItem(pluginInfo.Id, new LocalPublishedPlugin { PluginInfo = pluginInfo, Plugin = plugin });
            }
        }

        public bool IsPeerConnected(AgentDeets peerDeets)
        {
            lock (_lock)
            {
                // Counts only outgoing links; a link that the peer opened to this agent does not
                // count.
                return _peerLinks.ContainsKey(peerDeets.Id);
            }
        }

        public void RequestConnectToPeer(AgentDeets peerDeets, CancellationToken cancellationToken)
        {
            // Returns at once; the outcome arrives only through the events, raised on a
            // thread-pool thread.
            _ = Task.Run(async () =>
            {
                IClientTransportStreamController client = _transportFactories.CreatePeerClientStreamProvider(peerDeets.Id.ToString());
                JsonRpc rpc;
                try
                {
                    // A peer that nobody serves within _connectionTimeout gives the stub's
                    // TimeoutException; that and cancellation both end up in the catch below.
                    rpc = JsonRpcFactories.CreatePeerRpc((await client.ConnectAsync(cancellationToken, _connectionTimeout).ConfigureAwait(false)).Stream.FullDuplexStream, _Logger);
                }
                catch (Exception e)
                {
                    _Logger?.Error(e, $"Connecting to peer {peerDeets.Name} failed.");
                    client.Dispose();
                    PeerConnectFailedEvent?.Invoke(this, peerDeets);
                    return;
                }

                // Registered before StartListening, so a drop right after connecting still clears
                // the entry and raises PeerDisconnectedEvent.
                rpc.Disconnected += (sender, args) =>
                {
                    lock (_lock)
                    {
                        _peerLinks.Remove(peerDeets.Id);
                    }
                    PeerDisconnectedEvent?.Invoke(this, peerDeets);
                };
                lock (_lock)
                {
                    // Stored before listening and before PeerConnectedEvent, so its handlers
                    // already see IsPeerConnected as true and can call RetrieveInterface.
                    _peerLinks[peerDeets.Id] = rpc;
                }
                rpc.StartListening();
                PeerConnectedEvent?.Invoke(this, peerDeets);
            });
        }

        public object RetrieveInterface(Type interfaceType, PublishedPluginInfo pluginInfo)
        {
            lock (_lock)
            {
                // The dictionary indexer throws KeyNotFoundException when there is no link to the
                // publisher. The proxy sends "{Id}:Method", which matches the names Serve
                // registered on the publisher's side.
                return _peerLinks[pluginInfo.PublishingAgentInformation.Id].Attach(interfaceType, new JsonRpcProxyOptions { MethodNameTransform = CommonMethodNameTransforms.Prepend($"{pluginInfo.Id}:") });
            }
        }

        public void Dispose()
        {
            IsDisposed = true;
            // Cancelling makes the AcceptAsync in ListenAsync throw OperationCanceledException,
            // which ends that loop.
            _disposalCancellationSource.Cancel();

            List<JsonRpc> links;
            lock (_lock)
            {
                // The copy is taken under the lock and disposed outside it, so Disconnected
                // handlers can remove entries from the original collections while this loop runs.
                links = new List<JsonRpc>(_incomingLinks);
                links.AddRange(_peerLinks.Values);
            }
            foreach (JsonRpc rpc in links)
            {
                rpc.Dispose();
            }
        }
    }
}
