/*
 * Generic repository base, limited by its constraint to IAggregateRoot types and exposing their
 * IUnitOfWork.
 */
namespace FentaTor.DicomAgent.Domain.SeedWork
{
    public interface IRepository<T> where T : IAggregateRoot
    {
        IUnitOfWork UnitOfWork { get; }
    }
}
