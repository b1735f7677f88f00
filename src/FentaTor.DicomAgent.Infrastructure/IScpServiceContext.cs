using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

using FentaTor.DicomAgent.Domain.AggregatesModel.PatientIdMappingAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientNameMappingAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.UidMappingAggregate;

using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure
{
    /// <summary>
    /// Defines a scp service context serving as the database session.
    /// </summary>
    public interface IScpServiceContext
    {
        /// <summary>
        /// Gets the underlying database facade used by Entity Framework Core.
        /// </summary>
        DatabaseFacade GetDatabase();

        /// <summary>
        /// Gets whether a transaction is currently active.
        /// </summary>
        public bool HasActiveTransaction { get; }

        /// <summary>
        /// Gets or sets scp services.
        /// </summary>
        DbSet<ScpService> ScpServices { get; set; }

        /// <summary>
        /// Gets or sets UID mappings.
        /// </summary>
        DbSet<UidMapping> UidMappings { get; set; }

        /// <summary>
        /// Gets or sets patient ID mappings.
        /// </summary>
        DbSet<PatientIdMapping> PatientIdMappings { get; set; }

        /// <summary>
        /// Gets or sets patient name mappings.
        /// </summary>
        DbSet<PatientNameMapping> PatientNameMappings { get; set; }

        /// <summary>
        /// Asynchronously begins an Entity Framework Core transaction using the current transaction isolation level
        /// settings.
        /// </summary>
        Task<IDbContextTransaction> BeginTransactionAsync();

        /// <summary>
        /// Asynchronously commits the changes made to the database in the current transaction.
        /// </summary>
        Task CommitTransactionAsync();

        /// <summary>
        /// Rolls back the changes made to the database in the current transaction.
        /// </summary>
        void RollbackTransaction();

        /// <summary>
        /// Asynchronously saves the tracked entity changes to the database.
        /// </summary>
        Task SaveEntitiesAsync();
    }
}
