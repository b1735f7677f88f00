/*
 * Fetches one ScpService by id and returns it mapped to a DTO in a ResponseInfo. A null request
 * throws, and an unknown id gives a ScpStateNotFound error response. Any exception from the lookup
 * or the mapping becomes an error response instead of escaping.
 */
using AutoMapper;
using MediatR;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class GetScpCommandHandler : IRequestHandler<GetScpCommand, ResponseInfo>
  {
    private readonly IScpServiceRepository _scpServiceRepository;
    private readonly IMapper _mapper;

    public GetScpCommandHandler(IScpServiceRepository scpServiceRepository, IMapper mapper)
    {
      _scpServiceRepository = scpServiceRepository ?? throw new ArgumentNullException(nameof(scpServiceRepository));
      _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Returns the mapped service, or ScpStateNotFound for an unknown id.
    /// </summary>
    public async Task<ResponseInfo> Handle(GetScpCommand request, CancellationToken cancellationToken)
    {
      if (request == null) throw new ArgumentNullException(nameof(request));
      try
      {
        ScpService scpService = await _scpServiceRepository.GetAsync(request.Id);
        // Not found is reported without an exception, so it never reaches the catch and keeps its
        // own code.
        if (scpService == null)
        {
          return new ResponseInfo()
          {
            Error = new ScpServiceError(
              ScpServiceExceptionCode.ScpStateNotFound,
              $"The service with ID \"{request.Id}\" does not exist.")
          };
        }
        // Callers never get the entity itself, only the mapped DTO.
        return new ResponseInfo() { Error = null, Dto = _mapper.Map<ScpServiceDto>(scpService) };
      }
      catch (Exception ex)
      {
        // Example: a plain exception with message X yields GenericError and the text Error
        // handling get service: X.
        return new ResponseInfo()
        {
          Error = new ScpServiceError(
            ex is ScpServiceException scpServiceException ? scpServiceException.ExceptionCode : ScpServiceExceptionCode.GenericError,
            "Error handling get service: " + ex.Message)
        };
      }
    }
  }
}
