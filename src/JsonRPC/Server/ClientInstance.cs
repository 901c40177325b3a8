/*
 * Wraps one accepted connection in a StreamJsonRpc session that serves the server contract to the
 * remote side and holds a proxy for the client contract. The constructor builds a JSON formatter
 * from the configuration settings. It frames messages with headers over either one duplex stream
 * or separate send and receive streams, and starts listening at once. The remote side registers
 * itself, which creates the ClientContext and reports it to the owning IClientManagement.
 * Publishing and retrieving further interfaces then add local targets or attach cached proxies on
 * the same session, and a disconnect disposes the session and reports the loss back.
 */
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Management.JsonRPC.Exceptions;
using Torritix.RPC.Management.JsonRPC.Interfaces;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;
using Newtonsoft.Json;
using StreamJsonRpc;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text;

namespace Torritix.RPC.Management.JsonRPC.Server;

/// <summary>
/// Identity of a registered remote client; Equals compares only ClientId and ClientName, so
/// contexts over different transports with the same id and name are equal, and a null other gives
/// false.
/// </summary>
internal class ClientContext : IClientContext
{
    public ITransportContext TransportContext { get; }

    public Guid ClientId { get; set; }

    public string? ClientName { get; set; }

    public ClientContext(ITransportContext transportContext)
    {
        Microsoft.Requires.NotNull(transportContext, nameof(transportContext));

        TransportContext = transportContext;
    }

    public bool Equals(IClientContext? other)
    {
        return other != null && ClientId.Equals(other.ClientId) && ClientName == other.ClientName;
    }
}

internal class ClientInstance : IClientInstance, IRpcServerContract, IRpcClientContract
{
    /// <summary>
    /// The single session for this connection; every local target and proxy in this class is
    /// registered on it.
    /// </summary>
    private readonly JsonRpc _Rpc;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private IClientManagement? _ClientManagement;

    private readonly IRpcClientContract _client; ///< client Interface used by server to communicate with client.

    private readonly TraceSource? _TraceSource;

    private readonly ConnectionInfo _ConnectionInfo;

    /// <summary>
    /// Proxies attached by RetrieveInterfaceAsync, keyed by interface full name; the dictionary is
    /// replaced rather than mutated, so a reader always sees one consistent snapshot.
    /// </summary>
    private ImmutableDictionary<string, object?> _DynamicProxyCache = ImmutableDictionary<string, object?>.Empty;

    /// <summary>
    /// Guards Dispose so the teardown steps run under one lock.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private object _DisposeDisconnectLock = new object();

    /// <summary>
    /// Guards the duplicate check and the add in PublishInterfaceAsync.
    /// </summary>
    private readonly object _SyncLock = new object();

    /// <summary>
    /// Full names of interfaces this side has published on the session, consulted when the remote
    /// side asks IsInterfaceAvailableAsync.
    /// </summary>
    private ImmutableList<string> _localPublishedInterfaces = ImmutableList<string>.Empty;

    private JsonMessageFormatter _formatter;

    private HeaderDelimitedMessageHandler _handler;

