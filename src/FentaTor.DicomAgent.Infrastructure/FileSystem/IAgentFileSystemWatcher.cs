using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using System;

namespace FentaTor.DicomAgent.Infrastructure.FileSystem
{
    /// <summary>
    /// Defines a watcher that monitors additions to a local file system directory.
    /// </summary>
    public interface IAgentFileSystemWatcher : IDisposable
    {
        /// <summary>
        /// Gets whether the file system is watching the target directory.
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// The target directory the watcher is watching.
        /// </summary>
        string TargetDirectory { get; set; }


        /// <summary>
        /// Gets or sets the maximum number of files that the watcher will collect in a batch before raising the batch ready event and starting a new batch.
        /// </summary>
        int BatchCapacity { get; set; }

        /// <summary>
        /// Gets or sets the time in milliseconds the watcher should wait after monitoring last detected a new file before raising the batch ready event.
        /// </summary>
        int IdleTimeMilliseconds { get; set; }

        /// <summary>
        /// Gets or sets the amount of time in milliseconds to wait between polls of the incoming dicom queue for new files to add to the current batch.
        /// </summary>
        int IncomingQueuePollTimeMs { get; set; }

        /// <summary>
        /// Gets the number of batches the watcher has dispatched since starting monitoring.
        /// </summary>
        uint BatchesDispatched { get; }

        /// <summary>
        /// Occurs when the file watcher detects a new file.
        /// </summary>
        event EventHandler<BatchReadyEventArgs> BatchReady;

        /// <summary>
        /// Gets a current partial batch. The current batch will also be raised in the BatchReady event.
        /// </summary>
        /// <returns>The current batch.</returns>
        string[] GetCurrentBatch();

        /// <summary>
        /// Start monitoring the directory.
        /// </summary>
        void Start();

        /// <summary>
        /// Stop monitoring the directory.
        /// </summary>
        void Stop();
    }
}
