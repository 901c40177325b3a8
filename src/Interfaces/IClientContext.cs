using System;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.RPC.Management.Interfaces
{
    /// <summary>
    /// Provides context about the Client (who?) and an opaque blob on how to communicate back to this client (how?).
    /// </summary>
    /// <remarks>
    /// Context object that is unique for each client. This will be constructed by the custom rpc management implementation. Each custom rpc manager will have its specific client context implementation.
    /// Typical usage would be on the RPC server as callers to the RPC Server try to "get" an RPC interface by calling some methods of RPC Server like <see cref="IJsonRpcServerManagement.GetInterfaceAsync(Type, IClientContext)"/> or
    /// <see cref="IJsonRpcServerManagement.GetClientContextAsync(Type)"/> in the JsonRpc implementation. Then, some RPC servers would have their application business logic determine which clients
    /// are best suited for delivering the rpc interface. Once chosen which of the remote clients should be the ones to get invoked, RPC Server passes the chosen client's client context down such that RPC transport layer will know how to
    /// send the RPC request down to the call to the chosen client's interface implementation.
    /// </remarks>
    public interface IClientContext : IEquatable<IClientContext>
    {
        /// <summary>
        /// Contains information specific to the transport connections (RPC Server / Clients) underlying network protocol specifics e.g. tcpip, npp, or http.
        /// </summary>
        /// <remarks>
        /// Contains information specific to the transport connections (RPC Server / Clients) underlying network protocol specifics e.g. tcpip, npp, or http, the "how is my RPC client/server protocol communicated".
        /// </remarks>
        ITransportContext TransportContext { get; }

        /// <summary>
        /// A unique id assigned to the client. Typically this is client assigned.
        /// </summary>
        Guid ClientId { get; }

        /// <summary>
        /// A friendly name for the client. Not required but useful for debugging purposes, e.g. a friendly name can be shown in the debugger output.
        /// </summary>
        string ClientName { get; }
    }
}
