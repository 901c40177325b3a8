/*
 * Runs end-to-end tests of the JSON-RPC client and server management classes over one named pipe
 * per test instance, so servers of different tests never share a pipe. Tests build their servers
 * and clients through StartServer, NewClient and ConnectAsync, which push every object onto a
 * stack that Dispose unwinds in reverse order. Events are awaited through Next, which turns the
 * first raising of an event into a task bounded by the shared timeout, so a missing event fails
 * the test instead of hanging it. Each test subscribes to an event before doing what raises it, so
 * that no raising is missed.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Management.JsonRPC.Client;
using Torritix.RPC.Management.JsonRPC.Exceptions;
using Torritix.RPC.Management.JsonRPC.Server;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.RPC.Management.Tests;

/// <summary>
/// Interface that the clients publish in the tests, implemented by Calculator below.
/// </summary>
public interface ICalculator
{
    Task<int> AddAsync(int a, int b);
}

/// <summary>
/// Interface that the server publishes to a client, implemented by Greeter below.
/// </summary>
public interface IGreeter
{
    Task<string> GreetAsync(string name);
}

/// <summary>
/// The jobs of ../shared/JOBS.md, through a real server and real clients joined over the stub named pipe.
/// </summary>
public sealed class JsonRpcManagementTests : IDisposable
{
    /// <summary>
    /// Bound on every awaited event and on the raw pipe connect: long enough for slow machines,
    /// while a lost event still ends the test.
    /// </summary>
    private static readonly TimeSpan _Timeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own pipe
    /// name.
    /// </summary>
    private readonly string _PipeName = "Torritix.RPC.Tests." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// A stack, so the object made last is disposed first: StartServer pushes the server after its
    /// provider, and clients are pushed after the server they join.
    /// </summary>
    private readonly Stack<IDisposable> _Cleanup = new();

    /// <summary>
    /// xUnit calls this after each test, so nothing a test started outlives it.
    /// </summary>
    public void Dispose()
    {
        while (_Cleanup.Count > 0)
        {
            _Cleanup.Pop().Dispose();
        }
    }

    [Fact] // job 1
    public async Task Start_WhileNoServerIsUp_ConnectsAndRegistersOnceTheServerComes()
    {
        JsonRpcClientManagement client = NewClient();
        // Subscribed before Start, so the connection cannot happen before the handler is in place.
        Task connected = Next(h => client.RpcConnectedEvent += h);
        client.Start();
        // A second Start must not throw.
        client.Start();
        // No server listens yet, so the client cannot have registered.
        Assert.False(client.Registered);

        // The server comes up only after the client started, so connected completes only if the
        // client keeps trying.
        StartServer();
        await connected;

        Assert.True(client.Registered);
        Assert.True(client.RpcSystemAvailable);
    }

    [Theory] // job 9, and issue 4: a server made without a TraceSource
    [InlineData(true)]
    [InlineData(false)]
    public async Task Server_AcceptsAndRegistersClients(bool withTraceSource)
    {
        // The theory runs once with and once without a TraceSource on the server.
        JsonRpcServerManagement server = StartServer(withTraceSource ? new TraceSource("server") : null).Server;
        Task<IClientContext> registered = Next<IClientContext>(h => server.RemoteClientRegisteredEvent += h);
        var clientId = Guid.NewGuid();
        // Made here rather than through NewClient, so that the test picks the id and name that the
        // server must report unchanged.
        var client = new JsonRpcClientManagement(clientId, "named client", new NamedPipeClientStreamProvider(_PipeName));
        _Cleanup.Push(client);
        client.Start();

        IClientContext context = await registered;

        Assert.Equal(clientId, context.ClientId);
        Assert.Equal("named client", context.ClientName);
    }

    [Fact] // jobs 2, 11 and 14, and issue 11: a context equal to the client's but another instance
    public async Task ClientPublishesInterface_ServerHearsOfItFindsAndCallsIt()
    {
        (JsonRpcServerManagement server, JsonRpcClientManagement client, IClientContext context) = await ConnectAsync();
        Task<string> published = Next<string>(h => server.InterfacePublishedEvent += h);

        await client.PublishInterfaceAsync(typeof(ICalculator), new Calculator());

        Assert.Equal(typeof(ICalculator).FullName, await published);
        var calculator = (ICalculator)await server.GetInterfaceAsync(typeof(ICalculator), context);
        Assert.Equal(5, await calculator.AddAsync(2, 3));
        // A context equal by id and name but of another instance must yield the same proxy, so the
        // server has to match contexts by value.
        Assert.Same(calculator, await server.GetInterfaceAsync(typeof(ICalculator), new ClientContextCopy(context.ClientId, context.ClientName, context.TransportContext)));
    }

    [Fact] // job 2's error paths, and issue 4: the name of a twice-published interface
    public async Task ClientPublishInterface_RefusesWhatItCannotPublish()
    {
        JsonRpcClientManagement unregistered = NewClient();
        // This client was never started, so it is not registered, and publishing must throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await unregistered.PublishInterfaceAsync(typeof(ICalculator), new Calculator()));

        JsonRpcClientManagement client = (await ConnectAsync()).Client;
        // A class is refused with ArgumentException; an object not implementing the interface is
        // refused with TypeNotImplementedException.
        await Assert.ThrowsAsync<ArgumentException>(async () => await client.PublishInterfaceAsync(typeof(Calculator), new Calculator()));
        await Assert.ThrowsAsync<TypeNotImplementedException>(async () => await client.PublishInterfaceAsync(typeof(ICalculator), new Greeter()));

        await client.PublishInterfaceAsync(typeof(ICalculator), new Calculator());
        // Publishing the same interface twice from one client fails, and the exception carries the
        // interface's full type name.
        var twice = await Assert.ThrowsAsync<InterfacePublishingFailureException>(async () => await client.PublishInterfaceAsync(typeof(ICalculator), new Calculator()));
        Assert.Equal(typeof(ICalculator).FullName, twice.InterfaceTypeName);
        Assert.Contains("already been published", twice.Message);
    }

    [Fact] // jobs 12, 5, 4 and 3
    public async Task ServerPublishesInterface_ClientHearsOfItAndCallsIt()
    {
        (JsonRpcServerManagement server, JsonRpcClientManagement client, IClientContext context) = await ConnectAsync();
        Task<string> published = Next<string>(h => client.InterfacePublishedEvent += h);
        // Before the server publishes, the client must report the interface as unavailable.
        Assert.False(await client.IsInterfaceAvailableAsync(typeof(IGreeter)));

        await server.PublishInterfaceAsync(typeof(IGreeter), new Greeter(), context);

        Assert.Equal(typeof(IGreeter).FullName, await published);
        Assert.True(await client.IsInterfaceAvailableAsync(typeof(IGreeter)));
        var greeter = (IGreeter)(await client.GetInterfaceAsync(typeof(IGreeter)))!;
        Assert.Equal("Hello, Ada", await greeter.GreetAsync("Ada"));
        // A second request returns the same proxy instance, so the client keeps one proxy per
        // interface.
        Assert.Same(greeter, await client.GetInterfaceAsync(typeof(IGreeter)));
    }

    [Fact] // job 12's error paths
    public async Task ServerPublishInterface_RefusesWhatItCannotPublish()
    {
        (JsonRpcServerManagement server, _, IClientContext context) = await ConnectAsync();

        await Assert.ThrowsAsync<ArgumentException>(() => server.PublishInterfaceAsync(typeof(Greeter), new Greeter(), context));
        await Assert.ThrowsAsync<TypeNotImplementedException>(() => server.PublishInterfaceAsync(typeof(IGreeter), new Calculator(), context));

        await server.PublishInterfaceAsync(typeof(IGreeter), new Greeter(), context);
        await Assert.ThrowsAsync<InterfacePublishingFailureException>(() => server.PublishInterfaceAsync(typeof(IGreeter), new Greeter(), context));
    }

    [Fact] // job 3's and job 11's error paths
    public async Task GetInterface_OnlyForPublishedInterfaces()
    {
        (JsonRpcServerManagement server, JsonRpcClientManagement client, IClientContext context) = await ConnectAsync();

        // Nothing is published yet, so each side fails with DynamicInterfaceProxyException, for
        // interface types and class types alike.
        await Assert.ThrowsAsync<DynamicInterfaceProxyException>(async () => await client.GetInterfaceAsync(typeof(IGreeter)));
        await Assert.ThrowsAsync<DynamicInterfaceProxyException>(async () => await client.GetInterfaceAsync(typeof(Greeter)));
        await Assert.ThrowsAsync<DynamicInterfaceProxyException>(async () => await server.GetInterfaceAsync(typeof(ICalculator), context));
        await Assert.ThrowsAsync<DynamicInterfaceProxyException>(async () => await server.GetInterfaceAsync(typeof(Calculator), context));
    }

    [Fact] // jobs 10 and 13
    public async Task ClientContexts_AreThoseOfTheClientsThatOfferTheInterface()
    {
        (JsonRpcServerManagement server, JsonRpcClientManagement offering, IClientContext offeringContext) = await ConnectAsync();
        Task<IClientContext> registered = Next<IClientContext>(h => server.RemoteClientRegisteredEvent += h);
        // This second client registers but publishes nothing, so only the offering client may be
        // listed later.
        NewClient("other client").Start();
        await registered;
        Assert.False(await server.IsInterfaceAvailableAsync(typeof(ICalculator)));

        await offering.PublishInterfaceAsync(typeof(ICalculator), new Calculator());

        Assert.True(await server.IsInterfaceAvailableAsync(typeof(ICalculator)));
        Assert.Equal(offeringContext.ClientId, Assert.Single(await server.GetClientContextAsync(typeof(ICalculator))).ClientId);
        // Here a class type throws ArgumentException, whereas GetInterfaceAsync reports one with
        // DynamicInterfaceProxyException.
        await Assert.ThrowsAsync<ArgumentException>(async () => await server.IsInterfaceAvailableAsync(typeof(Calculator)));
    }

    [Fact] // job 15, the unknown context of jobs 11 and 12, and issue 11: a client that left before it registered
    public async Task LostClient_IsNoLongerListedOrCallable()
    {
        JsonRpcServerManagement server = StartServer(new TraceSource("server")).Server;
        // A raw pipe connects and closes without ever registering; the server must still accept
        // the client that follows.
        using (var unregistered = new NamedPipeClientStream(".", _PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await unregistered.ConnectAsync(_Timeout, CancellationToken.None);
        }

        (_, JsonRpcClientManagement client, IClientContext context) = await ConnectAsync(server);
        await client.PublishInterfaceAsync(typeof(ICalculator), new Calculator());
        Task<IClientContext> lost = Next<IClientContext>(h => server.RemoteClientLostEvent += h);

        client.Dispose();

        // The lost event must carry the very context instance that the registration handed out.
        Assert.Same(context, await lost);
        Assert.Empty(await server.GetClientContextAsync(typeof(ICalculator)));
        await Assert.ThrowsAsync<DynamicInterfaceProxyException>(async () => await server.GetInterfaceAsync(typeof(ICalculator), context));
        // Publishing to a lost client's context fails like publishing to an unknown one.
        await Assert.ThrowsAsync<InterfacePublishingFailureException>(() => server.PublishInterfaceAsync(typeof(IGreeter), new Greeter(), context));
    }

    [Fact] // job 6
    public async Task LostServer_ClientDropsWhatItHadAndRegistersAgain()
    {
        (NamedPipeServerStreamProvider streamProvider, JsonRpcServerManagement server) = StartServer();
        (_, JsonRpcClientManagement client, IClientContext context) = await ConnectAsync(server);
        await client.PublishInterfaceAsync(typeof(ICalculator), new Calculator());
        await server.PublishInterfaceAsync(typeof(IGreeter), new Greeter(), context);
        // Fetches a proxy so that the client holds one it must drop when the server goes.
        await client.GetInterfaceAsync(typeof(IGreeter));
        Task disconnected = Next(h => client.RpcDisconnectedEvent += h);
        // The first connection completed inside ConnectAsync, so this task completes only on a
        // reconnect.
        Task connectedAgain = Next(h => client.RpcConnectedEvent += h);

        // The provider stops listening before the server is disposed, so the client cannot simply
        // reconnect to the old server.
        streamProvider.Dispose();
        server.Dispose();
        await disconnected;
        // A new server on the same pipe name, which the client must find by itself.
        JsonRpcServerManagement newServer = StartServer().Server;
        Task<IClientContext> registeredAgain = Next<IClientContext>(h => newServer.RemoteClientRegisteredEvent += h);
        await connectedAgain;

        IClientContext newContext = await registeredAgain;
        // The client keeps its id across reconnects.
        Assert.Equal(context.ClientId, newContext.ClientId);
        // Publishing the same interface again succeeds only if the client forgot its earlier
        // publication when the server was lost.
        await client.PublishInterfaceAsync(typeof(ICalculator), new Calculator());
        await newServer.PublishInterfaceAsync(typeof(IGreeter), new Greeter(), newContext);
        // A proxy fetched anew works against the new server.
        var greeter = (IGreeter)(await client.GetInterfaceAsync(typeof(IGreeter)))!;
        Assert.Equal("Hello, Bob", await greeter.GreetAsync("Bob"));
    }

    [Fact] // job 8
    public async Task DisposedClient_DoesNotReconnect()
    {
        (JsonRpcServerManagement server, JsonRpcClientManagement client, _) = await ConnectAsync();
        // Typed as a plain Task, since only the completion matters here.
        Task lost = Next<IClientContext>(h => server.RemoteClientLostEvent += h);
        Task<IClientContext> registeredAgain = Next<IClientContext>(h => server.RemoteClientRegisteredEvent += h);

        client.Dispose();
        await lost;

        Assert.False(client.Registered);
        // No new registration within three seconds counts as no reconnect: WaitAsync then throws
        // TimeoutException, which the test expects.
        await Assert.ThrowsAsync<TimeoutException>(() => registeredAgain.WaitAsync(TimeSpan.FromSeconds(3)));
    }

    [Fact] // job 17
    public async Task DisposedServer_SignalsAndDropsEveryClient()
    {
        (JsonRpcServerManagement server, JsonRpcClientManagement client, _) = await ConnectAsync();
        await client.PublishInterfaceAsync(typeof(ICalculator), new Calculator());
        Task serverDisconnected = Next(h => server.RpcDisconnectedEvent += h);
        Task clientDisconnected = Next(h => client.RpcDisconnectedEvent += h);

        server.Dispose();

        // Both sides must signal the disconnect, and afterwards the server lists no client for the
        // interface that was published before.
        await serverDisconnected;
        await clientDisconnected;
        Assert.Empty(await server.GetClientContextAsync(typeof(ICalculator)));
    }

    /// <summary>
    /// Returns the provider too, so that a test can stop listening apart from disposing the server.
    /// </summary>
    private (NamedPipeServerStreamProvider StreamProvider, JsonRpcServerManagement Server) StartServer(TraceSource? traceSource = null)
    {
        var streamProvider = new NamedPipeServerStreamProvider(_PipeName);
        // Clients start only after this method returns, and the provider closes any connection
        // that no handler takes, letting the client try again.
        streamProvider.Start();
        var server = new JsonRpcServerManagement(streamProvider, traceSource: traceSource);
        _Cleanup.Push(streamProvider);
        _Cleanup.Push(server);
        return (streamProvider, server);
    }

    private JsonRpcClientManagement NewClient(string name = "client")
    {
        var client = new JsonRpcClientManagement(Guid.NewGuid(), name, new NamedPipeClientStreamProvider(_PipeName));
        _Cleanup.Push(client);
        return client;
    }

    /// <summary>
    /// A client started on the server (a new one unless given), once both sides have seen it registered.
    /// </summary>
    private async Task<(JsonRpcServerManagement Server, JsonRpcClientManagement Client, IClientContext Context)> ConnectAsync(JsonRpcServerManagement? server = null)
    {
        // Without a given server, a new one is started on this test's pipe.
        server ??= StartServer().Server;
        Task<IClientContext> registered = Next<IClientContext>(h => server.RemoteClientRegisteredEvent += h);
        JsonRpcClientManagement client = NewClient();
        // Both handlers are subscribed before Start, so neither registration nor connection can
        // slip past.
        Task connected = Next(h => client.RpcConnectedEvent += h);
        client.Start();
        await connected;
        // Both events must arrive, each within the timeout, before the test goes on.
        return (server, client, await registered);
    }

    private static Task<T> Next<T>(Action<EventHandler<T>> subscribe)
    {
        // Continuations run asynchronously, so the awaiting test code does not run inside the call
        // that raised the event.
        var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays subscribed: TrySetResult keeps the first value and ignores later
        // raisings instead of throwing.
        subscribe((_, e) => source.TrySetResult(e));
        // WaitAsync throws TimeoutException once _Timeout passes without the event.
        return source.Task.WaitAsync(_Timeout);
    }

    /// <summary>
    /// Adapts a plain EventHandler to the generic Next by forwarding each raising; the resulting
    /// Task&lt;EventArgs&gt; is returned as a plain Task.
    /// </summary>
    private static Task Next(Action<EventHandler> subscribe) => Next<EventArgs>(h => subscribe((s, e) => h(s, e)));

    /// <summary>
    /// A caller's own copy of a client's context: equal by value to the server's, but another instance.
    /// </summary>
    private sealed record ClientContextCopy(Guid ClientId, string ClientName, ITransportContext TransportContext) : IClientContext
    {
        /// <summary>
        /// Compares only the id and the name, ignoring the transport context and the runtime type,
        /// so that this copy equals the server's own context.
        /// </summary>
        public bool Equals(IClientContext? other) => other != null && ClientId == other.ClientId && ClientName == other.ClientName;
    }

    private sealed class Calculator : ICalculator
    {
        public Task<int> AddAsync(int a, int b) => Task.FromResult(a + b);
    }

    private sealed class Greeter : IGreeter
    {
        /// <summary>
        /// For example, "Ada" gives "Hello, Ada", as the tests expect.
        /// </summary>
        public Task<string> GreetAsync(string name) => Task.FromResult("Hello, " + name);
    }
}
