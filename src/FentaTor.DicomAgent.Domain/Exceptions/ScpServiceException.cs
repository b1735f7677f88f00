/*
 * Two constructors set the same code: one raises a fresh failure and one wraps an underlying
 * exception.
 */
using System;

namespace FentaTor.DicomAgent.Domain.Exceptions
{
    /// <summary>
    /// A service failure with the code the API reports.
    /// </summary>
    public class ScpServiceException : Exception
    {
        public ScpServiceExceptionCode ExceptionCode { get; }

        /// <summary>
        /// With this overload, InnerException stays null.
        /// </summary>
        public ScpServiceException(ScpServiceExceptionCode exceptionCode, string message) : base(message)
        {
            ExceptionCode = exceptionCode;
        }

        /// <summary>
        /// The underlying exception stays reachable through InnerException, along with its stack
        /// trace.
        /// </summary>
        public ScpServiceException(ScpServiceExceptionCode exceptionCode, string message, Exception innerException) : base(message, innerException)
        {
            ExceptionCode = exceptionCode;
        }
    }
}
