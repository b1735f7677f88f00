/*
 * A serializable exception whose parameterless constructor falls back to DefaultMessage, while the
 * other constructors pass the message and any inner exception straight to Exception. The protected
 * constructor rebuilds an instance from serialized data.
 */
using System;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace FentaTor.DicomAgent.Infrastructure.Exceptions
{
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class CStoreScpException : Exception
    {
        public static readonly string DefaultMessage = "C-STORE SCP Exception";

        public CStoreScpException() : base(DefaultMessage) {}
        
        public CStoreScpException(string message) : base(message) {}

        public CStoreScpException(string message, Exception innerException) : base(message, innerException) {}

        protected CStoreScpException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }
}
