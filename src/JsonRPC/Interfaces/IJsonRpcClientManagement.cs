using System;
using System.Threading.Tasks;
using Torritix.RPC.Management.Interfaces;

namespace Torritix.RPC.Management.JsonRPC.Interfaces
{
    /// <summary>
    /// This interface is targeting developers working on the client side. Typically this client would be the main service of the device that maintains access
    /// to some services and data that a remote device would need remote access.
    /// </summary>
    public interface IJsonRpcClientManagement
        : IRpcCommunicationManagement,
            IRpcManagement
    {
        /// <summary>
        /// Event raised when the RPC server has connected with this RPC client.
        /// </summary>
        event EventHandler RpcConnectedEvent;

        /// <summary>
        /// Retrieve an interface from the remote IJsonRpcServerManagement.
        /// </summary>
        /// <param name="interfaceType">The requested interface type that is in the RPC server that you want to consume in your client.</param>
        ValueTask<object> GetInterfaceAsync(Type interfaceType);

        /// <summary>
        /// Publish your interfaceImplementation to the RPC Server as implementer of the interfaceType.
        /// </summary>
        /// <param name="interfaceType">The interface type contract that your implementation is offering to provide the RPC server.</param>
        /// <param name="interfaceImplementation">Your implementation instance of interfaceType .</param>
        ValueTask PublishInterfaceAsync(Type interfaceType, object interfaceImplementation);

        /// <summary>
        /// Start is synchronous and returns nothing, so returning from it does not show a
        /// connection exists. Check RpcSystemAvailable or wait for RpcConnectedEvent before calling
        /// GetInterfaceAsync or PublishInterfaceAsync.
        /// </summary>
        void Start();
    }
}
