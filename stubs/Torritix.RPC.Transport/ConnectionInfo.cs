// Stand-in for the connection types of Torritix.RPC.Transport, the maker's transport library that no registry serves.
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.RPC.Transport
{
    /// <summary>
    /// One connection between a client and its server.
    /// </summary>
    public class ConnectionInfo
    {
        public ConnectionInfo(ITransportStream stream, ITransportContext transportContext)
        {
            Microsoft.Requires.NotNull(stream, nameof(stream));
            Microsoft.Requires.NotNull(transportContext, nameof(transportContext));

            Stream = stream;
            TransportContext = transportContext;
        }

        public ITransportStream Stream { get; }

        public ITransportContext TransportContext { get; }
    }

    internal class FullDuplexTransportStream(Stream stream) : IFullDuplex
    {
        public bool IsDuplex => true;

        public Stream FullDuplexStream { get; } = stream;
    }

    internal class PipeTransportContext(string clientIdentifier) : ITransportContext
    {
        public string ClientIdentifier { get; } = clientIdentifier;
    }
}
