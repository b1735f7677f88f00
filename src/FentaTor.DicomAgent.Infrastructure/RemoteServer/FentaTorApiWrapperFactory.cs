using FentaTor.DicomAgent.Infrastructure.Common.Models;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Net.Http;

namespace FentaTor.DicomAgent.Infrastructure.RemoteServer
{
    public class FentaTorApiWrapperFactory : IFentaTorApiWrapperFactory
    {
        /// <summary>
        /// One client for every wrapper, so the frequent health checks reuse connections.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        private readonly IList<RetryDelaysSettings> _uploadProcessingRetryDelays;

        /// <summary>
        /// Reads the list "UploadProcessingRetryDelays" of { Count, Milliseconds }; without it,
        /// processing results are queried once.
        /// </summary>
        public FentaTorApiWrapperFactory(IConfiguration configuration)
        {
            _uploadProcessingRetryDelays = configuration.GetSection("UploadProcessingRetryDelays").Get<List<RetryDelaysSettings>>() ?? new List<RetryDelaysSettings>();
        }

        public IFentaTorApiWrapper Create(string baseUrl, string clientId, string clientSecret)
        {
            return new FentaTorApiWrapper(_httpClient, baseUrl, clientId, clientSecret, _uploadProcessingRetryDelays);
        }
    }
}
