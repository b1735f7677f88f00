/*
 * Declares add, update, delete, Guid lookup and predicate filtering for ScpService aggregates,
 * with SaveEntitiesAsync offered by the UnitOfWork inherited from IRepository.
 */
using FentaTor.DicomAgent.Domain.SeedWork;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate
{
    public interface IScpServiceRepository: IRepository<ScpService>
    {
        ScpService Add(ScpService service);
        ScpService Update(ScpService service);
        void Delete(ScpService service);
        /// <summary>
        /// The ValueTask return lets an implementation complete synchronously without allocating a
        /// Task.
        /// </summary>
        ValueTask<ScpService> GetAsync(Guid scpServiceId);
        Task<IQueryable<ScpService>> GetAsync();
        IQueryable<ScpService> Where(Expression<Func<ScpService, bool>> predicate);
    }
}
