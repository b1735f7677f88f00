using FentaTor.DicomAgent.Domain.Exceptions;
using System;
using System.Diagnostics.CodeAnalysis;

namespace FentaTor.DicomAgent.Infrastructure.Exceptions
{
    /// <summary>
    /// This class is used to show some handled exceptions or generate a log
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CStoreScpManagerException : ScpServiceException
    {
        public CStoreScpManagerException(ScpServiceExceptionCode exceptionCode, string message, Exception innerException) : base(exceptionCode, message, innerException)
        {
        }

        /// <summary>
        /// Carries only the code; the message is empty.
        /// </summary>
        public CStoreScpManagerException(ScpServiceExceptionCode exceptionCode) : base(exceptionCode, "")
        {
        }
    }
}
