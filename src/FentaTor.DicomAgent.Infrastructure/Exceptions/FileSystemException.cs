/*
 * Exception carrying a FileSystemExceptionCode so handlers can branch on the code rather than the
 * message, which defaults to empty.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace FentaTor.DicomAgent.Infrastructure.Exceptions
{
    [ExcludeFromCodeCoverage]
    public class FileSystemException : Exception
    {
        public FileSystemExceptionCode ExceptionCode { get; }

        public FileSystemException(FileSystemExceptionCode exceptionCode, string exceptionMsg = "") : base(exceptionMsg)
        {
            ExceptionCode = exceptionCode;
        }
    }
}
