/*
 * Wraps a patient ID mapping failure with a code that callers can branch on instead of parsing the
 * message.
 */
using System;

namespace FentaTor.DicomAgent.Domain.Exceptions
{
    public class PatientIdMappingException : Exception
    {
        public PatientIdMappingExceptionCode ExceptionCode { get; }

        /// <summary>
        /// This is the only constructor, so every instance takes a message and an inner exception.
        /// </summary>
        public PatientIdMappingException(PatientIdMappingExceptionCode exceptionCode, string message, Exception innerException) : base(message, innerException)
        {
            ExceptionCode = exceptionCode;
        }
    }
}
