/*
 * Runs a hosted loop that, every health-check interval, loads all SCP services from the repository
 * and checks each one that is On or in CrashRecovery against the FentaTor API. A check runs both
 * the domain status and the stored credentials validation, retrying each a few times. On success a
 * CrashRecovery service is switched On; on failure the service is set Off, or it is moved to
 * Reconnecting and retried with delays from the retry provider. Every status change goes through
 * one method that updates the entity, attaches a started or stopped domain event and saves it. The
 * list loaded in each round is kept in a field that the per-service checks and the reconnect loops
 * read.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using FentaTor.DicomAgent.Application.Scps.CommandHandlers;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Events;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Common;
using FentaTor.DicomAgent.Infrastructure.Extensions;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.Jobs
{
    /// <summary>
    /// A background service that handles SCP services health checks and automatic reconnection if lost.
    /// Also handles services restart in case of a crash.
    /// Basically performs a validate command logic to check the credentials.
    /// <para>- If stopped due to lost connection, tries to reconnect</para>
    /// <para>- If stopped due to invalid credentials, stops the service</para>
    /// </summary>
    public class ScpHealthCheckBackgroundService : BackgroundService
    {
        /// <summary>
        /// Defaults for absent ScpHealthCheck configuration keys; all are milliseconds passed to
        /// Task.Delay except the retry count.
        /// </summary>
        private const int _defaultHealthCheckInterval = 15000;
        private const int _defaultReconnectRetryDelay = 10000;
        /// <summary>
        /// With the loop bound retryCount &lt;= max, the default of 2 allows up to three attempts
        /// per validation.
        /// </summary>
        private const int _defaultInitialMaxRetry = 2;
        private const int _defaultInitialRetryDelay = 100;

        internal readonly int _initialMaxRetry;
        internal readonly int _initialRetryDelay;
        internal readonly int _healthCheckInterval;
        internal readonly int _reconnectRetryDelay;
        private readonly ILogger<ScpHealthCheckBackgroundService> _logger;
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly IFentaTorApiWrapperFactory _fentaTorApiWrapperFactory;
        private readonly IScpCommandValidator _scpCommandValidator;
        private readonly IRetryProvider _retryProvider;
        /// <summary>
        /// Replaced on every round; the per-service checks and the reconnect loop look up entries
        /// here by Id to decide whether to go on.
        /// </summary>
        private IList<ScpService> _scpServices;

        /// <summary>
        /// Each setting is read as a nullable int so that an absent key falls back to its default,
        /// while a present value of 0 is kept, which for the reconnect delay turns reconnection
        /// off.
        /// </summary>
        public ScpHealthCheckBackgroundService(IConfiguration configuration,
                                               ILogger<ScpHealthCheckBackgroundService> logger,
                                               IFentaTorApiWrapperFactory fentaTorApiWrapperFactory,
                                               IScpCommandValidator scpCommandValidator,
                                               IServiceScopeFactory serviceScopeFactory,
                                               IRetryProvider retryProvider)
        {
            if (configuration is null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _fentaTorApiWrapperFactory = fentaTorApiWrapperFactory ?? throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
            _serviceScopeFactory = serviceScopeFactory ?? throw new ArgumentNullException(nameof(serviceScopeFactory));
            _scpCommandValidator = scpCommandValidator ?? throw new ArgumentNullException(nameof(scpCommandValidator));
            _retryProvider = retryProvider ?? throw new ArgumentNullException(nameof(retryProvider));
            _initialMaxRetry = configuration.GetValue<int?>("ScpHealthCheck:InitialMaxRetry") ?? _defaultInitialMaxRetry;
            _initialRetryDelay = configuration.GetValue<int?>("ScpHealthCheck:InitialRetryDelay") ?? _defaultInitialRetryDelay;
            _healthCheckInterval = configuration.GetValue<int?>("ScpHealthCheck:HealthCheckInterval") ?? _defaultHealthCheckInterval;
            _reconnectRetryDelay = configuration.GetValue<int?>("ScpHealthCheck:ReconnectRetryDelay") ?? _defaultReconnectRetryDelay;
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Each round is followed by a fixed wait; cancellation during the wait ends the loop
            // through the exception Task.Delay throws.
            while (!stoppingToken.IsCancellationRequested)
            {
                await DoHealthChecksAsync(stoppingToken);
                await Task.Delay(_healthCheckInterval, stoppingToken);
            }
        }

        /// <summary>
        /// Loads the current services, stores them in _scpServices and starts a check for each; an
        /// exception while loading is logged and that round is skipped.
        /// </summary>
        internal async Task DoHealthChecksAsync(CancellationToken stoppingToken)
        {
            try
            {
                // This scope owns only the repository used to load the list; each service's check
                // creates its own scope.
                using (var scope = _serviceScopeFactory.CreateScope())
                {
                    var scpServiceRepository = scope.ServiceProvider.GetService<IScpServiceRepository>();
                    _scpServices = new List<ScpService>(await scpServiceRepository.GetAsync());

                    foreach (var scpService in _scpServices)
                    {
                        // The check is started without being awaited, so the services are checked
                        // side by side and this method returns once all checks have started; each
                        // check catches and logs its own exceptions.
                        DoHealthCheckForScpServiceAsync(scpService, stoppingToken);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to perform health checks for SCP services, due to unhandled exception \"{ex.Message}\"");
            }
        }

        /// <summary>
        /// Decides one service's next status: it keeps an On service as is, switches a recovered
        /// CrashRecovery service On, turns the service Off, or moves it to Reconnecting and stays
        /// in the reconnect loop.
        /// </summary>
        private async Task DoHealthCheckForScpServiceAsync(ScpService scpService, CancellationToken stoppingToken)
        {
            try
            {
                using (var subScope = _serviceScopeFactory.CreateScope())
                {
                    // Only entries that are On or in CrashRecovery are checked; Off, Reconnecting
                    // and Error entries are skipped.
                    if (_scpServices.Any(s => s.Id == scpService.Id &&
                                             (s.Status == ScpServiceStatus.On || s.Status == ScpServiceStatus.CrashRecovery)))
                    {
                        var scpServiceRepository = subScope.ServiceProvider.GetService<IScpServiceRepository>();
                        // One wrapper, built from the service's stored URL and client credentials,
                        // serves both the domain check and the reconnect loop.
                        var fentatorApiWrapper = _fentaTorApiWrapperFactory.Create(scpService.BaseUrl,
                                                                                 scpService.ClientId,
                                                                                 scpService.ClientSecret);

                        var domainStatus = await ValidateDomainStatusAsync(scpService, stoppingToken, fentatorApiWrapper);
                        // The Status & operator needs both operands, so both validations always
                        // run. Example: the domain check fails with HttpClientFailure and the
                        // credentials pass, so IsValid is false, Failure is the domain error and
                        // ShouldReconnect is true.
                        var status = domainStatus & await ValidateCredentialsAsync(scpService, stoppingToken);

                        if (status.IsValid)
                        {
                            // A passing On service needs no change; only a CrashRecovery one is
                            // saved as On with a started event, and the log line is written only
                            // if that save succeeded.
                            if (scpService.Status == ScpServiceStatus.CrashRecovery
                                && await UpdateScpServiceStatusAsync(scpService, ScpServiceStatus.On, new ScpServiceStartedEvent(scpService), scpServiceRepository))
                            {
                                _logger.LogInformation($"Service \"{scpService.Name}\" was started successfully");
                            }
                        }
                        else
                        {
                            // A shutdown can end the checks before any attempt, which leaves no
                            // result to act on.
                            if (stoppingToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // A reconnect delay of zero or less disables reconnection, so any
                            // failure, including a connection failure, turns the service Off.
                            if (_reconnectRetryDelay <= 0)
                            {
                                await UpdateScpServiceStatusAsync(scpService, ScpServiceStatus.Off, new ScpServiceStoppedEvent(scpService), scpServiceRepository);
                                _logger.LogInformation($"Service \"{scpService.Name}\" was stopped because reconnect retry is disabled");
                                return;
                            }

                            // Connection-type failures pause the service as Reconnecting with a
                            // stopped event and keep this check in the reconnect loop; every other
                            // failure turns the service Off.
                            if (status.ShouldReconnect)
                            {
                                await UpdateScpServiceStatusAsync(scpService, ScpServiceStatus.Reconnecting, new ScpServiceStoppedEvent(scpService), scpServiceRepository);
                                _logger.LogError(status.Failure, $"Service \"{scpService.Name}\" was paused due to \"{status.Failure.Message}\"");
                                _logger.LogInformation($"Service \"{scpService.Name}\" is attempting to reconnect to FentaTor...");
                                await ReconnectAsync(scpService, stoppingToken, scpServiceRepository, fentatorApiWrapper);
                            }
                            else
                            {
                                await UpdateScpServiceStatusAsync(scpService, ScpServiceStatus.Off, new ScpServiceStoppedEvent(scpService), scpServiceRepository);
                                _logger.LogError(status.Failure, $"Service \"{scpService.Name}\" was forced to stop, due to \"{status.Failure.Message}\"");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to perform health check for \"{scpService.Name}\", due to unhandled exception \"{ex.Message}\"");
            }
        }

        /// <summary>
        /// Calls the domain-status check up to _initialMaxRetry + 1 times, waiting
        /// _initialRetryDelay after every failure including the last, and returns the last
        /// exception. With the defaults, a server that never answers costs three calls and 300 ms.
        /// </summary>
        private async Task<Status> ValidateDomainStatusAsync(ScpService scpService,
                                                             CancellationToken stoppingToken,
                                                             IFentaTorApiWrapper fentaTorApiWrapper)
        {
            bool isSuccessful = false;
            int retryCount = 0;
            Exception failure = null;

            // The loop also stops on cancellation, so a shutdown before the first attempt yields
            // an invalid Status with no failure.
            while (!isSuccessful && retryCount <= _initialMaxRetry && !stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await fentaTorApiWrapper.ValidateDomainStatusAsync();
                    isSuccessful = true;
                }
                catch (Exception ex)
                {
                    await Task.Delay(_initialRetryDelay, stoppingToken);
                    retryCount++;
                    failure = ex;
                }
            }

            // The domain check logs its own failure, while the credentials check leaves that to
            // the caller.
            if (!isSuccessful)
            {
                _logger.LogError(failure, $"Service \"{scpService.Name}\" failed to connect to FentaTor " + (failure != null ? $", due to \"{failure.Message}\"" : ""));
            }

            return new Status(isSuccessful, failure);
        }

        /// <summary>
        /// Uses the same retry loop as the domain check, but validates the service's stored
        /// configuration through the command validator, which receives the factory rather than the
        /// wrapper built for this check.
        /// </summary>
        private async Task<Status> ValidateCredentialsAsync(ScpService scpService, CancellationToken stoppingToken)
        {
            bool isSuccessful = false;
            int retryCount = 0;
            Exception failure = null;

            while (!isSuccessful && retryCount <= _initialMaxRetry && !stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await _scpCommandValidator.ValidateExistingConfigurationAsync(_fentaTorApiWrapperFactory, scpService);
                    isSuccessful = true;
                }
                catch (Exception ex)
                {
                    await Task.Delay(_initialRetryDelay, stoppingToken);
                    retryCount++;
                    failure = ex;
                }
            }

            return new Status(isSuccessful, failure);
        }

        /// <summary>
        /// Repeats the domain and credentials checks in one pass. It loops while no pass has
        /// succeeded, no shutdown is requested and the shared list still holds this Id in
        /// Reconnecting or Error.
        /// </summary>
        private async Task ReconnectAsync(ScpService scpService,
                                          CancellationToken stoppingToken,
                                          IScpServiceRepository scpServiceRepository,
                                          IFentaTorApiWrapper fentaTorApiWrapper)
        {
            bool isSuccessful = false;
            // Counts failed passes; the count is passed to the retry provider with the base delay
            // and reported in the log lines.
            ulong retryCount = 0;

            while (!isSuccessful
                && _scpServices.Any(s => s.Id == scpService.Id && (s.Status == ScpServiceStatus.Reconnecting || s.Status == ScpServiceStatus.Error))
                && !stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await fentaTorApiWrapper.ValidateDomainStatusAsync();
                    await _scpCommandValidator.ValidateExistingConfigurationAsync(_fentaTorApiWrapperFactory, scpService);
                    _logger.LogInformation($"Service \"{scpService.Name}\" was successfully reconnected to FentaTor after {retryCount} attempts");

                    // isStopped first says whether the service is in a stopped state and then
                    // whether saving it as On worked, so the start is logged only after a saved
                    // restart.
                    bool isStopped = scpService.Status == ScpServiceStatus.CrashRecovery || scpService.Status == ScpServiceStatus.Reconnecting || scpService.Status == ScpServiceStatus.Error;
                    if (isStopped)
                    {
                        isStopped = await UpdateScpServiceStatusAsync(scpService, ScpServiceStatus.On, new ScpServiceStartedEvent(scpService), scpServiceRepository);
                    }
                    if (isStopped)
                    {
                        _logger.LogInformation($"Service \"{scpService.Name}\" was started successfully");
                    }

                    isSuccessful = true;
                }
                catch (Exception ex)
                {
                    // The first failure moves the service from Reconnecting to Error with a
                    // stopped event; later failures skip that save because the status is already
                    // Error.
                    if (scpService.Status != ScpServiceStatus.Error)
                    {
                        await UpdateScpServiceStatusAsync(scpService, ScpServiceStatus.Error, new ScpServiceStoppedEvent(scpService), scpServiceRepository);
                    }

                    // A null delay from the retry provider means stop trying: the service is saved
                    // Off and the error is logged with the number of attempts.
                    int? delay = _retryProvider.GetRetryDelay(ex, retryCount, _reconnectRetryDelay);
                    if (delay.HasValue)
                    {
                        await Task.Delay(delay.Value, stoppingToken);
                        // The counter grows only after a delay, so the success message reports how
                        // many passes failed before it.
                        retryCount++;
                    }
                    else
                    {
                        await UpdateScpServiceStatusAsync(scpService, ScpServiceStatus.Off, new ScpServiceStoppedEvent(scpService), scpServiceRepository);
                        _logger.LogError(ex, $"Service \"{scpService.Name}\" failed to reconnect to FentaTor after {retryCount} attempts, due to \"{ex.Message}\"");
                    }
                }
            }
        }

        /// <summary>
        /// Sets the status on the entity before updating it, attaches the given domain event and
        /// saves through the unit of work. It returns false and logs on any exception, and in that
        /// case the in-memory status has already changed.
        /// </summary>
        private async Task<bool> UpdateScpServiceStatusAsync(ScpService scpService,
                                                             ScpServiceStatus status,
                                                             MediatR.INotification evt,
                                                             IScpServiceRepository scpServiceRepository)
        {
            try
            {
                scpService.Status = status;
                scpServiceRepository.Update(scpService);
                scpService.AddDomainEvent(evt);
                await scpServiceRepository.UnitOfWork.SaveEntitiesAsync();

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to update service status to \"{status.ToString()}\", due to \"{ex.Message}\"");

                return false;
            }
        }

        /// <summary>
        /// The result of one validation, holding the validity, the last exception and whether to
        /// reconnect. ShouldReconnect is true only for a ScpServiceException whose code is
        /// RabbitMQServerConnectionFailure or HttpClientFailure.
        /// </summary>
        private class Status
        {
            public bool IsValid { get; }
            public bool ShouldReconnect { get; }
            public Exception Failure { get; }

            public Status(bool isValid, Exception failure = null)
            {
                IsValid = isValid;
                Failure = failure;
                if (failure is ScpServiceException scpServiceException)
                {
                    ScpServiceExceptionCode scpServiceExceptionCode = scpServiceException.ExceptionCode;
                    ShouldReconnect = scpServiceExceptionCode == ScpServiceExceptionCode.RabbitMQServerConnectionFailure || scpServiceExceptionCode == ScpServiceExceptionCode.HttpClientFailure;
                }
            }

            /// <summary>
            /// Builds a new Status, so ShouldReconnect is recomputed from the failure chosen: b's
            /// if it has one, otherwise a's. If both failed, b's code alone decides whether to
            /// reconnect.
            /// </summary>
            public static Status operator &(Status a, Status b) => new Status(a.IsValid && b.IsValid, b.Failure != null ? b.Failure : a.Failure);
        }
    }
}
