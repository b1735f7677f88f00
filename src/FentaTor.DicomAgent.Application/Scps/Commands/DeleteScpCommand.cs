using MediatR;
using FentaTor.DicomAgent.Application.Common;
using System;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for SCP services deletion.
    /// </summary>
    public class DeleteScpCommand : IRequest<ResponseInfo>
    {
        /// <summary>
        /// Id of the service to delete.
        /// </summary>
        public Guid Id { get; set; }
    }
}
