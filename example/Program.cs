// An example caller: agents A and B against the running managing agent stand-in. A publishes a
// calculator; B finds it by interface type, links to A and has A add two numbers.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Client;
using Torritix.UnifiedAgent.RemotePlugin.Common;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Example
{
    public interface ICalculator
    {
        Task<int> AddAsync(int a, int b);
    }

    public class Calculator : ICalculator
    {
        public Task<int> AddAsync(int a, int b)
        {
            Console.WriteLine($"Agent A computes {a} + {b}");
            return Task.FromResult(a + b);
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // int.Parse throws FormatException on text that is not a number; without arguments the
            // sum is 2 + 3 = 5.
            int x = args.Length > 0 ? int.Parse(args[0]) : 2;
            int y = args.Length > 1 ? int.Parse(args[1]) : 3;
            var transport = new NamedPipeTransportFactories("RemotePluginManager");
            var deetsA = new AgentDeets { Id = Guid.NewGuid(), Name = "A" };
            var log = new ConsoleLog();

            using IPluginManagement a = await StartAsync(PluginManagementClientFactory.Create(deetsA, transport, 5000, log));
            using IPluginManagement b = await StartAsync(PluginManagementClientFactory.Create(new AgentDeets { Id = Guid.NewGuid(), Name = "B" }, transport, 5000, log));

            // The collection initializer adds to the list InterfaceTypes already holds. Lookups by
            // type match this full name, so it must name an interface that Calculator implements.
            await a.PublishPluginAsync(new PublishedPluginInfo { Id = Guid.NewGuid(), InterfaceTypes = { typeof(ICalculator).FullName } }, new Calculator());

            // found[0] below throws ArgumentOutOfRangeException if the registry holds no such
            // plugin.
            List<PublishedPluginInfo> found = await b.GetPluginInfoAsync(typeof(ICalculator));
            var connected = new TaskCompletionSource();
            // Subscribed before the request, because the connect runs in the background and could
            // finish before a later subscription.
            b.PeerConnectedEvent += (sender, peer) => connected.TrySetResult();
            // The publisher's Id is also its peer endpoint, so B links straight to A's pipe.
            b.RequestConnectToPeer(found[0].PublishingAgentInformation, CancellationToken.None);
            await connected.Task;

            // Returns a proxy: AddAsync is sent over B's link and runs in A's Calculator, which
            // prints the first line.
            var calculator = (ICalculator)await b.GetInterfaceAsync(typeof(ICalculator), found[0]);
            Console.WriteLine($"Agent B got {x} + {y} = {await calculator.AddAsync(x, y)}");
        }

        private static async Task<IPluginManagement> StartAsync(IPluginManagement agent)
        {
            // Subscribed before Start so that the event cannot be raised before anyone listens for
            // it.
            var available = new TaskCompletionSource();
            agent.RpcSystemAvailableEvent += (sender, e) => available.TrySetResult();
            agent.Start();
            await available.Task;
            return agent;
        }
    }
}
