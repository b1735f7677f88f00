/*
 * Registers the infrastructure services with dependency injection after preparing a SQLite
 * database location from the Data configuration section. The directory setting is expanded and
 * made absolute, created if absent, and combined with the file name into the connection string
 * used by ScpServiceContext. Repositories and the file system service are transient, so each
 * resolution gets a new instance, while the remaining services are singletons shared for the
 * container's lifetime.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientIdMappingAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientNameMappingAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.UidMappingAggregate;
using FentaTor.DicomAgent.Domain.Anonymization.Tools;
using FentaTor.DicomAgent.Infrastructure.Anonymization;
using FentaTor.DicomAgent.Infrastructure.Common;
using FentaTor.DicomAgent.Infrastructure.FileSystem;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using FentaTor.DicomAgent.Infrastructure.Repositories;
using FentaTor.DicomAgent.Infrastructure.Scp;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace FentaTor.DicomAgent.Infrastructure.Extensions
{
    [ExcludeFromCodeCoverage]
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddInfrastructureServices(this IServiceCollection services, IConfiguration configuration)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // A missing SqLiteDirectory setting yields null, and ExpandEnvironmentVariables then
            // throws ArgumentNullException.
            var sqLiteDirectory = configuration.GetSection("Data").GetValue<string>("SqLiteDirectory");
            // Environment variables in %NAME% form are expanded first, and a relative result is
            // then resolved against the process's current working directory.
            sqLiteDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(sqLiteDirectory));
            var sqLiteName = configuration.GetSection("Data").GetValue<string>("SqLiteName");

            if (!Directory.Exists(sqLiteDirectory))
            {
                // CreateDirectory also creates any missing parent directories.
                _ = Directory.CreateDirectory(sqLiteDirectory);
            }

            // For directory C:\Agent\Data and name agent.db this gives "Data
            // Source=C:\Agent\Data\agent.db".
            string sqLiteConnectionString = string.Format("Data Source={0}", Path.Combine(sqLiteDirectory, sqLiteName));
            // Migrations are looked up in this infrastructure assembly by name, and AddDbContext
            // registers the context with a scoped lifetime by default.
            services.AddDbContext<ScpServiceContext>(options => options.UseSqlite(sqLiteConnectionString, b => b.MigrationsAssembly("FentaTor.DicomAgent.Infrastructure")));
            services.AddTransient<IScpServiceRepository, ScpServiceRepository>();
            services.AddTransient<IUidMappingRepository, UidMappingRepository>();
            services.AddTransient<IPatientIdMappingRepository, PatientIdMappingRepository>();
            services.AddTransient<IPatientNameMappingRepository, PatientNameMappingRepository>();
            services.AddTransient<IFileSystemService, FileSystemService>();
            services.AddSingleton<ICStoreScpMgr, CStoreScpMgr>();
            services.AddSingleton<IFentaTorApiWrapperFactory, FentaTorApiWrapperFactory>();
            // As a singleton, VersionProvider runs its reflection checks once, on first
            // resolution, and any missing GitVersionInformation data makes that resolution fail.
            services.AddSingleton<IVersionProvider, VersionProvider>();
            services.AddSingleton<IRetryProvider, RetryProvider>();
            services.AddSingleton<IUidGenerator, UidGenerator>();
            services.AddSingleton<IPatientAnonymizedStringProvider, PatientAnonymizedStringProvider>();
            services.AddSingleton<IAgentFileSystemWatcherFactory, AgentFileSystemWatcherFactory>();
            services.AddSingleton<IDicomFileStorerFactory, DicomFileStorerFactory>();
            services.AddSingleton<ICStoreScpAssociationFactory, CStoreScpAssociationFactory>();

            return services;
        }
    }
}
