using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.RPC.Management.Interfaces;

namespace Torritix.RPC.Management.JsonRPC.Interfaces
{
    /// <summary>
    /// This interface is targeting developers working on the server side of RPC services.
    /// </summary>
    public interface IJsonRpcServerManagement
        : IRpcCommunicationManagement,
            IRpcManagement
    {
        /// <summary>
        /// A remote client has registered with the RPC server and their interface is possibly ready to be "gotten" by RPC server.
        /// </summary>
        event EventHandler<IClientContext> RemoteClientRegisteredEvent;

        /// <summary>
        /// A remote client has disconnected from RPC server and their interface is not available anymore. If the RPC server has already obtained a handle to this IClientContext, calls to their interface will result in exceptions.
        /// </summary>
        event EventHandler<IClientContext> RemoteClientLostEvent;

        /// <summary>
        /// Retrieves a list of <see cref="IClientContext"/> that have exposed interface type you are asking for.
        /// </summary>
        /// <param name="interfaceType">A contract interface that will match zero or more remote clients of this RPC server.</param>
        ValueTask<List<IClientContext>> GetClientContextAsync(Type interfaceType);

        /// <summary>
        /// Publish an interface on this RPC server to a specific remote client (as identified by clientContext).
        /// </summary>
        Task PublishInterfaceAsync(Type interfaceType, object interfaceImplementation, IClientContext clientContext);

        /// <summary>
        /// Call this method when you want to call against an <see cref="IClientContext"/> that was previously obtained through <see cref="GetClientContextAsync(Type)"/>. It basically allows you to get the IClientContext for a specific
        /// remote client but without relying on the client's specific instance lifetime.
        /// </summary>
        ValueTask<object> GetInterfaceAsync(Type interfaceType, IClientContext clientContext);
    }
}
