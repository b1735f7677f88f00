/*
 * Data record for one directory entry: parent path, name, directory flag.
 */
namespace FentaTor.DicomAgent.Infrastructure.FileSystem.Models
{
    public class FileSystemInfo
    {
        public string Path { get; set; }
        public bool? IsDir { get; set; }
        public string Name { get; set; }
    }
}
