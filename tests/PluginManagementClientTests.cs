/*
 * Exercises the client end to end over real named pipes. Each test builds a fresh
 * RemoteManagerHost on a unique pipe name, starts agents through PluginManagementClientFactory,
 * and disposes all of them and the host afterwards. Next turns an event into a task; each test
 * subscribes it before the action that raises the event, and it times out after 15 seconds so that
 * a missing event fails the test instead of hanging it. Two tests replace the host: one with a
 * bare JSON-RPC server that rejects the first registration, the other with a transport whose
 * connect always throws AuthenticationException.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemoteManager;
using Torritix.UnifiedAgent.RemotePlugin.Client;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using StreamJsonRpc;
using Xunit;

namespace Torritix.UnifiedAgent.RemotePlugin.Tests
{
    public interface IAdder
    {
        Task<int> AddAsync(int a, int b);
    }

    public class Adder : IAdder
    {
        /// <summary>
        /// A public field so that Interlocked can take it by ref; it counts only the calls that
        /// reach this instance, which shows which object served a proxy call.
        /// </summary>
        public int Calls;

        public Task<int> AddAsync(int a, int b)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(a + b);
        }
    }

    /// <summary>A transport whose handshake is always rejected, and a log of errors.</summary>
    internal sealed class RejectedHandshake : NamedPipeTransportFactories, ITransportFactories, IClientTransportStreamController, ILog
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's code after awaiting Tried from running
        /// inline inside the client's ConnectAsync call.
        /// </summary>
        public readonly TaskCompletionSource Tried = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Locked in Error, because the client may log from background threads.
        /// </summary>
        public readonly List<Exception> Errors = new List<Exception>();

        /// <summary>
        /// Only CreateRPMClientStreamProvider is re-implemented, so the peer factories still come
        /// from the base class and use real named pipes.
        /// </summary>
        public RejectedHandshake(string pipeName) : base(pipeName) { }

        IClientTransportStreamController ITransportFactories.CreateRPMClientStreamProvider() => this;

        public bool IsDisposed => false;

        public Task<TransportConnection> ConnectAsync(CancellationToken cancellationToken, int timeoutMilliseconds)
        {
            Tried.TrySetResult();
            // The method is not async, so the exception is thrown at the call itself instead of
            // through a faulted task.
            throw new AuthenticationException();
        }

        public void Dispose() { }
        public void Trace(string message) { }
        public void Info(string message) { }
        public void Warning(string message) { }
        /// <summary>
        /// The transport doubles as the agent's log, so every error the client logs ends up in this
        /// list.
        /// </summary>
        public void Error(Exception exception, string message) { lock (Errors) Errors.Add(exception); }
    }

    /// <summary>
    /// Each test runs agents against its own managing agent stand-in, on a pipe name of its own.
    /// </summary>
    public sealed class PluginManagementClientTests : IDisposable
    {
        private static readonly ILog Log = new ConsoleLog();
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so tests that run in parallel never
        /// share a pipe.
        /// </summary>
        private readonly string _pipeName = "rp-" + Guid.NewGuid().ToString("N");
        private readonly List<IPluginManagement> _agents = new List<IPluginManagement>();
        /// <summary>
        /// Not readonly, because the reconnect test swaps in a new host on the same pipe name.
        /// </summary>
        private RemoteManagerHost _manager;

        public PluginManagementClientTests() { _manager = new RemoteManagerHost(_pipeName, Log); }

        public void Dispose()
        {
            // Agents go first, then the host. Tests that already disposed an agent make this a
            // second Dispose call on it.
            _agents.ForEach(a => a.Dispose());
            _manager.Dispose();
        }

        private static AgentDeets Deets(string name) => new AgentDeets { Id = Guid.NewGuid(), Name = name };

        /// <summary>
        /// Creates an agent without starting it, for tests that need the state before registration.
        /// </summary>
        private IPluginManagement Create(AgentDeets deets, int connectionTimeout = 5000)
        {
            IPluginManagement agent = PluginManagementClientFactory.Create(deets, new NamedPipeTransportFactories(_pipeName), connectionTimeout, Log);
            _agents.Add(agent);
            return agent;
        }

        private async Task<IPluginManagement> StartAsync(AgentDeets deets, int connectionTimeout = 5000)
        {
            IPluginManagement agent = Create(deets, connectionTimeout);
            // The wrapper lambda adapts the plain EventHandler event to the
            // EventHandler<EventArgs> that Next expects; the subscription happens before Start.
            Task available = Next<EventArgs>(h => agent.RpcSystemAvailableEvent += (s, e) => h(s, e));
            agent.Start();
            await available;
            return agent;
        }

        /// <summary>
        /// The first event that passes match, or any event when match is null, completes the task;
        /// TrySetResult ignores later ones. WaitAsync throws TimeoutException after 15 seconds, and
        /// the handler stays subscribed.
        /// </summary>
        private static Task<T> Next<T>(Action<EventHandler<T>> subscribe, Func<T, bool> match = null)
        {
            var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, e) => { if (match is null || match(e)) next.TrySetResult(e); });
            return next.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }

        private static async Task<PublishedPluginInfo> PublishAsync(IPluginManagement agent, object plugin, string interfaceName)
        {
            var info = new PublishedPluginInfo { Id = Guid.NewGuid(), InterfaceTypes = { interfaceName } };
            await agent.PublishPluginAsync(info, plugin);
            return info;
        }

        [Fact]
        public async Task Start_RegistersWithManagingAgent()
        {
            IPluginManagement agent = await StartAsync(Deets("A"));

            Assert.True(agent.RpcSystemAvailable);
        }

        [Fact]
        public async Task Start_RegistrationRejected_RetriesAndRegisters()
        {
            // Frees the pipe name for a bare server; the test class's Dispose later disposes this
            // host a second time.
            _manager.Dispose();
            int registrations = 0;
            var server = new NamedPipeServerStreamController(_pipeName);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // Each accepted connection gets its own JsonRpc, so a retry over a new
                    // connection is served as well. The loop is never cancelled.
                    JsonRpc rpc = JsonRpcFactories.CreateManagementRpc((await server.AcceptAsync(CancellationToken.None)).Stream.FullDuplexStream, Log);
                    // Only RegisterSubAgentAsync is served. The first call throws, which the
                    // client receives as an error reply, and every later call succeeds.
                    rpc.AddLocalRpcMethod("IRemoteManagement:RegisterSubAgentAsync", new Action<AgentDeets>(d => { if (++registrations == 1) throw new InvalidOperationException(); }));
                    rpc.StartListening();
                }
            });

            await StartAsync(Deets("A"));
            // Two means one rejected registration followed by one retry that succeeded.
            Assert.Equal(2, registrations);
        }

        [Fact]
        public async Task Start_HandshakeRejected_WaitsToRetryInsteadOfFailing()
        {
            var transport = new RejectedHandshake(_pipeName);
            // The transport is passed as the log too, so that errors logged during the failed
            // handshake are collected.
            IPluginManagement agent = PluginManagementClientFactory.Create(Deets("A"), transport, 5000, transport);
            agent.Start();
            await transport.Tried.Task;
            agent.Dispose();
            // Passes when no AuthenticationException was logged as an error by the time the agent
            // is disposed.
            Assert.DoesNotContain(transport.Errors, e => e is AuthenticationException);
        }

        [Fact]
        public async Task PublishPlugin_ManagingAgentHoldsItStampedWithPublisher()
        {
            AgentDeets deetsA = Deets("A");
            IPluginManagement a = await StartAsync(deetsA);

            PublishedPluginInfo info = await PublishAsync(a, new Adder(), typeof(IAdder).FullName);

            PublishedPluginInfo held = await a.GetPluginInfoAsync(info.Id);
            // The info was published without PublishingAgentInformation, so the publisher's Id
            // must have been set on its way to the registry.
            Assert.Equal(deetsA.Id, held.PublishingAgentInformation.Id);
            Assert.Equal(new[] { typeof(IAdder).FullName }, held.InterfaceTypes);
        }

        [Fact]
        public async Task LookUp_FindsAnotherAgentsPluginByIdAndByType()
        {
            IPluginManagement a = await StartAsync(Deets("A"));
            IPluginManagement b = await StartAsync(Deets("B"));
            PublishedPluginInfo info = await PublishAsync(a, new Adder(), typeof(IAdder).FullName);

            Assert.True(await b.IsPluginAvailableAsync(info.Id));
            Assert.True(await b.IsPluginAvailableAsync(typeof(IAdder)));
            Assert.Equal(info.Id, (await b.GetPluginInfoAsync(info.Id)).Id);
            // Assert.Single fails on zero or on several matches, and otherwise returns the one
            // element.
            Assert.Equal(info.Id, Assert.Single(await b.GetPluginInfoAsync(typeof(IAdder))).Id);
        }

        [Fact]
        public async Task RemotePluginEvents_PublishedThenLostWhenPublisherIsDisposed()
        {
            IPluginManagement a = await StartAsync(Deets("A"));
            IPluginManagement b = await StartAsync(Deets("B"));
            Task<PublishedPluginInfo> published = Next<PublishedPluginInfo>(h => b.RemotePluginPublishedEvent += h);

            Guid pluginId = (await PublishAsync(a, new Adder(), typeof(IAdder).FullName)).Id;
            Assert.Equal(pluginId, (await published).Id);

            Task<PublishedPluginInfo> lost = Next<PublishedPluginInfo>(h => b.RemotePluginLostEvent += h);
            // Dropping a's management link makes the host remove a's plugins and raise
            // PluginLostEvent on every other link, including b's.
            a.Dispose();
            Assert.Equal(pluginId, (await lost).Id);
            Assert.True(a.IsDisposed);
            Assert.False(await b.IsPluginAvailableAsync(pluginId));
        }

        [Fact]
        public async Task Reconnect_AfterManagingAgentRestart_RepublishesPlugins()
        {
            IPluginManagement a = await StartAsync(Deets("A"));
            // The host raises PluginPublishedEvent on the publisher's own link too, so waiting for
            // it here means the registry holds the plugin before the restart.
            Task published = Next<PublishedPluginInfo>(h => a.RemotePluginPublishedEvent += h);
            PublishedPluginInfo info = await PublishAsync(a, new Adder(), typeof(IAdder).FullName);
            await published;

            Task unavailable = Next<EventArgs>(h => a.RpcSystemUnavailableEvent += (s, e) => h(s, e));
            Task available = Next<EventArgs>(h => a.RpcSystemAvailableEvent += (s, e) => h(s, e));
            // Filtered by Id, so that only the republished plugin completes this task.
            Task republished = Next<PublishedPluginInfo>(h => a.RemotePluginPublishedEvent += h, p => p.Id == info.Id);
            _manager.Dispose();
            // The new host starts with an empty registry on the same pipe name, so the plugin can
            // be available again only if a re-registers and republishes it.
            _manager = new RemoteManagerHost(_pipeName, Log);

            await unavailable;
            await available;
            await republished;
            Assert.True(await a.IsPluginAvailableAsync(info.Id));
        }

        [Fact]
        public async Task PeerLink_ConnectsAndReportsDisconnect()
        {
            AgentDeets deetsA = Deets("A");
            IPluginManagement a = await StartAsync(deetsA);
            IPluginManagement b = await StartAsync(Deets("B"));
            Task<AgentDeets> connected = Next<AgentDeets>(h => b.PeerConnectedEvent += h);

            // a's agent Id is also its peer endpoint, so this opens b's outgoing link to a's
            // listener.
            b.RequestConnectToPeer(deetsA, CancellationToken.None);

            Assert.Equal(deetsA.Id, (await connected).Id);
            Assert.True(b.IsPeerConnected(deetsA));

            Task<AgentDeets> disconnected = Next<AgentDeets>(h => b.PeerDisconnectedEvent += h);
            // Disposing a disposes the links that peers opened to it, so b's outgoing link drops
            // and b raises PeerDisconnectedEvent.
            a.Dispose();
            Assert.Equal(deetsA.Id, (await disconnected).Id);
            Assert.False(b.IsPeerConnected(deetsA));
        }

        [Fact]
        public async Task GetInterface_CallRunsOnPublishersPlugin_PublishedBeforeAndAfterLink()
        {
            AgentDeets deetsA = Deets("A");
            IPluginManagement a = await StartAsync(deetsA);
            IPluginManagement b = await StartAsync(Deets("B"));
            var before = new Adder();
            var after = new Adder();
            // before is published while no peer link exists, so the accept loop serves it; after
            // is published once the link is up, so PublishPlugin adds it to the link that is
            // already listening.
            PublishedPluginInfo beforeInfo = await PublishAsync(a, before, typeof(IAdder).FullName);
            Task connected = Next<AgentDeets>(h => b.PeerConnectedEvent += h);
            b.RequestConnectToPeer(deetsA, CancellationToken.None);
            await connected;
            PublishedPluginInfo afterInfo = await PublishAsync(a, after, typeof(IAdder).FullName);

            // The info is fetched through b, so it carries the PublishingAgentInformation that
            // GetInterfaceAsync needs to find the link.
            var beforeProxy = (IAdder)await b.GetInterfaceAsync(typeof(IAdder), await b.GetPluginInfoAsync(beforeInfo.Id));
            var afterProxy = (IAdder)await b.GetInterfaceAsync(typeof(IAdder), await b.GetPluginInfoAsync(afterInfo.Id));

            // 2 + 3 = 5 and 4 + 7 = 11. Each Adder then counts exactly one call, which shows that
            // each proxy reached its own plugin through the Id prefix.
            Assert.Equal(5, await beforeProxy.AddAsync(2, 3));
            Assert.Equal(11, await afterProxy.AddAsync(4, 7));
            Assert.Equal(1, before.Calls);
            Assert.Equal(1, after.Calls);
        }

        [Fact]
        public void CallsBeforeRegistration_Throw()
        {
            IPluginManagement agent = Create(Deets("A"));
            var info = new PublishedPluginInfo { Id = Guid.NewGuid(), InterfaceTypes = { typeof(IAdder).FullName } };

            // Assert.Throws sees only exceptions thrown at call time, so these ValueTask methods
            // must throw before returning, not hand back a faulted task.
            Assert.Throws<InvalidOperationException>(() => agent.IsPluginAvailableAsync(info.Id));
            Assert.Throws<InvalidOperationException>(() => agent.GetPluginInfoAsync(typeof(IAdder)));
            Assert.Throws<InvalidOperationException>(() => agent.PublishPluginAsync(info, new Adder()));
        }

        [Fact]
        public async Task PublishPlugin_NotImplementingDeclaredInterface_ThrowsAndRegistersNothing()
        {
            IPluginManagement a = await StartAsync(Deets("A"));
            // Adder does not implement IDisposable, so validating the declared name fails.
            var info = new PublishedPluginInfo { Id = Guid.NewGuid(), InterfaceTypes = { typeof(IDisposable).FullName } };

            Assert.Throws<ArgumentException>(() => a.PublishPluginAsync(info, new Adder()));
            Assert.False(await a.IsPluginAvailableAsync(info.Id));
        }

        [Fact]
        public async Task PeerThatNobodyRuns_ConnectFailsAndGetInterfaceThrows()
        {
            // A 300 ms timeout lets the connect to a pipe that nobody serves fail quickly.
            IPluginManagement b = await StartAsync(Deets("B"), connectionTimeout: 300);
            AgentDeets nobody = Deets("Nobody");
            Task<AgentDeets> failed = Next<AgentDeets>(h => b.PeerConnectFailedEvent += h);

            b.RequestConnectToPeer(nobody, CancellationToken.None);

            Assert.Equal(nobody.Id, (await failed).Id);
            // The publisher here is an agent to which b never got a link.
            var info = new PublishedPluginInfo { Id = Guid.NewGuid(), PublishingAgentInformation = nobody };
            Assert.Throws<InvalidOperationException>(() => b.GetInterfaceAsync(typeof(IAdder), info));
        }
    }
}
