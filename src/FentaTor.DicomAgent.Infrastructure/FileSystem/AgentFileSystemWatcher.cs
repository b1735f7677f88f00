using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.FileSystem;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Timers;

namespace FentaTor.DicomAgent.Infrastructure.FileSystem
{ 
  /// <summary>
  /// Represents a file system watcher that will aggregate files added to a watched directory and optionally expire them
  /// </summary>
  public class AgentFileSystemWatcher: IAgentFileSystemWatcher, IDisposable
  {
    public bool IsEnabled => _isEnabled;
    public string TargetDirectory
    {
      get
      {
        return _targetDirectory.FullName;
      }
      set
      {
        if (string.IsNullOrWhiteSpace(value))
          throw new ScpServiceException(ScpServiceExceptionCode.AGENT_FSW_ERROR_INVALID_PATH, "File System Watcher Target path is required.");
        var info = new DirectoryInfo(value);
        // A path naming a file passes here and is rejected by the directory check below.
        if (!info.Exists && !new FileInfo(info.FullName).Exists)
          throw new ScpServiceException(ScpServiceExceptionCode.AGENT_FSW_ERROR_INVALID_PATH, $"File System Watcher Target path \"{info.FullName}\" does not exist.");
        if (!info.Attributes.HasFlag(FileAttributes.Directory))
          throw new ScpServiceException(ScpServiceExceptionCode.AGENT_FSW_ERROR_INVALID_PATH, $"File System Watcher Target path \"{info.FullName}\" is not a directory.");
        // A read-only directory is rejected.
        if (info.Attributes.HasFlag(FileAttributes.ReadOnly))
          throw new ScpServiceException(ScpServiceExceptionCode.AGENT_FSW_ERROR_INVALID_PATH, $"File System Watcher Target path \"{info.FullName}\" cannot be read-only.");
        _targetDirectory = info;
      }
    }
    public int BatchCapacity
    {
      get => _batchCapacity;
      set
      {
        _batchCapacity = (value < _minBatchCapacity) ? _minBatchCapacity : value;
        // Lowering the capacity to or below the current batch size dispatches it at once.
        if (_batch.Count >= _batchCapacity)
        {
          _idleTimer.Stop();
          DispatchBatch();
        }
      }
    }
    public int IdleTimeMilliseconds
    {
      get => _idleTimeMilliseconds;
      set
      {
        _idleTimeMilliseconds = (value < _minIdleMilliseconds) ? _minIdleMilliseconds : value;
        // Preserves the running state. A running countdown restarts from the new interval.
        bool wasEnabled = _idleTimer.Enabled;

        _idleTimer.Stop();
        _idleTimer.Interval = _idleTimeMilliseconds;

        if (wasEnabled)
          _idleTimer.Start();
      }
    }
    public int IncomingQueuePollTimeMs
    {
      get => _incomingQueuePollTimeMs;
      set
      {
        _incomingQueuePollTimeMs = (value < _minIncomingQueuePollTimeMs) ? _minIncomingQueuePollTimeMs : value;
        _incomingQueueCheckTimer.Interval = _incomingQueuePollTimeMs;
      }
    }
    /// <summary>
    /// Items enqueued from outside go through the same age, duplicate and lock checks.
    /// </summary>
    public ConcurrentQueue<QueueItem> IncomingQueue => _incomingQueue;
    public uint BatchesDispatched { get; private set; }
    public event EventHandler<BatchReadyEventArgs> BatchReady;

    public AgentFileSystemWatcher(string targetDirectory, IConfiguration config, ILoggerFactory loggerFactory)
    {
      _config = config ?? throw new ArgumentNullException(nameof(config));

      if (loggerFactory == null)
        throw new ArgumentNullException(nameof(loggerFactory));

      TargetDirectory = targetDirectory;

      // A missing or non-numeric setting falls back to 50.
      if (!int.TryParse(_config.GetSection("AgentFileSystemWatcher:BatchCapacity").Value, out _batchCapacity))
        _batchCapacity = _defaultBatchCapacity;

      _incomingQueue = new ConcurrentQueue<QueueItem>();
      _batch = new ConcurrentBag<string>();

      BatchesDispatched = 0;

      this._logger = loggerFactory.CreateLogger<AgentFileSystemWatcher>();

      if (!int.TryParse(_config.GetSection("AgentFileSystemWatcher:IdleTimeMilliseconds").Value, out _idleTimeMilliseconds))
        _idleTimeMilliseconds = _defaultIdleTimeMilliseconds;
      _idleTimer = new Timer(IdleTimeMilliseconds);
      _idleTimer.Elapsed += IdleTimer_Elapsed;
      // One-shot. Only the queue drain starts it.
      _idleTimer.AutoReset = false;
      
      _incomingQueuePollTimeMs = _defaultIncomingQueuePollTimeMs;
      _incomingQueueCheckTimer = new Timer(_incomingQueuePollTimeMs);
      _incomingQueueCheckTimer.AutoReset = true;
      _incomingQueueCheckTimer.Elapsed += IncomingQueueCheckTimer_Elapsed;
      // Polling begins in Start().
      _incomingQueueCheckTimer.Enabled = false;

      _watcher = new FileSystemWatcher(_targetDirectory.FullName);
      {
        // Subdirectories are watched, matching the recursive scan of existing files.
        _watcher.IncludeSubdirectories = true;
        _watcher.InternalBufferSize = 1024 * 64; // 64K, the maximum
        _watcher.EnableRaisingEvents = false;
        // Writing into a new file raises Changed; a file moved or renamed into the directory
        // raises only Created or Renamed.
        _watcher.Changed += Watcher_Changed;
        _watcher.Created += Watcher_Changed;
        _watcher.Renamed += Watcher_Changed;
        _watcher.Error += Watcher_Error;
      };
    }

