using System;
using System.Threading.Tasks;

namespace Torritix.RPC.Management.Interfaces
{
    /// <summary>
    /// Provides common communication RPC management methods regardless whether on server or client.
    /// </summary>
    public interface IRpcManagement
    {
        /// <summary>
        /// Performs a check of availability of the underlying RPC process (either server or client) then will return whether the interface is actually available.
        /// </summary>
        /// <param name="interfaceType">typeof() RPC interface.</param>
        ValueTask<bool> IsInterfaceAvailableAsync(Type interfaceType);
    }
}
