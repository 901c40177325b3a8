using System;

namespace Torritix.RPC.Management.Interfaces
{
    /// <summary>
    /// Provides common connection events.
    /// </summary>
    public interface IRpcCommunicationManagement
    {
        /// <summary>
        /// This uses the non-generic EventHandler, so subscribers get only the sender and no data
        /// describing the disconnect.
        /// </summary>
        event EventHandler RpcDisconnectedEvent;

        /// <summary>
        /// The interface type arrives as a string, matching the string-typed contract methods,
        /// rather than as a Type.
        /// </summary>
        event EventHandler<string> InterfacePublishedEvent;

        /// <summary>
        /// An indicator of whether the RPC system is up and available to use for RPC communications. Callers to IJsonRpcClientManagement.GetInterface... methods like GetInterfaceAsync or PublishInterfaceAsync will expect this true
        /// before attempting to invoke communicating with an RPC interface. RpcSystemAvailable will be false until at least the caller wishes the underlying transport layers tcpip to RI_ConnectClient.
        /// </summary>
        bool RpcSystemAvailable { get; }
    }
}
