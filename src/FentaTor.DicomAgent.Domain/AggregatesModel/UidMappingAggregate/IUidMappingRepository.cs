/*
 * Declares add, update, delete, Guid lookup and predicate filtering for UidMapping aggregates; the
 * inherited UnitOfWork provides SaveEntitiesAsync.
 */
using FentaTor.DicomAgent.Domain.SeedWork;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Domain.AggregatesModel.UidMappingAggregate
{
    public interface IUidMappingRepository : IRepository<UidMapping>
    {
        UidMapping Add(UidMapping uidMapping);
        UidMapping Update(UidMapping uidMapping);
        void Delete(UidMapping uidMapping);
        ValueTask<UidMapping> GetAsync(Guid guid);
        Task<IQueryable<UidMapping>> GetAsync();
        /// <summary>
        /// The predicate is an expression tree, so a LINQ provider can translate it into its own
        /// query.
        /// </summary>
        IQueryable<UidMapping> Where(Expression<Func<UidMapping, bool>> predicate);
    }
}
