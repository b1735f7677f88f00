/*
 * Responds to a started event by passing the event's SCP service to the ICStoreScpMgr start method
 * on the thread pool and waiting for that call before the handler completes.
 */
using MediatR;
using FentaTor.DicomAgent.Domain.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.DomainEventHandlers
{
    /// <summary>
    /// Performs background events for SCP services start event action.
    /// </summary>
    public class ScpServiceStartedEventHandler : INotificationHandler<ScpServiceStartedEvent>
    {
        private readonly Infrastructure.Scp.ICStoreScpMgr _scpServiceMgr;

        /// <summary>
        /// Instantiate a new instance of <see cref="ScpServiceStartedEventHandler"/> class
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public ScpServiceStartedEventHandler(Infrastructure.Scp.ICStoreScpMgr scpServiceMgr)
        {
            // A missing manager fails when the handler is constructed, not when the first event
            // arrives.
            _scpServiceMgr = scpServiceMgr ?? throw new ArgumentNullException(nameof(scpServiceMgr));
        }

        public async Task Handle(ScpServiceStartedEvent notification, CancellationToken cancellationToken)
        {
            if (notification is null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            var scpService = notification.ScpService;
            // The service is read from the event before the call; the handler finishes when the
            // task returned by Task.Run does.
            await Task.Run(() => _scpServiceMgr.StartScpServiceAsync(scpService));
        }
    }
}
