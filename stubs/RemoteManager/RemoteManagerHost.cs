// Stand-in for the managing agent ("unifying agent"), the server that can't be had here: it accepts
// agents on a named pipe, keeps one registry of published plugins for all of them, raises
// PluginPublishedEvent on every link when a plugin is registered, and drops an agent's plugins,
// raising PluginLostEvent on the other links, when that agent's link drops.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StreamJsonRpc;
using Torritix.Client.Framework.Common;
using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemoteManager
{
    public sealed class RemoteManagerHost : IDisposable
    {
        private readonly ILog _logger;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Dictionary<RemoteManagement, JsonRpc> _links = new Dictionary<RemoteManagement, JsonRpc>();
        private readonly Dictionary<Guid, PublishedPluginInfo> _plugins = new Dictionary<Guid, PublishedPluginInfo>();

        public RemoteManagerHost(string pipeName, ILog logger)
        {
            _logger = logger;
            _ = AcceptAsync(new NamedPipeServerStreamController(pipeName));
        }

        private async Task AcceptAsync(NamedPipeServerStreamController server)
        {
            while (true)
            {
                TransportConnection connection;
                try
                {
                    connection = await server.AcceptAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                JsonRpc rpc = JsonRpcFactories.CreateManagementRpc(connection.Stream.FullDuplexStream, _logger);
                var link = new RemoteManagement(this);
                rpc.AddLocalRpcTarget<IRemoteManagement>(link, new JsonRpcTargetOptions
                {
                    MethodNameTransform = CommonMethodNameTransforms.Prepend(nameof(IRemoteManagement) + ":"),
                    EventNameTransform = CommonMethodNameTransforms.Prepend(nameof(IRemoteManagement) + ":"),
                });
                rpc.Disconnected += (sender, args) => Drop(link);
                lock (_links)
                {
                    _links.Add(link, rpc);
                }
                rpc.StartListening();
            }
        }

        private void Drop(RemoteManagement link)
        {
            List<PublishedPluginInfo> lost;
            List<RemoteManagement> others;
            lock (_links)
            {
                if (!_links.Remove(link))
                {
                    return;
                }
                lost = _plugins.Values.Where(p => p.PublishingAgentInformation?.Id == link.Agent?.Id).ToList();
                lost.ForEach(p => _plugins.Remove(p.Id));
                others = _links.Keys.ToList();
            }
            foreach (PublishedPluginInfo info in lost)
            {
                others.ForEach(l => l.RaisePluginLost(info));
            }
        }

        private void Register(PublishedPluginInfo info)
        {
            List<RemoteManagement> links;
            lock (_links)
            {
                _plugins[info.Id] = info;
                links = _links.Keys.ToList();
            }
            links.ForEach(l => l.RaisePluginPublished(info));
        }

        private List<PublishedPluginInfo> Find(Func<PublishedPluginInfo, bool> match)
        {
            lock (_links)
            {
                return _plugins.Values.Where(match).ToList();
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            List<JsonRpc> rpcs;
            lock (_links)
            {
                rpcs = _links.Values.ToList();
                _links.Clear();
            }
            rpcs.ForEach(rpc => rpc.Dispose());
        }

        /// <summary>
        /// What one agent's link sees: its calls go to the shared registry.
        /// </summary>
        private sealed class RemoteManagement : IRemoteManagement
        {
            private readonly RemoteManagerHost _host;

            public RemoteManagement(RemoteManagerHost host) { _host = host; }

            public AgentDeets Agent { get; private set; }

            public event EventHandler<PublishedPluginInfo> PluginPublishedEvent;
            public event EventHandler<PublishedPluginInfo> PluginLostEvent;

            public void RaisePluginPublished(PublishedPluginInfo info) { PluginPublishedEvent?.Invoke(this, info); }

            public void RaisePluginLost(PublishedPluginInfo info) { PluginLostEvent?.Invoke(this, info); }

            public ValueTask RegisterSubAgentAsync(AgentDeets agentDeets)
            {
                Agent = agentDeets;
                return default;
            }

            public ValueTask RegisterPluginAsync(PublishedPluginInfo pluginInfo)
            {
                _host.Register(pluginInfo);
                return default;
            }

            public ValueTask<bool> IsPluginAvailableAsync(Guid pluginId) => new(_host.Find(p => p.Id == pluginId).Count > 0);

            public ValueTask<bool> IsPluginAvailableByTypeAsync(string interfaceFullName) => new(_host.Find(p => p.InterfaceTypes.Contains(interfaceFullName)).Count > 0);

            public ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId) => new(_host.Find(p => p.Id == pluginId).FirstOrDefault());

            public ValueTask<List<PublishedPluginInfo>> GetPluginInfoByTypeAsync(string interfaceFullName) => new(_host.Find(p => p.InterfaceTypes.Contains(interfaceFullName)));
        }
    }
}
