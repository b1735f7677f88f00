// Stand-in for the FentaTor .NET SDK: the processing statuses of a set of uploads, and whether waiting for them timed out.
using System.Collections.Generic;

namespace FentaTor.Upload
{
    public class UploadProcessingResults
    {
        public IList<UploadProcessingResult> Results { get; set; }

        public bool WereRetryDelaysExhausted { get; set; }

        public int TotalRetryDelayInMsec { get; set; }
    }
}
