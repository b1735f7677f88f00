using MediatR;
using FentaTor.DicomAgent.Application.Common;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for retrieving all SCP services.
    /// </summary>
    public class GetAllScpCommand : IRequest<ResponseInfo>
    {
    }
}
