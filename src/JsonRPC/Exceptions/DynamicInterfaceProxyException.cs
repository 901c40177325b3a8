/*
 * Exception that records the name of the interface a dynamic proxy was created with, keeping it in
 * InterfaceTypeName and carrying it through legacy serialization. GetObjectData stores the name
 * under the key "InterfaceTypeName" and the protected constructor reads that same key back, so the
 * two strings must stay identical.
 */
namespace Torritix.RPC.Management.JsonRPC.Exceptions
{
    using Microsoft;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    [Serializable]
    public class DynamicInterfaceProxyException : Exception
    {
        /// <summary>
        /// Builds a default message that puts the name in double quotes, e.g. "IFoo" gives: Dynamic
        /// proxy was created with the interface "IFoo".
        /// </summary>
        public DynamicInterfaceProxyException(string typeName)
            : base($"Dynamic proxy was created with the interface \"{typeName}\".")
        {
            this.InterfaceTypeName = typeName;
        }

        public DynamicInterfaceProxyException(string typeName, string message)
            : base(message)
        {
            this.InterfaceTypeName = typeName;
        }

        public DynamicInterfaceProxyException(string typeName, string message, Exception innerException)
            : base(message, innerException)
        {
            this.InterfaceTypeName = typeName;
        }

        /// <summary>
        /// The private constructors leave InterfaceTypeName null and can only be called from inside
        /// this class.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private DynamicInterfaceProxyException()
        {
        }

        [ExcludeFromCodeCoverage]
        private DynamicInterfaceProxyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        [Obsolete("This constructor overload has been declared obsolete because the base Exception.Exception(SerializationInfo, StreamingContext) has been marked as obsolete in NET8 and is no longer supported.")]
        protected DynamicInterfaceProxyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Requires.NotNull(info, nameof(info));
            // GetString reads the entry written by GetObjectData; a stream that lacks the key
            // makes deserialization throw.
            this.InterfaceTypeName = info.GetString("InterfaceTypeName");
        }

        public string InterfaceTypeName { get; private set; }

        [Obsolete("This method has been declared as obsolete because Exception.GetObjectData(SerializationInfo, StreamingContext) has been marked as obsolete in NET8 and is no longer supported.")]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            Requires.NotNull(info, nameof(info));

            info.AddValue("InterfaceTypeName", this.InterfaceTypeName);

            // Message, inner exception and the other base data are added to the same
            // SerializationInfo after the custom field.
            base.GetObjectData(info, context);
        }
    }
}
