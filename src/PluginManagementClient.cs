/*
 * Keeps this agent connected and registered with a unifying agent over a StreamJsonRpc connection,
 * and offers the plugin lookup, publishing and peer calls of IPluginManagement on top of it. Start
 * runs ConnectAndRegister once; each attempt connects with per-error retry delays, registers the
 * agent, then re-registers the plugins the peer connection manager already holds. When the
 * connection drops, OnDisconnected tears it down, raises RpcSystemUnavailableEvent and schedules
 * another attempt with an exponential delay. Dispose and OnDisconnected share one lock and one
 * cancellation source, so disposal stops pending retries and blocks further reconnects. Peer calls
 * and peer events are passed straight through to the peer connection manager.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Microsoft;
using StreamJsonRpc;

#pragma warning disable CA1001 // _pluginDisposalCancellationSource cancels on dispose

namespace Torritix.UnifiedAgent.RemotePlugin.Client
{
    /// <summary>
    /// Registered gates every remote plugin query and PublishPluginAsync; it turns true only after
    /// the unifying agent accepts RegisterSubAgentAsync and false on disconnect or dispose.
    /// </summary>
    internal class PluginManagementClient : IPluginManagement
    {
        /// <summary>
        /// Created from the transport factories in the constructor and disposed by Dispose, so this
        /// class owns it.
        /// </summary>
        protected readonly IClientTransportStreamController _ClientStreamProvider;
        /// <summary>
        /// Received from the caller but still disposed by Dispose, after its three events are
        /// unsubscribed.
        /// </summary>
        protected readonly IPeerConnectionManager _PeerConnectionMngr;

        private readonly AgentDeets _AgentDeets;
        /// <summary>
        /// Replaced by each successful ConnectToManagerAsync and set to null by OnDisconnected and
        /// Dispose, so readers must allow for null.
        /// </summary>
        protected JsonRpc _rpcToUnifyingAgent;
        private IRemoteManagement _remotePluginManager;
        /// <summary>
        /// 0 until the first Start call, then 1; swapped atomically so concurrent Start calls
        /// launch only one connection loop.
        /// </summary>
        private int _clientStarted;

        /// <summary>
        /// The most recent connect-and-register run; the next run waits up to 5 seconds for it and
        /// Dispose waits the same time.
        /// </summary>
        private Task _connectionAndRegistrationTask;
        /// <summary>
        /// Its token flows into every connection delay, attempt and scheduled reconnect, so
        /// cancelling it in Dispose stops the whole retry cycle.
        /// </summary>
        private readonly CancellationTokenSource _pluginDisposalCancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Cache of proxies for remote object instances (keyed by handle)
        /// </summary>
        private ImmutableDictionary<string, object> _dynamicProxyCache = ImmutableDictionary<string, object>.Empty;

        private readonly TimeSpan _veryShortDisconnectDelay = new TimeSpan(0, 0, 10);
        private readonly TimeSpan _shortDisconnectDelay = new TimeSpan(0, 1, 0);
        private readonly TimeSpan _longDisconnectDelay = new TimeSpan(1, 0, 0);

        /// <summary>
        /// Reconnects scheduled since the last registration; the backoff exponent in OnDisconnected.
        /// </summary>
        private int _reconnectCount;

        /// <summary>
        /// Passed unchanged to every ConnectAsync attempt.
        /// </summary>
        private readonly int _connectionTimeout;

        /// <summary>
        /// The peer events are subscribed here and re-raised through this class; Dispose removes
        /// the same three handlers.
        /// </summary>
        public PluginManagementClient(AgentDeets agentDeets, ITransportFactories transportFactories, IPeerConnectionManager peerConnectionMngr, int connectionTimeout, ILog logger)
        {
            Requires.NotEmpty(agentDeets.Id, nameof(agentDeets.Id));
            Requires.NotNull(agentDeets.Name, nameof(agentDeets.Name));
            Requires.NotNull(logger, nameof(logger));
            Requires.NotNull(transportFactories, nameof(transportFactories));
            Requires.NotNull(peerConnectionMngr, nameof(peerConnectionMngr));

            _AgentDeets = agentDeets;

            _ClientStreamProvider = transportFactories.CreateRPMClientStreamProvider();
            _PeerConnectionMngr = peerConnectionMngr;
            _PeerConnectionMngr.PeerConnectedEvent += OnPeerConnected;
            _PeerConnectionMngr.PeerDisconnectedEvent += OnPeerDisconnected;
            _PeerConnectionMngr.PeerConnectFailedEvent += OnPeerConnectFailed;
            _Logger = logger;

            _connectionTimeout = connectionTimeout;
        }

        public bool Registered { get; private set; }

        public void Start()
        {
            // Only the caller that swaps 0 to 1 continues; every later Start, concurrent or not,
            // returns at once.
            if (Interlocked.CompareExchange(ref _clientStarted, 1, 0) == 1)
            {
                return;
            }

            ConnectAndRegister();
        }

        private void ConnectAndRegister()
        {
            // After Dispose has cancelled the source, neither Start nor a scheduled reconnect
            // starts a new attempt.
            if (_pluginDisposalCancellationSource.IsCancellationRequested)
            {
                return;
            }

            // The previous run is captured so the new run can wait for it, which keeps two
            // attempts from replacing the connection fields at the same time.
            Task previousConnectionTask = _connectionAndRegistrationTask;

            // Runs on the thread pool and is never awaited by the caller; every exception is
            // handled inside the run.
            _connectionAndRegistrationTask = Task.Run(async () =>
            {
                if(previousConnectionTask?.Wait(5000)==false)
                {
                    _Logger?.Warning($"Waiting on previous connect task timed out! Task Status: {previousConnectionTask?.Status}");
                }

                // Being registered means a live connection already exists, and connecting again
                // would overwrite it without removing its Disconnected handler.
                if (Registered)
                {
                    _Logger?.Warning("We should not be Registered if we are about to connect! Aborting...");
                    return;
                }

                try
                {
                    _Logger?.Info(_AgentDeets.Name +" : Attempting to connect to unifying agent. Please stand by...");
                    // One token covers all three steps, so a dispose during any of them ends up in
                    // the OperationCanceledException handler.
                    CancellationToken cancellationToken = _pluginDisposalCancellationSource.Token;

                    // The order matters: connecting creates the proxy, registering subscribes its
                    // events and sets Registered, and republishing needs the agent to be
                    // registered.
                    await ConnectToManagerAsync(cancellationToken);
                    await RegisterSubAgentAsync(cancellationToken);
                    await RepublishPluginsAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    _Logger?.Trace(_AgentDeets.Name + " - ConnectAndRegister has been cancelled.");
                    return;
                }
                catch (Exception e)
                {
                    _Logger.Error(e, _AgentDeets.Name + " - ConnectAndRegister");

                    // Dropping an unregistered link makes OnDisconnected schedule the retry.
                    if (!Registered)
                    {
                        _rpcToUnifyingAgent?.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Loops until a stream is obtained or the token is cancelled, then builds the RPC
        /// connection, hooks Disconnected, attaches the IRemoteManagement proxy and starts
        /// listening.
        /// </summary>
        protected virtual async Task ConnectToManagerAsync(CancellationToken cancellationToken)
        {
            System.IO.Stream stream = null;
            TimeSpan delay = TimeSpan.Zero;

            // The first pass uses a zero delay. Later passes use the delay chosen by the last
            // failure: 10 seconds after an IOException, 1 minute after a timeout, 1 hour after a
            // rejected handshake or any other error.
            do
            {
                // When cancelled during the wait, Task.Delay throws TaskCanceledException, an
                // OperationCanceledException, which leaves the method and reaches
                // ConnectAndRegister's cancellation handler.
                await Task.Delay(delay, cancellationToken);

                try
                {
                    stream = (await _ClientStreamProvider.ConnectAsync(cancellationToken, _connectionTimeout)).Stream.FullDuplexStream;
                }
                catch(OperationCanceledException)
                {
                    // Asserts that the cancellation came from this token and not from something
                    // inside the transport; Assumes throws if it did not.
                    Assumes.True(cancellationToken.IsCancellationRequested);
                    throw;
                }
                catch (TimeoutException)
                {
                    delay = _shortDisconnectDelay;
                }
                catch (System.IO.IOException)
                {
                    delay = _veryShortDisconnectDelay;
                }
                catch (AuthenticationException)
                {
                    delay = _longDisconnectDelay;
                }
                catch (Exception e)
                {
                    _Logger?.Error(e, _AgentDeets.Name + " - ConnectToManagerAsync");
                    delay = _longDisconnectDelay;
                }
            } while (stream == null && !cancellationToken.IsCancellationRequested);

            // The loop can end through cancellation; in that case no RPC connection is wired up.
            if(cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _rpcToUnifyingAgent = JsonRpcFactories.CreateManagementRpc(stream, _Logger);
            // Subscribed before StartListening, so a drop that happens as soon as reading begins
            // still reaches OnDisconnected.
            _rpcToUnifyingAgent.Disconnected += OnDisconnected;

            // Both transforms prefix names, so the proxy call RegisterSubAgentAsync goes out as
            // "IRemoteManagement:RegisterSubAgentAsync"; the unifying agent has to use the same
            // prefix.
            _remotePluginManager = _rpcToUnifyingAgent.Attach<IRemoteManagement>(new JsonRpcProxyOptions()
            {
                MethodNameTransform = CommonMethodNameTransforms.Prepend(nameof(IRemoteManagement) + ":"),
                EventNameTransform = CommonMethodNameTransforms.Prepend(nameof(IRemoteManagement) + ":"),
            });
            // Incoming responses and event notifications from the unifying agent are read only
            // from this point.
            _rpcToUnifyingAgent.StartListening();

            _Logger?.Info(_AgentDeets.Name + " : Connection established to unifying agent.");
        }

        private async Task RegisterSubAgentAsync(CancellationToken cancellationToken)
        {
            // Handlers go on before the registration call, so notifications that arrive as soon as
            // the agent is registered already reach them.
            _remotePluginManager.PluginPublishedEvent += OnPluginPublishedEvent;
            _remotePluginManager.PluginLostEvent += OnPluginLostEvent;


            await _remotePluginManager.RegisterSubAgentAsync(_AgentDeets).ConfigureAwait(false);
            // Set only after the remote call returns; a failed registration leaves Registered
            // false, and ConnectAndRegister then drops the link to trigger a retry.
            Registered = true;
            // A successful registration restarts the reconnect backoff at 1 second.
            _reconnectCount = 0;
            _Logger?.Info(_AgentDeets.Name + " : Registered");

            // If Dispose began during registration, this throws and RpcSystemAvailableEvent is not
            // raised.
            cancellationToken.ThrowIfCancellationRequested();

            RpcSystemAvailableEvent?.Invoke(this, null);
        }

        private async Task RepublishPluginsAsync(CancellationToken cancellationToken)
        {
            // Plugins published earlier stay in the peer manager's LocalPublishedPlugins, so a new
            // connection re-announces each of them to the unifying agent.
            if (_PeerConnectionMngr.LocalPublishedPlugins is not null && _PeerConnectionMngr.LocalPublishedPlugins.Count > 0)
            {
                foreach (LocalPublishedPlugin plugin in _PeerConnectionMngr.LocalPublishedPlugins.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await _remotePluginManager.RegisterPluginAsync(plugin.PluginInfo).ConfigureAwait(false);
                }
            }
        }

        //Prevent ObjectDisposedExceptions
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void OnDisconnected(object sender, JsonRpcDisconnectedEventArgs args)
        {
            // The same lock as Dispose, so teardown and reconnect scheduling cannot run alongside
            // disposal, and after disposal IsDisposed stops any retry.
            lock (_DisposeDisconnectLock)
            {
                if (IsDisposed)
                {
                    _Logger?.Info(_AgentDeets.Name + " : Disconnected from unifying agent! Will not reconnect because client has been disposed.");
                    return;
                }
                else if (args.Reason is DisconnectedReason.LocallyDisposed or DisconnectedReason.RemotePartyTerminated)
                {
                    _Logger?.Info(_AgentDeets.Name + $" : Disconnected from unifying agent! Reason: {args.Reason} Description: {args.Description}" );
                }
                else
                {
                    _Logger?.Warning(_AgentDeets.Name + $" : Disconnected from unifying agent! Reason: {args.Reason} Description: {args.Description}, Exception: {(args.Exception is not null ? args.Exception.ToString() : "Not Applicable")}");
                }

                //Clear the proxy cache because proxies are out of date
                _dynamicProxyCache = ImmutableDictionary<string, object>.Empty;

                // These handlers belong to the proxy of the dead connection; the next
                // RegisterSubAgentAsync subscribes them on the new proxy.
                _remotePluginManager.PluginPublishedEvent -= OnPluginPublishedEvent;
                _remotePluginManager.PluginLostEvent -= OnPluginLostEvent;

                Registered = false;

                if (_rpcToUnifyingAgent is not null)
                {
                    // Removed before Dispose, so disposing the connection cannot call this handler
                    // again for the same link.
                    _rpcToUnifyingAgent.Disconnected -= OnDisconnected;

                    //_rpcToUnifyingAgent.Dispose will fail if it is already disposed but that is ok
                    _rpcToUnifyingAgent.Dispose();
                    _rpcToUnifyingAgent = null;
                }

                RpcSystemUnavailableEvent?.Invoke(this, null);

                // The delay is min(e^n, 1800) seconds for n reconnects: n=0 gives 1 s, n=3 gives
                // about 20.1 s, n=7 about 1096.6 s, and n=8 (e^8 ≈ 2981) is capped at 1800 s, or
                // 30 minutes.
                TimeSpan delayReconnection = TimeSpan.FromSeconds(Math.Min(Math.Exp(_reconnectCount), 1800));
                // The message gives minutes, so the first 1-second delay prints as about 0.0167.
                _Logger.Info($"Retrying to {nameof(ConnectAndRegister)} in {delayReconnection.TotalMinutes} minutes");

                // OnlyOnRanToCompletion plus the disposal token mean a cancelled delay never runs
                // ConnectAndRegister.
                Task.Delay(delayReconnection, _pluginDisposalCancellationSource.Token).ContinueWith(
                    antecedent => ConnectAndRegister(),
                    _pluginDisposalCancellationSource.Token,
                    TaskContinuationOptions.OnlyOnRanToCompletion,
                    TaskScheduler.Default);

                // A successful registration resets the counter.
                _reconnectCount++;
            }
        }

        /// <summary>
        /// Forwards the remote proxy's event with this client as the sender.
        /// </summary>
        private void OnPluginPublishedEvent(object sender, PublishedPluginInfo info) { RemotePluginPublishedEvent?.Invoke(this, info); }

        private void OnPluginLostEvent(object sender, PublishedPluginInfo info) { RemotePluginLostEvent?.Invoke(this, info); }

        public event EventHandler RpcSystemAvailableEvent;
        public event EventHandler RpcSystemUnavailableEvent;
        public event EventHandler<PublishedPluginInfo> RemotePluginPublishedEvent;
        public event EventHandler<PublishedPluginInfo> RemotePluginLostEvent;

        /// <summary>
        /// Same value as Registered.
        /// </summary>
        public bool RpcSystemAvailable => Registered;

        public ValueTask<bool> IsPluginAvailableAsync(Guid pluginId)
        {
            // Verify.Operation throws InvalidOperationException when the client is not registered.
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");

            return _remotePluginManager.IsPluginAvailableAsync(pluginId);
        }

        public ValueTask<bool> IsPluginAvailableAsync(Type interfaceType)
        {
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");

            // Lookup by type sends only the interface's full name string to the unifying agent.
            return _remotePluginManager.IsPluginAvailableByTypeAsync(interfaceType.FullName);
        }

        public ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId)
        {
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");

            return _remotePluginManager.GetPluginInfoAsync(pluginId);
        }

        public ValueTask<List<PublishedPluginInfo>> GetPluginInfoAsync(Type interfaceType)
        {
            Requires.NotNull(interfaceType, nameof(interfaceType));
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");

            return _remotePluginManager.GetPluginInfoByTypeAsync(interfaceType.FullName);
        }

        /// <summary>
        /// Raised by the OnPeer* handlers, which forward the peer connection manager's events.
        /// </summary>
        public event EventHandler<AgentDeets> PeerConnectedEvent;
        public event EventHandler<AgentDeets> PeerDisconnectedEvent;
        public event EventHandler<AgentDeets> PeerConnectFailedEvent;

        //Preventing code kills and breaks unit tests
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public ValueTask PublishPluginAsync(PublishedPluginInfo pluginInfo, object plugin)
        {
            Requires.NotNull(pluginInfo, nameof(pluginInfo));
            Requires.NotNull(plugin, nameof(plugin));
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");
            Verify.Operation(_PeerConnectionMngr is not null, "Operation cannot be completed. Peer connection manager null.");

            // This changes the caller's PublishedPluginInfo object itself.
            pluginInfo.PublishingAgentInformation = _AgentDeets;

            pluginInfo.ValidateAndRetrieveTypes(plugin, _Logger);
            try
            {
                _PeerConnectionMngr.PublishPlugin(pluginInfo, plugin);
            }
            catch(Exception e)
            {
                _Logger?.Error(e, "Plugin publishing failed!!");
                throw;
            }

            // Remote registration runs on the thread pool; its errors are logged and rethrown, so
            // they surface when the returned ValueTask is awaited.
            return new ValueTask(Task.Run(async () =>
            {
                try
                {
                    await _remotePluginManager.RegisterPluginAsync(pluginInfo).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _Logger?.Error(e, "Plugin registration failed.");
                    throw;
                }
            }));
        }

        public bool IsPeerConnected(AgentDeets peerDeets)
        {
            return _PeerConnectionMngr.IsPeerConnected(peerDeets);
        }

        public void RequestConnectToPeer(AgentDeets peerDeets, CancellationToken cancellationToken)
        {
            _PeerConnectionMngr.RequestConnectToPeer(peerDeets, cancellationToken);
        }

        /// <summary>
        /// Needs a live connection to the publishing peer; the interface is fetched synchronously
        /// and wrapped in a ValueTask that is already complete.
        /// </summary>
        public ValueTask<object> GetInterfaceAsync(Type interfaceType, PublishedPluginInfo pluginInfo)
        {
            Verify.Operation(IsPeerConnected(pluginInfo.PublishingAgentInformation), "Peer is not connected!");
            return new ValueTask<object>(_PeerConnectionMngr.RetrieveInterface(interfaceType, pluginInfo));
        }

        private void OnPeerConnected(object sender, AgentDeets peerDeets) { PeerConnectedEvent?.Invoke(this, peerDeets); }

        private void OnPeerDisconnected(object sender, AgentDeets peerDeets) { PeerDisconnectedEvent?.Invoke(this, peerDeets); }

        private void OnPeerConnectFailed(object sender, AgentDeets peerDeets) { PeerConnectFailedEvent?.Invoke(this, peerDeets); }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly object _DisposeDisconnectLock = new();

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ILog _Logger;

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// The order matters: cancelling first stops pending delays and scheduled reconnects and
        /// makes the running attempt unwind, and the source is disposed last because the earlier
        /// steps may still read its token. IsDisposed is set even when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                lock (_DisposeDisconnectLock)
                {
                    if (disposing)
                    {
                        _pluginDisposalCancellationSource.Cancel();
                        // Waits at most 5 seconds; teardown continues even if the attempt is still
                        // running.
                        _connectionAndRegistrationTask?.Wait(5000);

                        Registered = false;

                        if (_rpcToUnifyingAgent is not null)
                        {
                            // Unsubscribing first keeps the connection's own Dispose from going
                            // through OnDisconnected, which would schedule a reconnect.
                            _rpcToUnifyingAgent.Disconnected -= OnDisconnected;

                            _rpcToUnifyingAgent.Dispose();
                            _rpcToUnifyingAgent = null;
                        }

                        if (_ClientStreamProvider.IsDisposed == false)
                        {
                            _ClientStreamProvider.Dispose();
                        }

                        if (_PeerConnectionMngr is not null)
                        {
                            _PeerConnectionMngr.PeerConnectedEvent -= OnPeerConnected;
                            _PeerConnectionMngr.PeerDisconnectedEvent -= OnPeerDisconnected;
                            _PeerConnectionMngr.PeerConnectFailedEvent -= OnPeerConnectFailed;

                            if (_PeerConnectionMngr.IsDisposed == false)
                            {
                                _PeerConnectionMngr.Dispose();
                            }
                        }

                        if (_remotePluginManager is not null)
                        {
                            _remotePluginManager.PluginPublishedEvent -= OnPluginPublishedEvent;
                            _remotePluginManager.PluginLostEvent -= OnPluginLostEvent;
                        }
                        _remotePluginManager = null;


                        // Proxies from the closed connection are dropped.
                        _dynamicProxyCache = _dynamicProxyCache.Clear();

                        _pluginDisposalCancellationSource.Dispose();
                    }
                    IsDisposed = true;
                }
            }
        }

        /// <summary>
        /// Later calls do nothing because IsDisposed is already true.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
