/*
 * Exception raised when publishing an interface fails, carrying that interface's type name in
 * InterfaceTypeName. The name survives legacy serialization through the "InterfaceTypeName" key,
 * which GetObjectData writes and the protected constructor reads back.
 */
namespace Torritix.RPC.Management.JsonRPC.Exceptions
{
    using Microsoft;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    [Serializable]
    public class InterfacePublishingFailureException : Exception
    {
        /// <summary>
        /// No message is passed to the base here, so Message falls back to the runtime's generic
        /// Exception text and only the type name is set.
        /// </summary>
        public InterfacePublishingFailureException(string interfaceTypeName)
        {
            this.InterfaceTypeName = interfaceTypeName;
        }

        public InterfacePublishingFailureException(string interfaceTypeName, string message)
            : base(message)
        {
            this.InterfaceTypeName = interfaceTypeName;
        }

        public InterfacePublishingFailureException(string interfaceTypeName, string message, Exception inner)
            : base(message, inner)
        {
            this.InterfaceTypeName = interfaceTypeName;
        }

        /// <summary>
        /// The private constructors leave InterfaceTypeName null and can only be reached from
        /// inside the class.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private InterfacePublishingFailureException()
        {
        }

        [ExcludeFromCodeCoverage]
        private InterfacePublishingFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        [Obsolete("This constructor overload has been declared obsolete because the base Exception.Exception(SerializationInfo, StreamingContext) has been marked as obsolete in NET8 and is no longer supported.")]
        protected InterfacePublishingFailureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Requires.NotNull(info, nameof(info));
            // GetValue with typeof(string) and a cast reads the same entry GetString would, and a
            // name stored as null comes back as null.
            this.InterfaceTypeName = (string)info.GetValue("InterfaceTypeName", typeof(string));
        }

        public string InterfaceTypeName { get; private set; }

        [Obsolete("This method has been declared as obsolete because Exception.GetObjectData(SerializationInfo, StreamingContext) has been marked as obsolete in NET8 and is no longer supported.")]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            Requires.NotNull(info, nameof(info));

            // This key string must match the one read in the protected constructor, or the name is
            // lost on the round trip.
            info.AddValue("InterfaceTypeName", this.InterfaceTypeName);

            base.GetObjectData(info, context);
        }
    }
}
