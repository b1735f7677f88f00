/*
 * Stops one stored service by id. A service that is not already Stopped is set to Stopped, given a
 * stopped event and saved, while a stopped one is returned as is. No configuration check runs
 * before stopping. Success returns the mapped ScpServiceDto, and a missing id or any exception
 * becomes an error response.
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
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class StopScpCommandHandler : IRequestHandler<StopScpCommand, ResponseInfo>
  {
    private readonly ILogger<StopScpCommandHandler> _logger;
    private readonly IScpServiceRepository _scpServiceRepository;
    private readonly IMapper _mapper;

    public StopScpCommandHandler(IScpServiceRepository scpServiceRepository, IMapper mapper, ILogger<StopScpCommandHandler> logger)
    {
      _scpServiceRepository = scpServiceRepository ?? throw new ArgumentNullException(nameof(scpServiceRepository));
      _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ResponseInfo> Handle(StopScpCommand request, CancellationToken cancellationToken)
    {
      if (request == null) throw new ArgumentNullException(nameof(request));
      // Null until the service is found, so errors raised before that point leave the service name
      // out of the message.
      string serviceName = null;
      try
      {
        ScpService service = await _scpServiceRepository.GetAsync(request.Id);
        // An unknown id returns InvalidParameter instead of throwing.
        if (service == null)
        {
          return new ResponseInfo() { Error =
            new ScpServiceError(
              ScpServiceExceptionCode.InvalidParameter,
              $"Cannot stop the service with ID \"{request.Id}\" because it does not exist.")
          };
        }
        serviceName = service.Name;
        // A repeated stop request skips the event and the save, but still logs and returns the
        // DTO.
        if (service.Status != ScpServiceStatus.Stopped)
        {
          service.Status = ScpServiceStatus.Stopped;
          service.AddDomainEvent(new ScpServiceStoppedEvent(service));
          _scpServiceRepository.Update(service);
          await _scpServiceRepository.UnitOfWork.SaveEntitiesAsync();
        }
        _logger.LogInformation($"Service '{serviceName}' is stopped.");
        return new ResponseInfo() { Error = null, Dto = _mapper.Map<ScpServiceDto>(service) };
      }
      catch (Exception ex)
      {
        // An ScpServiceException keeps its code and all others become GenericError, e.g. "Error
        // handling stop service "X": message".
        return new ResponseInfo() 
        { 
          Error = new ScpServiceError(
            ex is ScpServiceException scpServiceException ? scpServiceException.ExceptionCode : ScpServiceExceptionCode.GenericError,
            "Error handling stop service" + (serviceName != null ? $" \"{serviceName}\": " : ": ") + ex.Message) 
        };
      }
    }
  }
}
