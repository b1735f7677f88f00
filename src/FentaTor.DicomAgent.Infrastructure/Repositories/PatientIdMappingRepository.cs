/*
 * Persists patient ID mappings through the PatientIdMappings set of an ScpServiceContext, which
 * also serves as the unit of work. Add, Update and Delete only change what the context tracks, and
 * nothing reaches the database until the caller saves through UnitOfWork.
 */
using Microsoft.EntityFrameworkCore;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientIdMappingAggregate;
using FentaTor.DicomAgent.Domain.SeedWork;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Repositories
{
    public class PatientIdMappingRepository : IPatientIdMappingRepository, IRepository<PatientIdMapping>
    {
        private readonly ScpServiceContext _context;

        /// <summary>
        /// Returns the same context this repository writes to, so saving through it commits the
        /// pending changes made here.
        /// </summary>
        public IUnitOfWork UnitOfWork
        {
            get { return _context; }
        }

        public PatientIdMappingRepository(ScpServiceContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public PatientIdMapping Update(PatientIdMapping patientIdMapping)
        {
            return _context.PatientIdMappings.Update(patientIdMapping).Entity;
        }

        public PatientIdMapping Add(PatientIdMapping patientIdMapping)
        {
            return _context.PatientIdMappings.Add(patientIdMapping).Entity;
        }

        public void Delete(PatientIdMapping patientIdMapping)
        {
            _context.PatientIdMappings.Remove(patientIdMapping);
        }

        public async ValueTask<PatientIdMapping> GetAsync(Guid guid)
        {
            // FindAsync checks entities the context already tracks before querying, and yields
            // null when no mapping has the key.
            return await _context.PatientIdMappings.FindAsync(guid);
        }

        [ExcludeFromCodeCoverage]
        public async Task<IQueryable<PatientIdMapping>> GetAsync()
        {
            // Loads every mapping into the context first, but the returned set is still a query,
            // so enumerating it queries the database again.
            await _context.PatientIdMappings.LoadAsync();
            return _context.PatientIdMappings;
        }

        [ExcludeFromCodeCoverage]
        public IQueryable<PatientIdMapping> Where(Expression<Func<PatientIdMapping, bool>> predicate)
        {
            return _context.PatientIdMappings.Where(predicate);
        }
    }
}
