// Stand-in for the interfaces of Torritix.RPC.Transport, the maker's transport library that no registry serves:
// only the members that Torritix.RPC.Management calls.
namespace Torritix.RPC.Transport.Interfaces
{
    /// <summary>
    /// Tells the transport specifics of one connection.
    /// </summary>
    public interface ITransportContext
    {
        string ClientIdentifier { get; }
    }

    /// <summary>
    /// The stream(s) of one connection: <see cref="IFullDuplex"/> when <see cref="IsDuplex"/>, else <see cref="IHalfDuplex"/>.
    /// </summary>
    public interface ITransportStream
    {
        bool IsDuplex { get; }
    }

    public interface IFullDuplex : ITransportStream
    {
        Stream FullDuplexStream { get; }
    }

    public interface IHalfDuplex : ITransportStream
    {
        Stream SendingStream { get; }

        Stream ReceivingStream { get; }
    }

    /// <summary>
    /// Connects a client to its server.
    /// </summary>
    public interface IClientStreamProvider
    {
        string ServerIdentifier { get; }

        bool IsServerAvailable();

        Task<ConnectionInfo> ConnectAsync(CancellationToken cancellationToken, int timeout);
    }

    /// <summary>
    /// Accepts the connections of clients.
    /// </summary>
    public interface IServerStreamProvider
    {
        event EventHandler<ConnectionInfo> NewConnectionEvent;
    }

    public interface IPipeServer
    {
        bool IsStarted { get; }

        string PipeName { get; }
    }
}
