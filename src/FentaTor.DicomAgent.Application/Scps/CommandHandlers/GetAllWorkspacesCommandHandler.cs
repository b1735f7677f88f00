/*
 * Lists the workspaces a remote API holds for one base URL and returns them as the Dto of a
 * ResponseInfo. The base URL is validated first. Credentials then come from a credentials file
 * when a path is given, or from a stored ScpService otherwise. A new API wrapper is built from the
 * URL and those credentials for a single query, and failures become error responses.
 */
using MediatR;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Common;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class GetAllWorkspacesCommandHandler : IRequestHandler<GetAllWorkspacesCommand, ResponseInfo>
  {
    private readonly IFentaTorApiWrapperFactory _fentaTorApiWrapperFactory;
    private readonly IScpServiceRepository _scpServiceRepository;
    private readonly IScpCommandValidator _scpCommandValidator;

    public GetAllWorkspacesCommandHandler(IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, IScpServiceRepository scpServiceRepository, IScpCommandValidator scpCommandValidator)
    {
      _fentaTorApiWrapperFactory = fentaTorApiWrapperFactory ?? throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
      _scpServiceRepository = scpServiceRepository ?? throw new ArgumentNullException(nameof(scpServiceRepository));
      _scpCommandValidator = scpCommandValidator ?? throw new ArgumentNullException(nameof(scpCommandValidator));
    }

    /// <summary>
    /// Lists the workspaces of the base URL with the credentials of a file, or else with those
    /// stored on the service ScpServiceId.
    /// </summary>
    public async Task<ResponseInfo> Handle(GetAllWorkspacesCommand request, CancellationToken cancellationToken)
    {
      if (request == null) throw new ArgumentNullException(nameof(request));
      try
      {
        _scpCommandValidator.ValidateBaseUrl(request.BaseUrl);
        FentaTorCredentials credentials;
        // A non-empty file path wins even when ScpServiceId is also set; a null or empty path
        // falls back to the stored service.
        if (!string.IsNullOrEmpty(request.CredentialsFilePath))
        {
          _scpCommandValidator.ValidateCredentialsFilePath(request.CredentialsFilePath);
          credentials = CredentialHelpers.Parse(request.CredentialsFilePath);
        }
        else
        {
          ScpService scpService = await _scpServiceRepository.GetAsync(request.ScpServiceId);
          // An unknown id gives InvalidParameter here, not the ScpStateNotFound used by the get
          // and delete handlers; the message says the service holding the credentials is missing.
          if (scpService == null)
          {
            return new ResponseInfo()
            {
              Error = new ScpServiceError(
              ScpServiceExceptionCode.InvalidParameter,
              $"Cannot list the workspaces because the service with ID \"{request.ScpServiceId}\" that holds the credentials does not exist.")
            };
          }
          // The stored ClientId and ClientSecret are used as they are, without rereading any file.
          credentials = new FentaTorCredentials() { Id = scpService.ClientId, Secret = scpService.ClientSecret };
        }

        // A new wrapper is built for each request, so the base URL given here need not match the
        // one stored on the service.
        IFentaTorApiWrapper apiWrapper = _fentaTorApiWrapperFactory.Create(request.BaseUrl, credentials.Id, credentials.Secret);
        return new ResponseInfo() { Error = null, Dto = await apiWrapper.QueryWorkspacesAsync() };
      }
      catch (Exception ex)
      {
        return new ResponseInfo()
        {
          Error = new ScpServiceError(
            ex is ScpServiceException scpServiceException ? scpServiceException.ExceptionCode : ScpServiceExceptionCode.GenericError,
            "Error handling workspaces query: " + ex.Message)
        };
      }
    }
  }
}