    ~AgentFileSystemWatcher()
    {
      Dispose(false);
    }

    /// <summary>
    /// Get the contents of the current batch
    /// </summary>
    /// <returns></returns>
    public string[] GetCurrentBatch()
    {
      return _batch.ToArray();
    }

    /// <summary>
    /// Enable the file watcher service
    /// </summary>
    public void Start()
    {
      BatchesDispatched = 0;
      // Events are enabled before the scan so files written during the scan still reach the queue.
      _watcher.EnableRaisingEvents = true;
      _isEnabled = true;
      // Files present at startup skip the age check but still split by capacity. For example, 120
      // files with capacity 50 go out as batches of 50, 50 and 20.
      DispatchExistingFiles();
      _incomingQueueCheckTimer.Start();
    }
    /// <summary>
    /// Disable the file watcher service
    /// </summary>
    public void Stop()
    {
      _watcher.EnableRaisingEvents = false;
      _incomingQueueCheckTimer.Stop();
      _idleTimer.Stop();
      // Collected files not yet dispatched are discarded.
      _batch.Clear();
      _isEnabled = false;
    }

    /// <summary>
    /// Handler for token timeout/batching idle event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void IdleTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      _idleTimer.Stop();
      if (_batch.Count > 0)
        DispatchBatch();
    }

    /// <summary>
    /// Handler for FSW file changed event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Watcher_Changed(object sender, FileSystemEventArgs e)
    {
      // Directory changes are ignored.
      if (File.Exists(e.FullPath))
        _incomingQueue.Enqueue(new QueueItem(e.FullPath));
    }

    /// <summary>
    /// Handler for FSW error event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Watcher_Error(object sender, ErrorEventArgs e)
    {
      _logger.LogError(e.GetException().Message);
    }

