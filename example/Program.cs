// The library's short example: a server and one client joined over the stub named pipe, each calling an
// interface that the other published. Usage: dotnet run --project example [a] [b]
using Torritix.RPC.Management.Interfaces;
using Torritix.RPC.Management.JsonRPC.Client;
using Torritix.RPC.Management.JsonRPC.Server;
using Torritix.RPC.Transport;

// Runs a JSON-RPC server and client in one process over a named pipe, and each side calls an
// interface the other published. When the client raises its connected event, it publishes IAdder.
// The server then finds that client's context, calls IAdder and publishes IMultiplier back to the
// client, which calls it. The main flow waits on a TaskCompletionSource that the handler completes
// or faults, then disposes both sides. The default arguments 6 and 7 give 13 and 42.
int a = args.Length > 0 ? int.Parse(args[0]) : 6;
int b = args.Length > 1 ? int.Parse(args[1]) : 7;
// The process id keeps two runs at the same time from sharing one pipe name.
string pipeName = $"Torritix.RPC.Management.Example.{Environment.ProcessId}";

using var serverStreamProvider = new NamedPipeServerStreamProvider(pipeName);
// The server starts listening before the client is created and started.
serverStreamProvider.Start();
var server = new JsonRpcServerManagement(serverStreamProvider);
server.RemoteClientRegisteredEvent += (_, context) => Console.WriteLine($"Server: client \"{context.ClientName}\" registered.");
server.InterfacePublishedEvent += (_, name) => Console.WriteLine($"Server: the client published {name}.");

var client = new JsonRpcClientManagement(Guid.NewGuid(), "Example client", new NamedPipeClientStreamProvider(pipeName));
client.InterfacePublishedEvent += (_, name) => Console.WriteLine($"Client: the server published {name}.");
var done = new TaskCompletionSource();
// The handler is an async void lambda, so its try/catch passes the outcome to done instead of
// letting an exception escape the event.
client.RpcConnectedEvent += async (_, _) =>
{
    try
    {
        Console.WriteLine("Client: connected and registered; publishing IAdder.");
        await client.PublishInterfaceAsync(typeof(IAdder), new Adder());

        // If no client context comes back, contexts[0] throws, and the catch faults done.
        List<IClientContext> contexts = await server.GetClientContextAsync(typeof(IAdder));
        var adder = (IAdder)await server.GetInterfaceAsync(typeof(IAdder), contexts[0]);
        Console.WriteLine($"Server: the client says {a} + {b} = {await adder.AddAsync(a, b)}");

        Console.WriteLine("Server: publishing IMultiplier to the client.");
        await server.PublishInterfaceAsync(typeof(IMultiplier), new Multiplier(), contexts[0]);
        var multiplier = (IMultiplier)(await client.GetInterfaceAsync(typeof(IMultiplier)))!;
        Console.WriteLine($"Client: the server says {a} * {b} = {await multiplier.MultiplyAsync(a, b)}");
        done.SetResult();
    }
    catch (Exception e)
    {
        done.SetException(e);
    }
};

Console.WriteLine($"Starting the client on pipe {pipeName}.");
client.Start();
try
{
    // WaitAsync throws TimeoutException after 30 seconds, and the finally block still disposes
    // both sides.
    await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
}
finally
{
    client.Dispose();
    server.Dispose();
    Console.WriteLine("Client and server disposed.");
}

public interface IAdder
{
    Task<int> AddAsync(int a, int b);
}

public interface IMultiplier
{
    Task<int> MultiplyAsync(int a, int b);
}

internal class Adder : IAdder
{
    public Task<int> AddAsync(int a, int b)
    {
        Console.WriteLine($"Client: computing {a} + {b}.");
        return Task.FromResult(a + b);
    }
}

internal class Multiplier : IMultiplier
{
    public Task<int> MultiplyAsync(int a, int b)
    {
        Console.WriteLine($"Server: computing {a} * {b}.");
        return Task.FromResult(a * b);
    }
}
