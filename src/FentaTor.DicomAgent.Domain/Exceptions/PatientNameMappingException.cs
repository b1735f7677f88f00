/*
 * Wraps a patient name mapping failure with a code that callers can inspect alongside the message
 * and inner exception.
 */
using System;

namespace FentaTor.DicomAgent.Domain.Exceptions
{
    public class PatientNameMappingException : Exception
    {
        /// <summary>
        /// Set once in the constructor and read-only afterwards.
        /// </summary>
        public PatientNameMappingExceptionCode ExceptionCode { get; }

        public PatientNameMappingException(PatientNameMappingExceptionCode exceptionCode, string message, Exception innerException) : base(message, innerException)
        {
            ExceptionCode = exceptionCode;
        }
    }
}
