/*
 * Accepts connections from a server stream provider and keeps one ClientInstance per connection in
 * an immutable list that is swapped under a shared lock. Availability queries are fanned out to
 * all clients, while publishing and proxy retrieval go to the client whose registered context
 * matches. ClientInstance calls back through IClientManagement when a client registers, publishes
 * or disconnects, and those callbacks raise the public events. On Windows the constructor also
 * runs a background task that waits for the pipe server to start and then pulses a named
 * manual-reset event obtained from the pipe name.
 */
using Torritix.RPC.Management.Extensions;
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Management.JsonRPC.Exceptions;
using Torritix.RPC.Management.JsonRPC.Helpers;
using Torritix.RPC.Management.JsonRPC.Interfaces;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;
using Microsoft;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Torritix.RPC.Management.JsonRPC.Server;

public class JsonRpcServerManagement : IJsonRpcServerManagement, IClientManagement, IDisposable
{
#pragma warning disable CA1819

    /// <summary>
    /// A null settings argument falls back to DefaultRpcConfigurationSettings. The connection
    /// handler is subscribed before returning, so each connection raised afterwards gets a
    /// ClientInstance. The signalling runs in a discarded task, so the constructor does not wait
    /// for it and any exception thrown there is not seen by the caller.
    /// </summary>
    public JsonRpcServerManagement(
        IServerStreamProvider streamProvider,
        IRpcConfigurationSettings? configurationSettings = default,
        TraceSource? traceSource = default)
    {
        _StreamProvider = streamProvider;
        TraceSource = traceSource;

        if (configurationSettings == null)
        {
            RpcConfigurationSettings = new DefaultRpcConfigurationSettings();
        }
        else
        {
            RpcConfigurationSettings = configurationSettings;
        }

        serverAvailabilityCancellationTokenSource = new CancellationTokenSource();

        _StreamProvider.NewConnectionEvent += OnClientConnected;

        // On Windows the provider is used as an IPipeServer; other platforms skip the whole
        // signalling step.
        var pipeServer = _StreamProvider as IPipeServer;

        _ = Task.Run(async () =>
        {
            if (RuntimeInformation.IsOSPlatform(
                OSPlatform.Windows))
            {
                TraceSource?.TraceEvent(TraceEventType.Information,0,"Waiting for pipe server to be started...");
                var retries = 0;

                // Polls every 100 ms for at most 50 tries, about five seconds, stopping early if
                // Dispose cancels; Verify.Operation then throws inside the task if the pipe server
                // still has not started.
                while (pipeServer!.IsStarted == false &&
                       retries++ < 50 &&
                       !serverAvailabilityCancellationTokenSource.Token.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                }

                if (!serverAvailabilityCancellationTokenSource.Token.IsCancellationRequested)
                {
                    Verify.Operation(pipeServer.IsStarted,
                        "streamProvider should have been started before constructing JsonRpcServerManagement");

                    var serverAvailabilityEventWaitHandle =
                        NamedManualResetEventWaitHandle.GetNamedManualResetEventWaitHandle(pipeServer.PipeName, out _,TraceSource);

                    TraceSource?.TraceEvent(TraceEventType.Information,0,"Server is ready for connections.");
                    // The event stays set for 250 ms and is then reset, so only waiters blocked on
                    // it or arriving in that window are released; the handle is closed 2.5 s later
                    // on the default scheduler, and close failures are only traced.
                    serverAvailabilityEventWaitHandle.Set();
                    await Task.Delay(250);
                    serverAvailabilityEventWaitHandle.Reset();

                    // Give time for waiting servers!
                    _ = Task.Delay(2500).ContinueWith(antecedent =>
                        {
                            TraceSource?.TraceEvent(TraceEventType.Information,0,"Closing named events ... ");
                            try
                            {
                                serverAvailabilityEventWaitHandle.Close();
                            }
                            catch (Exception e)
                            {
                                TraceSource?.TraceEvent(TraceEventType.Error,0,$"Exception thrown closing named events. Exception: {e}");
                            }
                        },
                        TaskScheduler.Default);
                }
            }
        });

#pragma warning restore CA1819
    }

    #region IRpcManagement

