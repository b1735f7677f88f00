/*
 * Starts one stored service by id. Handle loads the service and, only if it is not already
 * Running, validates its existing configuration, marks it Running, attaches a started event and
 * saves. A service that is already running is returned unchanged. Success returns the mapped
 * ScpServiceDto, while a missing id or any exception becomes an error response.
 */
using AutoMapper;
using MediatR;
using Microsoft.Extensions.Logging;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Events;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class StartScpCommandHandler : IRequestHandler<StartScpCommand, ResponseInfo>
  {
    private readonly ILogger<StartScpCommandHandler> _logger;
    private readonly IScpServiceRepository _scpServiceRepository;
    private readonly IMapper _mapper;
    private readonly IFentaTorApiWrapperFactory _fentaTorApiWrapperFactory;
    private readonly IScpCommandValidator _scpCommandValidator;

    public StartScpCommandHandler(IScpServiceRepository scpServiceRepository, IMapper mapper, IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, ILogger<StartScpCommandHandler> logger, IScpCommandValidator scpCommandValidator)
    {
      _scpServiceRepository = scpServiceRepository ?? throw new ArgumentNullException(nameof(scpServiceRepository));
      _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _fentaTorApiWrapperFactory = fentaTorApiWrapperFactory ?? throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
      _scpCommandValidator = scpCommandValidator ?? throw new ArgumentNullException(nameof(scpCommandValidator));
    }

    public async Task<ResponseInfo> Handle(StartScpCommand request, CancellationToken cancellationToken)
    {
      if (request == null) throw new ArgumentNullException(nameof(request));
      // Stays null until the service is loaded, and decides whether error messages include the
      // quoted service name.
      string serviceName = null;
      try
      {
        ScpService scpService = await _scpServiceRepository.GetAsync(request.Id);
        // An unknown id is reported as InvalidParameter rather than thrown.
        if (scpService == null)
        {
          return new ResponseInfo() { Error =
            new ScpServiceError(
              ScpServiceExceptionCode.InvalidParameter,
              $"Cannot start the service with ID \"{request.Id}\" because it does not exist.")
          };
        }
        serviceName = scpService.Name;
        if (scpService.Status != ScpServiceStatus.Running)
        {
          // Runs before the status change, so a configuration that fails validation throws before
          // anything is saved and the service keeps its previous status.
          await _scpCommandValidator.ValidateExistingConfigurationAsync(_fentaTorApiWrapperFactory, scpService);
          scpService.Status = ScpServiceStatus.Running;
          _scpServiceRepository.Update(scpService);
          // The event is attached before SaveEntitiesAsync runs. No event is added when the
          // service was already running.
          scpService.AddDomainEvent(new ScpServiceStartedEvent(scpService));
          await _scpServiceRepository.UnitOfWork.SaveEntitiesAsync();
        }
        _logger.LogInformation($"Service '{serviceName}' is running.");
        return new ResponseInfo() { Error = null, Dto = _mapper.Map<ScpServiceDto>(scpService) };
      }
      catch (Exception ex)
      {
        return new ResponseInfo() 
        { 
          Error = new ScpServiceError(
            ex is ScpServiceException scpServiceException ? scpServiceException.ExceptionCode : ScpServiceExceptionCode.GenericError, 
            "Error handling start service" + (serviceName != null ? $" \"{serviceName}\": " : ": ") + ex.Message) 
        };
      }
    }
  }
}
