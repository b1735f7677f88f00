using System;

namespace FentaTor.DicomAgent.Domain.Exceptions
{
    /// <summary>
    /// An anonymization element that fails validation.
    /// </summary>
    public class ElementException : Exception
    {
        public ElementExceptionCode ExceptionCode { get; }

        public ElementException(ElementExceptionCode exceptionCode, string message) : base(message)
        {
            ExceptionCode = exceptionCode;
        }
    }
}
