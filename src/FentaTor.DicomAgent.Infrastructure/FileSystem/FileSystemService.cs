/*
 * Validates and lists directory paths. Configured paths are expanded and trimmed, and containment
 * is decided from a path's relative path to its parent. ValidatePathIsContainedWithinDirectory
 * combines existence, type and containment checks into ScpServiceException errors that carry the
 * caller's code. GetFiles checks its argument, then lists one directory level on a worker thread,
 * with directories sorted ahead of files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.FileSystem.Models;

namespace FentaTor.DicomAgent.Infrastructure.FileSystem
{
    public class FileSystemService : IFileSystemService
    {
        public string GetExpandedAndTrimmedDirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("The path must be specified.");
            }
            // Variables are expanded before trimming, so trailing separators that come from a
            // variable's value are removed too; for example "C:\data\in\" becomes "C:\data\in".
            return Environment.ExpandEnvironmentVariables(path).TrimEnd('\\').TrimEnd('/');
        }

        public async Task<IEnumerable<Models.FileSystemInfo>> GetFiles(string fullPath)
        {
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }

            if (fullPath.Length == 0)
            {
                throw new ArgumentException("The directory must be specified.");
            }

            // Checked before directory existence so a path naming a file gets its own message
            // rather than the not-found one.
            if (File.Exists(fullPath))
            {
                throw new ArgumentException("Only directory paths are allowed.");
            }

            if (!Directory.Exists(fullPath))
            {
                throw new ArgumentException($"The system cannot find the specified directory '{fullPath}'.");
            }

            // The checks above run first, and because the method is async their exceptions reach
            // the caller through the returned task.
            return await Task.Run(() =>
            {
                return GetFileSystemInfos(fullPath);
            });
        }

        public bool IsSubdirectory(string subdirectory, string parentDirectory)
        {
            // Parent "/data" with "/data/in/x" gives "in/x" (true), with "/other" gives "../other"
            // (false), and the parent itself gives "." (true); a rooted result, as across drives,
            // also counts as outside.
            var relativePath = Path.GetRelativePath(parentDirectory, subdirectory);
            if (!relativePath.StartsWith("../") && !relativePath.StartsWith("..\\") && !relativePath.Equals("..") && !Path.IsPathRooted(relativePath))
            {
                return true;
            }
            return false;
        }

        public void ValidatePathIsContainedWithinDirectory(bool isDirectory, string pathDescription, string path, string parentPath, ScpServiceExceptionCode exceptionCode)
        {
            // The leading space lets messages read "The X file path" with a description and "The
            // file path" without one.
            pathDescription = string.IsNullOrWhiteSpace(pathDescription) ? string.Empty : " " + pathDescription;
            var type = isDirectory ? "directory" : "file";
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ScpServiceException(exceptionCode, $"The{pathDescription} {type} path is required.");
            }
            if (isDirectory)
            {
                if (System.IO.File.Exists(path))
                {
                    throw new ScpServiceException(exceptionCode, $"The{pathDescription} directory path \"{path}\" is to an existing file.");
                }
                if (!System.IO.Directory.Exists(path))
                {
                    throw new ScpServiceException(exceptionCode, $"The{pathDescription} directory path \"{path}\" does not exist.");
                }
            }
            else
            {
                if (System.IO.Directory.Exists(path))
                {
                    throw new ScpServiceException(exceptionCode, $"The{pathDescription} file path \"{path}\" is to an existing directory.");
                }
                if (!System.IO.File.Exists(path))
                {
                    throw new ScpServiceException(exceptionCode, $"The{pathDescription} file path \"{path}\" does not exist.");
                }
            }
            // Runs only after the existence and type checks pass, so each failure reports the
            // first rule broken.
            if (!IsSubdirectory(path, parentPath))
            {
                throw new ScpServiceException(exceptionCode, $"The{pathDescription} {type} path \"{path}\" must be contained within \"{parentPath}\".");
            }
        }

        /// <summary>
        /// Lists only the immediate entries. The final sort orders by name, then again descending
        /// by IsDir; because LINQ ordering is stable, directories come first and each group keeps
        /// its name order.
        /// </summary>
        private static IEnumerable<Models.FileSystemInfo> GetFileSystemInfos(string fullPath)
        {
            List<Models.FileSystemInfo> fileSystemInfos = new List<Models.FileSystemInfo>();
            DirectoryInfo dir = new DirectoryInfo(fullPath);
            foreach (System.IO.FileSystemInfo fileOrDir in dir.GetFileSystemInfos("*.*"))
            {
                // Path holds the entry's parent directory, not its full path.
                Models.FileSystemInfo fileSystemInfo = new Models.FileSystemInfo
                {
                    Path = GetParentNameFromPath(fileOrDir.FullName),
                    Name = fileOrDir.Name,
                    IsDir = (fileOrDir.Attributes & FileAttributes.Directory) != 0
                };
                fileSystemInfos.Add(fileSystemInfo);
            }
            // order by name for directories and files 
            return fileSystemInfos.OrderBy(x => x.Name).OrderByDescending(x => x.IsDir);
        }

        /// <summary>
        /// Retrieve parent folder name from full file or folder path
        /// </summary>
        private static string GetParentNameFromPath(string fullPath)
        {
            // Cuts at the last platform separator: "/data/in/a.dcm" yields "/data/in".
            var lastSeparatorIndex = fullPath.LastIndexOf(Path.DirectorySeparatorChar);
            return fullPath.Substring(0, lastSeparatorIndex);
        }
    }
}
