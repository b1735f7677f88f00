/*
 * Turns a stored ScpService record into the runtime settings of a C-STORE receiver: TCP listening,
 * folder watching, anonymization, cloud upload, and local storage of original and anonymized
 * copies. CreateAsync first rejects null dependencies, then builds an API wrapper and awaits its
 * credential check before copying any setting. Each optional group is filled only when its flag is
 * on, and the related values stay null, zero or false otherwise. When anonymization is on, the
 * configuration file stays open until Dispose. Any failure after the object is created disposes it
 * and rethrows.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FentaTor.DicomAgent.Domain.Anonymization.Configuration;
using FentaTor.DicomAgent.Domain.Anonymization.Tools;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Anonymization;
using FentaTor.DicomAgent.Infrastructure.Common;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using System;
using System.IO;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    public class CStoreScpConfiguration : ICStoreScpConfiguration, IDisposable
    {
        /// <summary>
        /// Held open from CreateAsync until Dispose with read-only sharing, so others can open the
        /// anonymization file for reading but not for writing while this configuration lives.
        /// </summary>
        FileStream _anonymizationConfigurationFileStream;

        /// <summary>
        /// Set once Dispose has run, so later calls do nothing.
        /// </summary>
        bool _disposed;

        public IFentaTorApiWrapper FentaTorApiWrapper { get; private set; }

        public string Name { get; private set; }

        public bool EnableTcpIp { get; private set; }

        public string AeTitle { get; private set; }

        public int Port { get; private set; }

        public bool EnableFolderWatching { get; private set; }

        public Uri WatchedFolderPathUri { get; private set; }

        /// <summary>
        /// Unlike most other settings, this property and Anonymizer can be replaced by any caller
        /// after creation.
        /// </summary>
        public bool IsAnonymizationEnabled { get; set; }

        public IAnonymizer Anonymizer { get; set; }

        public bool IsFentaTorCloudStorageEnabled { get; private set; }

        public string WorkspaceId { get; private set; }

        public bool IsLocalFileStorageOriginalEnabled { get; private set; }

        public Uri LocalFileStorageOriginalRootDirectoryUri { get; private set; }

        public bool IsLocalFileStorageAnonymizedEnabled { get; private set; }

        public Uri LocalFileStorageAnonymizedRootDirectoryUri { get; private set; }

        public static async Task<CStoreScpConfiguration> CreateAsync(ScpService scpService, IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, IVersionProvider versionProvider, IUidGenerator uidGenerator, IPatientAnonymizedStringProvider patientAnonymizedStringProvider, IServiceScopeFactory serviceScopeFactory, ILoggerFactory loggerFactory)
        {
            if (scpService == null) throw new ArgumentNullException(nameof(scpService));

            if (fentaTorApiWrapperFactory == null) throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));

            if (versionProvider == null) throw new ArgumentNullException(nameof(versionProvider));

            if (uidGenerator == null) throw new ArgumentNullException(nameof(uidGenerator));

            if (patientAnonymizedStringProvider == null) throw new ArgumentNullException(nameof(patientAnonymizedStringProvider));

            if (serviceScopeFactory == null) throw new ArgumentNullException(nameof(serviceScopeFactory));

            if (loggerFactory == null) throw new ArgumentNullException(nameof(loggerFactory));

            IFentaTorApiWrapper fentaTorApiWrapper = fentaTorApiWrapperFactory.Create(scpService.BaseUrl, scpService.ClientId, scpService.ClientSecret);
            // Awaited before the configuration object exists, so if this throws there is nothing
            // to dispose.
            await fentaTorApiWrapper.GetCredentialsStatusAsync();

            CStoreScpConfiguration cStoreScpConfiguration = new CStoreScpConfiguration();
            try
            {
                cStoreScpConfiguration.Name = scpService.Name;

                cStoreScpConfiguration.EnableTcpIp = scpService.EnableTcpIp;
                if (cStoreScpConfiguration.EnableTcpIp)
                {
                    cStoreScpConfiguration.AeTitle = scpService.AeTitle;
                    cStoreScpConfiguration.Port = scpService.Port;
                }

                cStoreScpConfiguration.EnableFolderWatching = scpService.EnableFolderWatching;
                if (cStoreScpConfiguration.EnableFolderWatching)
                {
                    cStoreScpConfiguration.WatchedFolderPathUri = new Uri($@"file://{scpService.WatchedFolderPath}{Path.DirectorySeparatorChar}".Replace(" ", "%20"));
                }

                cStoreScpConfiguration.IsAnonymizationEnabled = scpService.EnableAnonymization;
                cStoreScpConfiguration._anonymizationConfigurationFileStream = null;
                if (cStoreScpConfiguration.IsAnonymizationEnabled)
                {
                    try
                    {
                        AnonymizationConfiguration anonymizationConfiguration = new AnonymizationConfiguration();
                        // Opened before parsing so that writers stay locked out for this object's
                        // lifetime. LoadXml receives only the path and not this stream, and read
                        // sharing lets the file be opened again for reading.
                        cStoreScpConfiguration._anonymizationConfigurationFileStream = new FileStream(scpService.AnonymizationConfigurationPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        anonymizationConfiguration.LoadXml(scpService.AnonymizationConfigurationPath);
                        cStoreScpConfiguration.Anonymizer = new Anonymizer(versionProvider, uidGenerator, patientAnonymizedStringProvider, anonymizationConfiguration, serviceScopeFactory, loggerFactory);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in this block, such as a missing file or an exception from
                        // LoadXml or the Anonymizer constructor, surfaces as a ScpServiceException
                        // carrying only the original message.
                        throw new ScpServiceException(ScpServiceExceptionCode.LoadAnonymizationConfigurationFailure, ex.Message);
                    }
                }

                // When cloud storage is disabled, FentaTorApiWrapper and WorkspaceId stay null,
                // even though the wrapper was created and checked above.
                if (scpService.EnableCloudStorage)
                {
                    cStoreScpConfiguration.FentaTorApiWrapper = fentaTorApiWrapper;
                    // Always true here, since this line only runs inside the enabled branch.
                    cStoreScpConfiguration.IsFentaTorCloudStorageEnabled = scpService.EnableCloudStorage;
                    cStoreScpConfiguration.WorkspaceId = scpService.WorkspaceId;
                }

                cStoreScpConfiguration.IsLocalFileStorageOriginalEnabled = scpService.EnableLocalStorageOriginal;
                if (cStoreScpConfiguration.IsLocalFileStorageOriginalEnabled)
                {
                    cStoreScpConfiguration.LocalFileStorageOriginalRootDirectoryUri = new Uri($@"file://{scpService.LocalStoragePathOriginal}{Path.DirectorySeparatorChar}".Replace(" ", "%20"));
                }

                cStoreScpConfiguration.IsLocalFileStorageAnonymizedEnabled = scpService.EnableLocalStorageAnonymized;
                if (cStoreScpConfiguration.IsLocalFileStorageAnonymizedEnabled)
                {
                    cStoreScpConfiguration.LocalFileStorageAnonymizedRootDirectoryUri = new Uri($@"file://{scpService.LocalStoragePathAnonymized}{Path.DirectorySeparatorChar}".Replace(" ", "%20"));
                }
            }
            catch (Exception)
            {
                // Closes the anonymization file stream if it was already opened, for example when
                // LoadXml throws after the FileStream succeeded, then rethrows with the original
                // stack.
                cStoreScpConfiguration.Dispose();
                throw;
            }

            return cStoreScpConfiguration;
        }

        protected virtual void Dispose(bool disposing)
        {
            // Guards against closing the stream twice when Dispose is called repeatedly.
            if (!_disposed)
            {
                // The stream is only touched when called from Dispose(). A false argument only
                // marks the object as disposed.
                if (disposing)
                {
                    if (_anonymizationConfigurationFileStream != null)
                    {
                        _anonymizationConfigurationFileStream.Close();
                        _anonymizationConfigurationFileStream = null;
                    }
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime that no finalizer work remains for this object, since the stream
            // is already closed.
            GC.SuppressFinalize(this);
        }
    }
}