    public event EventHandler? RpcDisconnectedEvent;
    public event EventHandler<string>? InterfacePublishedEvent;
    public event EventHandler<IClientContext>? RemoteClientRegisteredEvent;
    public event EventHandler<IClientContext>? RemoteClientLostEvent;

    /// <summary>
    /// Static, so one lock serialises list changes across every instance in the process; _clients
    /// is only replaced, never mutated, which lets readers take a snapshot without locking.
    /// </summary>
    private static readonly object _SyncLock = new object();
    private ImmutableList<IClientInstance> _clients=ImmutableList<IClientInstance>.Empty;
    private readonly IServerStreamProvider _StreamProvider;

    private IRpcConfigurationSettings RpcConfigurationSettings { get; set; }
    private TraceSource? TraceSource{ get; set; }

    /// <summary>
    /// Cancelled by Dispose to stop the availability wait loop.
    /// </summary>
    private CancellationTokenSource serverAvailabilityCancellationTokenSource { get; set; }

    /// <inheritdoc />
    public bool RpcSystemAvailable => true;

    /// <summary>
    /// Asks every client in a snapshot of the list concurrently and ORs the answers: with no
    /// clients the result is false, and a client whose query fails counts as false. E.g. answers
    /// false, true, false give true.
    /// </summary>
    public ValueTask<bool> IsInterfaceAvailableAsync(Type interfaceType)
    {
        Microsoft.Requires.NotNull(interfaceType, nameof(interfaceType));

        if (!interfaceType.IsInterface)
        {
            throw new ArgumentException($"{interfaceType.FullName} is not an interface.");
        }

        return new ValueTask<bool>(Task.Run(async () =>
        {
            ImmutableList<IClientInstance> localCachedClients = _clients;

            return (await Task.WhenAll(localCachedClients.Select(async client =>
                    await client.IsInterfaceAvailableAsync(interfaceType.FullName!))))
                .Aggregate(false, (res, item) => res | item);
        }));
    }

    /// <summary>
    /// All checks run synchronously and throw before any task is created; the target must be a
    /// registered client matching by id and name, since unregistered clients have a null Context
    /// and never match.
    /// </summary>
    public Task PublishInterfaceAsync(Type interfaceType, object interfaceImplementation, IClientContext clientContext)
    {
        Microsoft.Requires.NotNull(interfaceType, nameof(interfaceType));
        Microsoft.Requires.NotNull(clientContext, nameof(clientContext));

        if (!interfaceType.IsInterface)
        {
            throw new ArgumentException($"{interfaceType.FullName} is not an interface.");
        }

        if (!interfaceType.IsInstanceOfType(interfaceImplementation))
        {
            throw new TypeNotImplementedException(interfaceType.FullName!,
                "publishing Interface is not implemented by the interfaceImplementation.");
        }

        var targetClient = _clients.Find(c => c.Context?.Equals(clientContext) == true);

        if (targetClient == null)
        {
            throw new InterfacePublishingFailureException(interfaceType.FullName!,
                "Did not find any clients with the provided client context");
        }

        return Task.Run(async () =>
        {
            await targetClient.PublishInterfaceAsync(interfaceType, interfaceImplementation);
        });
    }

    /// <summary>
    /// Scans all clients and keeps the last match; finding none throws synchronously, otherwise the
    /// client's own RetrieveInterfaceAsync supplies the result.
    /// </summary>
    public ValueTask<object> GetInterfaceAsync(Type interfaceType, IClientContext clientContext)
    {
        Microsoft.Requires.NotNull(interfaceType, nameof(interfaceType));
        Microsoft.Requires.NotNull(clientContext, nameof(clientContext));

        IClientInstance? targetClient = null;

        foreach (var c in _clients)
        {
            if (c.Context?.Equals(clientContext) == true)
            {
                targetClient = c;
            }
        }

        if (targetClient == null)
        {
            throw new DynamicInterfaceProxyException(interfaceType.FullName!,
                "Did not find any clients with the provided client context");
        }


        return targetClient.RetrieveInterfaceAsync(interfaceType);
    }

