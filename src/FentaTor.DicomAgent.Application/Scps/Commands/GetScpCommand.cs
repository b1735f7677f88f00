using MediatR;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using System;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for retrieving a SCP service.
    /// </summary>
    public class GetScpCommand : IRequest<ResponseInfo>
    {
        /// <summary>
        /// Id of the service to load.
        /// </summary>
        public Guid Id { get; set; }
    }
}
