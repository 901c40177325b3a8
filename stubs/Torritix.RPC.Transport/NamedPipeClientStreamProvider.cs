// Stand-in for the named-pipe client provider of Torritix.RPC.Transport, the maker's transport library that no
// registry serves: connects to a System.IO.Pipes named pipe, full duplex.
using System.IO.Pipes;
using Microsoft;
using Torritix.RPC.Transport.Exceptions;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.RPC.Transport
{
    public class NamedPipeClientStreamProvider : IClientStreamProvider
    {
        public NamedPipeClientStreamProvider(string pipeName)
        {
            Requires.NotNullOrWhiteSpace(pipeName, nameof(pipeName));

            ServerIdentifier = pipeName;
        }

        /// <summary>
        /// The pipe name, which the server's availability event is named after too.
        /// </summary>
        public string ServerIdentifier { get; }

        /// <summary>
        /// Whether a server listens on the pipe now: its pipe (on Unix, its socket file) exists while it listens.
        /// </summary>
        public bool IsServerAvailable() => File.Exists(OperatingSystem.IsWindows()
            ? $@"\\.\pipe\{ServerIdentifier}"
            : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ServerIdentifier));

        /// <summary>
        /// Connects within <paramref name="timeout"/> milliseconds.
        /// </summary>
        /// <exception cref="ServerNotAvailableException">No server listened on the pipe within the timeout.</exception>
        /// <exception cref="TimeoutException">The server listened but took no connection within the timeout.</exception>
        public async Task<ConnectionInfo> ConnectAsync(CancellationToken cancellationToken, int timeout)
        {
            var pipe = new NamedPipeClientStream(".", ServerIdentifier, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(timeout, cancellationToken);
            }
            catch (Exception e)
            {
                await pipe.DisposeAsync();
                if (e is TimeoutException && !IsServerAvailable())
                {
                    throw new ServerNotAvailableException(ServerIdentifier);
                }

                throw;
            }

            return new ConnectionInfo(new FullDuplexTransportStream(pipe), new PipeTransportContext(ServerIdentifier));
        }
    }
}
