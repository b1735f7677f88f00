/*
 * Turns a create command into a stored ScpService and reports the outcome as a ResponseInfo
 * instead of throwing. The injected validator runs first, given the repository and API wrapper
 * factory, and hands back the credentials. The handler then copies the DTO field by field into a
 * new entity, adds it through the repository, saves through its unit of work, logs, and maps the
 * entity back to a DTO. Any exception after the null check becomes an error response.
 */
using AutoMapper;
using MediatR;
using Microsoft.Extensions.Logging;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class CreateScpCommandHandler : IRequestHandler<CreateScpCommand, ResponseInfo>
  {
    private readonly ILogger<CreateScpCommandHandler> _logger;
    private readonly IScpServiceRepository _scpServiceRepository;
    private readonly IMapper _mapper;
    private readonly IFentaTorApiWrapperFactory _fentaTorApiWrapperFactory;
    private readonly IScpCommandValidator _commandValidator;

    public CreateScpCommandHandler(IScpServiceRepository scpServiceRepository, IMapper mapper, IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, ILogger<CreateScpCommandHandler> logger, IScpCommandValidator commandValidator)
    {
      _scpServiceRepository = scpServiceRepository ?? throw new ArgumentNullException(nameof(scpServiceRepository));
      _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _fentaTorApiWrapperFactory = fentaTorApiWrapperFactory ?? throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
      _commandValidator = commandValidator ?? throw new ArgumentNullException(nameof(commandValidator));
    }

    /// <summary>
    /// Validates the DTO, then stores a new stopped service with the credentials read from its
    /// credentials file, and returns the mapped DTO.
    /// </summary>
    public async Task<ResponseInfo> Handle(CreateScpCommand request, CancellationToken cancellationToken)
    {
      // A null request throws out of Handle because this check sits before the try; every later
      // failure is turned into an error response instead.
      if (request == null) throw new ArgumentNullException(nameof(request));
      ScpServiceDto scpServiceDto = request.ScpServiceDto;
      try
      {
        // Anything the validator throws lands in the catch below, so nothing is added or saved for
        // a rejected configuration. The returned credentials fill ClientId and ClientSecret.
        FentaTorCredentials credentials = await _commandValidator.ValidateNewConfigurationAsync(_scpServiceRepository, _fentaTorApiWrapperFactory, scpServiceDto);

        // Status is always Stopped here, whatever the DTO holds. Fields are copied one by one, so
        // a property added to both ScpService and the DTO must also be added here, or it keeps its
        // default value.
        var scpService = new ScpService()
        {
          Name = scpServiceDto.Name,
          EnableTcpIp = scpServiceDto.EnableTcpIp,
          AeTitle = scpServiceDto.AeTitle,
          Port = scpServiceDto.Port,
          BaseUrl = scpServiceDto.BaseUrl,
          EnableFolderWatching = scpServiceDto.EnableFolderWatching,
          WatchedFolderPath = scpServiceDto.WatchedFolderPath,
          ClientId = credentials.Id,
          ClientSecret = credentials.Secret,
          EnableAnonymization = scpServiceDto.EnableAnonymization,
          AnonymizationConfigurationPath = scpServiceDto.AnonymizationConfigurationPath,
          EnableCloudStorage = scpServiceDto.EnableCloudStorage,
          WorkspaceId = scpServiceDto.WorkspaceId,
          EnableLocalStorageOriginal = scpServiceDto.EnableLocalStorageOriginal,
          LocalStoragePathOriginal = scpServiceDto.LocalStoragePathOriginal,
          EnableLocalStorageAnonymized = scpServiceDto.EnableLocalStorageAnonymized,
          LocalStoragePathAnonymized = scpServiceDto.LocalStoragePathAnonymized,
          Status = ScpServiceStatus.Stopped
        };
        _scpServiceRepository.Add(scpService);
        await _scpServiceRepository.UnitOfWork.SaveEntitiesAsync();
        _logger.LogInformation($"Service '{scpService.Name}' created.");
        return new ResponseInfo() { Error = null, Dto = _mapper.Map<ScpServiceDto>(scpService) };
      }
      catch (Exception ex)
      {
        // Example: a plain exception with message boom gives GenericError and the text Error
        // handling create service: boom. An ScpServiceException keeps its own ExceptionCode.
        return new ResponseInfo()
        {
          Error = new ScpServiceError(
            ex is ScpServiceException scpServiceException ? scpServiceException.ExceptionCode : ScpServiceExceptionCode.GenericError,
            "Error handling create service: " + ex.Message)
        };
      }
    }
  }
}
