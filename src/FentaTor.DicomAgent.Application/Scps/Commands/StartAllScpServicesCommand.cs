using MediatR;
using FentaTor.DicomAgent.Application.Common;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for starting all SCP services.
    /// </summary>
    public class StartAllScpServicesCommand : IRequest<ResponseInfo>
    {
    }
}
