using Torritix.RPC.Management.Interfaces;

namespace Torritix.RPC.Management.JsonRPC.Interfaces
{
    /// <summary>
    /// Client side management interface.
    /// </summary>
    internal interface IClientManagement
    {
        /// <summary>
        /// A client has registered. This gets fired before a client has published their interface.
        /// </summary>
        void ClientRegistered(IClientContext clientContext);

        /// <summary>
        /// The interfaces that this RPC server would like to use to communicate with caller.
        /// </summary>
        void InterfacePublished(IClientContext clientContext, string interfaceType);

        /// <summary>
        /// The client that has been disconnected from this RPC Server.
        /// </summary>
        void ClientDisconnected(IClientContext disconnectedClientContext);
    }
}
