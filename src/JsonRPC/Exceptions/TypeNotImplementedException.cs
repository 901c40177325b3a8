/*
 * Exception signalling that an object did not implement the interface type it was expected to,
 * with the name of the missing type kept in TypeNotImplemented. Unlike the other two exceptions,
 * the serialization key here is "TypeNotImplemented", written by GetObjectData and read back by
 * the protected constructor.
 */
namespace Torritix.RPC.Management.JsonRPC.Exceptions
{
    using Microsoft;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    [Serializable]
    public class TypeNotImplementedException : Exception
    {
        /// <summary>
        /// The message is fixed, so the type name appears only in the property and never in the
        /// Message text.
        /// </summary>
        public TypeNotImplementedException(string typeNotImplemented)
            : base("The Interface (Type) specified was not implemented by the given interface object.")
        {
            this.TypeNotImplemented = typeNotImplemented;
        }

        public TypeNotImplementedException(string typeNotImplemented, string message)
            : base(message)
        {
            this.TypeNotImplemented = typeNotImplemented;
        }

        public TypeNotImplementedException(string typeNotImplemented, string message, Exception inner)
            : base(message, inner)
        {
            this.TypeNotImplemented = typeNotImplemented;
        }

        /// <summary>
        /// The private constructors leave TypeNotImplemented null and can only be called from
        /// inside the class.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private TypeNotImplementedException()
        {
        }

        [ExcludeFromCodeCoverage]
        private TypeNotImplementedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        [Obsolete("This constructor overload has been declared obsolete because the base Exception.Exception(SerializationInfo, StreamingContext) has been marked as obsolete in NET8 and is no longer supported.")]
        protected TypeNotImplementedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Requires.NotNull(info, nameof(info));
            // The key and the cast must agree with the value written in GetObjectData.
            this.TypeNotImplemented = (string)info.GetValue("TypeNotImplemented", typeof(string));
        }

        public string TypeNotImplemented { get; private set; }

        [Obsolete("This method has been declared as obsolete because Exception.GetObjectData(SerializationInfo, StreamingContext) has been marked as obsolete in NET8 and is no longer supported.")]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Requires.NotNull throws ArgumentNullException for a null info before anything is
            // written.
            Requires.NotNull(info, nameof(info));

            info.AddValue("TypeNotImplemented", this.TypeNotImplemented);

            base.GetObjectData(info, context);
        }
    }
}
