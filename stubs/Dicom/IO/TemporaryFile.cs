// Stand-in for fo-dicom 4: temporary files (Dicom.IO).
// new TemporaryFile() creates a new empty file with a unique name in StoragePath; it is an
// IFileReference whose IsTempFile is true, so DicomFile.Open(temporaryFile) reads it back. It is
// deleted by CloseDicomDataset (TemporaryFileRemover.Delete), or at the latest once nothing refers
// to it any more.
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

        ~TemporaryFile() => TemporaryFileRemover.Delete(this);

        public override bool IsTempFile => true;

        private static string CreateFile()
        {
            string path = Path.Combine(StoragePath, Path.GetRandomFileName());
            new FileStream(path, FileMode.CreateNew).Dispose();
            return path;
        }
    }
}
