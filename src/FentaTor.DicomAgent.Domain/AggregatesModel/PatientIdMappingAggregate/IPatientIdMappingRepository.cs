/*
 * Declares lookup, filtering and change operations for PatientIdMapping aggregates; the UnitOfWork
 * inherited from IRepository offers SaveEntitiesAsync for the changes.
 */
using FentaTor.DicomAgent.Domain.SeedWork;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Domain.AggregatesModel.PatientIdMappingAggregate
{
    public interface IPatientIdMappingRepository : IRepository<PatientIdMapping>
    {
        PatientIdMapping Add(PatientIdMapping patientIdMapping);
        PatientIdMapping Update(PatientIdMapping patientIdMapping);
        void Delete(PatientIdMapping patientIdMapping);
        ValueTask<PatientIdMapping> GetAsync(Guid guid);
        Task<IQueryable<PatientIdMapping>> GetAsync();
        /// <summary>
        /// Takes an expression tree rather than a delegate, so a LINQ provider can translate the
        /// predicate into its own query.
        /// </summary>
        IQueryable<PatientIdMapping> Where(Expression<Func<PatientIdMapping, bool>> predicate);
    }
}
