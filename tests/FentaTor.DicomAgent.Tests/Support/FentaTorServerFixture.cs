using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    /// <summary>
    /// The FentaTor stand-in server (stubs/FentaTorServer) in-process on a free loopback port, with
    /// two workspaces and a credentials file it accepts, all in a temporary folder. StopAsync and
    /// StartAsync take it down and bring it back on the same port.
    /// </summary>
    public class FentaTorServerFixture : IAsyncLifetime
    {
        private WebApplication _app;

        public FentaTorServerFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "FentaTorServer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            CredentialsFilePath = Path.Combine(Folder, "credentials.json");
            File.WriteAllText(CredentialsFilePath, $"{{\"id\":\"{ClientId}\",\"secret\":\"{ClientSecret}\"}}");
            BaseUrl = $"http://127.0.0.1:{AgentFixture.FreePort()}";
        }

        public string Folder { get; }

        public string BaseUrl { get; }

        public string ClientId => "test-client";

        public string ClientSecret => "test-secret";

        public string CredentialsFilePath { get; }

        public string WorkspaceId => "workspace-1";

        public string WorkspaceName => "Workspace One";

        /// <summary>
        /// Uploads are kept as StorageFolder/{workspace id}/{upload id}.dcm.
        /// </summary>
        public string StorageFolder => Path.Combine(Folder, "storage");

        public async Task StartAsync()
        {
            _app = FentaTorServer.Program.Build(new[]
            {
                "--urls", BaseUrl,
                "--Credentials", CredentialsFilePath,
                "--Workspaces", $"{WorkspaceId}={WorkspaceName};workspace-2=Workspace Two",
                "--Storage", StorageFolder,
            });
            await _app.StartAsync();
        }

        public async Task StopAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
        }

        public Task InitializeAsync() => StartAsync();

        public async Task DisposeAsync()
        {
            if (_app != null)
            {
                await StopAsync();
            }
            Directory.Delete(Folder, true);
        }
    }
}
