/*
 * Sends each call to the FentaTor REST API as a path under the base address, through SendAsync,
 * with the shared Basic header and the HttpClient the wrapper was given, and reads the JSON
 * answer. SendAsync turns a request that fails with HttpRequestException or TaskCanceledException
 * into ScpServiceException. EnsureSuccessAsync does the same for a non-success status, but the two
 * status queries skip it and report the status in their result instead. An upload is a POST of the
 * file, after which GetUploadProcessingResultsAsync polls the status of the uploads until they
 * settle. Each workspace lookup reads the full workspace list and picks one by id.
 */
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Common.Models;
using FentaTor.DicomAgent.Infrastructure.RemoteServer.Models;
using FentaTor.Exceptions;
using FentaTor.Upload;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.RemoteServer
{
    /// <summary>
    /// Talks to the FentaTor REST API with Basic authentication (client id and secret). When no
    /// HTTP answer comes back at all, every call throws <see cref="ScpServiceException"/> with
    /// <see cref="ScpServiceExceptionCode.HttpClientFailure"/>, the failure the health check
    /// reconnects on.
    /// </summary>
    public class FentaTorApiWrapper : IFentaTorApiWrapper
    {
        /// <summary>
        /// Statuses after which an upload is no longer processed.
        /// </summary>
        private static readonly string[] _settledStatuses = { "completed", "pending", "failed" };

        private readonly HttpClient _httpClient;
        private readonly Uri _baseUri;
        private readonly AuthenticationHeaderValue _authorization;
        /// <summary>
        /// GetUploadProcessingResultsAsync flattens these in order; an empty list means the
        /// processing status is queried only once.
        /// </summary>
        private readonly IList<RetryDelaysSettings> _uploadProcessingRetryDelays;

        public FentaTorApiWrapper(HttpClient httpClient, string baseUrl, string clientId, string clientSecret, IList<RetryDelaysSettings> uploadProcessingRetryDelays)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // Keeps exactly one trailing slash so relative paths are appended: a base ending in
            // "/fentator" becomes "/fentator/", and "api/workspaces" then resolves to
            // "/fentator/api/workspaces" instead of replacing the last segment.
            _baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
            // Built once from "clientId:clientSecret" in UTF-8 and put on every request by
            // SendAsync.
            _authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId}:{clientSecret}")));
            _uploadProcessingRetryDelays = uploadProcessingRetryDelays ?? throw new ArgumentNullException(nameof(uploadProcessingRetryDelays));
        }

        public async Task<FentaTorCredentialsStatus> GetCredentialsStatusAsync()
        {
            // There is no EnsureSuccessAsync here: every status answer, a 401 included, comes back
            // as IsValid false, and only a request that gets no answer throws.
            using var response = await SendAsync(HttpMethod.Get, "api/credentials");
            if (response.IsSuccessStatusCode)
            {
                return new FentaTorCredentialsStatus { IsValid = true };
            }
            var message = await response.Content.ReadAsStringAsync();
            return new FentaTorCredentialsStatus
            {
                IsValid = false,
                ErrorCode = response.StatusCode.ToString(),
                ErrorMessage = message,
                Exception = new HttpRequestException(message, null, response.StatusCode),
            };
        }

        public async Task<FentaTorDomainStatus> GetDomainStatusAsync()
        {
            // ErrorMessage joins the status name and the body, as in "Forbidden: <body>", and
            // stays null on success.
            using var response = await SendAsync(HttpMethod.Get, "api/domain/status");
            return new FentaTorDomainStatus
            {
                IsOk = response.IsSuccessStatusCode,
                ErrorMessage = response.IsSuccessStatusCode ? null : $"{response.StatusCode}: {await response.Content.ReadAsStringAsync()}",
            };
        }

        public async Task<IList<UploadResult>> UploadDicomAsync(WorkspaceItem workspaceItem, string path)
        {
            // The file stream belongs to the request content, and SendAsync disposes it together
            // with the request once the answer has been read.
            using var response = await SendAsync(HttpMethod.Post, $"api/workspaces/{Uri.EscapeDataString(workspaceItem.Id)}/uploads", new StreamContent(File.OpenRead(path)));
            await EnsureSuccessAsync(response);
            // The single result in the answer is returned as a one-item list.
            return new List<UploadResult> { await response.Content.ReadFromJsonAsync<UploadResult>() };
        }

        /// <summary>
        /// Queries until every upload has a settled status, waiting between queries for the
        /// configured delays (each Milliseconds, Count times, in order); when they run out, the
        /// last answer is returned with WereRetryDelaysExhausted set.
        /// </summary>
        public async Task<UploadProcessingResults> GetUploadProcessingResultsAsync(WorkspaceItem workspaceItem, IList<UploadResult> uploadResults)
        {
            // Flattens the settings into single waits: {Count 2, Milliseconds 500} then {Count 1,
            // Milliseconds 2000} give 500, 500, 2000, so at most four queries and 3000 ms of
            // waiting.
            using var delays = _uploadProcessingRetryDelays.SelectMany(d => Enumerable.Repeat(d.Milliseconds, d.Count)).GetEnumerator();
            var totalDelay = 0;
            while (true)
            {
                using var response = await SendAsync(HttpMethod.Post, $"api/workspaces/{Uri.EscapeDataString(workspaceItem.Id)}/uploads/status", JsonContent.Create(uploadResults.Select(r => r.Id)));
                await EnsureSuccessAsync(response);
                var results = await response.Content.ReadFromJsonAsync<List<UploadProcessingResult>>();
                // Statuses must match exactly, case included. An empty result list counts as
                // settled, so the loop ends after one query.
                var isSettled = results.All(r => _settledStatuses.Contains(r.Status));
                // Settledness is tested first, so no delay is used up once every upload has
                // settled.
                if (isSettled || !delays.MoveNext())
                {
                    return new UploadProcessingResults { Results = results, WereRetryDelaysExhausted = !isSettled, TotalRetryDelayInMsec = totalDelay };
                }
                await Task.Delay(delays.Current);
                // Only waits that actually happened are added, so TotalRetryDelayInMsec is 0 when
                // the first answer is already settled.
                totalDelay += delays.Current;
            }
        }

        public UploadBatch GetUploadBatch(string workspaceId, IList<UploadProcessingResult> uploadProcessingResults)
        {
            return new UploadBatch(workspaceId, uploadProcessingResults);
        }

        public async Task<FentaTorWorkspaceItem> ResolveWorkspaceAsync(string workspaceId)
        {
            // Downloads the whole workspace list and compares ids with case-sensitive string
            // equality; when none matches, it throws FentaTorWorkspaceLookupException.
            return (await QueryWorkspacesAsync()).FirstOrDefault(w => w.Id == workspaceId)
                ?? throw new FentaTorWorkspaceLookupException($"The workspace '{workspaceId}' was not found.");
        }

        public async Task<WorkspaceItem> ResolveWorkspaceItemAsync(string workspaceId)
        {
            var workspace = await ResolveWorkspaceAsync(workspaceId);
            return new WorkspaceItem { Id = workspace.Id, Name = workspace.Name };
        }

        public async Task<IEnumerable<FentaTorWorkspaceItem>> QueryWorkspacesAsync()
        {
            using var response = await SendAsync(HttpMethod.Get, "api/workspaces");
            await EnsureSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<List<FentaTorWorkspaceItem>>();
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content = null)
        {
            using var request = new HttpRequestMessage(method, new Uri(_baseUri, path)) { Content = content };
            // The header goes on each request rather than on the client's default headers, so
            // wrappers that share one HttpClient each send their own credentials.
            request.Headers.Authorization = _authorization;
            try
            {
                // An HttpClient timeout surfaces as TaskCanceledException, so it is caught here
                // along with connection failures.
                return await _httpClient.SendAsync(request);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                throw new ScpServiceException(ScpServiceExceptionCode.HttpClientFailure, $"Unable to reach FentaTor at {_baseUri}. Error: {ex.Message}", ex);
            }
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // A 401 maps to RemoteServerCredentialsInvalid. Every other non-success status,
                // whether 404 or 500, maps to RemoteServerRespondedWithError, with the body in the
                // message.
                var code = response.StatusCode == HttpStatusCode.Unauthorized ? ScpServiceExceptionCode.RemoteServerCredentialsInvalid : ScpServiceExceptionCode.RemoteServerRespondedWithError;
                throw new ScpServiceException(code, $"FentaTor answered {(int)response.StatusCode} ({response.StatusCode}). Error: {await response.Content.ReadAsStringAsync()}");
            }
        }
    }
}