    /// <summary>
    /// Queries clients one after another over the list as read when the loop starts, collecting the
    /// Context of each that reports the interface; a client whose query fails is skipped because
    /// its answer is false.
    /// </summary>
    public ValueTask<List<IClientContext>> GetClientContextAsync(Type interfaceType)
    {
        Microsoft.Requires.NotNull(interfaceType, nameof(interfaceType));

        var result = new List<IClientContext>();

        return new ValueTask<List<IClientContext>>(Task.Run(async () =>
        {
            foreach (var client in _clients)
            {
                if (await client.IsInterfaceAvailableAsync(interfaceType.FullName!))
                {
                    result.Add(client.Context);
                }
            }
            return result;
        }));
    }

    #endregion IRpcManagement



#pragma warning disable CA1033
    /// <summary>
    /// Raises the registration event through AsyncFireAndForget with no cancellation token and the
    /// trace source.
    /// </summary>
    void IClientManagement.ClientRegistered(IClientContext clientContext)
    {
        Microsoft.Requires.NotNull(clientContext, nameof(clientContext));

        RemoteClientRegisteredEvent?.AsyncFireAndForget(this, clientContext, CancellationToken.None, TraceSource);
    }

    void IClientManagement.InterfacePublished(IClientContext clientContext, string interfaceType)
    {
        Microsoft.Requires.NotNull(clientContext, nameof(clientContext));
        Microsoft.Requires.NotNullOrWhiteSpace(interfaceType, nameof(interfaceType));

        InterfacePublishedEvent?.AsyncFireAndForget(this, interfaceType, CancellationToken.None, TraceSource);
    }

    /// <summary>
    /// Removes the instance with the matching context under the lock, then raises
    /// RemoteClientLostEvent outside it.
    /// </summary>
    void IClientManagement.ClientDisconnected(IClientContext disconnectedClientContext)
    {
        Microsoft.Requires.NotNull(disconnectedClientContext, nameof(disconnectedClientContext));

        lock (_SyncLock)
        {
            var instance =
                _clients.Find(c => c.Context?.Equals(disconnectedClientContext) == true);

            _clients = _clients.Remove(instance!);
        }

        RemoteClientLostEvent?.AsyncFireAndForget(this, disconnectedClientContext, CancellationToken.None, TraceSource);
    }

    /// <summary>
    /// The ClientInstance starts listening in its constructor, so the remote side can call in
    /// before it registers, while its Context is still null.
    /// </summary>
    private void OnClientConnected(object? sender, ConnectionInfo connectionInfo)
    {
        Microsoft.Requires.NotNull(connectionInfo, nameof(connectionInfo));

        lock (_SyncLock)
        {
            TraceSource?.TraceEvent(TraceEventType.Information, 1, $"*** Client \"{connectionInfo.TransportContext.ClientIdentifier}\" connected, Registration should be upcoming.");
            _clients = _clients.Add(new ClientInstance(connectionInfo, this, TraceSource,
                RpcConfigurationSettings));
        }
    }

    #region IDisposable

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// IsDisposed is checked again inside the lock so concurrent calls dispose only once. Under the
    /// lock this raises RpcDisconnectedEvent, stops creating instances for new connections, takes
    /// the client list and cancels the availability task. The taken instances are disposed after
    /// the lock is released; because ClientInstance removes its disconnect handler first, these
    /// disposals neither call ClientDisconnected nor raise RemoteClientLostEvent.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            var disposedInstances = ImmutableList<IClientInstance>.Empty;

            lock (_SyncLock)
            {
                if (IsDisposed)
                {
                    return;
                }
                try
                {
                    if (disposing)
                    {
                        RpcDisconnectedEvent?.AsyncFireAndForget(this, EventArgs.Empty, CancellationToken.None,
                            TraceSource);

                        _StreamProvider.NewConnectionEvent -= OnClientConnected;

                        disposedInstances = _clients;
                        _clients = ImmutableList<IClientInstance>.Empty;

                        // cancel server
                        serverAvailabilityCancellationTokenSource.Cancel();
                    }
                }
                finally
                {
                    IsDisposed = true;
                }
            }

            // Every entry was created by OnClientConnected as a ClientInstance, so the cast holds.
            disposedInstances.ForEach(c => (c as ClientInstance)!.Dispose());
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion IDisposable
}
