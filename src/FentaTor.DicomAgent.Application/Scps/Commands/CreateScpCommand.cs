using MediatR;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Dtos;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for SCP services creation.
    /// </summary>
    public class CreateScpCommand : IRequest<ResponseInfo>
    {
        /// <summary>
        /// Holds the full settings for the new service; no Id is given here.
        /// </summary>
        public ScpServiceDto ScpServiceDto { get; set; }
    }
}
