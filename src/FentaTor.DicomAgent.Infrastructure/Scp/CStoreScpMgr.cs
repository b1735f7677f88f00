/*
 * Starts and stops SCP services, each identified by its Guid Id, by building a disposable
 * per-service configuration, an optional DICOM listener on localhost and an optional
 * watched-folder pipeline. Four concurrent maps keyed by that Id are the state shared between
 * start and stop. StartScpServiceAsync adds each piece to its map as soon as it exists, and
 * StopScpService takes the pieces back out and tears them down. In the folder pipeline a
 * file-system watcher raises BatchReady, and a DicomFileStorer subscribed to it stores each batch.
 * If start fails midway, the pieces built so far are disposed and only their own map entries are
 * removed.
 */
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Anonymization.Tools;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Anonymization;
using FentaTor.DicomAgent.Infrastructure.Common;
using FentaTor.DicomAgent.Infrastructure.Exceptions;
using FentaTor.DicomAgent.Infrastructure.FileSystem;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using Dicom;
using Dicom.Network;
using Dicom.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    public class CStoreScpMgr : ICStoreScpMgr
    {
        private readonly IConfiguration _configuration;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IFentaTorApiWrapperFactory _fentaTorApiWrapperFactory;
        private readonly IVersionProvider _versionProvider;
        private readonly IUidGenerator _uidGenerator;
        private readonly IPatientAnonymizedStringProvider _patientAnonymizedStringProvider;
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly IAgentFileSystemWatcherFactory _dicomFolderWatcherFactory;
        private readonly IDicomFileStorerFactory _dicomFileStorerFactory;
        private readonly ICStoreScpAssociationFactory _cStoreScpAssociationFactory;

        /// <summary>
        /// Holds each running service's configuration by ScpService.Id, and concurrent maps let
        /// start and stop run on different threads. TryAdd never overwrites, so an Id already
        /// present keeps its existing entry.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CStoreScpConfiguration> _scpServiceIdConfigurationMap = new ConcurrentDictionary<Guid, CStoreScpConfiguration>();
        /// <summary>
        /// Only services with TCP/IP enabled get an entry here.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IDicomServer> _scpServiceIdDicomServerMap = new ConcurrentDictionary<Guid, IDicomServer>();
        /// <summary>
        /// Watcher and storer entries are added together, only for services with folder watching
        /// enabled, and are removed together on stop.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IAgentFileSystemWatcher> _scpServiceIdDicomFolderWatcherMap = new ConcurrentDictionary<Guid, IAgentFileSystemWatcher>();
        private readonly ConcurrentDictionary<Guid, IDicomFileStorer> _scpServiceIdDicomFileStorerMap = new ConcurrentDictionary<Guid, IDicomFileStorer>();

        /// <summary>
        /// Every dependency is required. Most are passed straight to
        /// CStoreScpConfiguration.CreateAsync, and the rest build the folder pipeline.
        /// </summary>
        public CStoreScpMgr(IConfiguration configuration, IFentaTorApiWrapperFactory fentaTorApiWrapperFactory,
                            ILoggerFactory loggerFactory, IVersionProvider versionProvider, IUidGenerator uidGenerator,
                            IPatientAnonymizedStringProvider patientAnonymizedStringProvider, IServiceScopeFactory serviceScopeFactory,
                            IAgentFileSystemWatcherFactory dicomFolderWatcherFactory, IDicomFileStorerFactory dicomFileStorerFactory,
                            ICStoreScpAssociationFactory cStoreScpAssociationFactory)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _fentaTorApiWrapperFactory = fentaTorApiWrapperFactory ?? throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _versionProvider = versionProvider ?? throw new ArgumentNullException(nameof(versionProvider));
            _uidGenerator = uidGenerator ?? throw new ArgumentNullException(nameof(uidGenerator));
            _patientAnonymizedStringProvider = patientAnonymizedStringProvider ?? throw new ArgumentNullException(nameof(patientAnonymizedStringProvider));
            _serviceScopeFactory = serviceScopeFactory ?? throw new ArgumentNullException(nameof(serviceScopeFactory));
            _dicomFolderWatcherFactory = dicomFolderWatcherFactory ?? throw new ArgumentNullException(nameof(dicomFolderWatcherFactory));
            _dicomFileStorerFactory = dicomFileStorerFactory ?? throw new ArgumentNullException(nameof(dicomFileStorerFactory));
            _cStoreScpAssociationFactory = cStoreScpAssociationFactory ?? throw new ArgumentNullException(nameof(cStoreScpAssociationFactory));
        }

        /// <summary>
        /// Builds the configuration first, then the TCP server, then the folder watcher. On failure
        /// everything created so far is disposed and taken out of the maps before rethrowing.
        /// </summary>
        public async Task StartScpServiceAsync(ScpService scpService)
        {
            if (scpService == null)
            {
                throw new ArgumentNullException(nameof(scpService));
            }

            // Declared outside the try so both catch blocks can tell how far start got. A null
            // local means that step was never reached and is skipped during cleanup.
            CStoreScpConfiguration? cStoreScpConfiguration = null;
            IDicomServer? dicomServer = null;
            IAgentFileSystemWatcher? dicomFolderWatcher = null;
            IDicomFileStorer? dicomFileStorer = null;
            try
            {
                // The port check runs before anything is built, so a PortInUse failure reaches the
                // catch with all four locals null and nothing to dispose.
                if (scpService.EnableTcpIp && TcpValidationHelpers.PortInUse(scpService.Port))
                {
                    // The first catch rethrows ScpServiceException unchanged, so callers keep the
                    // specific code.
                    throw new ScpServiceException(ScpServiceExceptionCode.PortInUse, $"Cannot start a service with name \"{scpService.Name}\", because the port \"{scpService.Port}\" is occupied by another application.");
                }

                // The configuration is built first because the listener, the logger category, the
                // watched folder and the storer all read from it.
                cStoreScpConfiguration = await CStoreScpConfiguration.CreateAsync(scpService, _fentaTorApiWrapperFactory, _versionProvider, _uidGenerator, _patientAnonymizedStringProvider, _serviceScopeFactory, _loggerFactory);
                _scpServiceIdConfigurationMap.TryAdd(scpService.Id, cStoreScpConfiguration);

                // The logger category is the service's name. The same logger goes to both the
                // listener and the storer, so both sides of one service log under one category.
                DicomLogger dicomLogger = new DicomLogger(_loggerFactory.CreateLogger(cStoreScpConfiguration.Name));

                if (cStoreScpConfiguration.EnableTcpIp)
                {
                    // The configuration travels as userState, which fo-dicom attaches to each
                    // CStoreScp instance it creates for an incoming association.
                    dicomServer = DicomServer.Create<CStoreScp>("localhost", cStoreScpConfiguration.Port, userState: cStoreScpConfiguration,
                        logger: dicomLogger);
                    // A listener that fails to start is reported through the Exception property
                    // instead of a throw, so it is checked before the server is added to its map.
                    // The ScpServiceException thrown here lands in the first catch, which disposes
                    // the server.
                    if (dicomServer.Exception != null)
                    {
                        cStoreScpConfiguration?.Dispose();
                        throw new ScpServiceException(ScpServiceExceptionCode.Unknown, dicomServer.Exception.Message);
                    }
                    _scpServiceIdDicomServerMap.TryAdd(scpService.Id, dicomServer);
                }

                // Folder watching is independent of TCP/IP, so a service may use either or both.
                if (cStoreScpConfiguration.EnableFolderWatching)
                {
                    // The watcher takes the file-system path of the configured folder URI.
                    dicomFolderWatcher = _dicomFolderWatcherFactory.Create(cStoreScpConfiguration.WatchedFolderPathUri.LocalPath, _configuration, _loggerFactory);
                    _scpServiceIdDicomFolderWatcherMap.TryAdd(scpService.Id, dicomFolderWatcher);

                    dicomFileStorer = _dicomFileStorerFactory.Create(cStoreScpConfiguration, dicomLogger, _cStoreScpAssociationFactory);
                    _scpServiceIdDicomFileStorerMap.TryAdd(scpService.Id, dicomFileStorer);
                    // Subscribing before Start means no batch can be raised while the storer is
                    // not yet attached.
                    dicomFolderWatcher.BatchReady += dicomFileStorer.HandleBatchReadyEventAsync;

                    dicomFolderWatcher.Start();
                }
            }
            catch (ScpServiceException)
            {
                // Cleanup follows stop's order. The watcher is stopped and unsubscribed only when
                // the storer exists, because it is started only after the storer is created and
                // subscribed. If the storer factory threw, the watcher was never started and is
                // only disposed.
                if (dicomFolderWatcher != null)
                {
                    if (dicomFileStorer != null)
                    {
                        dicomFolderWatcher.Stop();
                        dicomFolderWatcher.BatchReady -= dicomFileStorer.HandleBatchReadyEventAsync;
                    }
                    dicomFolderWatcher.Dispose();
                }
                dicomServer?.Dispose();
                cStoreScpConfiguration?.Dispose();
                // Only the entries of this attempt leave the maps, so a retry can add its own and
                // a service already running keeps its entries.
                _scpServiceIdConfigurationMap.TryRemove(new KeyValuePair<Guid, CStoreScpConfiguration>(scpService.Id, cStoreScpConfiguration));
                _scpServiceIdDicomServerMap.TryRemove(new KeyValuePair<Guid, IDicomServer>(scpService.Id, dicomServer));
                _scpServiceIdDicomFolderWatcherMap.TryRemove(new KeyValuePair<Guid, IAgentFileSystemWatcher>(scpService.Id, dicomFolderWatcher));
                _scpServiceIdDicomFileStorerMap.TryRemove(new KeyValuePair<Guid, IDicomFileStorer>(scpService.Id, dicomFileStorer));
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
            catch (Exception ex)
            {
                if (dicomFolderWatcher != null)
                {
                    if (dicomFileStorer != null)
                    {
                        dicomFolderWatcher.Stop();
                        dicomFolderWatcher.BatchReady -= dicomFileStorer.HandleBatchReadyEventAsync;
                    }
                    dicomFolderWatcher.Dispose();
                }
                dicomServer?.Dispose();
                cStoreScpConfiguration?.Dispose();
                _scpServiceIdConfigurationMap.TryRemove(new KeyValuePair<Guid, CStoreScpConfiguration>(scpService.Id, cStoreScpConfiguration));
                _scpServiceIdDicomServerMap.TryRemove(new KeyValuePair<Guid, IDicomServer>(scpService.Id, dicomServer));
                _scpServiceIdDicomFolderWatcherMap.TryRemove(new KeyValuePair<Guid, IAgentFileSystemWatcher>(scpService.Id, dicomFolderWatcher));
                _scpServiceIdDicomFileStorerMap.TryRemove(new KeyValuePair<Guid, IDicomFileStorer>(scpService.Id, dicomFileStorer));
                throw new CStoreScpManagerException(ScpServiceExceptionCode.Default, "An error occurred starting the service " + scpService.Name, ex);
            }
        }

        /// <summary>
        /// Tears down in the reverse of start's order: the folder pipeline first, then the
        /// listener, and the configuration last because the other pieces were built from it. A
        /// service that was never started, or that has a part disabled, has no entry for that part,
        /// which is skipped, so a second call finds nothing to do.
        /// </summary>
        public void StopScpService(ScpService scpService)
        {
            if (scpService == null)
            {
                throw new ArgumentNullException(nameof(scpService));
            }

            try
            {
                // Each part is taken out of its map before teardown. TryRemove hands a value to
                // only one caller, so two concurrent stops cannot both get the same object.
                _scpServiceIdDicomFolderWatcherMap.TryRemove(scpService.Id, out IAgentFileSystemWatcher? dicomFolderWatcher);
                _scpServiceIdDicomFileStorerMap.TryRemove(scpService.Id, out IDicomFileStorer? dicomFileStorer);
                if (dicomFolderWatcher != null)
                {
                    if (dicomFileStorer != null)
                    {
                        dicomFolderWatcher.Stop();
                        dicomFolderWatcher.BatchReady -= dicomFileStorer.HandleBatchReadyEventAsync;
                    }
                    dicomFolderWatcher.Dispose();
                }

                _scpServiceIdDicomServerMap.TryRemove(scpService.Id, out IDicomServer? dicomServer);
                if (dicomServer != null)
                {
                    dicomServer.Stop();
                    dicomServer.Dispose();
                }

                _scpServiceIdConfigurationMap.TryRemove(scpService.Id, out CStoreScpConfiguration? cStoreScpConfiguration);
                cStoreScpConfiguration?.Dispose();
            }
            catch (Exception ex)
            {
                throw new CStoreScpManagerException(ScpServiceExceptionCode.Default, "An error occurred stopping the service " + scpService.Name, ex);
            }

        }

        /// <summary>
        /// Sets the DICOM library's process-wide temporary file folder, so it applies to every
        /// service. Null or empty keeps the current folder.
        /// </summary>
        public void SetTemporaryDicomStorePath(string temporaryStoragePath)
        {
            if (!string.IsNullOrEmpty(temporaryStoragePath))
            {
                TemporaryFile.StoragePath = temporaryStoragePath;
            };
        }
    }
}
