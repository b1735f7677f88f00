/*
 * Sends create, get, list, start, stop, update, delete, credential and workspace commands through
 * the agent fixture's mediator, and checks the Dto or the Error code in each ResponseInfo. The
 * lifecycle test shows the order the handlers require: update and delete are refused while a
 * service runs and succeed once it is stopped. Credential and workspace checks run twice, once
 * from a credentials file and once from a stored service, and the two results must agree. A theory
 * then creates one valid service per case, plus a second that clashes with it or breaks one rule,
 * and expects the matching error code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.RemoteServer.Models;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    /// <summary>
    /// Jobs 3 to 9 through MediatR as the Web host wires it, then the validator's rules.
    /// </summary>
    public class ScpCommandTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture _agent;

        public ScpCommandTests(AgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// Creation must return no error, and the Dto is then the stored service with its assigned
        /// id.
        /// </summary>
        private async Task<ScpServiceDto> CreateAsync(ScpServiceDto dto)
        {
            ResponseInfo response = await _agent.SendAsync(new CreateScpCommand { ScpServiceDto = dto });
            Assert.Null(response.Error);
            return (ScpServiceDto)response.Dto;
        }

        [Fact]
        public async Task Created_service_is_stopped_and_can_be_got_and_listed()
        {
            ScpServiceDto created = await CreateAsync(_agent.NewServiceDto("created"));

            var got = (ScpServiceDto)(await _agent.SendAsync(new GetScpCommand { Id = Guid.Parse(created.Id) })).Dto;
            var all = (IEnumerable<ScpServiceDto>)(await _agent.SendAsync(new GetAllScpCommand())).Dto;
            // A random id matches no stored service, so the response carries ScpStateNotFound
            // instead of a Dto.
            ResponseInfo missing = await _agent.SendAsync(new GetScpCommand { Id = Guid.NewGuid() });

            Assert.Equal("created", got.Name);
            // A new service starts out Stopped, and the DTO reports its status as text.
            Assert.Equal("Stopped", got.Status);
            Assert.Contains(all, s => s.Id == created.Id);
            Assert.Equal(ScpServiceExceptionCode.ScpStateNotFound, missing.Error.ErrorCode);
        }

        [Fact]
        public async Task Running_service_answers_on_its_port_and_refuses_update_and_delete_until_stopped()
        {
            ScpServiceDto dto = _agent.NewServiceDto("lifecycle");
            Guid id = Guid.Parse((await CreateAsync(dto)).Id);

            Assert.Null((await _agent.SendAsync(new StartScpCommand { Id = id })).Error);
            // PortAnswers shows the service is actually listening on its port, not just marked as
            // started.
            Assert.True(AgentFixture.PortAnswers(dto.Port));
            dto.Name = "renamed";
            // The same DTO is sent again with a new name. While the service runs, the update is
            // refused with NotAllowedOp and the delete with ScpStillRunning.
            Assert.Equal(ScpServiceExceptionCode.NotAllowedOp, (await _agent.SendAsync(new UpdateScpCommand { Id = id, ScpServiceDto = dto })).Error.ErrorCode);
            Assert.Equal(ScpServiceExceptionCode.ScpStillRunning, (await _agent.SendAsync(new DeleteScpCommand { Id = id })).Error.ErrorCode);

            Assert.Null((await _agent.SendAsync(new StopScpCommand { Id = id })).Error);
            Assert.False(AgentFixture.PortAnswers(dto.Port));
            // Once the service is stopped, the same update is accepted and returns the renamed
            // service.
            ResponseInfo updated = await _agent.SendAsync(new UpdateScpCommand { Id = id, ScpServiceDto = dto });
            Assert.Equal("renamed", ((ScpServiceDto)updated.Dto).Name);
            Assert.Null((await _agent.SendAsync(new DeleteScpCommand { Id = id })).Error);
            // Getting the deleted id confirms that the service is gone.
            Assert.Equal(ScpServiceExceptionCode.ScpStateNotFound, (await _agent.SendAsync(new GetScpCommand { Id = id })).Error.ErrorCode);
        }

        [Fact]
        public async Task Credentials_and_workspaces_are_checked_from_a_file_and_from_a_stored_service()
        {
            Guid id = Guid.Parse((await CreateAsync(_agent.NewServiceDto("stored"))).Id);
            string baseUrl = _agent.FentaTor.BaseUrl;

            // Each command takes either a credentials file path or a stored service id; here both
            // lead to the same credentials.
            var fromFile = (FentaTorCredentialsStatus)(await _agent.SendAsync(new ValidateCredentialsCommand { BaseUrl = baseUrl, CredentialsFilePath = _agent.CredentialsFilePath })).Dto;
            var fromService = (FentaTorCredentialsStatus)(await _agent.SendAsync(new ValidateCredentialsCommand { BaseUrl = baseUrl, ScpServiceId = id })).Dto;
            var workspacesFromFile = (IEnumerable<FentaTorWorkspaceItem>)(await _agent.SendAsync(new GetAllWorkspacesCommand { BaseUrl = baseUrl, CredentialsFilePath = _agent.CredentialsFilePath })).Dto;
            var workspacesFromService = (IEnumerable<FentaTorWorkspaceItem>)(await _agent.SendAsync(new GetAllWorkspacesCommand { BaseUrl = baseUrl, ScpServiceId = id })).Dto;

            Assert.True(fromFile.IsValid);
            Assert.True(fromService.IsValid);
            Assert.Contains(workspacesFromFile, w => w.Id == _agent.FentaTor.WorkspaceId);
            // Both sources must list the same workspace ids in the same order.
            Assert.Equal(workspacesFromFile.Select(w => w.Id), workspacesFromService.Select(w => w.Id));
        }

        /// <summary>
        /// Each case pairs a fault name, handled by the switch below, with the error code expected
        /// for it.
        /// </summary>
        public static IEnumerable<object[]> InvalidConfigurations()
        {
            yield return new object[] { "name", ScpServiceExceptionCode.ServiceNameConflict };
            yield return new object[] { "aeTitle", ScpServiceExceptionCode.AeTitleConflict };
            yield return new object[] { "port", ScpServiceExceptionCode.PortConflict };
            yield return new object[] { "watched", ScpServiceExceptionCode.WatchedFolderPathConflict };
            yield return new object[] { "outsideRoot", ScpServiceExceptionCode.WatchedFolderPathInvalidOrMissing };
            yield return new object[] { "noSource", ScpServiceExceptionCode.NoSourcesEnabled };
            yield return new object[] { "badAeTitle", ScpServiceExceptionCode.AeTitleInvalidOrMissing };
            yield return new object[] { "badPort", ScpServiceExceptionCode.PortInvalidOrMissing };
        }

        [Theory]
        [MemberData(nameof(InvalidConfigurations))]
        public async Task Invalid_configuration_is_refused_with_its_code(string fault, ScpServiceExceptionCode expected)
        {
            // An eight-character random suffix keeps names and folders unique across theory cases
            // that share one fixture.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            string watched = Directory.CreateDirectory(Path.Combine(_agent.RootFolder("Watched"), suffix)).FullName;
            ScpServiceDto existing = _agent.NewServiceDto("a" + suffix);
            existing.EnableFolderWatching = true;
            existing.WatchedFolderPath = watched;
            // The existing service watches a real folder, so clashes on name, AE title, port and
            // watched path can all be set up against it.
            await CreateAsync(existing);

            ScpServiceDto dto = _agent.NewServiceDto("b" + suffix);
            switch (fault)
            {
                case "name": dto.Name = existing.Name; break;
                case "aeTitle": dto.AeTitle = existing.AeTitle; break;
                case "port": dto.Port = existing.Port; break;
                // Reusing the existing service's watched folder should give a conflict.
                case "watched": dto.EnableFolderWatching = true; dto.WatchedFolderPath = watched; break;
                // The system temp path serves as a watched folder outside the agent's Watched
                // root.
                case "outsideRoot": dto.EnableFolderWatching = true; dto.WatchedFolderPath = Path.GetTempPath(); break;
                // Only network input is turned off here; the expected code shows that no other
                // source is left enabled.
                case "noSource": dto.EnableTcpIp = false; break;
                // A backslash in the AE title should make it invalid.
                case "badAeTitle": dto.AeTitle = "A\\B"; break;
                // 70000 is above 65535, the largest TCP port.
                case "badPort": dto.Port = 70000; break;
            }
            ResponseInfo response = await _agent.SendAsync(new CreateScpCommand { ScpServiceDto = dto });

            // Only the error code is compared, not the message.
            Assert.Equal(expected, response.Error.ErrorCode);
        }
    }
}
