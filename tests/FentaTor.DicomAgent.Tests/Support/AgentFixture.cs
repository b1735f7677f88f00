/*
 * Builds the agent's services the way the Web host does, from an in-memory configuration that
 * points every root directory and the SQLite database into a fresh temporary folder.
 * InitializeAsync runs in a fixed order. The server fixture starts first because its credentials
 * file is copied into the Credentials root. Then the folders, the configuration and the service
 * provider are built, and the database is migrated. Tests send MediatR requests through SendAsync
 * and build service DTOs whose ports come from FreePort. DisposeAsync releases the provider, the
 * server and pooled SQLite connections before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Extensions;
using FentaTor.DicomAgent.Application.Scps.Dtos;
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
    /// The agent's services wired as the Web host wires them (AddApplication and
    /// AddInfrastructureServices) on a temporary SQLite file and temporary root folders, with the
    /// FentaTor stand-in server running.
    /// </summary>
    public class AgentFixture : IAsyncLifetime
    {
        /// <summary>
        /// Each key becomes both a subfolder of Root and a RootDirectory:{key} setting, and
        /// WebHostTests reuses the list for its own host.
        /// </summary>
        public static readonly string[] RootKeys = { "Credentials", "Watched", "AnonymizationConfiguration", "OriginalDicomLocalStorage", "AnonymizedDicomLocalStorage" };

        public FentaTorServerFixture FentaTor { get; } = new FentaTorServerFixture();
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "Agent-" + Guid.NewGuid().ToString("N"));
        public string CredentialsFilePath => Path.Combine(Root, "Credentials", "credentials.json");
        public IConfiguration Configuration { get; private set; }
        public ServiceProvider Services { get; private set; }

        public string RootFolder(string key) => Path.Combine(Root, key);

        /// <summary>
        /// A derived fixture can override this to add or change settings. The RootDirectory entries
        /// are written over the returned dictionary afterwards, so they win over keys of the same
        /// name.
        /// </summary>
        public virtual IDictionary<string, string> Settings() => new Dictionary<string, string>
        {
            ["Data:SqLiteDirectory"] = Path.Combine(Root, "Data"),
            ["Data:SqLiteName"] = "agent.db",
            ["AgentFileSystemWatcher:IdleTimeMilliseconds"] = "300",
        };

        public async Task InitializeAsync()
        {
            await FentaTor.InitializeAsync();
            foreach (string key in RootKeys)
            {
                Directory.CreateDirectory(RootFolder(key));
            }
            File.Copy(FentaTor.CredentialsFilePath, CredentialsFilePath);
            var settings = Settings();
            foreach (string key in RootKeys)
            {
                settings["RootDirectory:" + key] = RootFolder(key);
            }
            Configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddSingleton(Configuration);
            services.AddApplication();
            services.AddInfrastructureServices(Configuration);
            Services = services.BuildServiceProvider();
            using var scope = Services.CreateScope();
            // The context is scoped, so it is resolved from a scope; migrating it here creates the
            // SQLite file under Data before any test runs.
            scope.ServiceProvider.GetRequiredService<ScpServiceContext>().Database.Migrate();
        }

        public async Task<ResponseInfo> SendAsync(IRequest<ResponseInfo> request)
        {
            // Each request gets a new scope, so scoped services such as the database context are
            // not shared between requests.
            using var scope = Services.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
        }

        /// <summary>
        /// A service receiving on a free port, with cloud storage on the stand-in's workspace.
        /// </summary>
        public ScpServiceDto NewServiceDto(string name) => new ScpServiceDto
        {
            Name = name,
            EnableTcpIp = true,
            AeTitle = name.ToUpperInvariant(),
            Port = FreePort(),
            BaseUrl = FentaTor.BaseUrl,
            CredentialsFilePath = CredentialsFilePath,
            EnableCloudStorage = true,
            WorkspaceId = FentaTor.WorkspaceId,
        };

        private static readonly HashSet<int> GivenPorts = new HashSet<int>();

        /// <summary>
        /// A free port not given before: a service that is not started leaves its port free, and
        /// the validator refuses a port that another service already has.
        /// </summary>
        public static int FreePort()
        {
            // GivenPorts is static and shared by every fixture, so the lock stops two callers from
            // checking and adding at the same time.
            lock (GivenPorts)
            {
                int port;
                do
                {
                    // Port 0 lets the OS choose a port. The listener is stopped at once so the
                    // port is free for the caller, and the loop asks again whenever the OS returns
                    // a port already handed out.
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                }
                while (!GivenPorts.Add(port));
                return port;
            }
        }

        public static bool PortAnswers(int port)
        {
            try
            {
                // Connecting succeeds only if something is listening on the port; a refused
                // connection throws SocketException, which is returned as false.
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public async Task DisposeAsync()
        {
            await Services.DisposeAsync();
            await FentaTor.DisposeAsync();
            // Pooled connections would keep the database file open, so the pools are cleared
            // before the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(Root, true);
        }
    }
}
