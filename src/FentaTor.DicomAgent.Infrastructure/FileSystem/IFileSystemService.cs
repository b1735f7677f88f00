using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.FileSystem.Models;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.FileSystem
{
    /// <summary>
    /// Defines services related to accessing and manipulating the file system.
    /// </summary>
    public interface IFileSystemService
    {
        /// <summary>
        /// Returns a normalized, trimmed string representing the provided path.
        /// </summary>
        /// <param name="path">The path.</param>
        string GetExpandedAndTrimmedDirectoryPath(string path);

        /// <summary>
        /// Gets all files and contents of subdirectories in the provided root path.
        /// </summary>
        /// <param name="fullPath">The root path to get all directories, subdirectories, and files.</param>
        /// <returns>A filesystem info containing a normalized full path and set of filesystem info entries index by filesystem path.</returns>
        Task<IEnumerable<FentaTor.DicomAgent.Infrastructure.FileSystem.Models.FileSystemInfo>> GetFiles(string fullPath);

        /// <summary>
        /// Determines whether a subdirectory is contained within the provided parent path.
        /// </summary>
        /// <param name="subdirectory">The potential subdirectory.</param>
        /// <param name="parentDirectory">The parent directory.</param>
        bool IsSubdirectory(string subdirectory, string parentDirectory);

        /// <summary>
        /// Validates that a file or folder path is within a provided directory path.
        /// </summary>
        /// <param name="isDirectory">Whether the path provided is a directory.</param>
        /// <param name="pathDescription">A description of the path, used when provided a value when throwing an exception if the test fails.</param>
        /// <param name="path">The path to check is contained within the parent path.</param>
        /// <param name="parentPath">The parent directory.</param>
        /// <param name="exceptionCode">The exception code to use when an exception is thrown because the test failed.</param>
        /// <exception cref="ScpServiceException">When the test fails.</exception>
        /// <remarks>
        /// DirectoryPaths must end in a directory separator (e.g., "C:\Dicom\", "C:\Dicom\Rx\P464E60D4\"), otherwise they will be treated as files. This is important when checking that either is contained in another path, e.g.:
        /// 
        /// paths = { 
        ///     "C:\foo"   // not understood to be directory, treated as file
        ///     "C:\dicom" // not understood to be directory, treated as file
        ///     }
        ///     
        /// path1 = "C:\foo\c."   // also actually a directory, not a file, but treated as file here
        /// path2 = "C:\dicom\foo"
        /// paths.Contains(path1) (false)
        /// paths.Contains(path2) (true - BAD! path2 is not a file, path not found!)
        /// 
        /// compared to: 
        /// 
        /// paths = { 
        ///     "C:\foo\"   // directory
        ///     "C:\dicom\" } // directory with trailing slash
        ///     
        /// path1 = "C:\foo\c." = ""   // also actually a directory, not a file, but treated as file here
        /// path2 = "C:\dicom\foo"
        /// paths.Contains(path1) (true - good! path1 is a directory)
        /// paths.Contains(path2) (true - good! path2 is a file)
        /// </remarks>
        void ValidatePathIsContainedWithinDirectory(bool isDirectory, string pathDescription, string path, string parentPath, ScpServiceExceptionCode exceptionCode);
    }
}
