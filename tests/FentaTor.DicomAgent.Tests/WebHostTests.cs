/*
 * Runs the agent's real host as Program builds it and checks its HTTP endpoints against files and
 * settings the fixture prepares. The nested Agent fixture is shared by every test in the class. It
 * seeds log files and starts a first host on a new database only to migrate it and store two
 * services. It then builds a second host on the same arguments, records service statuses before
 * starting it, and points an HttpClient at the bound address. Because one host serves all tests,
 * state changed through the API, such as the log level, carries across tests, and the rewritten
 * appsettings.json is restored on disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Infrastructure;
using FentaTor.DicomAgent.Web;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    /// <summary>
    /// The agent's host as Program builds and starts it, on temporary folders and a free loopback
    /// port, driven over HTTP.
    /// </summary>
    public class WebHostTests : IClassFixture<WebHostTests.Agent>
    {
        private readonly Agent _agent;

        public WebHostTests(Agent agent)
        {
            _agent = agent;
        }

        public class Agent : IAsyncLifetime
        {
            public string Root { get; } = Path.Combine(Path.GetTempPath(), "WebHostTests-" + Guid.NewGuid().ToString("N"));
            public string LogDirectory => Path.Combine(Root, "Logs");
            /// <summary>
            /// Filled from the second host's database before it starts, keyed by service name.
            /// </summary>
            public Dictionary<string, ScpServiceStatus> StatusesAfterStart { get; private set; }
            public HttpClient Client { get; private set; }

            private readonly string _appSettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            private byte[] _appSettings;
            /// <summary>
            /// Both the content and the last write time are saved, so DisposeAsync can leave the
            /// file exactly as it was found.
            /// </summary>
            private DateTime _appSettingsWriteTime;
            private IHost _host;

            public async Task InitializeAsync()
            {
                // LoggingController rewrites the appsettings.json beside the test assembly; it is
                // put back as it was in DisposeAsync.
                _appSettings = File.ReadAllBytes(_appSettingsPath);
                _appSettingsWriteTime = File.GetLastWriteTimeUtc(_appSettingsPath);

                foreach (string key in AgentFixture.RootKeys)
                {
                    Directory.CreateDirectory(Path.Combine(Root, key));
                }
                Directory.CreateDirectory(LogDirectory);
                // One file gets five lines, indexes 0 to 4, for the paging tests. The other files
                // get one line each, and the listing test expects the .txt file to be left out.
                File.WriteAllLines(Path.Combine(LogDirectory, "app-20200101.log"), Enumerable.Range(0, 5).Select(LogLine));
                foreach (string name in new[] { "app-20200101_001.log", "app-20200102.log", "notes.txt" })
                {
                    File.WriteAllLines(Path.Combine(LogDirectory, name), new[] { LogLine(0) });
                }
                // Port 0 in --urls lets the server pick a free port, which is read back after
                // start. The two refresh intervals are the values the refresh-interval tests
                // expect back. The Serilog path decides where the agent's own dated log file
                // appears in LogDirectory.
                var args = new List<string>
                {
                    "--urls=http://127.0.0.1:0",
                    "--environment=Production",
                    // The temporary store is process-wide (fo-dicom's TemporaryFile), so it is not
                    // pointed at a folder this fixture deletes.
                    "--TemporaryDicomStorePath=" + Path.GetTempPath(),
                    "--Data:SqLiteDirectory=" + Path.Combine(Root, "Data"),
                    "--Data:SqLiteName=agent.db",
                    "--RefreshInterval:Logs=1234",
                    "--RefreshInterval:Scps=4321",
                    "--ScpHealthCheck:ReconnectRetryDelay=0",
                    "--Serilog:WriteTo:0:Args:configureLogger:WriteTo:0:Args:path=" + Path.Combine(LogDirectory, "app-.log")
                };
                // Every root key points into Root, the same way AgentFixture sets them.
                args.AddRange(AgentFixture.RootKeys.Select(key => $"--RootDirectory:{key}={Path.Combine(Root, key)}"));

                // First start on a new database: it is migrated, then services are stored as if
                // the agent had stopped while one of them was running.
                using (IHost first = Program.CreateHostBuilder(args.ToArray()).Build())
                {
                    await Program.InitializeAsync(first);
                    using var scope = first.Services.CreateScope();
                    var context = scope.ServiceProvider.GetRequiredService<ScpServiceContext>();
                    // This service is stored as Running so the second start has one to recover;
                    // the stopped one checks that a stopped service is left as it is.
                    context.ScpServices.Add(new ScpService { Id = Guid.NewGuid(), Name = "was running", AeTitle = "RUNNING", Port = 11112, BaseUrl = "http://127.0.0.1:9", Status = ScpServiceStatus.Running });
                    context.ScpServices.Add(new ScpService { Id = Guid.NewGuid(), Name = "was stopped", AeTitle = "STOPPED", Port = 11113, BaseUrl = "http://127.0.0.1:9", Status = ScpServiceStatus.Stopped });
                    await context.SaveChangesAsync();
                }

                // The same arguments mean the same database file, which now holds the two seeded
                // services.
                _host = Program.CreateHostBuilder(args.ToArray()).Build();
                await Program.InitializeAsync(_host);
                using (var scope = _host.Services.CreateScope())
                {
                    // Read before the host runs, since the health check then moves these services on.
                    StatusesAfterStart = scope.ServiceProvider.GetRequiredService<ScpServiceContext>().ScpServices.ToDictionary(s => s.Name, s => s.Status);
                }
                await _host.StartAsync();
                // With port 0, the first listed address carries the port actually bound.
                string address = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
                Client = new HttpClient { BaseAddress = new Uri(address) };
            }

            public async Task DisposeAsync()
            {
                // The null checks allow disposal after an InitializeAsync that failed before the
                // client or host was set.
                Client?.Dispose();
                if (_host != null)
                {
                    await _host.StopAsync();
                    _host.Dispose();
                }
                File.WriteAllBytes(_appSettingsPath, _appSettings);
                File.SetLastWriteTimeUtc(_appSettingsPath, _appSettingsWriteTime);
                // Root holds the database, the log files and every root folder, so one recursive
                // delete removes them all.
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// The status is asserted before parsing, so a failed request shows up as a wrong status
        /// rather than as a JSON error.
        /// </summary>
        private async Task<JsonElement> GetJsonAsync(string uri)
        {
            HttpResponseMessage response = await _agent.Client.GetAsync(uri);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// Builds one compact JSON log line with timestamp, message, source context and level. i
        /// must be 0 to 9, since it fills only the last digit of the seconds.
        /// </summary>
        private static string LogLine(int i)
        {
            return $"{{\"@t\":\"2020-01-01T00:00:0{i}.0000000Z\",\"@m\":\"line {i}\",\"SourceContext\":\"Test\",\"Log4NetLevel\":\"INFO\"}}";
        }

        [Fact]
        public void StartMigratesTheDatabaseAndMarksRunningServicesForRestart()
        {
            // The service stored as Running comes back as CrashRecovery after
            // Program.InitializeAsync, read before the health check can move it on.
            Assert.Equal(ScpServiceStatus.CrashRecovery, _agent.StatusesAfterStart["was running"]);
            Assert.Equal(ScpServiceStatus.Stopped, _agent.StatusesAfterStart["was stopped"]);
        }

        [Fact]
        public async Task VersionIsServed()
        {
            JsonElement body = await GetJsonAsync("api/version");
            // Expects a v-prefixed three-part number, a space, and seven lowercase hex digits.
            Assert.Matches(@"^v\d+\.\d+\.\d+ [0-9a-f]{7}$", body.GetProperty("version").GetString());
        }

        [Theory]
        [InlineData("api/scps/refresh-interval", 4321)]
        [InlineData("api/logging/refresh-interval", 1234)]
        public async Task RefreshIntervalsComeFromSettings(string uri, int expected)
        {
            Assert.Equal(expected, (await GetJsonAsync(uri)).GetInt32());
        }

        [Fact]
        public async Task FoldersAreListedOnlyUnderTheirRoot()
        {
            string sub = Path.Combine(_agent.Root, "Watched", "sub");
            Directory.CreateDirectory(sub);
            File.WriteAllText(Path.Combine(sub, "image.dcm"), "");
            // This folder sits under Root but not under the Watched root, so the request for it
            // below must be refused.
            Directory.CreateDirectory(Path.Combine(_agent.Root, "outside"));

            JsonElement root = await GetJsonAsync("api/fs/watched");
            Assert.Contains(root.EnumerateArray(), e => e.GetProperty("name").GetString() == "sub" && e.GetProperty("isDir").GetBoolean());
            // The full path follows the type as it is: "api/fs/watched//tmp/...".
            JsonElement listed = await GetJsonAsync("api/fs/watched/" + sub);
            Assert.Equal("image.dcm", Assert.Single(listed.EnumerateArray()).GetProperty("name").GetString());

            HttpResponseMessage refused = await _agent.Client.GetAsync("api/fs/watched/" + Path.Combine(_agent.Root, "outside"));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        }

        [Fact]
        public async Task LogLevelIsReadAndChangedAndAnInvalidOneIsKept()
        {
            Assert.Equal("Information", (await GetJsonAsync("api/logging/settings")).GetProperty("logLevel").GetString());

            // Order matters here. Debug is applied first; the invalid level is then answered with
            // OK but leaves Debug in place, which both iterations check.
            foreach (string level in new[] { "Debug", "NoSuchLevel" })
            {
                HttpResponseMessage put = await _agent.Client.PutAsync("api/logging/settings", new StringContent($"{{\"logLevel\":\"{level}\"}}", Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.OK, put.StatusCode);
                Assert.Equal("Debug", (await GetJsonAsync("api/logging/settings")).GetProperty("logLevel").GetString());
            }
        }

        [Fact]
        public async Task LogFilesAreListedNewestFirstAndTheAgentsOwnLinesCanBeRead()
        {
            string today = $"app-{DateTime.Now:yyyyMMdd}.log";

            JsonElement files = await GetJsonAsync("api/logging/files");
            // All names are expected in descending order, so the agent's file for today comes
            // first and notes.txt is left out.
            Assert.Equal(new[] { today, "app-20200102.log", "app-20200101_001.log", "app-20200101.log" }, files.EnumerateArray().Select(f => f.GetString()));

            // The agent's own file: every line carries the fields the log viewer shows.
            JsonElement lines = await GetJsonAsync($"api/logging/files/{Path.GetFileNameWithoutExtension(today)}?index=0&count=1000");
            Assert.NotEmpty(lines.EnumerateArray());
            Assert.All(lines.EnumerateArray(), line =>
            {
                Assert.Contains(line.GetProperty("log4NetLevel").GetString(), new[] { "DEBUG", "INFO", "WARN", "ERROR", "FATAL" });
                Assert.False(string.IsNullOrEmpty(line.GetProperty("message").GetString()));
            });
            // A line from the host lifetime logger shows that the agent writes its own startup
            // output to this file.
            Assert.Contains(lines.EnumerateArray(), line => line.GetProperty("sourceContext").GetString() == "Microsoft.Hosting.Lifetime");
        }

        [Theory]
        [InlineData(1, 2, new[] { 1, 2 })]
        [InlineData(-1, 3, new[] { 0, 1 })]
        public async Task LogLinesAreReadByIndexAndCount(int index, int count, int[] expected)
        {
            JsonElement lines = await GetJsonAsync($"api/logging/files/app-20200101.log?index={index}&count={count}");

            Assert.Equal(expected, lines.EnumerateArray().Select(l => l.GetProperty("index").GetInt32()));
            Assert.Equal(expected.Select(i => $"line {i}"), lines.EnumerateArray().Select(l => l.GetProperty("message").GetString()));
        }

        [Theory]
        [InlineData(2, 3, 4)]
        [InlineData(10, 0, 4)]
        public async Task LastPageIndexPair(int linesPerPage, int key, int value)
        {
            // With five lines, the last page is the final linesPerPage lines. Two per page gives
            // key 3 and value 4, while ten per page is more than the file holds and gives 0 to 4.
            JsonElement pair = await GetJsonAsync($"api/logging/files/lastIndexPair/app-20200101?linesPerPage={linesPerPage}");

            Assert.Equal(key, pair.GetProperty("key").GetInt32());
            Assert.Equal(value, pair.GetProperty("value").GetInt32());
        }
    }
}
