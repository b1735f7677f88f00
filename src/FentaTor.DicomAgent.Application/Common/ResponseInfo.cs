/*
 * Defines what a request returns: an optional error plus an optional payload, with ResponseInfo as
 * the plain implementation.
 */
using FentaTor.DicomAgent.Domain.Exceptions;

namespace FentaTor.DicomAgent.Application.Common
{
    public interface IResponseInfo
    {
        ScpServiceError Error { get; set; }
        object? Dto { get; set; }
    }

    public class ResponseInfo : IResponseInfo
    {
        public ScpServiceError? Error { get; set; }
        public object? Dto { get; set; }
    }
}
