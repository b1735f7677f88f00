using MediatR;
using FentaTor.DicomAgent.Application.Common;
using System;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for SCP services start.
    /// </summary>
    public class StartScpCommand : IRequest<ResponseInfo>
    {
        /// <summary>
        /// Id of the service to start.
        /// </summary>
        public Guid Id { get; set; }
    }
}
