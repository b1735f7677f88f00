using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Common;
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
            return new FentaTorApiWrapperFactory(new ConfigurationBuilder().Build()).Create(_server.BaseUrl, _server.ClientId, clientSecret);
        }

        [Fact]
        public async Task CredentialsFromTheFileAreValid()
        {
            var credentials = CredentialHelpers.Parse(_server.CredentialsFilePath);
            var wrapper = CreateWrapper(credentials.Secret);

            Assert.True((await wrapper.ValidateDomainStatusAsync()).IsOk);
            Assert.True((await wrapper.ValidateCredentialsAsync()).IsValid);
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
            await Assert.ThrowsAsync<FentaTorWorkspaceLookupException>(() => wrapper.ResolveWorkspaceItemAsync("no-such-workspace"));
        }

        [Fact]
        public async Task UploadedPart10FileIsCompleted()
        {
            var wrapper = CreateWrapper(_server.ClientSecret);
            var path = Path.Combine(_server.Folder, "upload.dcm");
            File.WriteAllBytes(path, new byte[128].Concat("DICM"u8.ToArray()).Concat(new byte[] { 2, 0, 0, 0 }).ToArray());

            var workspace = await wrapper.ResolveWorkspaceItemAsync(_server.WorkspaceId);
            var uploads = await wrapper.UploadDicomAsync(workspace, path);
            var processing = await wrapper.GetUploadProcessingResultsAsync(workspace, uploads);

            var result = Assert.Single(processing.Results);
            Assert.Equal(Assert.Single(uploads).Id, result.Id);
            Assert.Equal("completed", result.Status);
            Assert.False(processing.WereRetryDelaysExhausted);
        }

        [Fact]
        public async Task ServerDownIsAnHttpClientFailureUntilItIsBack()
        {
            var wrapper = CreateWrapper(_server.ClientSecret);
            await _server.StopAsync();
            try
            {
                var domainException = await Assert.ThrowsAsync<ScpServiceException>(() => wrapper.ValidateDomainStatusAsync());
                var credentialsException = await Assert.ThrowsAsync<ScpServiceException>(() => wrapper.ValidateCredentialsAsync());

                Assert.Equal(ScpServiceExceptionCode.HttpClientFailure, domainException.ExceptionCode);
                Assert.Equal(ScpServiceExceptionCode.HttpClientFailure, credentialsException.ExceptionCode);
            }
            finally
            {
                await _server.StartAsync();
            }
            Assert.True((await wrapper.ValidateCredentialsAsync()).IsValid);
        }
    }
}
