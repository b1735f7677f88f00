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
    public class AnonymizerException : Exception
    {
        public static readonly string DefaultMessage = "Anonymizer exception";

        public AnonymizerException() : base(DefaultMessage) { }

        public AnonymizerException(string message) : base(message) { }

        public AnonymizerException(string message, Exception innerException) : base(message, innerException) { }

        protected AnonymizerException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
