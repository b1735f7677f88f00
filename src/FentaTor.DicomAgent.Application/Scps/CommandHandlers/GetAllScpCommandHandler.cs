/*
 * Loads every stored ScpService through the repository and returns them as a mapped list of DTOs
 * in a ResponseInfo, turning any exception into an error response.
 */
using AutoMapper;
using MediatR;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
  public class GetAllScpCommandHandler : IRequestHandler<GetAllScpCommand, ResponseInfo>
  {
    private readonly IScpServiceRepository _scpServiceRepository;
    private readonly IMapper _mapper;

    public GetAllScpCommandHandler(IScpServiceRepository scpServiceRepository, IMapper mapper)
    {
      _scpServiceRepository = scpServiceRepository ?? throw new ArgumentNullException(nameof(scpServiceRepository));
      _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// Returns every stored service, mapped.
    /// </summary>
    public async Task<ResponseInfo> Handle(GetAllScpCommand request, CancellationToken cancellationToken)
    {
      // Nothing in the request is used here, and unlike the other handlers it is not null-checked.
      try
      {
        var scpServices = await _scpServiceRepository.GetAsync();
        // The list keeps whatever order the repository returns.
        return new ResponseInfo() { Error = null, Dto = _mapper.Map<List<ScpServiceDto>>(scpServices) };
      }
      catch (Exception ex)
      {
        // An ScpServiceException keeps its ExceptionCode. Anything else, such as a repository
        // failure, is reported as GenericError with the prefixed message.
        return new ResponseInfo()
        {
          Error = new ScpServiceError(
            ex is ScpServiceException scpServiceException ? scpServiceException.ExceptionCode : ScpServiceExceptionCode.GenericError,
            "Error handling get all services: " + ex.Message)
        };
      }
    }
  }
}
