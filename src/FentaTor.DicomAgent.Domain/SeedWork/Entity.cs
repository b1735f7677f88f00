using MediatR;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace FentaTor.DicomAgent.Domain.SeedWork
{
    /// <summary>
    /// Base of the stored entities: a Guid key and the domain events raised when it is saved.
    /// </summary>
    public abstract class Entity
    {
        private List<INotification> _domainEvents;

        public Guid Id { get; set; }

        [NotMapped]
        public IReadOnlyCollection<INotification> DomainEvents => _domainEvents?.AsReadOnly();

        public void AddDomainEvent(INotification eventItem)
        {
            _domainEvents ??= new List<INotification>();
            _domainEvents.Add(eventItem);
        }

        public void ClearDomainEvents()
        {
            _domainEvents?.Clear();
        }
    }
}
