/*
 * Carries a request to list workspaces for one SCP service, together with the server base URL and
 * the credentials file path to use.
 */
using MediatR;
using FentaTor.DicomAgent.Application.Common;
using System;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for retrieving FentaTor API workspaces.
    /// </summary>
    public class GetAllWorkspacesCommand : IRequest<ResponseInfo>
    {
        public Guid ScpServiceId { get; set; }
        public string BaseUrl { get; set; }
        public string CredentialsFilePath { get; set; }
    }
}
