/*
 * Requests a start of every service that is Running, Suspended or FailedToStart by setting each
 * one to Starting and saving all changes in one unit of work. It reports success as Dto true, and
 * any exception as Dto false with a GenericError.
 */
using MediatR;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class StartAllScpServicesCommandHandler : IRequestHandler<Commands.StartAllScpServicesCommand, ResponseInfo>
  {
    private readonly IScpServiceRepository _scpServiceRepository;

    public StartAllScpServicesCommandHandler(IScpServiceRepository scpServiceRepository)
    {
      _scpServiceRepository = scpServiceRepository ?? throw new System.ArgumentNullException(nameof(scpServiceRepository));
    }

    public async Task<ResponseInfo> Handle(Commands.StartAllScpServicesCommand request, CancellationToken cancellationToken)
    {
      try
      {
        // Services in any other status, such as Stopped, are left alone; e.g. statuses Running,
        // Stopped and FailedToStart become Starting, Stopped and Starting.
        IEnumerable<ScpService> scpServices = (await _scpServiceRepository.GetAsync()).Where(s => s.Status == ScpServiceStatus.Running || s.Status == ScpServiceStatus.Suspended || s.Status == ScpServiceStatus.FailedToStart);
        foreach (ScpService scpService in scpServices)
        {
          scpService.Status = ScpServiceStatus.Starting;
          _scpServiceRepository.Update(scpService);
        }
        // A single save after the loop commits all the status changes together.
        await _scpServiceRepository.UnitOfWork.SaveEntitiesAsync();
        return new ResponseInfo() { Dto = true, Error = null };
      }
      catch (System.Exception ex)
      {
        return new ResponseInfo() { Dto = false, Error = new ScpServiceError(ScpServiceExceptionCode.GenericError, "Error starting all services: " + ex.Message) };
      }
    }
  }
}
