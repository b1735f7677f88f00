using System;

namespace FentaTor.DicomAgent.Infrastructure.RemoteServer.Models
{
    /// <summary>
    /// ErrorCode is the HttpStatusCode name of a failed answer, e.g. "Unauthorized".
    /// </summary>
    public class FentaTorCredentialsStatus
    {
        public bool IsValid { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public Exception Exception { get; set; }
    }
}
