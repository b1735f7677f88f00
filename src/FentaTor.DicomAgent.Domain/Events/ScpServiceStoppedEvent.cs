using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using MediatR;

namespace FentaTor.DicomAgent.Domain.Events
{
    /// <summary>
    /// Raised when a service is stopped; its handler stops the receiving service.
    /// </summary>
    public class ScpServiceStoppedEvent : INotification
    {
        public ScpService ScpService { get; }

        public ScpServiceStoppedEvent(ScpService scpService)
        {
            ScpService = scpService;
        }
    }
}
