// Stand-in for fo-dicom 4: temporary files (Dicom.IO).
// new TemporaryFile() creates a new empty file with a unique name in StoragePath; it is an
// IFileReference whose IsTempFile is true, so DicomFile.Open(temporaryFile) reads it back and
// CloseDicomDataset (TemporaryFileRemover.Delete) removes it when done.
using System.IO;

namespace Dicom.IO
{
    public sealed class TemporaryFile : FileReference
    {
        private static string _storagePath = Path.GetTempPath();

        public TemporaryFile() : base(CreateFile())
        {
        }

        /// <summary>The folder of temporary files (the system temp folder by default); it is created when set.</summary>
        public static string StoragePath
        {
            get => _storagePath;
            set
            {
                Directory.CreateDirectory(value);
                _storagePath = value;
            }
        }

        public override bool IsTempFile => true;

        private static string CreateFile()
        {
            while (true)
            {
                string path = Path.Combine(StoragePath, Path.GetRandomFileName());
                try
                {
                    new FileStream(path, FileMode.CreateNew).Dispose();
                    return path;
                }
                catch (IOException) when (File.Exists(path))
                {
                }
            }
        }
    }
}
