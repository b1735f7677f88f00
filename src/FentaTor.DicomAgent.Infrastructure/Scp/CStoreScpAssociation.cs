/*
 * Receives the DICOM C-STORE requests of one association, starts one background processing task
 * per request, and at completion waits for those tasks, collects cloud upload processing states,
 * logs per-stage summaries and returns a success flag per request. Each task can save the original
 * locally, then either anonymize and send the anonymized copy to local storage and/or cloud
 * upload, or upload the received file directly. Afterwards it closes the datasets so the temporary
 * files behind them are deleted. Outcomes are shared through concurrent collections keyed by
 * request. Callers create an instance with CreateAsync, call InitiateStore for each request, then
 * call CompleteAsync once.
 */
namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Dicom;
    using Dicom.IO;
    using Dicom.IO.Buffer;
    using Dicom.Log;
    using FentaTor.DicomAgent.Infrastructure.RemoteServer;
    using FentaTor.Upload;

    /// <summary>
    /// Outcomes are recorded as RequestResult values per request, and every summary and the final
    /// success map are derived from them after all tasks finish.
    /// </summary>
    public class CStoreScpAssociation : ICStoreScpAssociation
    {
        /// <summary>
        /// Creates <see cref="CStoreScpAssociation" />.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when configuration is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when logger is null.</exception>
        public static async Task<CStoreScpAssociation> CreateAsync(ICStoreScpConfiguration configuration, IDicomLogger logger, string dicomSource)
        {
            // Construction goes through this factory because resolving the workspace is
            // asynchronous and cannot run in a constructor.
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            var instance = new CStoreScpAssociation(configuration, logger, dicomSource);
            // The workspace is resolved only when cloud storage is enabled; uploads and
            // LogCloudStorageSummary read _workspaceItem only under the same flag, and an
            // exception while resolving it propagates from CreateAsync.
            if (instance._configuration.IsFentaTorCloudStorageEnabled)
            {
                instance._workspaceItem = await instance._configuration.FentaTorApiWrapper.ResolveWorkspaceItemAsync(instance._configuration.WorkspaceId);
            }
            return instance;
        }

        /// <summary>
        /// Stage outcomes appended to a request's list in the order they happen, so one request can
        /// hold several, for example OriginalFileSaved then AnonymizationSucceeded then Uploaded.
        /// </summary>
        private enum RequestResult
        {
            OriginalFileSaved,
            OriginalFileWithError,
            AnonymizationSucceeded,
            AnonymizationFailed,
            AnonymizedFileSaved,
            AnonymizedFileWithError,
            Uploaded,
            UploadNeedsAttention,
            UploadFailed,
            UploadProcessing,
        }

        /// <summary>
        /// Any of these in a request's list makes CompleteAsync report false for it.
        /// UploadNeedsAttention and UploadProcessing are left out, so such requests still count as
        /// successful.
        /// </summary>
        private readonly RequestResult[] _failureResults = new RequestResult[]
        {
            RequestResult.OriginalFileWithError,
            RequestResult.AnonymizationFailed,
            RequestResult.AnonymizedFileWithError,
            RequestResult.UploadFailed,
        };

        private readonly ICStoreScpConfiguration _configuration;

        private readonly IDicomLogger _logger;

        private readonly string _dicomSource;
        
        /// <summary>
        /// Set once in CreateAsync before any request is processed, and null when cloud storage is
        /// disabled.
        /// </summary>
        private WorkspaceItem _workspaceItem;

        /// <summary>
        /// Tasks started by InitiateStore, awaited together in CompleteAsync.
        /// </summary>
        private readonly ConcurrentBag<Task> _cStoreTasks;

        /// <summary>
        /// Every request received, used only for the Received summary, because requests that
        /// produced no outcome have no entry in _requestToRequestResults.
        /// </summary>
        private readonly ConcurrentBag<ICStoreRequestInfo> _requestsReceived;

        /// <summary>
        /// The first upload result for each request whose upload call succeeded, later matched by
        /// Id against the processing results.
        /// </summary>
        private readonly ConcurrentDictionary<ICStoreRequestInfo, UploadResult> _requestToUploadResults;

        /// <summary>
        /// Outcome list per request; its keys are the keys of the dictionary returned by
        /// CompleteAsync.
        /// </summary>
        private readonly ConcurrentDictionary<ICStoreRequestInfo, IList<RequestResult>> _requestToRequestResults;

        /// <summary>
        /// Messages without patient identifiers, logged at Error level.
        /// </summary>
        private readonly ConcurrentBag<string> _errorMessagesWithoutPhi;

        /// <summary>
        /// Messages naming patient id, modality and SOP instance UID, logged only at Debug level.
        /// </summary>
        private readonly ConcurrentBag<string> _errorMessagesWithPhi;

        private CStoreScpAssociation(ICStoreScpConfiguration configuration, IDicomLogger logger, string dicomSource)
        {
            _configuration = configuration;
            _logger = logger;
            _dicomSource = dicomSource;
            _cStoreTasks = new ConcurrentBag<Task>();
            _requestsReceived = new ConcurrentBag<ICStoreRequestInfo>();
            _requestToUploadResults = new ConcurrentDictionary<ICStoreRequestInfo, UploadResult>();
            _requestToRequestResults = new ConcurrentDictionary<ICStoreRequestInfo, IList<RequestResult>>();
            _errorMessagesWithoutPhi = new ConcurrentBag<string>();
            _errorMessagesWithPhi = new ConcurrentBag<string>();
        }

        /// <inheritdoc />
        public void InitiateStore(ICStoreRequestInfo requestInfo)
        {
            if (requestInfo == null)
            {
                throw new ArgumentNullException("requestInfo");
            }
            _requestsReceived.Add(requestInfo);
            // The task is not awaited here, so requests are processed concurrently; an exception
            // escaping a task is rethrown by Task.WhenAll in CompleteAsync.
            Task task = ProcessDicomCStoreRequestAsync(requestInfo);
            _cStoreTasks.Add(task);
        }

        /// <inheritdoc />
        public async Task<Dictionary<ICStoreRequestInfo, bool>> CompleteAsync()
        {
            // Logged before waiting, from _requestsReceived, so it needs no outcomes.
            LogReceivedSummary();
            // The check only skips the waiting message when nothing was received.
            if (_cStoreTasks.Count > 0)
            {
                _logger.Log(LogLevel.Info, $@"[{_dicomSource}] Waiting for storage to complete.", new object[] { DicomLogger.FENTATOR_DICOM_AGENT_TAG });
                // Task.WhenAll takes a snapshot of the bag, so all InitiateStore calls need to
                // happen before CompleteAsync; a task added later is not awaited.
                await Task.WhenAll(_cStoreTasks);
            }
            LogOriginalLocalStorageSummary();
            LogAnonymizationSummary();
            LogAnonymizedLocalStorageSummary();
            // Runs after every task has finished, because the tasks fill _requestToUploadResults,
            // and before LogCloudStorageSummary, which reads the outcomes this call adds.
            await GetUploadProcessingResultsAsync();
            LogCloudStorageSummary();
            LogErrorMessages();
            // A request is true when its list shares no value with _failureResults. For example
            // [OriginalFileSaved, UploadProcessing] gives true and [AnonymizationFailed,
            // UploadFailed] gives false. Requests with no recorded outcome, such as when every
            // stage is disabled, are absent.
            return _requestToRequestResults.ToDictionary(kvp => kvp.Key, kvp => !kvp.Value.Intersect(_failureResults).Any());
        }

        private async Task ProcessDicomCStoreRequestAsync(ICStoreRequestInfo requestInfo)
        {
            // The original is saved from the received dataset and file whether or not
            // anonymization follows.
            if (_configuration.IsLocalFileStorageOriginalEnabled)
            {
                await SaveToLocalFileStorageAsync(_configuration.LocalFileStorageOriginalRootDirectoryUri, requestInfo, requestInfo.ReceivedDicomDataset, requestInfo.ReceivedDicomFile, false);
            }
            if (_configuration.IsAnonymizationEnabled)
            {
                DicomDataset anonymizedDicomDataset = null;
                try
                {
                    // The anonymizer returns a separate dataset, which the finally block closes in
                    // addition to the received one.
                    anonymizedDicomDataset = await _configuration.Anonymizer.AnonymizeAsync(requestInfo.ReceivedDicomDataset);
                    var anonymizedDicomFile = new DicomFile(anonymizedDicomDataset);
                    // The anonymized file is written to the temporary storage folder under a
                    // random name so the upload can read it from disk.
                    string path = System.IO.Path.Combine(TemporaryFile.StoragePath, System.IO.Path.GetRandomFileName());
                    await anonymizedDicomFile.SaveAsync(path);
                    // Recorded only after the temporary save, so a failure writing that file is
                    // counted as an anonymization failure.
                    this.AddRequestResult(requestInfo, RequestResult.AnonymizationSucceeded);
                    if (_configuration.IsLocalFileStorageAnonymizedEnabled)
                    {
                        await SaveToLocalFileStorageAsync(_configuration.LocalFileStorageAnonymizedRootDirectoryUri, requestInfo, anonymizedDicomDataset, anonymizedDicomFile, true);
                    }
                    // Uploads take the temporary file path, while the local save above uses the
                    // in-memory DicomFile.
                    if (_configuration.IsFentaTorCloudStorageEnabled)
                    {
                        await SaveToFentaTorCloudStorageAsync(_configuration.FentaTorApiWrapper, requestInfo, path);
                    }
                    // Removed after both consumers have finished with it.
                    TemporaryFileRemover.Delete(new FileReference(path));
                }
                catch (Exception exception)
                {
                    // The full exception and patient details go only to the Debug log; the
                    // PHI-free list gets just the exception message.
                    _logger.Log(LogLevel.Debug, string.Format("[{0}] Anonymization error: {1} {2} {3} {4}", new object[] { _dicomSource, requestInfo.PatientId, requestInfo.Modality, requestInfo.SopInstanceUid, exception }), new object[0]);
                    this.AddRequestResult(requestInfo, RequestResult.AnonymizationFailed);
                    this._errorMessagesWithoutPhi.Add("[" + _dicomSource + "] Anonymization error: " + exception.Message);
                    // Downstream stages that were enabled are marked failed too, so the request
                    // reports failure and appears in each stage's error summary.
                    if (_configuration.IsLocalFileStorageAnonymizedEnabled)
                    {
                        this.AddRequestResult(requestInfo, RequestResult.AnonymizedFileWithError);
                        this._errorMessagesWithPhi.Add("[" + _dicomSource + "] File: " + requestInfo.PatientId + " " + requestInfo.Modality + " " + requestInfo.SopInstanceUid + "; skipped due to anonymization error");
                    }
                    if (_configuration.IsFentaTorCloudStorageEnabled)
                    {
                        this.AddRequestResult(requestInfo, RequestResult.UploadFailed);
                        this._errorMessagesWithPhi.Add("[" + _dicomSource + "] Upload: " + requestInfo.PatientId + " " + requestInfo.Modality + " " + requestInfo.SopInstanceUid + "; skipped due to anonymization error");
                    }
                }
                finally
                {
                    // Null when the anonymizer threw, leaving nothing to close.
                    if (anonymizedDicomDataset != null)
                    {
                        CloseDicomDataset(anonymizedDicomDataset);
                    }
                }
            }
            else if (_configuration.IsFentaTorCloudStorageEnabled)
            {
                // Without anonymization the received file is uploaded from its on-disk name.
                await SaveToFentaTorCloudStorageAsync(_configuration.FentaTorApiWrapper, requestInfo, requestInfo.ReceivedDicomFile.File.Name);
            }
            // Runs last because every earlier step reads the received dataset; closing deletes its
            // temporary buffer files and clears it.
            CloseDicomDataset(requestInfo.ReceivedDicomDataset);
        }

        private Task SaveToLocalFileStorageAsync(Uri localFileStorageRootDirectoryUri, ICStoreRequestInfo requestInfo, DicomDataset dicomDataset, DicomFile dicomFile, bool isAnonymized)
        {
            // Synchronous directory and file I/O runs on the thread pool, and the caller awaits
            // the returned task.
            return Task.Run(() =>
            {
                try
                {
                    // The relative path is derived from the dataset contents, so original and
                    // anonymized copies can land in different folders.
                    string relativePath = DicomDatasetUtilities.BuildRelativePathForStorage(dicomDataset);
                    string localPath = new Uri(localFileStorageRootDirectoryUri, relativePath.Replace(" ", "%20")).LocalPath;
                    string directoryPath = System.IO.Directory.GetParent(localPath).FullName;
                    if (!System.IO.Directory.Exists(directoryPath))
                    {
                        System.IO.Directory.CreateDirectory(directoryPath);
                    }
                    // FileMode.Create overwrites an existing file, so a duplicate instance mapping
                    // to the same relative path replaces the earlier copy.
                    using (System.IO.FileStream fileStream = new System.IO.FileStream(localPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Write))
                    {
                        dicomFile.Save(fileStream);
                    }
                    AddRequestResult(requestInfo, isAnonymized ? RequestResult.AnonymizedFileSaved : RequestResult.OriginalFileSaved);
                }
                catch (Exception exception)
                {
                    // Errors are recorded, not thrown, so the calling pipeline continues with
                    // later stages.
                    AddRequestResult(requestInfo, isAnonymized ? RequestResult.AnonymizedFileWithError : RequestResult.OriginalFileWithError);
                    // The message names the root directory, since the full path may not have been
                    // computed when the error occurred.
                    string localPath = localFileStorageRootDirectoryUri.LocalPath;
                    _errorMessagesWithPhi.Add("[" + _dicomSource + "] File with error: " + requestInfo.PatientId + " " + requestInfo.Modality + " " + requestInfo.SopInstanceUid + " to " + localPath + " " + exception.Message);
                }
            });
        }

        /// <summary>
        /// A successful call records no outcome here; the final upload outcome is added later by
        /// GetUploadProcessingResultsAsync from the processing status.
        /// </summary>
        private async Task SaveToFentaTorCloudStorageAsync(IFentaTorApiWrapper fentaTorApiWrapper, ICStoreRequestInfo requestInfo, string path)
        {
            try
            {
                _logger.Log(LogLevel.Debug, $@"[{_dicomSource}] Uploading: {requestInfo.PatientId} {requestInfo.Modality} {requestInfo.SopInstanceUid} {path}", new object[0]);
                var results = await fentaTorApiWrapper.UploadDicomAsync(_workspaceItem, path);
                _logger.Log(LogLevel.Debug, $@"[{_dicomSource}] Uploaded: {requestInfo.PatientId} {requestInfo.Modality} {requestInfo.SopInstanceUid} {path}", new object[0]);
                // Only the first returned result is kept, and its Id is what links this request to
                // its processing status.
                _requestToUploadResults[requestInfo] = results[0];
            }
            catch (Exception exception)
            {
                _logger.Log(LogLevel.Debug, string.Format("[{0}] Uploading error: {1} {2} {3} {4} {5}", _dicomSource, requestInfo.PatientId, requestInfo.Modality, requestInfo.SopInstanceUid, path, exception), new object[0]);
                // The upload exception message contains no patient details, so it goes to the list
                // logged at Error level.
                this.AddRequestResult(requestInfo, RequestResult.UploadFailed);
                this._errorMessagesWithoutPhi.Add($@"[{_dicomSource}] Error uploading: " + exception.Message);
            }
        }

        private async Task GetUploadProcessingResultsAsync()
        {
            // Skipped when no upload call succeeded, so requests whose upload call threw keep only
            // UploadFailed.
            if (_configuration.IsFentaTorCloudStorageEnabled && _requestToUploadResults?.Count > 0)
            {
                _logger.Log(LogLevel.Info, $@"[{_dicomSource}] Waiting for FentaTor upload processing to complete.", new object[] { DicomLogger.FENTATOR_DICOM_AGENT_TAG });
                try
                {
                    var uploadResults = _requestToUploadResults.Values.ToList();
                    var uploadProcessingResults = await _configuration.FentaTorApiWrapper.GetUploadProcessingResultsAsync(_workspaceItem, uploadResults);
                    // The total delay is converted from milliseconds to seconds; for example 90000
                    // ms gives "after 90 sec.".
                    if (uploadProcessingResults.WereRetryDelaysExhausted)
                    {
                        this._errorMessagesWithoutPhi.Add(string.Format("[{0}] Timed out waiting for upload processing after {1} sec.", this._dicomSource, uploadProcessingResults.TotalRetryDelayInMsec / 1000D));
                    }
                    foreach (var curUploadProcessingResult in uploadProcessingResults.Results)
                    {
                        // First throws when no stored upload has this Id, which lands in the catch
                        // below.
                        var requestInfo = _requestToUploadResults.First(x => x.Value.Id == curUploadProcessingResult.Id).Key;
                        // Statuses map as completed to Uploaded, pending to UploadNeedsAttention,
                        // failed to UploadFailed, and any other string to UploadProcessing.
                        if (curUploadProcessingResult.Status == "completed")
                        {
                            this.AddRequestResult(requestInfo, RequestResult.Uploaded);
                        }
                        else if (curUploadProcessingResult.Status == "pending")
                        {
                            this.AddRequestResult(requestInfo, RequestResult.UploadNeedsAttention);
                        }
                        else if (curUploadProcessingResult.Status == "failed")
                        {
                            this.AddRequestResult(requestInfo, RequestResult.UploadFailed);
                        }
                        else
                        {
                            this.AddRequestResult(requestInfo, RequestResult.UploadProcessing);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // On any failure every uploaded request gets UploadProcessing, which is not a
                    // failure result, so these requests still report success.
                    this._errorMessagesWithoutPhi.Add($@"[{this._dicomSource}] Error obtaining upload processing results: " + exception.Message);
                    foreach (var requestInfo in _requestToUploadResults.Keys)
                    {
                        this.AddRequestResult(requestInfo, RequestResult.UploadProcessing);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the list on a request's first outcome; a request's own outcomes are appended one
        /// after another because each stage of its task is awaited.
        /// </summary>
        private void AddRequestResult(ICStoreRequestInfo requestInfo, RequestResult result)
        {
            if (!_requestToRequestResults.ContainsKey(requestInfo))
            {
                _requestToRequestResults[requestInfo] = new List<RequestResult>();
            }
            _requestToRequestResults[requestInfo].Add(result);
        }

        private void LogReceivedSummary()
        {
            if (_requestsReceived.Count > 0)
            {
                LogSummary(LogLevel.Info, _requestsReceived, "Received:");
            }
            else
            {
                _logger.Log(LogLevel.Info, $@"[{_dicomSource}] Received: No SOP Instances", new object[] { DicomLogger.FENTATOR_DICOM_AGENT_TAG });
            }
        }

        private void LogOriginalLocalStorageSummary()
        {
            if (_configuration.IsLocalFileStorageOriginalEnabled)
            {
                // Queries are lazy and are evaluated in LogSummary, after all outcomes are
                // recorded.
                var requestInfos = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.OriginalFileSaved)).Select(x => x.Key);
                string suffix = "to " + _configuration.LocalFileStorageOriginalRootDirectoryUri.LocalPath;
                LogSummary(LogLevel.Info, requestInfos, "Files saved:", suffix);
                var requestWithErrorInfos = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.OriginalFileWithError)).Select(x => x.Key);
                LogSummary(LogLevel.Error, requestWithErrorInfos, "Files with error:", suffix);
            }
        }

        private void LogAnonymizationSummary()
        {
            if (_configuration.IsAnonymizationEnabled)
            {
                var requestInfos = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.AnonymizationSucceeded)).Select(x => x.Key);
                LogSummary(LogLevel.Info, requestInfos, "Anonymized:");
                var requestWithErrorInfos = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.AnonymizationFailed)).Select(x => x.Key);
                LogSummary(LogLevel.Error, requestWithErrorInfos, "Anonymization errors:");
            }
        }

        private void LogAnonymizedLocalStorageSummary()
        {
            if (_configuration.IsAnonymizationEnabled && _configuration.IsLocalFileStorageAnonymizedEnabled)
            {
                var requestInfos = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.AnonymizedFileSaved)).Select(x => x.Key);
                string suffix = "to " + _configuration.LocalFileStorageAnonymizedRootDirectoryUri.LocalPath;
                LogSummary(LogLevel.Info, requestInfos, "Files saved:", suffix);
                var requestInfosWithError = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.AnonymizedFileWithError)).Select(x => x.Key);
                LogSummary(LogLevel.Error, requestInfosWithError, "Files with error:", suffix);
            }
        }

        private void LogCloudStorageSummary()
        {
            if (_configuration.IsFentaTorCloudStorageEnabled)
            {
                var requestInfos = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.Uploaded)).Select(x => x.Key);
                // _workspaceItem is non-null here because CreateAsync resolved it under the same
                // cloud storage flag.
                string suffix = "to workspace " + _workspaceItem.Name;
                LogSummary(LogLevel.Info, requestInfos, "Uploads:", suffix);
                var requestWithNeedsAttentionInfos = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.UploadNeedsAttention)).Select(x => x.Key);
                LogSummary(LogLevel.Warning, requestWithNeedsAttentionInfos, "Uploads that need attention:", suffix);
                var requestWithErrorInfos = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.UploadFailed)).Select(x => x.Key);
                LogSummary(LogLevel.Error, requestWithErrorInfos, "Uploads that failed:", suffix);
                var requestProcessingInfos = _requestToRequestResults.Where(x => x.Value.Contains(RequestResult.UploadProcessing)).Select(x => x.Key);
                LogSummary(LogLevel.Warning, requestProcessingInfos, "Uploads that are still processing:", suffix);
            }
        }

        private void LogErrorMessages()
        {
            // Error messages without PHI are logged at Error level, and messages naming patients
            // only at Debug level.
            LogList(true, _errorMessagesWithoutPhi);
            LogList(false, _errorMessagesWithPhi);
        }

        private void LogSummary(LogLevel logLevel, IEnumerable<ICStoreRequestInfo> requestInfos, string prefix, string suffix = null)
        {
            // Nothing is logged for an empty group, so stages without matching requests stay
            // silent.
            if (requestInfos.Count() > 0)
            {
                // Image counts come first, then non-image counts, for example "CT(120), CT(3),
                // SR(1)".
                string imageSetString = string.Join(", ", GetImageSets(requestInfos).Concat(GetNonImageSets(requestInfos)));
                // A null suffix joins as empty text.
                string message = string.Join(" ", $"[{_dicomSource}]", prefix, imageSetString, suffix);
                if (logLevel == LogLevel.Error)
                {
                    _logger.Log(LogLevel.Error, message);
                }
                else if (logLevel == LogLevel.Warning)
                {
                    _logger.Log(LogLevel.Warning, message);
                }
                else
                {
                    // Only Info messages carry the agent tag; Error and Warning messages are
                    // logged without it.
                    _logger.Log(LogLevel.Info, message, new object[] { DicomLogger.FENTATOR_DICOM_AGENT_TAG });
                }
            }
        }

        private IList<string> GetImageSets(IEnumerable<ICStoreRequestInfo> requestInfos)
        {
            // One entry per series, labelled with the modality of its first instance. Two CT
            // series of 3 and 2 images give "CT(3), CT(2)".
            return requestInfos.Where(x => x.IsImage).GroupBy(x => x.SeriesInstanceUid, x => x.Modality, (series, modality) => $"{modality.First()}({modality.Count()})").ToList();
        }

        private IList<string> GetNonImageSets(IEnumerable<ICStoreRequestInfo> requestInfos)
        {
            // Non-image instances are grouped by modality alone, so three SR objects from any
            // series give "SR(3)".
            return requestInfos.Where(x => !x.IsImage).GroupBy(x => x.Modality, x => x, (modality, requestInfo) => $"{modality}({requestInfo.Count()})").ToList();
        }

        private void LogList(bool isErrorLevel, IEnumerable<string> messages)
        {
            if (isErrorLevel)
            {
                // Distinct collapses identical messages, such as the same exception text from many
                // requests, into one log line.
                foreach (string curMessage in messages.Distinct())
                {
                    _logger.Log(LogLevel.Error, curMessage, new object[0]);
                }
            }
            else
            {
                foreach (string curMessage in messages.Distinct())
                {
                    _logger.Log(LogLevel.Debug, curMessage, new object[0]);
                }
            }
        }

        /// <summary>
        /// Deletes the temporary files backing the buffers of the <see cref="DicomDataset"/> and its
        /// nested sequences and then clears the dataset, to avoid accumulating temporary files in the
        /// user's application data directory that can impact storage quotas.
        /// </summary>
        public static void CloseDicomDataset(DicomDataset dicomDataset)
        {
            // Sequences are walked recursively so temporary files behind nested item elements are
            // removed too.
            foreach (var curDicomItem in dicomDataset)
            {
                if (curDicomItem is DicomSequence)
                {
                    var dicomSequence = curDicomItem as DicomSequence;
                    foreach (var curDicomDataset in dicomSequence.Items)
                    {
                        CloseDicomDataset(curDicomDataset);
                    }
                }
                else if (curDicomItem is DicomElement)
                {
                    var dicomElement = curDicomItem as DicomElement;
                    ClearBuffer(dicomElement.Buffer);
                }
            }
            // Clearing after deletion means the dataset must not be read afterwards.
            dicomDataset.Clear();
        }

        /// <summary>
        /// Wrapper buffers are unwrapped recursively until a file-backed buffer is reached.
        /// Composite buffers recurse into each child, and other buffer types are left alone.
        /// </summary>
        private static void ClearBuffer(IByteBuffer byteBuffer)
        {
            if (byteBuffer == null)
            {
                return;
            }
            else if (byteBuffer is RangeByteBuffer)
            {
                var rangeByteBuffer = (RangeByteBuffer)byteBuffer;
                byteBuffer = rangeByteBuffer.Internal;
                ClearBuffer(byteBuffer);
            }
            else if (byteBuffer is EvenLengthBuffer)
            {
                var evenLengthBuffer = (EvenLengthBuffer)byteBuffer;
                byteBuffer = evenLengthBuffer.Buffer;
                ClearBuffer(byteBuffer);
            }
            else if (byteBuffer is EndianByteBuffer)
            {
                var endianByteBuffer = (EndianByteBuffer)byteBuffer;
                byteBuffer = endianByteBuffer.Internal;
                ClearBuffer(byteBuffer);
            }
            else if (byteBuffer is FileByteBuffer)
            {
                var fileByteBuffer = byteBuffer as FileByteBuffer;
                // Only temporary files are deleted, so a buffer that reads from a non-temporary
                // file leaves that file in place.
                if (fileByteBuffer.File.IsTempFile)
                {
                    TemporaryFileRemover.Delete(fileByteBuffer.File);
                }
            }
            else if (byteBuffer is CompositeByteBuffer)
            {
                var compositeByteBuffer = byteBuffer as CompositeByteBuffer;
                for (int i = 0; i < compositeByteBuffer.Buffers.Count; i++)
                {
                    var childBuffer = compositeByteBuffer.Buffers[i];
                    ClearBuffer(childBuffer);
                }
            }
        }
    }
}
