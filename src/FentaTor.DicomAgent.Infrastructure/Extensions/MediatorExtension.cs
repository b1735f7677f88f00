/*
 * Gathers the domain events held by entities that the ScpServiceContext change tracker is
 * tracking, clears them on those entities, then publishes each event through MediatR one at a
 * time, awaiting each before the next.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Extensions
{
    [ExcludeFromCodeCoverage] // Infrastructure code and royally simple
    internal static class MediatorExtension
    {
        public static async Task DispatchDomainEventsAsync(this IMediator mediator, ScpServiceContext scpServiceContext)
        {
            if (mediator is null)
            {
                throw new ArgumentNullException(nameof(mediator));
            }

            if (scpServiceContext is null)
            {
                throw new ArgumentNullException(nameof(scpServiceContext));
            }

            var domainEntities = scpServiceContext.ChangeTracker.Entries<FentaTor.DicomAgent.Domain.SeedWork.Entity>().Where(x => x.Entity.DomainEvents != null && x.Entity.DomainEvents.Any());

            // The event list is materialised with ToList before the clearing step because the
            // entity query is deferred and is evaluated again each time it is enumerated.
            var domainEvents = domainEntities.SelectMany(x => x.Entity.DomainEvents).ToList();

            domainEntities.ToList().ForEach(entity => entity.Entity.ClearDomainEvents());

            foreach (var domainEvent in domainEvents)
            {
                await mediator.Publish(domainEvent);
            }
        }
    }
}
