using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientIdMappingAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientNameMappingAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.UidMappingAggregate;
using FentaTor.DicomAgent.Infrastructure;
using FentaTor.DicomAgent.Infrastructure.Extensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    /// <summary>
    /// Migrate() on a new SQLite file, then the repositories as AddInfrastructureServices
    /// registers them.
    /// </summary>
    public class PersistenceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "Persistence-" + Guid.NewGuid().ToString("N"));
        private readonly ServiceProvider _services;

        public PersistenceTests()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("Data:SqLiteDirectory", _folder),
                new System.Collections.Generic.KeyValuePair<string, string>("Data:SqLiteName", "test.db"),
            }).Build();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddMediatR(typeof(PersistenceTests).Assembly);
            services.AddInfrastructureServices(configuration);
            _services = services.BuildServiceProvider();
            using var scope = _services.CreateScope();
            scope.ServiceProvider.GetRequiredService<ScpServiceContext>().Database.Migrate();
        }

        private async Task InScopeAsync(Func<IServiceProvider, Task> action)
        {
            using var scope = _services.CreateScope();
            await action(scope.ServiceProvider);
        }

        [Fact]
        public async Task Migrated_database_keeps_services_and_mappings_and_refuses_a_duplicate_name()
        {
            Guid serviceId = Guid.Empty;
            await InScopeAsync(async sp =>
            {
                var services = sp.GetRequiredService<IScpServiceRepository>();
                serviceId = services.Add(new ScpService { Name = "one", AeTitle = "ONE", Port = 1104, Status = ScpServiceStatus.Running }).Id;
                sp.GetRequiredService<IUidMappingRepository>().Add(new UidMapping("1.2.3", "2.25.9"));
                sp.GetRequiredService<IPatientIdMappingRepository>().Add(new PatientIdMapping("P1", "ID[00]", "ID00"));
                sp.GetRequiredService<IPatientNameMappingRepository>().Add(new PatientNameMapping("P1", "NAME[00]", "NAME00"));
                await services.UnitOfWork.SaveEntitiesAsync();
            });

            await InScopeAsync(async sp =>
            {
                ScpService service = await sp.GetRequiredService<IScpServiceRepository>().GetAsync(serviceId);
                Assert.Equal(("one", ScpServiceStatus.On), (service.Name, service.Status));
                Assert.Equal("2.25.9", sp.GetRequiredService<IUidMappingRepository>().Where(m => m.OriginalUid == "1.2.3").Single().AnonymizedUid);
                Assert.Equal("ID00", sp.GetRequiredService<IPatientIdMappingRepository>().Where(m => m.OriginalPatientId == "P1").Single().AnonymizedPatientId);
                Assert.Equal("NAME00", sp.GetRequiredService<IPatientNameMappingRepository>().Where(m => m.OriginalPatientId == "P1").Single().AnonymizedPatientName);

                var repository = sp.GetRequiredService<IScpServiceRepository>();
                repository.Add(new ScpService { Name = "one", AeTitle = "TWO", Port = 1105 });
                await Assert.ThrowsAsync<DbUpdateException>(() => repository.UnitOfWork.SaveEntitiesAsync());
            });
        }

        public void Dispose()
        {
            _services.Dispose();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(_folder, true);
        }
    }
}
