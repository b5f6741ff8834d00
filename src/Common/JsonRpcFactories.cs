using System.Diagnostics;
using System.IO;
using StreamJsonRpc;
using Torritix.Client.Framework.Common;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Builds the JSON-RPC connections used to the managing agent and between peers.
    /// </summary>
    public static class JsonRpcFactories
    {
        public static JsonRpc CreateManagementRpc(Stream stream, ILog logger)
        {
            var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(stream, new JsonMessageFormatter()));
            rpc.TraceSource = new TraceSource(nameof(JsonRpc), SourceLevels.Warning);
            rpc.TraceSource.Listeners.Add(new LogTraceListener(logger));
            return rpc;
        }

        /// <summary>
        /// A peer link serves plugins published after it started listening.
        /// </summary>
        public static JsonRpc CreatePeerRpc(Stream stream, ILog logger)
        {
            JsonRpc rpc = CreateManagementRpc(stream, logger);
            rpc.AllowModificationWhileListening = true;
            return rpc;
        }

        private sealed class LogTraceListener : TraceListener
        {
            private readonly ILog _logger;

            public LogTraceListener(ILog logger) { _logger = logger; }

            // The header (source, level, id) is dropped; the message follows through WriteLine.
            public override void Write(string message) { }

            public override void WriteLine(string message) { _logger.Warning(message); }
        }
    }
}
