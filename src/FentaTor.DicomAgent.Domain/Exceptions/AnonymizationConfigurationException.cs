/*
 * Carries an AnonymizationConfigurationExceptionCode alongside the message, so callers can tell a
 * missing file, an unreadable file and failed validation apart.
 */
using System;

namespace FentaTor.DicomAgent.Domain.Exceptions
{
    /// <summary>
    /// An anonymization configuration file that cannot be loaded or fails validation.
    /// </summary>
    public class AnonymizationConfigurationException : Exception
    {
        public AnonymizationConfigurationExceptionCode ExceptionCode { get; }

        public AnonymizationConfigurationException(AnonymizationConfigurationExceptionCode exceptionCode, string message) : base(message)
        {
            ExceptionCode = exceptionCode;
        }

        /// <summary>
        /// This overload keeps the underlying exception, such as an XML read error or a failing
        /// element's exception.
        /// </summary>
        public AnonymizationConfigurationException(AnonymizationConfigurationExceptionCode exceptionCode, string message, Exception innerException) : base(message, innerException)
        {
            ExceptionCode = exceptionCode;
        }
    }
}
