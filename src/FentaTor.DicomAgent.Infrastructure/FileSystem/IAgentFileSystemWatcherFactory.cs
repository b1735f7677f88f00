using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace FentaTor.DicomAgent.Infrastructure.FileSystem
{
    /// <summary>
    /// A factory that creates file system watcher instances watching a local directory for DICOM data.
    /// </summary>
    public interface IAgentFileSystemWatcherFactory
    {
        /// <summary>
        /// Create a file system watcher instance watching a local directory for DICOM data.
        /// </summary>
        /// <param name="targetDirectory">The directory the watcher should watch.</param>
        /// <param name="config">The configuration.</param>
        IAgentFileSystemWatcher Create(string targetDirectory, IConfiguration config,  ILoggerFactory loggerFactory);
    }
}
