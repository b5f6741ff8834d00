// Runs the managing agent stand-in on the pipe named by the first argument (default
// "RemotePluginManager") until stopped.
using System;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;

namespace Torritix.UnifiedAgent.RemoteManager
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            string pipeName = args.Length > 0 ? args[0] : "RemotePluginManager";
            using var host = new RemoteManagerHost(pipeName, new ConsoleLog());
            Console.WriteLine($"Managing agent stand-in serving on pipe {pipeName}; Ctrl+C stops it.");
            await Task.Delay(Timeout.Infinite);
        }
    }
}
