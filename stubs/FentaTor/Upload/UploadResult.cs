// Stand-in for the FentaTor .NET SDK: the answer to one uploaded file.
namespace FentaTor.Upload
{
    public class UploadResult
    {
        public string Id { get; set; }
    }
}