    public ClientInstance(ConnectionInfo connectionInfo, IClientManagement clientManagement, TraceSource? traceSource, IRpcConfigurationSettings settings)
    {
        Microsoft.Requires.NotNull(connectionInfo, nameof(connectionInfo));
        Microsoft.Requires.NotNull(clientManagement, nameof(clientManagement));
        Microsoft.Requires.NotNull(settings, nameof(settings));


        _ClientManagement = clientManagement;
        _TraceSource = traceSource;
        _ConnectionInfo = connectionInfo;

       

        // Settings are copied into the serializer before the handler is created, so every message
        // in either direction uses the configured type-name handling and converters.
        _formatter = new JsonMessageFormatter(new UTF8Encoding());
        _formatter.JsonSerializer.TypeNameHandling = settings.TypeNameHandling;
        foreach (var converter in settings.JsonConversList)
        {
            _formatter.JsonSerializer.Converters.Add(converter);
        }
        _formatter.JsonSerializer.TypeNameAssemblyFormatHandling = settings.TypeNameAssemblyFormatHandling;

        // IsDuplex decides which stream interface the transport stream is cast to; the cast result
        // is forced non-null, so the stream is expected to implement the matching interface.
        if (connectionInfo.Stream.IsDuplex)
        {
            var duplex = (connectionInfo.Stream as IFullDuplex)!;
            _handler = new HeaderDelimitedMessageHandler(duplex.FullDuplexStream, _formatter);
            _Rpc = new JsonRpc(_handler);
        }
        else
        {
            var halfDuplex = (connectionInfo.Stream as IHalfDuplex)!;
            _handler = new HeaderDelimitedMessageHandler(halfDuplex.SendingStream, halfDuplex.ReceivingStream, _formatter);
            _Rpc = new JsonRpc(_handler);
        }

        _Rpc.Disconnected += OnDisconnected;
        // Drops the default listener from the session's own trace source, then swaps in the
        // supplied source when one is given; with none, the session keeps its own source without
        // that listener.
        _Rpc.TraceSource.Listeners.Remove("Default");
        _Rpc.TraceSource = _TraceSource ?? _Rpc.TraceSource;
        // Server contract methods are exposed under the contract's full name plus a colon, e.g. a
        // method Foo is reached as that full name followed by ":Foo"; the client proxy below uses
        // the same scheme, so both ends must agree on it.
        _Rpc.AddLocalRpcTarget<IRpcServerContract>(this, new JsonRpcTargetOptions
        {
            MethodNameTransform = CommonMethodNameTransforms.Prepend(typeof(IRpcServerContract).FullName + ":"),
            EventNameTransform = CommonMethodNameTransforms.Prepend(typeof(IRpcServerContract).FullName + ":")
        });

        _client = _Rpc.Attach<IRpcClientContract>(new JsonRpcProxyOptions
        {
            MethodNameTransform = CommonMethodNameTransforms.Prepend(typeof(IRpcClientContract).FullName + ":"),
            EventNameTransform = CommonMethodNameTransforms.Prepend(typeof(IRpcClientContract).FullName + ":")
        });

        // Must be set before StartListening because PublishInterfaceAsync and
        // RetrieveInterfaceAsync add targets and attach proxies after the session is already
        // listening.
        _Rpc.AllowModificationWhileListening = true;
        _Rpc.StartListening();
    }

