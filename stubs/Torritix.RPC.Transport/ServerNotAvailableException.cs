// Stand-in for Torritix.RPC.Transport.Exceptions, the maker's transport library that no registry serves.
namespace Torritix.RPC.Transport.Exceptions
{
    /// <summary>
    /// No server listens where the client provider connects.
    /// </summary>
    public class ServerNotAvailableException(string serverIdentifier)
        : Exception($"Server \"{serverIdentifier}\" is not available.")
    {
    }
}
