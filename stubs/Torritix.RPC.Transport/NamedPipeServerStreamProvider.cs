// Stand-in for the named-pipe server provider of Torritix.RPC.Transport, the maker's transport library that no
// registry serves: listens on a System.IO.Pipes named pipe, full duplex, and hands on each client that connects.
using System.Diagnostics;
using System.IO.Pipes;
using Microsoft;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.RPC.Transport
{
    public class NamedPipeServerStreamProvider : IServerStreamProvider, IPipeServer, IDisposable
    {
        private readonly CancellationTokenSource _StopSource = new();
        private readonly TraceSource? _TraceSource;
        private int _ConnectionCount;

        public NamedPipeServerStreamProvider(string pipeName, TraceSource? traceSource = null)
        {
            Requires.NotNullOrWhiteSpace(pipeName, nameof(pipeName));

            PipeName = pipeName;
            _TraceSource = traceSource;
        }

        public event EventHandler<ConnectionInfo>? NewConnectionEvent;

        public bool IsStarted { get; private set; }

        public string PipeName { get; }

        /// <summary>
        /// Starts listening: clients can connect once this returns.
        /// </summary>
        public void Start()
        {
            Verify.Operation(!IsStarted && !_StopSource.IsCancellationRequested, "The pipe server can be started once.");

            _ = AcceptConnectionsAsync(CreatePipe());
            IsStarted = true;
        }

        private NamedPipeServerStream CreatePipe() => new(PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        private async Task AcceptConnectionsAsync(NamedPipeServerStream pipe)
        {
            while (true)
            {
                // The next instance listens before this one is taken, so that the pipe never stops listening.
                NamedPipeServerStream next = CreatePipe();
                try
                {
                    await pipe.WaitForConnectionAsync(_StopSource.Token);
                }
                catch (Exception e)
                {
                    await pipe.DisposeAsync();
                    if (_StopSource.IsCancellationRequested)
                    {
                        await next.DisposeAsync();
                        return;
                    }

                    _TraceSource?.TraceEvent(TraceEventType.Warning, 0, $"Accepting a client on {PipeName} failed: {e}");
                    pipe = next;
                    continue;
                }

                string clientIdentifier = $"{PipeName}#{Interlocked.Increment(ref _ConnectionCount)}";
                EventHandler<ConnectionInfo>? newConnectionEvent = NewConnectionEvent;
                if (newConnectionEvent == null)
                {
                    // Nobody takes the connection: close it, so that the client tries again.
                    _TraceSource?.TraceEvent(TraceEventType.Warning, 0, $"Client {clientIdentifier} connected with no one to take it.");
                    await pipe.DisposeAsync();
                }
                else
                {
                    _TraceSource?.TraceEvent(TraceEventType.Information, 0, $"Client {clientIdentifier} connected.");
                    newConnectionEvent(this, new ConnectionInfo(new FullDuplexTransportStream(pipe), new PipeTransportContext(clientIdentifier)));
                }

                pipe = next;
            }
        }

        /// <summary>
        /// Stops listening; the connections already handed on stay with their owners.
        /// </summary>
        public void Dispose()
        {
            IsStarted = false;
            _StopSource.Cancel();
        }
    }
}
