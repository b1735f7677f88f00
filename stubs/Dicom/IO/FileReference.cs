// Stand-in for fo-dicom 4: file references (Dicom.IO).
using System.IO;

namespace Dicom.IO
{
    public interface IFileReference
    {
        /// <summary>The full path of the file.</summary>
        string Name { get; }

        /// <summary>True for a file under TemporaryFile.StoragePath that may be deleted when done with.</summary>
        bool IsTempFile { get; }

        void Delete();
    }

    public class FileReference : IFileReference
    {
        public FileReference(string fileName)
        {
            Name = fileName ?? throw new System.ArgumentNullException(nameof(fileName));
        }

        public string Name { get; }

        public virtual bool IsTempFile => false;

        public void Delete() => File.Delete(Name);

        public override string ToString() => Name;
    }

    public static class TemporaryFileRemover
    {
        /// <summary>Deletes the file if it is still there; a file that cannot be deleted is left.</summary>
        public static void Delete(IFileReference file)
        {
            try
            {
                file.Delete();
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        }
    }
}
