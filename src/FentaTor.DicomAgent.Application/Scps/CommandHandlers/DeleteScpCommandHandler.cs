/*
 * Removes a stored ScpService by id. Unknown ids and running services are refused with error
 * responses rather than exceptions; otherwise the service is deleted through the repository and
 * saved through its unit of work. Other failures become error responses too.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class DeleteScpCommandHandler : IRequestHandler<DeleteScpCommand, ResponseInfo>
  {
    private readonly ILogger<DeleteScpCommandHandler> _logger;
    private readonly IScpServiceRepository _scpServiceRepository;

    public DeleteScpCommandHandler(IScpServiceRepository scpServiceRepository, ILogger<DeleteScpCommandHandler> logger)
    {
      _scpServiceRepository = scpServiceRepository ?? throw new ArgumentNullException(nameof(scpServiceRepository));
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Deletes a service; an unknown id gives ScpStateNotFound and a running service
    /// ScpStillRunning.
    /// </summary>
    public async Task<ResponseInfo> Handle(DeleteScpCommand request, CancellationToken cancellationToken)
    {
      if (request == null) throw new ArgumentNullException(nameof(request));
      // Stays null until the lookup succeeds, so the catch can name the service only when the
      // failure comes after it.
      string serviceName = null;
      try
      {
        ScpService scpService = await _scpServiceRepository.GetAsync(request.Id);
        if (scpService == null)
        {
          return new ResponseInfo()
          {
            Error = new ScpServiceError(
              ScpServiceExceptionCode.ScpStateNotFound,
              $"Cannot delete the service with ID \"{request.Id}\" because it does not exist.")
          };
        }
        serviceName = scpService.Name;
        // Only Running blocks deletion; a service with any other status is deleted.
        if (scpService.Status == ScpServiceStatus.Running)
        {
          return new ResponseInfo()
          {
            Error = new ScpServiceError(
              ScpServiceExceptionCode.ScpStillRunning,
              $"Cannot delete the service \"{serviceName}\" because it is running.")
          };
        }
        _scpServiceRepository.Delete(scpService);
        // The log line and the success response follow only a completed save.
        await _scpServiceRepository.UnitOfWork.SaveEntitiesAsync();
        _logger.LogInformation($"Service '{serviceName}' deleted.");
        return new ResponseInfo() { Error = null };
      }
      catch (Exception ex)
      {
        // Example: a save failure on service CT1 with message locked gives Error handling delete
        // service "CT1": locked, while a failure inside GetAsync gives Error handling delete
        // service: locked. The code is the ScpServiceException's own or GenericError.
        return new ResponseInfo()
        {
          Error = new ScpServiceError(
            ex is ScpServiceException scpServiceException ? scpServiceException.ExceptionCode : ScpServiceExceptionCode.GenericError,
            "Error handling delete service" + (serviceName != null ? $" \"{serviceName}\": " : ": ") + ex.Message)
        };
      }
    }
  }
}