    /// <summary>
    /// Wait for timed checks and dispatch batch for processing if ready
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void IncomingQueueCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      if (!_incomingQueue.IsEmpty)
      {
        // Both timers stay stopped during the drain so the idle timer cannot dispatch a
        // half-filled batch mid-loop.
        _incomingQueueCheckTimer.Stop();
        _idleTimer.Stop();
        try
        {
          while (_incomingQueue.TryPeek(out QueueItem queueItem))
          {
            // Only entries older than half the minimum idle time (100 / 2 = 50 ms) are taken. The
            // queue is in arrival order, so the first younger entry ends the drain and the rest wait
            // for the next poll.
            if ((DateTime.Now - queueItem.ArrivalTime).TotalMilliseconds > _minIdleMilliseconds / 2)
            {
              _incomingQueue.TryDequeue(out QueueItem item);
              // A file still being written raises repeated Changed events. While a later entry for
              // the same path is queued, this one is dropped, so the file is handled once, after its
              // last event has aged.
              if (!_incomingQueue.Any(x => x.Path.Equals(item.Path)))
              {
                // A locked file is not requeued here. It reaches a batch only if a later Changed
                // event queues it again.
                if (!IsFileLocked(item.Path))
                  AddToBatch(item.Path);
              }
            }
            else
              break;
          }
        }
        finally
        {
          // The timers restart even when a file fails, unless Stop was called during the drain.
          // The one-shot idle timer restarts after every drain, so a batch is sent once no new
          // files have been drained for IdleTimeMilliseconds.
          if (_isEnabled)
          {
            _incomingQueueCheckTimer.Start();
            _idleTimer.Start();
          }
        }
      }
    }

    /// <summary>
    /// Check to see if a file is still locked
    /// </summary>
    /// <param name="path"><see cref="string"/> path of the filesystem object to check</param>
    /// <returns></returns>
    private bool IsFileLocked(string path)
    {
      try
      {
        // Opening for ReadWrite succeeds only when no other process holds a conflicting handle,
        // which marks the file as fully written.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
        stream.Close();
      }
      catch (Exception ex)
      {
        // The file exists and is not ready.
        if (ex.GetType() == typeof(IOException) && ex.Message.Contains("because it is being used by another process"))
          return true;

        // The file was not found, likely because it was intended to be short- lived.
        if (ex.GetType() == typeof(FileNotFoundException))
          return false;

        throw new ScpServiceException(ScpServiceExceptionCode.AGENT_FSW_ERROR_FAILED_FILE_PROCESS, $"{nameof(AgentFileSystemWatcher)} encountered an error processing incoming file \"{path}\": {ex.Message}", ex);
      }
      return false;
    }

    /// <summary>
    /// Add candidate path to bundle/batch
    /// </summary>
    /// <param name="path"><see cref="string"/> path of the filesystem object to add to current batch</param>
    private void AddToBatch(string path)
    {
      var info = new FileInfo(path);
      if (info.Exists)
      {
        // The idle timer can dispatch at the same time, so adding and swapping share a lock.
        lock (_batchLock)
        {
          // A path appears at most once within a batch.
          if (!_batch.Contains(info.FullName))
            _batch.Add(info.FullName);

          if (_batch.Count >= _batchCapacity)
            DispatchBatch();
        }
      }
    }

    /// <summary>
    /// Signal to parent that a batch is ready to process
    /// </summary>
    private void DispatchBatch()
    {
      lock (_batchLock)
      {
        // The bag is swapped before the event is raised, so files added while handlers run go
        // into the next batch. Handlers receive an array copy.
        ConcurrentBag<string> toBeDispatched = _batch;
        _batch = new ConcurrentBag<string>();

        // An empty batch raises no event and is not counted.
        if (toBeDispatched.Count > 0)
        {
          BatchReady?.Invoke(this, new BatchReadyEventArgs(toBeDispatched.ToArray()));
          BatchesDispatched += 1;
        }
      }
    }

    /// <summary>
    /// Dump all files in the target to the batch regardless of age
    /// </summary>
    private void DispatchExistingFiles()
    {
      DirectoryInfo dir = new DirectoryInfo(TargetDirectory);
      foreach (FileInfo targetFile in dir.GetFiles("*", SearchOption.AllDirectories))
        if (!IsFileLocked(targetFile.FullName))
          AddToBatch(targetFile.FullName);

      // Sends the remainder of the startup scan without waiting for the idle timer.
      if (_batch.Count > 0)
        DispatchBatch();
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          if (_idleTimer != null)
          {
            _idleTimer.Stop();
            _idleTimer.Dispose();
          }
          if (_incomingQueueCheckTimer != null)
          {
            _incomingQueueCheckTimer.Stop();
            _incomingQueueCheckTimer.Dispose();
          }
          if (_watcher != null)
          {
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
          }
        }

        disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }

    public class QueueItem 
    {
      public string Path { get; private set; }
      public DateTime ArrivalTime { get; private set; }

      public QueueItem(string path)
      {
        Path = path;
        // Arrival time is the time the event was queued, used for the settle-age check.
        ArrivalTime = DateTime.Now;
      }
    }

    #region Private Variables
    private readonly IConfiguration _config;
    private bool _isEnabled;
    private DirectoryInfo _targetDirectory;
    private bool disposedValue;


    private ConcurrentQueue<QueueItem> _incomingQueue;
    private ConcurrentBag<string> _batch;
    private readonly object _batchLock = new object();
    private int _batchCapacity;
    private const int _defaultBatchCapacity = 50;
    private const int _minBatchCapacity = 1;

    // Timer that determines the length of time to wait before dispatching a batch.  This timer will be reset if another bath is signaled before timeout.
    private readonly Timer _idleTimer;
    private int _idleTimeMilliseconds;
    private const int _defaultIdleTimeMilliseconds = 500;
    private const int _minIdleMilliseconds = 100;

    // Timer to speed up batch checking 
    private readonly Timer _incomingQueueCheckTimer;
    private int _incomingQueuePollTimeMs;
    private const int _defaultIncomingQueuePollTimeMs = 100;
    private const int _minIncomingQueuePollTimeMs = 100;

    // The filesystem watcher itself
    private readonly FileSystemWatcher _watcher;
    private readonly ILogger<AgentFileSystemWatcher> _logger;
    #endregion
  }
}
