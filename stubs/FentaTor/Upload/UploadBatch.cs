// Stand-in for the FentaTor .NET SDK: a series of uploads processed into one workspace.
using System.Collections.Generic;

namespace FentaTor.Upload
{
    public class UploadBatch
    {
        public UploadBatch(string workspaceId, IList<UploadProcessingResult> results)
        {
        }
    }
}
