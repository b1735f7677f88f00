/*
 * Passes each batch of files reported by a watched-folder watcher through one C-STORE association,
 * then cleans up. The handler queues one store request per existing file and records per-file
 * queueing failures. It then awaits the association's completion to learn each request's result
 * and deletes only the files reported as successful. Finally it prunes empty subdirectories under
 * the watched folder.
 */
using FentaTor.DicomAgent.Infrastructure.FileSystem;
using Dicom;
using Dicom.Log;
using Dicom.Network;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    public class DicomFileStorer : IDicomFileStorer
    {
        private const string DICOM_SOURCE = "From: Watched Folder";
        private readonly ICStoreScpConfiguration _configuration;
        private readonly IDicomLogger _logger;
        private readonly ICStoreScpAssociationFactory _cStoreScpAssociationFactory;

        private readonly string _watchedFolder;

        public DicomFileStorer(ICStoreScpConfiguration configuration, IDicomLogger logger, ICStoreScpAssociationFactory cStoreScpAssociationFactory)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _cStoreScpAssociationFactory = cStoreScpAssociationFactory ?? throw new ArgumentNullException(nameof(cStoreScpAssociationFactory));

            _watchedFolder = _configuration.WatchedFolderPathUri.LocalPath;
        }

        /// <summary>
        /// async void matches the BatchReady handler signature, so the watcher's raise returns at
        /// the first await instead of waiting for the batch to finish.
        /// </summary>
        public async void HandleBatchReadyEventAsync(object? sender, BatchReadyEventArgs eventArgs)
        {
            var requestedFiles = eventArgs.Files;
            // A null file list means there is nothing to do, and no association is opened.
            if (requestedFiles == null)
            {
                return;
            }

            // One association serves the whole batch, and DICOM_SOURCE labels it and every log
            // line this class writes.
            ICStoreScpAssociation association = await _cStoreScpAssociationFactory.CreateAsync(_configuration, _logger, DICOM_SOURCE);

            var skippedFileToError = new Dictionary<string, string>();
            foreach (var file in requestedFiles)
            {
                // Blank names and files already gone are skipped silently and are not counted as
                // skipped.
                if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
                {
                    try
                    {
                        ICStoreRequestInfo requestInfo = new CStoreRequestInfo(new DicomCStoreRequest(file, DicomPriority.Medium));
                        association.InitiateStore(requestInfo);
                    }
                    catch (Exception ex)
                    {
                        // One failing file does not stop the rest. For a duplicate name the
                        // indexer keeps only the last error message.
                        skippedFileToError[file] = ex.Message;
                    }
                }
            }

            // Completion yields each queued request mapped to whether its store succeeded, and
            // only those entries drive deletion.
            var requestInfoToSuccess = await association.CompleteAsync();
            if (skippedFileToError.Keys.Count > 0)
            {
                // The agent tag as first argument is what lets DicomLogger emit this Info summary,
                // while the per-file details go to Debug.
                _logger.Log(LogLevel.Info, $"[{DICOM_SOURCE}] {skippedFileToError.Keys.Count} file(s) skipped.", DicomLogger.FENTATOR_DICOM_AGENT_TAG);
                foreach (var (filename, error) in skippedFileToError)
                {
                    _logger.Log(LogLevel.Debug, $"[{DICOM_SOURCE}] {filename} skipped. {error}");
                }
            }

            // Files are deleted before folders are pruned, so folders emptied by this deletion are
            // removed in the same pass.
            DeleteSuccessfullyStoredFiles(requestInfoToSuccess);
            DeleteEmptyWatchlistFolderSubdirectories();
        }

        private void DeleteSuccessfullyStoredFiles(IDictionary<ICStoreRequestInfo, bool> requestInfoToSuccess)
        {
            int undeletableFileCount = 0;
            foreach (var (requestInfo, success) in requestInfoToSuccess)
            {
                if (success)
                {
                    string file = requestInfo.ReceivedDicomFile.File.Name;

                    // Delete failures are counted and logged rather than thrown, so one locked
                    // file does not stop the others.
                    if (File.Exists(file))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            undeletableFileCount++;
                            _logger.Log(LogLevel.Debug, $"[{DICOM_SOURCE}] {file} could not be deleted. " + ex.Message);
                        }
                    }
                }
            }

            if (undeletableFileCount > 0)
            {
                _logger.Log(LogLevel.Info, $"[{DICOM_SOURCE}] Error(s) occurred deleting {undeletableFileCount} file(s).", DicomLogger.FENTATOR_DICOM_AGENT_TAG);
            }
        }

        private void DeleteEmptyWatchlistFolderSubdirectories()
        {
            var enumerationOptions = new EnumerationOptions() { RecurseSubdirectories = true };
            // A child path is always longer than its parent, so ordering by length handles
            // watched/a/b before watched/a, and a folder emptied by its child's removal is then
            // seen as empty.
            foreach (var directory in Directory.EnumerateDirectories(_watchedFolder, "*", enumerationOptions).OrderByDescending(s => s.Length))
            {
                // Only subdirectories are enumerated, so the watched folder itself is never
                // deleted.
                if (!Directory.EnumerateFiles(directory).Any() && !Directory.EnumerateDirectories(directory).Any())
                {
                    try
                    {
                        Directory.Delete(directory);
                    }
                    catch { }
                }
            }
        }

    }
}
