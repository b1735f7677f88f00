/*
 * Responds to a stopped event by passing the event's SCP service to the ICStoreScpMgr stop method
 * on the thread pool.
 */
using MediatR;
using FentaTor.DicomAgent.Domain.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.Scps.DomainEventHandlers
{
    /// <summary>
    /// Performs background events for SCP services stop event action.
    /// </summary>
    public class ScpServiceStoppedEventHandler : INotificationHandler<ScpServiceStoppedEvent>
    {
        private readonly Infrastructure.Scp.ICStoreScpMgr _scpServiceMgr;

        /// <summary>
        /// Instantiate a new instance of <see cref="ScpServiceStoppedEventHandler"/> class
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public ScpServiceStoppedEventHandler(Infrastructure.Scp.ICStoreScpMgr scpServiceMgr)
        {
            // A missing manager fails when the handler is constructed, not when the first event
            // arrives.
            _scpServiceMgr = scpServiceMgr ?? throw new ArgumentNullException(nameof(scpServiceMgr));
        }

        /// <summary>
        /// Returns the Task.Run task instead of awaiting it, so the caller gets the task for the
        /// stop directly and the method needs no async state machine.
        /// </summary>
        public Task Handle(ScpServiceStoppedEvent notification, CancellationToken cancellationToken)
        {
            if (notification is null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            var scpService = notification.ScpService;
            return Task.Run(() => _scpServiceMgr.StopScpService(scpService));
        }
    }
}
