using System;
using System.Threading.Tasks;

namespace Torritix.RPC.Management.Interfaces
{
    /// <summary>
    /// Interface called on the RPC Client side by the RPC Server machine.
    /// </summary>
    internal interface IRpcServerContract
        : IRpcClientContract
    {
        /// <summary>
        /// RegisterClient is the second step that needs to occur after an RPC Client registers with the RPC Server and the Client's interface can be retrieved
        /// by the RPC Server by it respective rpc methods like <see cref="IJsonRpcServerManagement.GetClientContextAsync(Type)"/> or <see cref="IJsonRpcServerManagement.GetInterfaceAsync(Type, IClientContext)"/>.
        /// </summary>
        Task RegisterClientAsync(Guid clientId, string clientName);

        /// <summary>
        /// This takes no arguments and returns no data. Only whether the call completes or fails
        /// carries meaning to the caller.
        /// </summary>
        Task KeepAliveAsync();
    }
}
