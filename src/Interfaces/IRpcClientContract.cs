using System;
using System.Threading.Tasks;

namespace Torritix.RPC.Management.Interfaces
{
    /// <summary>
    /// Interface called by the RPC Server to interact with the RPC Client.
    /// </summary>
    internal interface IRpcClientContract
    {
        /// <summary>
        /// IsInterfaceAvailable is a rpc method exposed on the RPC Client machine. The caller on the RPC Server machine invokes this method knowing
        /// that the proxy object returned from <see cref="IJsonRpcServerManagement.GetClientContextAsync(Type)"/> actually calls across the wire
        /// to the RPC Client machine .
        /// </summary>
        /// <param name="interfaceType">A string representing the interface type.</param>
        ValueTask<bool> IsInterfaceAvailableAsync(string interfaceType);

        /// <summary>
        /// Callers on the RPC client machine publish their implementations this method.
        /// </summary>
        Task InterfacePublishedAsync(string interfaceType);
    }
}
