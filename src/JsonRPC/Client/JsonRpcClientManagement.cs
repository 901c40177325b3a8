/*
 * Connects to a management server over a stream supplied by a client stream provider, registers
 * under a client id and name, and then lets callers publish local interface implementations and
 * obtain proxies to remote ones through one JSON-RPC connection. Start queues a background
 * connect-and-register task that retries with delays chosen by the kind of failure. It then builds
 * the formatter, handler and JsonRpc, exposes this object to the server, attaches a server proxy
 * and registers. A disconnect empties the published-interface list and proxy cache, clears
 * Registered, disposes the connection and queues a new connect cycle unless the client is
 * disposed. Publishing and proxy lookup require Registered to be true, and Dispose cancels the
 * shared token that stops pending connection work.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using StreamJsonRpc;

using Torritix.RPC.Management.Extensions;
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Management.JsonRPC.Interfaces;
using Torritix.RPC.Management.JsonRPC.Exceptions;
using Torritix.RPC.Management.JsonRPC.Helpers;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Exceptions;
using Torritix.RPC.Transport.Interfaces;
using Torritix.RPC.Transport.Helpers;

namespace Torritix.RPC.Management.JsonRPC.Client
{
    /// <summary>
    /// Acts both as the caller-facing management API and as the IRpcClientContract target that the
    /// server can invoke over the same connection.
    /// </summary>
    public class JsonRpcClientManagement : IJsonRpcClientManagement, IRpcClientContract, IDisposable
    {
        /// <summary>
        /// Cancelled only by Dispose; its token flows into each connect attempt and into
        /// InterfacePublishedEvent handlers, so disposal ends retry loops and prevents new
        /// connection cycles.
        /// </summary>
        private readonly CancellationTokenSource _clientDisposalCancellationSource = new();

        /// <summary>
        /// Waits between connection attempts, picked by exception type: 10 seconds after
        /// IOException or ServerNotAvailableException, one minute after TimeoutException, one hour
        /// after InvalidProgramException.
        /// </summary>
        private readonly TimeSpan _veryShortDisconnectDelay = new(0, 0, 10);
        private readonly TimeSpan _shortDisconnectDelay = new(0, 1, 0);
        private readonly TimeSpan _longDisconnectDelay = new(1, 0, 0);

        /// <summary>
        /// Keyed by interface full name; the dictionary is immutable, so an add or a reset replaces
        /// the whole reference and a reader works on whichever snapshot it fetched.
        /// </summary>
        private ImmutableDictionary<string, object> _dynamicProxyCache = ImmutableDictionary.Create<string, object>();
        private readonly Guid _ClientId;
        private readonly string _ClientName;
        private readonly IClientStreamProvider _ClientStreamProvider;

        /// <summary>
        /// 0 until the first Start call, then 1; Start uses it so only one call launches the
        /// connection cycle.
        /// </summary>
        private int _clientStarted;
        /// <summary>
        /// Latest connect-and-register task; each new cycle waits up to 5 seconds for it before
        /// running.
        /// </summary>
        private Task? _connectionAndRegistrationTask;
        /// <summary>
        /// Taken by OnDisconnected so that disconnect cleanup and queuing a reconnect run as one
        /// step per event.
        /// </summary>
        private readonly object _DisposeDisconnectLock = new();
        /// <summary>
        /// Upper bound of five minutes on waiting for the server-availability named event on
        /// Windows.
        /// </summary>
        private readonly TimeSpan _serverAvailabilityTimeout = new(0, 5, 0);
        /// <summary>
        /// Interface full names published on the current connection; appended under _SyncLock and
        /// emptied on disconnect and dispose.
        /// </summary>
        private ImmutableList<string> _localPublishedInterfaces = ImmutableList.Create<string>();
        /// <summary>
        /// Created by ConnectToManagerAsync; null before the first connection and after a
        /// disconnect or Dispose.
        /// </summary>
        private JsonRpc _Rpc;
        private IRpcServerContract _server;
        /// <summary>
        /// Makes the duplicate check and the add in PublishInterfaceAsync a single atomic step.
        /// </summary>
        private readonly object _SyncLock = new();

        private JsonMessageFormatter _formatter;
        private HeaderDelimitedMessageHandler _handler;
        /// <summary>
        /// Created anew on each connection that needs keep-alive; cancelled by the keep-alive loop
        /// itself if the server lacks the method.
        /// </summary>
        private CancellationTokenSource? _keepAliveCancelationSource;
        private readonly TimeSpan _KeepAliveTime = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonRpcClientManagement"/> class.
        /// </summary>
        /// <param name="clientId">Client ID</param>
        /// <param name="clientName">Client name</param>
        /// <param name="streamProvider">Stream provider</param>
        /// <param name="traceSource">Trace source object</param>
        /// <param name="settings">Json configuration settings</param>
        public JsonRpcClientManagement(Guid clientId, string clientName, IClientStreamProvider streamProvider, TraceSource? traceSource = null, IRpcConfigurationSettings? settings = null)
        {
            // Rejects an empty id, a blank name and a null provider before any field is set.
            Requires.NotEmpty(clientId, nameof(clientId));
            Requires.NotNullOrWhiteSpace(clientName, nameof(clientName));
            Requires.NotNull(streamProvider, nameof(streamProvider));

            _ClientId = clientId;
            _ClientName = clientName;
            _ClientStreamProvider = streamProvider;

            if (traceSource == null)
            {
                // Without a supplied trace source, a default one named "JsonRpcClient" is used.
                TraceSource = DefaultTraceSource.Default("JsonRpcClient");
            }
            else
            {
                TraceSource = traceSource;
            }

            if (settings is null)
            {
                // Settings supply TypeNameHandling, JSON converters and assembly-name handling for
                // the serializer built on connect.
                RpcConfigurationSettings = new DefaultRpcConfigurationSettings();
            }
            else
            {
                RpcConfigurationSettings = settings;
            }
        }

        /// <summary>
        /// True only after the server accepted RegisterClientAsync on the current connection;
        /// cleared on disconnect and dispose.
        /// </summary>
        public bool Registered { get; private set; }

        private IRpcConfigurationSettings RpcConfigurationSettings { get; set; }

        private TraceSource TraceSource { get; set; }

        /// <summary>
        /// Looks only at interfaces this client published locally, unlike the Type overload, which
        /// asks the server.
        /// </summary>
        public ValueTask<bool> IsInterfaceAvailableAsync(string interfaceType)
        {
            return new ValueTask<bool>(_localPublishedInterfaces.Contains(interfaceType));
        }

        public Task InterfacePublishedAsync(string interfaceType)
        {
            // Hands InterfacePublishedEvent to AsyncFireAndForget on a thread-pool thread with the
            // disposal token, so the returned task does not wait for handlers to finish.
            return Task.Run(() =>
            {
                InterfacePublishedEvent?.AsyncFireAndForget(this, interfaceType, _clientDisposalCancellationSource.Token, TraceSource);
            });
        }

        public bool RpcSystemAvailable => Registered;

        public event EventHandler? RpcConnectedEvent;

        public event EventHandler? RpcDisconnectedEvent;

        public event EventHandler<string>? InterfacePublishedEvent;

        public void Start()
        {
            // CompareExchange returns the prior value: 0 means this call switched it to 1 and
            // proceeds, 1 means an earlier call already started the client.
            int original = Interlocked.CompareExchange(ref _clientStarted, 1, 0);
            if (original == 1)
            {
                TraceSource.TraceEvent(TraceEventType.Information, 0, "Client already started.");
                return;
            }

            TraceSource.TraceEvent(TraceEventType.Information, 0, "About to start ConnectAndRegister");
            // Only queues the background cycle, so Start returns before the connection exists;
            // callers should wait for RpcConnectedEvent or Registered before publishing or
            // requesting interfaces.
            ConnectAndRegister();
        }

        public ValueTask<bool> IsInterfaceAvailableAsync(Type interfaceType)
        {
            Requires.NotNull(interfaceType, nameof(interfaceType));
            if (!interfaceType.IsInterface)
            {
                throw new ArgumentException(interfaceType.FullName + " is not an interface.");
            }

            // Needs _server, which exists only after a connection; the interface full name is the
            // key used on both publishing and consuming sides.
            return _server.IsInterfaceAvailableAsync(interfaceType.FullName!);
        }

        public ValueTask PublishInterfaceAsync(Type interfaceType, object interfaceImplementation)
        {
            Requires.NotNull(interfaceType, nameof(interfaceType));
            Requires.NotNull(interfaceImplementation, nameof(interfaceImplementation));
            // Checked synchronously so the caller gets the exception directly rather than a
            // faulted task.
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");
            if (!interfaceType.IsInterface)
            {
                throw new ArgumentException(interfaceType.FullName + " is not an interface.");
            }

            // Ensures the object really implements the interface, so AddLocalRpcTarget exposes
            // valid methods.
            if (!interfaceType.IsInstanceOfType(interfaceImplementation))
            {
                throw new TypeNotImplementedException(interfaceType.FullName!, "Interface not inplemented by the object.");
            }

            return new ValueTask(Task.Run(async () =>
            {
                lock (_SyncLock)
                {
                    try
                    {
                        if (_localPublishedInterfaces.Contains(interfaceType.FullName!))
                        {
                            throw new InterfacePublishingFailureException(interfaceType.FullName!, "Interface with name " + interfaceType.FullName + " has already been published.");
                        }

                        // Methods are exposed under the interface full name with no separator,
                        // e.g. method Bar of interface Ns.IFoo becomes Ns.IFooBar;
                        // GetInterfaceAsync applies the same transform so proxy calls match these
                        // names.
                        _Rpc.AddLocalRpcTarget(interfaceType, interfaceImplementation,
                        new JsonRpcTargetOptions
                        {
                            MethodNameTransform = CommonMethodNameTransforms.Prepend(interfaceType.FullName!),
                            EventNameTransform = CommonMethodNameTransforms.Prepend(interfaceType.FullName!),
                        });
                        // Recorded only after AddLocalRpcTarget succeeds, so a failed registration
                        // leaves the name free for a retry.
                        _localPublishedInterfaces = _localPublishedInterfaces.Add(interfaceType.FullName!);
                    }
                    catch (Exception e)
                    {
                        TraceSource.TraceEvent(TraceEventType.Error, 0,
                            $"{nameof(PublishInterfaceAsync)} AddLocalRpcTarget failed! {e}");
                        // Rethrow the exception and allow this async method to return a task in faulted state.
                        throw;
                    }
                }

                // Runs outside the lock; a failed server notification is only traced, so the
                // returned task still completes successfully once the local target exists.
                try
                {
                    // Notify rpc server of the new interface availability
                    await _server.InterfacePublishedAsync(interfaceType.FullName).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    TraceSource.TraceEvent(TraceEventType.Error, 0, $"Interface publishing failed.{e}");
                }
            }));
        }

        public ValueTask<object?> GetInterfaceAsync(Type interfaceType)
        {
            Requires.NotNull(interfaceType, nameof(interfaceType));
            Verify.Operation(Registered, "RPC API not available until client is registered with manager.");

            if (interfaceType.IsInterface)
            {
                // Cache the proxy for any subsequent requests, use same instance
                return new ValueTask<object?>(Task.Run(async () =>
                {
                    // The server is asked on every call, even when a cached proxy exists, so a
                    // proxy is returned only while the server reports the interface as available.
                    if (!await _server.IsInterfaceAvailableAsync(interfaceType.FullName!))
                    {
                        throw new DynamicInterfaceProxyException(interfaceType.FullName, "Type " + interfaceType.FullName + " is not an available.");
                    }

                    // Cached proxies belong to the current JsonRpc; OnDisconnected empties the
                    // cache so a new connection attaches fresh proxies.
                    _dynamicProxyCache.TryGetValue(interfaceType.FullName!, out object? cachedProxy);
                    if (cachedProxy == null)
                    {
                        cachedProxy = _Rpc.Attach(interfaceType,
                        new JsonRpcProxyOptions
                        {
                            MethodNameTransform = CommonMethodNameTransforms.Prepend(interfaceType.FullName!),
                            EventNameTransform = CommonMethodNameTransforms.Prepend(interfaceType.FullName!),
                        });
                        _dynamicProxyCache = _dynamicProxyCache.Add(interfaceType.FullName!, cachedProxy);
                    }

                    return cachedProxy;
                }));
            }

            // Non-interface types fail synchronously instead of through the returned task.
            throw new DynamicInterfaceProxyException(interfaceType.FullName!, "Type " + interfaceType.FullName + " is not an Interface.");
        }

        private void ConnectAndRegister()
        {
            // After disposal no new cycle is queued, which also stops the reconnect chain started
            // from OnDisconnected.
            if (_clientDisposalCancellationSource.IsCancellationRequested)
            {
                return;
            }

            // Capture task, which will be replaced upon completion.
            Task? previousConnectionTask = _connectionAndRegistrationTask;
            _connectionAndRegistrationTask = Task.Run(async () =>
            {
                // With no previous task the null-conditional yields null, which is not equal to
                // false, so no wait happens; on a 5-second timeout the new cycle proceeds anyway
                // after a warning.
                if (previousConnectionTask?.Wait(5000) == false)
                {
                    TraceSource.TraceEvent(TraceEventType.Warning, 0, $"Waiting on previous connect task timed out! Task Status: { previousConnectionTask?.Status}");
                }

                // Debug this should not happen!
                if (Registered)
                {
                    TraceSource.TraceEvent(TraceEventType.Error, 0, "We should not be Registered if we are about to connect! Aborting...");
                    return;
                }

                try
                {
                    TraceSource.TraceEvent(TraceEventType.Information, 0, _ClientName + " : Attempting to connect to server. Please stand by...");
                    // One token is captured so connect and register observe the same disposal.
                    CancellationToken cancellationToken = _clientDisposalCancellationSource.Token;

                    await ConnectToManagerAsync(cancellationToken);
                    // ConnectToManagerAsync returns normally on cancellation without building a
                    // connection, so this check keeps RegisterClientAsync from using a missing
                    // server proxy.
                    cancellationToken.ThrowIfCancellationRequested();

                    await RegisterClientAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    TraceSource.TraceEvent(TraceEventType.Warning, 0, _ClientName + " - ConnectAndRegister has been cancelled.");
                }
                catch (Exception e)
                {
                    TraceSource.TraceEvent(TraceEventType.Error, 0, _ClientName + " - ConnectAndRegister received an exception");
                    TraceSource.TraceData(TraceEventType.Error, 0, e);
                }
            });
        }

        protected virtual async Task ConnectToManagerAsync(CancellationToken cancellationToken)
        {
            // The loop runs until a connection is made or the token is cancelled; the first pass
            // waits zero time.
            ConnectionInfo? connectionInfo = null;
            TimeSpan delay = TimeSpan.Zero;
            do
            {
                // Stagger connection attempts, because on system boot there will often be a contention for the host.
                await Task.Delay(delay, cancellationToken);

                try
                {
                    // When the provider reports no server, the Windows path blocks on a named
                    // event before trying to connect.
                    if (!_ClientStreamProvider.IsServerAvailable())
                    {
                        WaitForServerToConnect(cancellationToken);
                    }

                    connectionInfo = await _ClientStreamProvider.ConnectAsync(cancellationToken, 100000);
                }
                catch (OperationCanceledException)
                {
                    // Confirms the cancellation came from this client's token before propagating
                    // it to ConnectAndRegister.
                    Assumes.True(cancellationToken.IsCancellationRequested, nameof(cancellationToken.IsCancellationRequested));
                    throw;
                }
                catch (TimeoutException)
                {
                    // Exceptions not listed here leave the loop and end this connection attempt.
                    delay = _shortDisconnectDelay;
                }
                catch (IOException)
                {
                    delay = _veryShortDisconnectDelay;
                }
                catch (InvalidProgramException)
                {
                    delay = _longDisconnectDelay;
                }
                catch (ServerNotAvailableException)
                {
                    delay = _veryShortDisconnectDelay;
                }
            }
            while (connectionInfo == null && !cancellationToken.IsCancellationRequested);

            if (cancellationToken.IsCancellationRequested)
            {
                // On cancellation, we have no obligation to return a completed connection attempt.
                return;
            }

            // UTF-8 without a byte-order mark; type-name handling comes from the configured
            // settings.
            _formatter = new JsonMessageFormatter(new UTF8Encoding(false))
            {
                JsonSerializer =
                {
                    TypeNameHandling = RpcConfigurationSettings.TypeNameHandling
                }
            };

            foreach (JsonConverter jsonConverter in RpcConfigurationSettings.JsonConversList)
            {
                _formatter.JsonSerializer.Converters.Add(jsonConverter);
            }

            _formatter.JsonSerializer.TypeNameAssemblyFormatHandling = RpcConfigurationSettings.TypeNameAssemblyFormatHandling;

            // A duplex stream carries both directions; otherwise separate sending and receiving
            // streams feed the handler.
            if (connectionInfo.Stream.IsDuplex)
            {
                IFullDuplex fullDuplex = connectionInfo.Stream as IFullDuplex;
                _handler = new HeaderDelimitedMessageHandler(fullDuplex.FullDuplexStream, _formatter);
                _Rpc = new JsonRpc(_handler);
            }
            else
            {
                IHalfDuplex halfDuplex = connectionInfo.Stream as IHalfDuplex;
                _handler = new HeaderDelimitedMessageHandler(halfDuplex.SendingStream,halfDuplex.ReceivingStream, _formatter);
                _Rpc = new JsonRpc(_handler);
            }

            // Subscribed before StartListening so a drop right after listening begins still
            // triggers cleanup and reconnection.
            _Rpc.Disconnected += OnDisconnected;
            // Removes the default listener from the library's trace source, then routes JsonRpc
            // tracing through this client's trace source.
            _Rpc.TraceSource.Listeners.Remove("Default");
            _Rpc.TraceSource = TraceSource;

            // Client and server contracts use the full name plus a colon as prefix, e.g.
            // InterfacePublishedAsync is reachable as the IRpcClientContract full name followed by
            // ":InterfacePublishedAsync".
            _Rpc.AddLocalRpcTarget<IRpcClientContract>(this, new JsonRpcTargetOptions
            {
                MethodNameTransform = CommonMethodNameTransforms.Prepend(typeof(IRpcClientContract).FullName + ":"),
                EventNameTransform = CommonMethodNameTransforms.Prepend(typeof(IRpcClientContract).FullName + ":"),
            });
            _server = _Rpc.Attach<IRpcServerContract>(new JsonRpcProxyOptions
            {
                MethodNameTransform = CommonMethodNameTransforms.Prepend(typeof(IRpcServerContract).FullName + ":"),
                EventNameTransform = CommonMethodNameTransforms.Prepend(typeof(IRpcServerContract).FullName + ":"),
            });

            // Needed because PublishInterfaceAsync adds local targets after StartListening has
            // run.
            _Rpc.AllowModificationWhileListening = true;
            _Rpc.StartListening();

            TraceSource.TraceEvent(TraceEventType.Information, 0, _ClientName + " : Connection established to server.");

            // Start keep alive task
            if (KeepAliveHelper.IsKeepAliveRequired(TraceSource))
            {
                _keepAliveCancelationSource = new();
                PeriodicKeepAliveAsync(_KeepAliveTime, _keepAliveCancelationSource.Token).Forget();
            }
        }

        private void WaitForServerToConnect(CancellationToken cancellationToken)
        {
            // Only Windows waits on a named event; other platforms return at once and the caller
            // tries to connect directly.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (_ClientStreamProvider.IsServerAvailable())
                {
                    return;
                }

                try
                {
                    // The event is found by the provider's server identifier; a null result means
                    // no event could be obtained and no wait occurs.
                    EventWaitHandle? ewh = NamedManualResetEventWaitHandle.GetNamedManualResetEventWaitHandle(_ClientStreamProvider.ServerIdentifier,
                        out _,
                        TraceSource);

                    if (ewh != null)
                    {
                        // WaitOne(0) tests whether the event is set without blocking; a set event
                        // with no server is stale and is reset so the wait below does not return
                        // immediately.
                        if (ewh.WaitOne(0) && !_ClientStreamProvider.IsServerAvailable())
                        {
                            TraceSource.TraceEvent(TraceEventType.Warning, 0, "WaitForServerToConnect : Event is set when pipe server is not available, clearing ... ");
                            ewh.Reset();
                        }

                        TraceSource.TraceEvent(TraceEventType.Warning, 0, "WaitForServerToConnect : Server is not available, waiting for the server to start.");

                        // Returns when the server signals, the token is cancelled, or five minutes
                        // pass; on timeout the caller still attempts to connect.
                        if (WaitHandle.WaitAny(new WaitHandle[] { ewh, cancellationToken.WaitHandle }, _serverAvailabilityTimeout) == WaitHandle.WaitTimeout)
                        {
                            TraceSource.TraceEvent(TraceEventType.Verbose, 0, $"{nameof(WaitForServerToConnect)} : server availability wait handle has timed out.");
                        }
                        else
                        {
                            TraceSource.TraceEvent(TraceEventType.Verbose, 0, $"WaitForServerToConnect : " + $"{NamedManualResetEventWaitHandle.GenerateEventName(_ClientStreamProvider.ServerIdentifier)}" + " named event received.");
                            TraceSource.TraceEvent(TraceEventType.Information, 0, "WaitForServerToConnect : server is ready establishing connection...");
                        }
                    }
                    else
                    {
                        TraceSource.TraceEvent(TraceEventType.Warning, 0, "WaitForServerToConnect : Unable to retrieve the server availability named event.");
                    }
                }
                catch (Exception e)
                {
                    TraceSource.TraceEvent(TraceEventType.Error, 0, $"Exception was thrown while trying to get server availability. Exception: {e}");
                }


                // Turns a cancellation seen during the wait into OperationCanceledException, which
                // ConnectToManagerAsync rethrows.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        private void OnDisconnected(object? sender, JsonRpcDisconnectedEventArgs e)
        {
            lock (_DisposeDisconnectLock)
            {
                // After disposal the connection is not rebuilt.
                if (IsDisposed)
                {
                    TraceSource.TraceEvent(TraceEventType.Warning, 0, $"{_ClientName} : Disconnected from server! Will not reconnect because client has been disposed. Reason: {e.Reason}, Description: {e.Description}, Exception: {e.Exception}");
                    return;
                }

                TraceSource.TraceEvent(TraceEventType.Warning, 0, $"{_ClientName} : Disconnected from server! Reason: {e.Reason}, Description: {e.Description}, Exception: {e.Exception}");
                // Published targets and proxies belong to the connection being dropped, so a new
                // connection starts empty and callers must publish again after RpcConnectedEvent.
                _dynamicProxyCache = ImmutableDictionary.Create<string, object>();
                _localPublishedInterfaces = ImmutableList.Create<string>();
                Registered = false;

                if (_Rpc != null)
                {
                    // Unsubscribed before Dispose so disposing the dead connection does not
                    // reenter this handler.
                    _Rpc.Disconnected -= OnDisconnected;
                    _Rpc.Dispose();
                    _Rpc = null;
                }

                RpcDisconnectedEvent?.AsyncFireAndForget(this, EventArgs.Empty, CancellationToken.None, TraceSource);

                // Only queues a task, so the lock is not held while reconnecting.
                ConnectAndRegister();
            }
        }

        private async Task RegisterClientAsync(CancellationToken cancellationToken)
        {
            await _server.RegisterClientAsync(_ClientId, _ClientName).ConfigureAwait(false);
            // Set only after the server accepts the registration, which is what unlocks
            // PublishInterfaceAsync and GetInterfaceAsync.
            Registered = true;
            TraceSource.TraceEvent(TraceEventType.Information, 0, _ClientName + " : Registered");

            // If disposal happened during registration, RpcConnectedEvent is not raised.
            cancellationToken.ThrowIfCancellationRequested();
            RpcConnectedEvent?.AsyncFireAndForget(this, EventArgs.Empty, CancellationToken.None, TraceSource);
        }

        /// <summary>
        /// Invokes the keep alive function on the server with interval <paramref name="interval"/> until the <paramref name="cancellationToken"/>
        /// is cancelled.
        /// </summary>
        /// <param name="interval">Time interval between each keep alive call</param>
        /// <param name="cancellationToken"> To stop the keep alive loop when the client is disposed.</param>
        private async Task PeriodicKeepAliveAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation during the delay throws and ends the loop; any exception other than
                // RemoteMethodNotFoundException also leaves the loop.
                await Task.Delay(interval, cancellationToken);
                // _server is null after Dispose, so no call is attempted then.
                if (_server is not null)
                {
                    try
                    {
                        await _server.KeepAliveAsync();
                    }
                    catch (RemoteMethodNotFoundException)
                    {
                        TraceSource.TraceEvent(TraceEventType.Verbose, 0,
                            "Probable interface mismatch as the keep alive function was not found! Stopping the keep alive feature.");
                        // Cancelling its own source ends the loop at the next delay or loop check.
                        await _keepAliveCancelationSource!.CancelAsync();
                    }
                }
            }
        }

        #region IDisposable

        public bool IsDisposed { get; private set;}

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing once IsDisposed is set.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    TraceSource.TraceEvent(TraceEventType.Warning, 0, _ClientName + " : Disposing");
                    // Cancelling first stops pending connection attempts and keeps
                    // ConnectAndRegister from queuing a new cycle.
                    _clientDisposalCancellationSource.Cancel();
                    Registered = false;

                    if (_Rpc != null)
                    {
                        // Unsubscribing before Dispose keeps the connection's teardown from
                        // running OnDisconnected and its reconnect.
                        _Rpc.Disconnected -= OnDisconnected;
                        _Rpc.Dispose();
                        _Rpc = null;
                    }

                    _server = null;
                    _formatter?.Dispose();
                    // The handler is disposed on a thread-pool thread, and Dispose does not wait
                    // for it.
                    Task.Run(async () => await _handler?.DisposeAsync());

                    _dynamicProxyCache = _dynamicProxyCache.Clear();
                    _localPublishedInterfaces = _localPublishedInterfaces.Clear();

                    // Disposed last, after every use of its token above.
                    _clientDisposalCancellationSource.Dispose();
                }

                // Set even when disposing is false, so the managed cleanup branch runs at most
                // once.
                IsDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
