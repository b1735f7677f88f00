/*
 * Creates the agent's remote API wrapper through its factory, using an empty configuration and the
 * shared server fixture. The tests check that a wrong client secret is reported as invalid
 * credentials. They also check that an unknown workspace name fails lookup while the fixture's own
 * workspace is still listed.
 */
using System.Threading.Tasks;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Extensions;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using FentaTor.Exceptions;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    /// <summary>
    /// The agent's FentaTor API wrapper against the stand-in server.
    /// </summary>
    public class FentaTorApiWrapperTests : IClassFixture<FentaTorServerFixture>
    {
        private readonly FentaTorServerFixture _server;

        public FentaTorApiWrapperTests(FentaTorServerFixture server)
        {
            _server = server;
        }

        private IFentaTorApiWrapper CreateWrapper(string clientSecret)
        {
            // The configuration is empty, so the factory gets only the base URL, client id and the
            // secret passed in.
            return new FentaTorApiWrapperFactory(new ConfigurationBuilder().Build()).Create(_server.BaseUrl, _server.ClientId, clientSecret);
        }

        [Fact]
        public async Task WrongCredentialsAreInvalid()
        {
            var exception = await Assert.ThrowsAsync<ScpServiceException>(() => CreateWrapper("wrong-secret").ValidateCredentialsAsync());

            Assert.Equal(ScpServiceExceptionCode.RemoteServerCredentialsInvalid, exception.ExceptionCode);
        }

        [Fact]
        public async Task UnknownWorkspaceIsNotResolved()
        {
            var wrapper = CreateWrapper(_server.ClientSecret);

            Assert.Contains(await wrapper.QueryWorkspacesAsync(), w => w.Id == _server.WorkspaceId && w.Name == _server.WorkspaceName);
            // Listing first shows the credentials work, so the lookup exception comes from the
            // unknown name and not from authentication.
            await Assert.ThrowsAsync<FentaTorWorkspaceLookupException>(() => wrapper.ResolveWorkspaceItemAsync("no-such-workspace"));
        }
    }
}
