using MediatR;
using FentaTor.DicomAgent.Application.Common;
using System;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for SCP services stop.
    /// </summary>
    public class StopScpCommand : IRequest<ResponseInfo>
    {
        /// <summary>
        /// Id of the service to stop.
        /// </summary>
        public Guid Id { get; set; }
    }
}
