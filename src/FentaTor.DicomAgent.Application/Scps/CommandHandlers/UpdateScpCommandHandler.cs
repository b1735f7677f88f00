/*
 * Replaces the settings of a stored service that is not running with the values in the request's
 * ScpServiceDto. Handle loads the service and returns an error response if it is missing or
 * Running. Otherwise the validator checks the new configuration and supplies the client
 * credentials, then every field is copied and saved once. The saved entity is mapped back to an
 * ScpServiceDto. Database failures and other exceptions become error responses that carry the
 * service name when it is known.
 */
using AutoMapper;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using FentaTor.DicomAgent.Infrastructure.RemoteServer.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class UpdateScpCommandHandler : IRequestHandler<UpdateScpCommand, ResponseInfo>
  {
    private readonly ILogger<UpdateScpCommandHandler> _logger;
    private readonly IScpServiceRepository _scpServiceRepository;
    private readonly IMapper _mapper;
    private readonly IFentaTorApiWrapperFactory _fentaTorApiWrapperFactory;
    private readonly IScpCommandValidator _commandValidator;

    public UpdateScpCommandHandler(IScpServiceRepository scpServiceRepository, IMapper mapper, IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, ILogger<UpdateScpCommandHandler> logger, IScpCommandValidator commandValidator)
    {
      _scpServiceRepository = scpServiceRepository ?? throw new ArgumentNullException(nameof(scpServiceRepository));
      _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _fentaTorApiWrapperFactory = fentaTorApiWrapperFactory ?? throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
      _commandValidator = commandValidator ?? throw new ArgumentNullException(nameof(commandValidator));
    }

    public async Task<ResponseInfo> Handle(UpdateScpCommand request, CancellationToken cancellationToken)
    {
      if (request == null) throw new ArgumentNullException(nameof(request));
      string serviceName = null;
      // Only the validator call uses this local. The field copies below read request.ScpServiceDto
      // directly, which is the same object.
      ScpServiceDto scpServiceDto = request.ScpServiceDto;
      try
      {        
        ScpService serviceToUpdate = await _scpServiceRepository.GetAsync(request.Id);
        // An unknown id is returned as InvalidParameter.
        if (serviceToUpdate == null)
        {
          return new ResponseInfo()
          {
            Error = new ScpServiceError(
              ScpServiceExceptionCode.InvalidParameter,
              $"Error updating the service with ID \"{request.Id}\" because it does not exist.")
          };
        }
        serviceName = serviceToUpdate.Name;
        // Only a Running service is refused, with NotAllowedOp. Any other status, such as Stopped
        // or Suspended, may be updated.
        if (serviceToUpdate.Status == ScpServiceStatus.Running)
        {
          return new ResponseInfo()
          {
            Error = new ScpServiceError(
              ScpServiceExceptionCode.NotAllowedOp,
              $"Error updating the service \"{serviceName}\" because it is running.")
          };
        }

        // Validations
        FentaTorCredentials credentials = await _commandValidator.ValidateUpdatedConfigurationAsync(_scpServiceRepository, _fentaTorApiWrapperFactory, serviceToUpdate, scpServiceDto);

        // Command fields
        serviceToUpdate.Name = request.ScpServiceDto.Name;
        // Every field is overwritten from the DTO, so a value left empty in the request replaces
        // the stored value instead of keeping it.
        serviceToUpdate.EnableTcpIp = request.ScpServiceDto.EnableTcpIp;
        serviceToUpdate.AeTitle = request.ScpServiceDto.AeTitle;
        serviceToUpdate.Port = request.ScpServiceDto.Port;
        serviceToUpdate.BaseUrl = request.ScpServiceDto.BaseUrl;
        serviceToUpdate.EnableFolderWatching = request.ScpServiceDto.EnableFolderWatching;
        serviceToUpdate.WatchedFolderPath = request.ScpServiceDto.WatchedFolderPath;
        // The client id and secret come from the validator's result rather than from the DTO.
        serviceToUpdate.ClientId = credentials.Id;
        serviceToUpdate.ClientSecret = credentials.Secret;
        serviceToUpdate.EnableAnonymization = request.ScpServiceDto.EnableAnonymization;
        serviceToUpdate.AnonymizationConfigurationPath = request.ScpServiceDto.AnonymizationConfigurationPath;
        serviceToUpdate.EnableCloudStorage = request.ScpServiceDto.EnableCloudStorage;
        serviceToUpdate.WorkspaceId = request.ScpServiceDto.WorkspaceId;
        serviceToUpdate.EnableLocalStorageOriginal = request.ScpServiceDto.EnableLocalStorageOriginal;
        serviceToUpdate.LocalStoragePathOriginal = request.ScpServiceDto.LocalStoragePathOriginal;
        serviceToUpdate.EnableLocalStorageAnonymized = request.ScpServiceDto.EnableLocalStorageAnonymized;
        serviceToUpdate.LocalStoragePathAnonymized = request.ScpServiceDto.LocalStoragePathAnonymized;

        // Update and the single save run only after all fields are copied. If validation threw,
        // the entity was never modified.
        _scpServiceRepository.Update(serviceToUpdate);

        await _scpServiceRepository.UnitOfWork.SaveEntitiesAsync();
        _logger.LogInformation($"Service '{serviceName}' updated.");
        return new ResponseInfo() { Error = null, Dto = _mapper.Map<ScpServiceDto>(serviceToUpdate) };
      }
      catch (DbUpdateException ex)
      {
        // A database update failure is reported as GenericError, with the same message prefix as
        // other failures.
        return new ResponseInfo() 
        { 
          Error = new ScpServiceError(
            ScpServiceExceptionCode.GenericError, 
            "Error handling update service" + (serviceName != null ? $" \"{serviceName}\": " : ": ") + ex.Message) 
        };
      }
      catch (Exception ex)
      {
        // An ScpServiceException keeps its own code, and all other exceptions become GenericError.
        return new ResponseInfo() 
        { 
          Error = new ScpServiceError(
            ex is ScpServiceException scpServiceException ? scpServiceException.ExceptionCode : ScpServiceExceptionCode.GenericError, 
            "Error handling update service" + (serviceName != null ? $" \"{serviceName}\": " : ": ") + ex.Message) 
        };
      }
    }
  }
}
