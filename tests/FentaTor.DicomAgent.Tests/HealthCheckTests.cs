/*
 * Tests the SCP health check background service against an agent fixture whose settings shorten
 * its retry and check intervals. The helpers create a service through the create command, force
 * its stored status in a new scope, and poll in fresh scopes until the status and the port state
 * agree. One test calls the private check loop with a token that is already cancelled and expects
 * a service marked On to stay On. The other follows one service from Running through CrashRecovery
 * to On. It then goes to Error while the remote server is stopped, back to On, and to Off once the
 * server's credentials file stops matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Application.Scps.Jobs;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    /// <summary>
    /// Job 17: the health check restarts services left running, pauses and reconnects them while
    /// FentaTor is down, and switches them off when their credentials are refused.
    /// </summary>
    public class HealthCheckTests : IClassFixture<HealthCheckTests.Fixture>
    {
        public class Fixture : AgentFixture
        {
            public override IDictionary<string, string> Settings()
            {
                var settings = base.Settings();
                // No initial retries and short delays and intervals keep the restart and reconnect
                // cycles inside the tests' polling window.
                settings["ScpHealthCheck:InitialMaxRetry"] = "0";
                settings["ScpHealthCheck:InitialRetryDelay"] = "50";
                settings["ScpHealthCheck:HealthCheckInterval"] = "300";
                settings["ScpHealthCheck:ReconnectRetryDelay"] = "300";
                return settings;
            }
        }

        private readonly Fixture _agent;

        public HealthCheckTests(Fixture agent)
        {
            _agent = agent;
        }

        private async Task<ScpServiceStatus> StatusAsync(Guid id)
        {
            // Each read uses a new scope, so each poll gets its own repository instance.
            using var scope = _agent.Services.CreateScope();
            return (await scope.ServiceProvider.GetRequiredService<IScpServiceRepository>().GetAsync(id)).Status;
        }

        private async Task<Guid> CreateWithStatusAsync(ScpServiceDto dto, ScpServiceStatus status)
        {
            // The handler creates the service, and the wanted status is then written straight to
            // the repository and saved, so a test can start from a state such as Running or On.
            Guid id = Guid.Parse(((ScpServiceDto)(await _agent.SendAsync(new CreateScpCommand { ScpServiceDto = dto })).Dto).Id);
            using var scope = _agent.Services.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<IScpServiceRepository>();
            (await repository.GetAsync(id)).Status = status;
            await repository.UnitOfWork.SaveEntitiesAsync();
            return id;
        }

        /// <summary>
        /// The status is saved before its started or stopped event runs, so the port follows it.
        /// </summary>
        private async Task WaitForStatusAsync(Guid id, ScpServiceStatus status, int port)
        {
            // A service should be listening only when its status is On; for every other status the
            // port is expected to be closed.
            bool answers = status == ScpServiceStatus.On;
            // Polls up to 200 times, 100 ms apart (about 20 seconds), until both the stored status
            // and the port state match.
            for (int i = 0; i < 200 && (await StatusAsync(id) != status || AgentFixture.PortAnswers(port) != answers); i++)
            {
                await Task.Delay(100);
            }
            // Compares the status and port state as one pair, so a failure shows both values.
            Assert.Equal((status, answers), (await StatusAsync(id), AgentFixture.PortAnswers(port)));
        }

        [Fact]
        public async Task Check_ended_by_shutdown_leaves_the_service_on()
        {
            // The other test leaves FentaTor refusing the agent's credentials.
            File.Copy(_agent.CredentialsFilePath, _agent.FentaTor.CredentialsFilePath, true);
            Guid id = await CreateWithStatusAsync(_agent.NewServiceDto("shutdown"), ScpServiceStatus.On);
            // A new instance is built from the fixture's services, so this test controls its
            // lifetime.
            var healthCheck = ActivatorUtilities.CreateInstance<ScpHealthCheckBackgroundService>(_agent.Services);

            MethodInfo doHealthChecks = typeof(ScpHealthCheckBackgroundService).GetMethod("DoHealthChecksAsync", BindingFlags.NonPublic | BindingFlags.Instance);
            // The check loop is private, so it is reached by reflection and given a token that is
            // already cancelled, as it would be at shutdown.
            await (Task)doHealthChecks.Invoke(healthCheck, new object[] { new CancellationToken(true) });
            // Gives any work the loop started time to finish before the status is read.
            await Task.Delay(1000);

            Assert.Equal(ScpServiceStatus.On, await StatusAsync(id));
        }

        [Fact]
        public async Task Service_left_running_is_restarted_paused_while_FentaTor_is_down_and_switched_off_when_refused()
        {
            ScpServiceDto dto = _agent.NewServiceDto("checked");
            Guid id = await CreateWithStatusAsync(dto, ScpServiceStatus.Running);
            await _agent.SendAsync(new StartAllScpServicesCommand());
            // Starting all services turns a service left Running into CrashRecovery, and the
            // health check is then expected to bring it back to On.
            Assert.Equal(ScpServiceStatus.CrashRecovery, await StatusAsync(id));

            var healthCheck = ActivatorUtilities.CreateInstance<ScpHealthCheckBackgroundService>(_agent.Services);
            await healthCheck.StartAsync(CancellationToken.None);
            try
            {
                await WaitForStatusAsync(id, ScpServiceStatus.On, dto.Port);

                // Stopping the remote server should drive the service to Error with its port
                // closed; starting the server again should bring the service back to On.
                await _agent.FentaTor.StopAsync();
                await WaitForStatusAsync(id, ScpServiceStatus.Error, dto.Port);
                await _agent.FentaTor.StartAsync();
                await WaitForStatusAsync(id, ScpServiceStatus.On, dto.Port);

                // Overwriting the server's credentials file with another id and secret makes the
                // server refuse the agent, which should switch the service Off. The other test
                // restores the file before it runs.
                File.WriteAllText(_agent.FentaTor.CredentialsFilePath, "{\"id\":\"other\",\"secret\":\"other\"}");
                await WaitForStatusAsync(id, ScpServiceStatus.Off, dto.Port);
            }
            finally
            {
                // Stopping here in finally keeps the background loop from running past the test
                // even when an assertion fails.
                await healthCheck.StopAsync(CancellationToken.None);
            }
        }
    }
}
