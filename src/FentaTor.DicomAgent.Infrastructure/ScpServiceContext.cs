/*
 * Entity Framework Core context holding SCP service definitions and the UID, patient ID and
 * patient name mappings, and serving as their unit of work. At most one transaction is tracked at
 * a time: BeginTransactionAsync opens it at ReadCommitted, and CommitTransactionAsync or
 * RollbackTransaction disposes and clears it. SaveEntitiesAsync writes pending changes before
 * dispatching domain events through MediatR.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientIdMappingAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientNameMappingAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.UidMappingAggregate;
using FentaTor.DicomAgent.Domain.SeedWork;
using MediatR;
using FentaTor.DicomAgent.Infrastructure.Extensions;

namespace FentaTor.DicomAgent.Infrastructure;

[ExcludeFromCodeCoverage]
public class ScpServiceContext : DbContext, IUnitOfWork, IScpServiceContext {
    private readonly IMediator _mediator;
    private IDbContextTransaction _currentTransaction;

    public ScpServiceContext(DbContextOptions<ScpServiceContext> options, IMediator mediator) : base(options) {
        _mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
    }

    public virtual DbSet<ScpService> ScpServices { get; set; }
    public virtual DbSet<UidMapping> UidMappings { get; set; }
    public virtual DbSet<PatientIdMapping> PatientIdMappings { get; set; }
    public virtual DbSet<PatientNameMapping> PatientNameMappings { get; set; }

    public DatabaseFacade GetDatabase() {
        return Database;
    }

    public bool HasActiveTransaction => _currentTransaction != null;

    public async Task<IDbContextTransaction> BeginTransactionAsync() {
        // A second call while a transaction is open returns null and leaves the open transaction
        // in place; a null result means this call did not start one.
        if (_currentTransaction != null) return null;
        _currentTransaction = await Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted);

        return _currentTransaction;
    }

    public Task CommitTransactionAsync() {
        try {
            _currentTransaction?.Commit();
            return Task.CompletedTask;
        } catch {
            // On a failed commit the transaction is rolled back and the exception rethrown.
            // RollbackTransaction already disposes and clears the field, so the finally block then
            // sees null and does nothing.
            RollbackTransaction();
            throw;
        } finally {
            if (_currentTransaction != null) {
                _currentTransaction.Dispose();
                _currentTransaction = null;
            }
        }
    }

    public void RollbackTransaction() {
        try {
            _currentTransaction?.Rollback();
        } finally {
            if (_currentTransaction != null) {
                _currentTransaction.Dispose();
                _currentTransaction = null;
            }
        }
    }

    public async Task SaveEntitiesAsync() {
        // Domain events are dispatched only after the save succeeds; if SaveChangesAsync throws,
        // none are published.
        await base.SaveChangesAsync();

        await _mediator.DispatchDomainEventsAsync(this);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder) {
        if (modelBuilder == null) throw new ArgumentNullException(nameof(modelBuilder));

        // Name, AE title and port must each be unique across ScpService rows, and each original
        // and anonymized UID may appear in only one UidMapping.
        modelBuilder.Entity<ScpService>().HasIndex(s => s.Name).IsUnique();
        modelBuilder.Entity<ScpService>().HasIndex(s => s.AeTitle).IsUnique();
        modelBuilder.Entity<ScpService>().HasIndex(s => s.Port).IsUnique();
        modelBuilder.Entity<UidMapping>().HasIndex(s => s.OriginalUid).IsUnique();
        modelBuilder.Entity<UidMapping>().HasIndex(s => s.AnonymizedUid).IsUnique();
    }
}
