/*
 * Declares lookup, filtering and change operations for PatientNameMapping aggregates, with the
 * UnitOfWork from IRepository available for the changes.
 */
using FentaTor.DicomAgent.Domain.SeedWork;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Domain.AggregatesModel.PatientNameMappingAggregate
{
    public interface IPatientNameMappingRepository:IRepository<PatientNameMapping>
    {
        PatientNameMapping Add(PatientNameMapping patientNameMapping);
        PatientNameMapping Update(PatientNameMapping patientNameMapping);
        void Delete(PatientNameMapping patientNameMapping);
        ValueTask<PatientNameMapping> GetAsync(Guid guid);
        /// <summary>
        /// Wraps the query in a task; once it is awaited, callers can keep composing LINQ operators
        /// on the returned IQueryable.
        /// </summary>
        Task<IQueryable<PatientNameMapping>> GetAsync();
        IQueryable<PatientNameMapping> Where(Expression<Func<PatientNameMapping, bool>> predicate);
    }
}
