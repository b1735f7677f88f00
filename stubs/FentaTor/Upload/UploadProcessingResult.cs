// Stand-in for the FentaTor .NET SDK: the processing status of one upload ("completed", "pending", "failed", or still processing).
namespace FentaTor.Upload
{
    public class UploadProcessingResult
    {
        public string Id { get; set; }

        public string Status { get; set; }
    }
}
