/*
 * Default RPC settings. Both type-name handling properties start at their enum zero values, which
 * are None and Simple in Newtonsoft.Json, and the converter list holds one StringEnumConverter so
 * that enums are written as their names rather than as numbers.
 */
namespace Torritix.RPC.Management.JsonRPC.Helpers
{
    using Torritix.RPC.Management.Interfaces;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class DefaultRpcConfigurationSettings : IRpcConfigurationSettings
    {
        #region Constructors

        public DefaultRpcConfigurationSettings()
        {
            JsonConversList = new List<JsonConverter>()
            {
                new StringEnumConverter()
            };
        }
        #endregion

        public TypeNameHandling TypeNameHandling { set; get; }
        public TypeNameAssemblyFormatHandling TypeNameAssemblyFormatHandling { set; get; }
        public List<JsonConverter> JsonConversList { get; set; }
    }
}
