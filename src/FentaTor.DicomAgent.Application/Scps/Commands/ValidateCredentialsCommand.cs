using MediatR;
using FentaTor.DicomAgent.Application.Common;
using System;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for a possible new credentials validation.
    /// </summary>
    public class ValidateCredentialsCommand : IRequest<ResponseInfo>
    {
        /// <summary>
        /// Checks candidate credentials with the given base URL and credentials file path for the
        /// service with this Id.
        /// </summary>
        public Guid ScpServiceId { get; set; }
        public string BaseUrl { get; set; }
        public string CredentialsFilePath { get; set; }
    }
}
