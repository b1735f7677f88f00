/*
 * Generic Entity Framework Core repository whose methods all work on ScpServiceContext's set for
 * T, with that same context exposed as the UnitOfWork.
 */
using Microsoft.EntityFrameworkCore;
using FentaTor.DicomAgent.Domain.SeedWork;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Repositories
{
    /// <summary>
    /// The form of PatientIdMappingRepository for any aggregate root of the context: Add, Update
    /// and Delete only stage changes, and nothing is written until UnitOfWork saves.
    /// </summary>
    public abstract class Repository<T> : IRepository<T> where T : Entity, IAggregateRoot
    {
        private readonly ScpServiceContext _context;

        public IUnitOfWork UnitOfWork
        {
            get { return _context; }
        }

        protected Repository(ScpServiceContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public T Update(T entity)
        {
            return _context.Set<T>().Update(entity).Entity;
        }

        public T Add(T entity)
        {
            return _context.Set<T>().Add(entity).Entity;
        }

        public void Delete(T entity)
        {
            _context.Set<T>().Remove(entity);
        }

        public async ValueTask<T> GetAsync(Guid guid)
        {
            // FindAsync checks the entities the context already tracks before it queries the
            // database, and gives null for an unknown id.
            return await _context.Set<T>().FindAsync(guid);
        }

        public async Task<IQueryable<T>> GetAsync()
        {
            // Loads every row into the context first; the set returned still queries the database
            // again when it is enumerated.
            await _context.Set<T>().LoadAsync();
            return _context.Set<T>();
        }

        public IQueryable<T> Where(Expression<Func<T, bool>> predicate)
        {
            return _context.Set<T>().Where(predicate);
        }
    }
}
