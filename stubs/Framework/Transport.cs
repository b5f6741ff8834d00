// Stand-in for the outside transport library (Torritix.RPC.Transport): only the members this
// project calls, over System.IO.Pipes named pipes on this machine. The managing agent's pipe name is
// given to the factories' constructor; a peer's endpoint is its agent Id.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.RPC.Transport.Interfaces
{
    public interface ITransportFactories
    {
        IClientTransportStreamController CreateRPMClientStreamProvider();
        IClientTransportStreamController CreatePeerClientStreamProvider(string endpoint);
        IServerTransportStreamController CreatePeerServerStreamProvider(string endpoint);
    }

    public interface IClientTransportStreamController : IDisposable
    {
        bool IsDisposed { get; }

        /// <summary>Throws TimeoutException when nobody serves the endpoint within the timeout.</summary>
        Task<TransportConnection> ConnectAsync(CancellationToken cancellationToken, int timeoutMilliseconds);
    }

    public interface IServerTransportStreamController
    {
        Task<TransportConnection> AcceptAsync(CancellationToken cancellationToken);
    }

    public sealed record TransportConnection(TransportStream Stream);

    public sealed record TransportStream(Stream FullDuplexStream);

    public class NamedPipeTransportFactories : ITransportFactories
    {
        private readonly string _managerPipeName;

        public NamedPipeTransportFactories(string managerPipeName) { _managerPipeName = managerPipeName; }

        public IClientTransportStreamController CreateRPMClientStreamProvider() => new NamedPipeClientStreamController(_managerPipeName);

        public IClientTransportStreamController CreatePeerClientStreamProvider(string endpoint) => new NamedPipeClientStreamController(endpoint);

        public IServerTransportStreamController CreatePeerServerStreamProvider(string endpoint) => new NamedPipeServerStreamController(endpoint);
    }

    public class NamedPipeClientStreamController : IClientTransportStreamController
    {
        private readonly string _pipeName;
        private NamedPipeClientStream _pipe;

        public NamedPipeClientStreamController(string pipeName) { _pipeName = pipeName; }

        public bool IsDisposed { get; private set; }

        public async Task<TransportConnection> ConnectAsync(CancellationToken cancellationToken, int timeoutMilliseconds)
        {
            var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(timeoutMilliseconds, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
            _pipe = pipe;
            return new TransportConnection(new TransportStream(pipe));
        }

        public void Dispose()
        {
            _pipe?.Dispose();
            IsDisposed = true;
        }
    }

    public class NamedPipeServerStreamController : IServerTransportStreamController
    {
        private readonly string _pipeName;

        public NamedPipeServerStreamController(string pipeName) { _pipeName = pipeName; }

        public async Task<TransportConnection> AcceptAsync(CancellationToken cancellationToken)
        {
            var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
            return new TransportConnection(new TransportStream(pipe));
        }
    }
}
