using System.Collections.Generic;
using Newtonsoft.Json;

namespace Torritix.RPC.Management.Interfaces
{
    /// <summary>
    /// Custom configuration settings consumed by the json-rpc Newtonsoft.Json implementation.
    /// </summary>
    public interface IRpcConfigurationSettings
    {
        TypeNameHandling TypeNameHandling { get; set; }
        TypeNameAssemblyFormatHandling TypeNameAssemblyFormatHandling { get; set; }
        /// <summary>
        /// Converters added in list order to the serializer of every connection's formatter, on
        /// both client and server.
        /// </summary>
        List<JsonConverter> JsonConversList { get; set; }
    }
}
