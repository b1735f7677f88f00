/*
 * Wraps MediatR requests whose response implements IResponseInfo in a transaction on the service
 * context. A request sent while a transaction is already open joins it. An error response is
 * returned without committing, and any exception is logged and turned into an error response
 * rather than rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure;

namespace FentaTor.DicomAgent.Application.Common.Behaviors
{
    public class TransactionBehaviour<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse> where TResponse : IResponseInfo
    {
        private readonly IScpServiceContext _dbContext;
        private readonly ILogger<TransactionBehaviour<TRequest, TResponse>> _logger;

        public TransactionBehaviour(IServiceProvider serviceProvider, ILogger<TransactionBehaviour<TRequest, TResponse>> logger)
        {
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));
            // Asks the provider for the concrete context type and stores it behind the interface;
            // GetService yields null when that type is not registered.
            _dbContext = serviceProvider.GetService<ScpServiceContext>();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken, RequestHandlerDelegate<TResponse> next)
        {
            try
            {
                // Nested requests run inside the open transaction, so only the outermost request
                // reaches the commit below.
                if (_dbContext.HasActiveTransaction)
                {
                    return await next();
                }
                await _dbContext.BeginTransactionAsync();
                var response = await next();
                if (response is ResponseInfo responseInfo && responseInfo.Error != null)
                {
                    _logger.LogError(responseInfo.Error.ErrorMsg);
                    return response;
                }

                await _dbContext.CommitTransactionAsync();
                return response;
            }
            catch (ScpServiceException ex)
            {
                _logger.LogError(ex, ex.Message);
                // The cast through object lets a ResponseInfo be returned as the generic
                // TResponse, and the exception's own code is kept in the error.
                return (TResponse)(object)new ResponseInfo { Error = new ScpServiceError(ex.ExceptionCode, ex.Message) };
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return (TResponse)(object)new ResponseInfo { Error = new ScpServiceError(ScpServiceExceptionCode.Unknown, e.Message) };
            }
        }
    }
}
