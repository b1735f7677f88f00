using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using MediatR;

namespace FentaTor.DicomAgent.Domain.Events
{
    /// <summary>
    /// Raised when a service is started; its handler starts the receiving service.
    /// </summary>
    public class ScpServiceStartedEvent : INotification
    {
        public ScpService ScpService { get; }

        public ScpServiceStartedEvent(ScpService scpService)
        {
            ScpService = scpService;
        }
    }
}