    /// <summary>
    /// Called by the remote side after it publishes an interface; forwards the name with this
    /// connection's Context, which is set only once RegisterClientAsync has run.
    /// </summary>
    public Task InterfacePublishedAsync(string interfaceType)
    {
        Microsoft.Requires.NotNullOrWhiteSpace(interfaceType, nameof(interfaceType));

        _ClientManagement!.InterfacePublished(Context, interfaceType);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Remote-facing query: answers from the locally published list without any round trip.
    /// </summary>
    public ValueTask<bool> IsInterfaceAvailableAsync(string interfaceType)
    {
        Microsoft.Requires.NotNullOrWhiteSpace(interfaceType, nameof(interfaceType));

        return new ValueTask<bool>(_localPublishedInterfaces.Contains(interfaceType));
    }

    /// <summary>
    /// Replaces Context on every call, then tells the management object so it can raise its
    /// registration event.
    /// </summary>
    public Task RegisterClientAsync(Guid clientId, string clientName)
    {
        Microsoft.Requires.NotEmpty(clientId, nameof(clientId));
        Microsoft.Requires.NotNullOrWhiteSpace(clientName, nameof(clientName));

        Context = new ClientContext(_ConnectionInfo.TransportContext)
        {
            ClientId = clientId,
            ClientName = clientName
        };

        _ClientManagement!.ClientRegistered(Context);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes immediately; the incoming call itself is all that happens.
    /// </summary>
    public Task KeepAliveAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null until the remote side registers; the management object finds clients by this value.
    /// </summary>
    public IClientContext Context { get; set; }

    #region IClientInstance

    /// <summary>
    /// Local-facing query that asks the remote side; any failure, including a dropped connection,
    /// is traced as a warning and reported as false rather than thrown.
    /// </summary>
    async ValueTask<bool> IClientInstance.IsInterfaceAvailableAsync(string interfaceType)
    {
        Microsoft.Requires.NotNullOrWhiteSpace(interfaceType, nameof(interfaceType));

        try
        {
            return await _client.IsInterfaceAvailableAsync(interfaceType);
        }
        catch (Exception e)
        {
            _TraceSource?.TraceEvent(TraceEventType.Warning,1 ,$@"Exception thrown by client: {Context?.ClientName} while IsInterfaceAvailableAsync");
            _TraceSource?.TraceData(TraceEventType.Warning, 1, e);
        }

        return false;
    }

    /// <summary>
    /// The duplicate check and the add happen together under _SyncLock: a second publish of the
    /// same full name throws InterfacePublishingFailureException, and a failed AddLocalRpcTarget is
    /// traced and rethrown without recording the name. Methods are exposed as the full name
    /// followed directly by the method name, with no separator. The remote notification runs
    /// afterwards on the thread pool; its failures are traced and not surfaced through the returned
    /// task.
    /// </summary>
    Task IClientInstance.PublishInterfaceAsync(Type interfaceType, object interfaceImplementation)
    {
        Microsoft.Requires.NotNull(interfaceType, nameof(interfaceType));
        Microsoft.Requires.NotNull(interfaceImplementation, nameof(interfaceImplementation));

        lock (_SyncLock)
        {
            if (_localPublishedInterfaces.Contains(interfaceType.FullName!))
            {
                throw new InterfacePublishingFailureException(interfaceType.FullName!,
                    $"Interface with name {interfaceType.FullName} has already been published.");
            }

            try
            {
                _Rpc.AddLocalRpcTarget(interfaceType, interfaceImplementation, new JsonRpcTargetOptions()
                {
                    MethodNameTransform = CommonMethodNameTransforms.Prepend(interfaceType.FullName),
                    EventNameTransform = CommonMethodNameTransforms.Prepend(interfaceType.FullName)
                });
            }
            catch (Exception e)
            {
                _TraceSource?.TraceEvent(TraceEventType.Error, 1, $@"AddLocalRpcTarget failed! {e}");

                throw;
            }

            _localPublishedInterfaces = _localPublishedInterfaces.Add(interfaceType.FullName!);

        }

        return Task.Run(async () =>
        {
            try
            {
                await _client.InterfacePublishedAsync(interfaceType.FullName!);
            }
            catch (Exception e)
            {
                _TraceSource?.TraceEvent(TraceEventType.Error, 1, $@"Interface published notification failed. {e}");
            }
        });
    }

    /// <summary>
    /// A non-interface type throws synchronously instead of through the returned task. For an
    /// interface the remote side is asked first, and an unavailable one faults the task with
    /// DynamicInterfaceProxyException. An available one gets a proxy named the same way as in
    /// PublishInterfaceAsync, attached on first request and reused from the cache afterwards.
    /// </summary>
    public ValueTask<object?> RetrieveInterfaceAsync(Type interfaceType)
    {
        Microsoft.Requires.NotNull(interfaceType, nameof(interfaceType));

        if (interfaceType.IsInterface)
        {
            return new ValueTask<object?>(Task.Run(async () =>
            {
                var isIntfAvailable = await _client.IsInterfaceAvailableAsync(interfaceType.FullName!);

                if (!isIntfAvailable)
                {
                    throw new DynamicInterfaceProxyException(interfaceType.FullName!,
                        $@"Type {interfaceType.FullName} is not an available.");
                }

                _DynamicProxyCache.TryGetValue(interfaceType.FullName!, out var proxy);

                if (proxy == null)
                {
                    proxy = _Rpc.Attach(interfaceType, new JsonRpcProxyOptions
                    {
                        MethodNameTransform = CommonMethodNameTransforms.Prepend(interfaceType.FullName),
                        EventNameTransform = CommonMethodNameTransforms.Prepend(interfaceType.FullName),
                    });

                    _DynamicProxyCache = _DynamicProxyCache.Add(interfaceType.FullName!, proxy);
                }

                return proxy;
            }));
        }

        throw new DynamicInterfaceProxyException(interfaceType.FullName!,
            $@"Type {interfaceType.FullName} is not an Interface.");
    }

    #endregion IClientInstance

    #region Exception Handling

    /// <summary>
    /// Traces why the session ended, disposes this instance, then reports Context (null if the
    /// client never registered) so the management object drops it from its list.
    /// </summary>
    private void OnDisconnected(object? sender, JsonRpcDisconnectedEventArgs args)
    {
        _TraceSource?.TraceEvent(TraceEventType.Warning,0,$"Client instance for {Context?.ClientName} has disconnected from client!" +
                         $"Reason: {args.Reason} " +
                         $"Description: {args.Description}, " +
                         $"Exception: {args.Exception}"
        );

        Dispose();
        _ClientManagement!.ClientDisconnected(Context);
    }

    #endregion Exception Handling

    #region IDisposable

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// IsDisposed is set in finally, so the instance counts as disposed even if disposing the
    /// session throws. The handler is removed before _Rpc.Dispose so that a disconnect raised by an
    /// explicit dispose does not reach OnDisconnected and report the client as lost.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            lock (_DisposeDisconnectLock)
            {
                try
                {
                    if (disposing)
                    {
                        _DynamicProxyCache = ImmutableDictionary<string, object?>.Empty;
                        _localPublishedInterfaces = ImmutableList<string>.Empty;

#pragma warning disable VSSpell001 // Spell Check
                        _Rpc.Disconnected -= OnDisconnected;
#pragma warning restore VSSpell001 // Spell Check
                        _Rpc.Dispose();
                    }
                }
                finally
                {
                    IsDisposed = true;
                }
            }
        }
    }

    /// <summary>
    /// Called by the management object's Dispose and by OnDisconnected.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion IDisposable
}
