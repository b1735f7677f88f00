/*
 * Checks a set of client credentials against the remote API at a given base URL. Handle first
 * validates the base URL. It then takes the credentials either from the credentials file named in
 * the request, which is validated first, or from the stored service with the given id. An API
 * wrapper built from these credentials supplies the credentials status, which becomes the response
 * Dto. Any exception becomes an error response that keeps the code of an ScpServiceException.
 */
using MediatR;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Common;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using FentaTor.DicomAgent.Infrastructure.RemoteServer.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class ValidateCredentialsCommandHandler : IRequestHandler<ValidateCredentialsCommand, ResponseInfo>
  {
    private readonly IFentaTorApiWrapperFactory _fentaTorApiWrapperFactory;
    private readonly IScpServiceRepository _scpServiceRepository;
    private readonly IScpCommandValidator _scpCommandValidator;

    public ValidateCredentialsCommandHandler(IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, IScpServiceRepository scpServiceRepository, IScpCommandValidator scpCommandValidator)
    {
      _fentaTorApiWrapperFactory = fentaTorApiWrapperFactory ?? throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
      _scpServiceRepository = scpServiceRepository ?? throw new ArgumentNullException(nameof(scpServiceRepository));
      _scpCommandValidator = scpCommandValidator ?? throw new ArgumentNullException(nameof(scpCommandValidator));
    }

    public async Task<ResponseInfo> Handle(ValidateCredentialsCommand request, CancellationToken cancellationToken)
    {
      if (request == null) throw new ArgumentNullException(nameof(request));
      try
      {

        // Validate the request data
        _scpCommandValidator.ValidateBaseUrl(request.BaseUrl);
        // A file path takes precedence: when present it is validated here and parsed below, and
        // the stored service is not consulted.
        if (!string.IsNullOrEmpty(request.CredentialsFilePath))
        {
          _scpCommandValidator.ValidateCredentialsFilePath(request.CredentialsFilePath);
        }

        // Retrieve the credentials
        FentaTorCredentials credentials;
        if (!string.IsNullOrEmpty(request.CredentialsFilePath))
        {
          credentials = CredentialHelpers.Parse(request.CredentialsFilePath);
        }
        else
        {
          // With no file path, ScpServiceId must name a stored service, and its saved ClientId and
          // ClientSecret are tested instead.
          ScpService scpService = await _scpServiceRepository.GetAsync(request.ScpServiceId);
          if (scpService == null)
          {
            // A missing service is reported as InvalidParameter rather than thrown.
            return new ResponseInfo()
            {
              Error = new ScpServiceError(
              ScpServiceExceptionCode.InvalidParameter,
              $"Cannot validate the credentials because the service with ID \"{request.ScpServiceId}\" that holds the credentials does not exist.")
            };
          }
          credentials = new FentaTorCredentials() { Id = scpService.ClientId, Secret = scpService.ClientSecret };
        }

        // Validate the credentials
        IFentaTorApiWrapper apiWrapper = _fentaTorApiWrapperFactory.Create(request.BaseUrl, credentials.Id, credentials.Secret);
        await apiWrapper.GetCredentialsStatusAsync();
        // The Dto is the status object returned by the wrapper, passed through without mapping.
        return new ResponseInfo() { Error = null, Dto = await apiWrapper.GetCredentialsStatusAsync() };
      }
      catch (Exception ex)
      {
        // Any exception from validation, parsing or the remote call ends here. An
        // ScpServiceException keeps its code and the rest become GenericError.
        return new ResponseInfo() 
        { 
          Error = new ScpServiceError(
            ex is ScpServiceException scpServiceException ? scpServiceException.ExceptionCode : ScpServiceExceptionCode.GenericError, 
            "Error handling validation of credentials: " + ex.Message) 
        };
      }
    }
  }
}
