using System;
using System.Threading.Tasks;
using Torritix.RPC.Management.Interfaces;

namespace Torritix.RPC.Management.JsonRPC.Interfaces
{
    /// <summary>
    /// Client side interface used by the RPC server to get a specific RPC interface from this client. The interface returned from this method is a proxy connected back to
    /// this client. RPC server then invokes the proxy interface causing a json-rpc wrapped message back to this client's RPC enable of the interface.
    /// </summary>
    internal interface IClientInstance
    {
        /// <summary>
        /// Gets or sets the client context information about the Client.
        /// </summary>
        IClientContext Context { get; set; }

        /// <summary>
        /// Gets the RPC interface. Perform all calls against the returned interface instance for work against the client published interface.
        /// </summary>
        ValueTask<object> RetrieveInterfaceAsync(Type interfaceType);

        /// <summary>
        /// Unlike its neighbours, this takes the interface type as a string rather than a Type,
        /// matching IRpcClientContract.IsInterfaceAvailableAsync.
        /// </summary>
        ValueTask<bool> IsInterfaceAvailableAsync(string interfaceType);

        /// <summary>
        /// The Type is passed alongside the implementation, so one object can be published under
        /// several interface types.
        /// </summary>
        Task PublishInterfaceAsync(Type interfaceType, object interfaceImplementation);
    }
}
