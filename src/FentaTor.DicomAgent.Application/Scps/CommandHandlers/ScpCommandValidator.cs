using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FentaTor.DicomAgent.Application.FileSystem;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Anonymization.Configuration;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Common;
using FentaTor.DicomAgent.Infrastructure.Extensions;
using FentaTor.DicomAgent.Infrastructure.FileSystem;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;
using FentaTor.Exceptions;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
    /// <summary>
    /// Provides validation for SCP service commands.
    /// </summary>
    public class ScpCommandValidator : IScpCommandValidator
    {
        private readonly IFileSystemService _fileSystemService;
        private readonly IRootDirectoriesProvider _rootDirectoriesProvider;

        public ScpCommandValidator(IFileSystemService fileSystemService, IRootDirectoriesProvider rootDirectoriesProvider)
        {
            _fileSystemService = fileSystemService ?? throw new ArgumentNullException(nameof(fileSystemService));
            _rootDirectoriesProvider = rootDirectoriesProvider ?? throw new ArgumentNullException(nameof(rootDirectoriesProvider));
        }

        /// <summary>
        /// Validates new SCP service configuration.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="fentaTorApiWrapperFactory">FentaTor API wrapper factory.</param>
        /// <param name="scpServiceDto">SCP service information.</param>
        /// <returns>FentaTor credentials.</returns>
        public async Task<FentaTorCredentials> ValidateNewConfigurationAsync(
            IScpServiceRepository scpServiceRepository,
            IFentaTorApiWrapperFactory fentaTorApiWrapperFactory,
            ScpServiceDto scpServiceDto)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));
            if (fentaTorApiWrapperFactory == null)
                throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
            if (scpServiceDto == null)
                throw new ArgumentNullException(nameof(scpServiceDto));

            // Validate general and sources configuration
            ValidateGeneralConfiguration(scpServiceRepository, null, scpServiceDto);
            ValidateSourcesConfiguration(scpServiceRepository, null, scpServiceDto);
            ValidateAnonymizationConfiguration(scpServiceDto.EnableAnonymization, scpServiceDto.AnonymizationConfigurationPath);

            // Locate credentials and build fentaTor API wrapper
            var credentials = CredentialHelpers.Parse(scpServiceDto.CredentialsFilePath);
            var fentaTorApiWrapper = fentaTorApiWrapperFactory.Create(scpServiceDto.BaseUrl, credentials.Id, credentials.Secret);
            await fentaTorApiWrapper.ValidateCredentialsAsync();

            // Validate destinations configuration
            await ValidateDestinationsConfigurationAsync(scpServiceRepository, null, scpServiceDto, fentaTorApiWrapper);

            return credentials;
        }

        /// <summary>
        /// Validates existing SCP service configuration.
        /// </summary>
        /// <param name="fentaTorApiWrapperFactory">FentaTor API wrapper factory.</param>
        /// <param name="scpService">SCP service entity.</param>
        public async Task ValidateExistingConfigurationAsync(IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, ScpService scpService)
        {
            if (fentaTorApiWrapperFactory == null)
                throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
            if (scpService == null)
                throw new ArgumentNullException(nameof(scpService));

            // Validate port not in use
            ValidatePortNotInUse(scpService.Status, scpService.EnableTcpIp, scpService.Port);

            // Validate folder watching
            ValidateWatchedFolderPath(scpService.EnableFolderWatching, scpService.WatchedFolderPath);

            // Validate anonymization configuration
            ValidateAnonymizationConfiguration(scpService.EnableAnonymization, scpService.AnonymizationConfigurationPath);

            // Build FentaTor API wrapper and validate destinations configuration
            var fentatorApiWrapper = fentaTorApiWrapperFactory.Create(scpService.BaseUrl, scpService.ClientId, scpService.ClientSecret);
            await fentatorApiWrapper.ValidateCredentialsAsync();
            await ValidateDestinationsConfigurationAsync(scpService, fentatorApiWrapper);
        }

        /// <summary>
        /// Validates updated SCP service configuration.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="fentaTorApiWrapperFactory">FentaTor API wrapper factory.</param>
        /// <param name="scpServiceToUpdate">SCP service entity.</param>
        /// <param name="scpServiceDto">SCP service information.</param>
        /// <returns>FentaTor credentials.</returns>
        public async Task<FentaTorCredentials> ValidateUpdatedConfigurationAsync(
            IScpServiceRepository scpServiceRepository,
            IFentaTorApiWrapperFactory fentaTorApiWrapperFactory,
            ScpService scpServiceToUpdate,
            ScpServiceDto scpServiceDto)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));
            if (fentaTorApiWrapperFactory == null)
                throw new ArgumentNullException(nameof(fentaTorApiWrapperFactory));
            if (scpServiceToUpdate == null)
                throw new ArgumentNullException(nameof(scpServiceToUpdate));
            if (scpServiceDto == null)
                throw new ArgumentNullException(nameof(scpServiceDto));

            // Validate name
            ValidateName(scpServiceDto.Name);
            ValidateUniqueName(scpServiceRepository, scpServiceToUpdate.Id, scpServiceDto.Name);

            // Validate base URL
            ValidateBaseUrl(scpServiceDto.BaseUrl);

            // Validate credentials
            var credentials = new FentaTorCredentials()
            {
                Id = scpServiceToUpdate.ClientId,
                Secret = scpServiceToUpdate.ClientSecret
            };
            if (!String.IsNullOrEmpty(scpServiceDto.CredentialsFilePath))
            {
                ValidateCredentialsFilePath(scpServiceDto.CredentialsFilePath);
                credentials = CredentialHelpers.Parse(scpServiceDto.CredentialsFilePath);
            }

            // Validate sources configuration
            ValidateSourcesConfiguration(scpServiceRepository, scpServiceToUpdate.Id, scpServiceDto);

            // Validate anonymization configuration
            ValidateAnonymizationConfiguration(scpServiceDto.EnableAnonymization, scpServiceDto.AnonymizationConfigurationPath);

            // Build FentaTor API wrapper and validate destinations configuration
            var fentaTorApiWrapper = fentaTorApiWrapperFactory.Create(scpServiceDto.BaseUrl, credentials.Id, credentials.Secret);
            await fentaTorApiWrapper.ValidateCredentialsAsync();
            await ValidateDestinationsConfigurationAsync(scpServiceRepository, scpServiceToUpdate.Id, scpServiceDto, fentaTorApiWrapper);

            return credentials;
        }

        /// <summary>
        /// Validates general configuration.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="scpServiceDto">SCP service information.</param>
        public void ValidateGeneralConfiguration(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceDto scpServiceDto)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));
            if (scpServiceDto == null)
                throw new ArgumentNullException(nameof(scpServiceDto));

            ValidateName(scpServiceDto.Name);
            ValidateUniqueName(scpServiceRepository, serviceId, scpServiceDto.Name);
            ValidateFentaTorApiConfiguration(scpServiceDto.BaseUrl, scpServiceDto.CredentialsFilePath);
        }

        /// <summary>
        /// Validates service name.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        public void ValidateName(string serviceName)
        {
            if (String.IsNullOrWhiteSpace(serviceName))
                throw new ScpServiceException(ScpServiceExceptionCode.ServiceNameMissing, "The service name must be non-empty.");
        }

        /// <summary>
        /// Validates service name is unique.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="serviceName">Service name.</param>
        public void ValidateUniqueName(IScpServiceRepository scpServiceRepository, Guid? serviceId, string serviceName)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));

            // Validate whether the service name is unique
            var action = (serviceId != null) ? "updating" : "creating";
            if ((action == "updating" && scpServiceRepository.Where(s => s.Id != serviceId.Value && String.Equals(serviceName, s.Name)).Any()) ||
                (action != "updating" && scpServiceRepository.Where(s => String.Equals(serviceName, s.Name)).Any()))
            {
                throw new ScpServiceException(ScpServiceExceptionCode.ServiceNameConflict, $"The name \"{serviceName}\" is already assigned to another service.");
            }
        }

        /// <summary>
        /// Validates FentaTor API configuration requirements.
        /// </summary>
        /// <param name="baseUrl">Base URL.</param>
        /// <param name="credentialsFilePath">Credentials file path.</param>
        public void ValidateFentaTorApiConfiguration(string baseUrl, string credentialsFilePath)
        {
            ValidateBaseUrl(baseUrl);
            ValidateCredentialsFilePath(credentialsFilePath);
        }

        /// <summary>
        /// Validates base URL.
        /// </summary>
        /// <param name="baseUrl">Base URL.</param>
        public void ValidateBaseUrl(string baseUrl)
        {
            if (String.IsNullOrWhiteSpace(baseUrl))
                throw new ScpServiceException(ScpServiceExceptionCode.BaseUrlMissing, "The base URL is required.");
        }

        /// <summary>
        /// Validates credentials file path.
        /// </summary>
        /// <param name="credentialsFilePath">Credentials file path.</param>
        public void ValidateCredentialsFilePath(string credentialsFilePath)
        {
            _fileSystemService.ValidatePathIsContainedWithinDirectory(false, "credentials", credentialsFilePath, _rootDirectoriesProvider.Credentials, ScpServiceExceptionCode.CredentialsPathUnique);
        }

        /// <summary>
        /// Validates DICOM sources configuration.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="scpServiceDto">SCP service information.</param>
        public void ValidateSourcesConfiguration(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceDto scpServiceDto)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));
            if (scpServiceDto == null)
                throw new ArgumentNullException(nameof(scpServiceDto));

            if (!scpServiceDto.EnableTcpIp && !scpServiceDto.EnableFolderWatching)
                throw new ScpServiceException(ScpServiceExceptionCode.NoSourcesEnabled, "At least one DICOM source must be enabled.");

            // Validate TCP/IP configuration
            var status = !String.IsNullOrWhiteSpace(scpServiceDto.Status) ? Enum.Parse<ScpServiceStatus>(scpServiceDto.Status) : ScpServiceStatus.Unknown;
            ValidateTcpIpConfiguration(scpServiceRepository, serviceId, status, scpServiceDto.EnableTcpIp, scpServiceDto.AeTitle, scpServiceDto.Port);

            // Validate folder watching configuration
            ValidateFolderWatchingConfiguration(scpServiceRepository, serviceId, scpServiceDto);
        }

        /// <summary>
        /// Validates TCP/IP configuration.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="status">SCP service status.</param>
        /// <param name="enableTcpIp">Value indicating whether TCP/IP should be enabled.</param>
        /// <param name="aeTitle">Application entity (AE) title.</param>
        /// <param name="port">Port number.</param>
        public void ValidateTcpIpConfiguration(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceStatus status, bool enableTcpIp, string aeTitle, int port)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));

            if (enableTcpIp)
            {
                // Valid AE title
                ValidateAeTitle(aeTitle);

                // Unique AE title
                ValidateUniqueAeTitle(scpServiceRepository, serviceId, aeTitle);

                // Valid port
                ValidatePort(port);

                // Unique port
                ValidateUniquePort(scpServiceRepository, serviceId, port);

                // Port not in use
                ValidatePortNotInUse(status, enableTcpIp, port);
            }
        }

        /// <summary>
        /// Validates AE title.
        /// </summary>
        /// <param name="aeTitle">Application entity (AE) title.</param>
        public void ValidateAeTitle(string aeTitle)
        {
            // Valid AE title
            Regex invalidAeTitleChars = new Regex("[\u001B\r\n\f\\\\]+");
            if (String.IsNullOrWhiteSpace(aeTitle) || aeTitle.Length > 16 || invalidAeTitleChars.IsMatch(aeTitle))
                throw new ScpServiceException(ScpServiceExceptionCode.AeTitleInvalidOrMissing, "The AE title must be non-empty, 16 characters or less, and cannot contain a backslash, LF, FF, CR, or ESC.");
        }

        /// <summary>
        /// Validates AE title is unique.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="aeTitle">Application entity (AE) title.</param>
        public void ValidateUniqueAeTitle(IScpServiceRepository scpServiceRepository, Guid? serviceId, string aeTitle)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));

            // Unique AE title
            var action = (serviceId != null) ? "updating" : "creating";
            if ((action == "updating" && scpServiceRepository.Where(s => s.Id != serviceId.Value && s.EnableTcpIp && String.Equals(aeTitle, s.AeTitle)).Any()) ||
                (action != "updating" && scpServiceRepository.Where(s => s.EnableTcpIp && String.Equals(aeTitle, s.AeTitle)).Any()))
            {
                throw new ScpServiceException(ScpServiceExceptionCode.AeTitleConflict, $"The AE title \"{aeTitle}\" is already assigned to another service.");
            }
        }

        /// <summary>
        /// Validates port.
        /// </summary>
        /// <param name="port">Port number.</param>
        public void ValidatePort(int port)
        {
            // Valid port
            if (port < 1 || IPEndPoint.MaxPort < port)
                throw new ScpServiceException(ScpServiceExceptionCode.PortInvalidOrMissing, "The port number must be between 1 and 65535.");
        }

        /// <summary>
        /// Validates port is unique.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="port">Port number.</param>
        public void ValidateUniquePort(IScpServiceRepository scpServiceRepository, Guid? serviceId, int port)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));

            // Validate uniqueness
            var action = (serviceId != null) ? "updating" : "creating";
            if ((action == "updating" && scpServiceRepository.Where(s => s.Id != serviceId.Value && s.EnableTcpIp && s.Port == port).Any()) ||
                (action != "updating" && scpServiceRepository.Where(s => s.EnableTcpIp && s.Port == port).Any()))
            {
                throw new ScpServiceException(ScpServiceExceptionCode.PortConflict, $"The port {port} is already assigned to another service.");
            }
        }

        /// <summary>
        /// Validates port is not in use.
        /// </summary>
        /// <param name="status">SCP service status.</param>
        /// <param name="enableTcpIp">Value indicating whether TCP/IP should be enabled.</param>
        /// <param name="port">Port number.</param>
        public void ValidatePortNotInUse(ScpServiceStatus status, bool enableTcpIp, int port)
        {
            if (status != ScpServiceStatus.Running &&
                enableTcpIp &&
                TcpValidationHelpers.PortInUse(port))
            {
                throw new ScpServiceException(ScpServiceExceptionCode.PortInUse, $"The port {port} is occupied by another application.");
            }
        }

        /// <summary>
        /// Validates folder watching configuration.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="scpServiceDto">SCP service information.</param>
        public void ValidateFolderWatchingConfiguration(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceDto scpServiceDto)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));
            if (scpServiceDto == null)
                throw new ArgumentNullException(nameof(scpServiceDto));

            if (scpServiceDto.EnableFolderWatching)
            {
                _fileSystemService.ValidatePathIsContainedWithinDirectory(true, "watched", scpServiceDto.WatchedFolderPath, _rootDirectoriesProvider.Watched, ScpServiceExceptionCode.WatchedFolderPathInvalidOrMissing);
                ValidateUniqueWatchedFolderPath(scpServiceRepository, serviceId, scpServiceDto.WatchedFolderPath);
                ValidateWatchedFolderPathIsNotLocalStoragePath(scpServiceDto);
                ValidateWatchedFolderPathIsNotLocalStoragePathOriginal(scpServiceRepository, serviceId, scpServiceDto.WatchedFolderPath);
                ValidateWatchedFolderPathIsNotLocalStoragePathAnonymized(scpServiceRepository, serviceId, scpServiceDto.WatchedFolderPath);
            }
        }

        /// <summary>
        /// Validates watched folder path.
        /// </summary>
        /// <param name="enableFolderWatching">Value indicating whether folder watching should be enabled.</param>
        /// <param name="watchedFolderPath">Path of the watched folder.</param>
        public void ValidateWatchedFolderPath(bool enableFolderWatching, string watchedFolderPath)
        {
            if (enableFolderWatching)
            {
                _fileSystemService.ValidatePathIsContainedWithinDirectory(true, "watched", watchedFolderPath, _rootDirectoriesProvider.Watched, ScpServiceExceptionCode.WatchedFolderPathInvalidOrMissing);
            }
        }

        /// <summary>
        /// Validates watched folder path is unique.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="watchedFolderPath">Watched folder path.</param>
        public void ValidateUniqueWatchedFolderPath(IScpServiceRepository scpServiceRepository, Guid? serviceId, string watchedFolderPath)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));

            // Validate uniqueness
            var action = (serviceId != null) ? "updating" : "creating";
            if ((action == "updating" && scpServiceRepository.Where(s => s.Id != serviceId.Value && s.EnableFolderWatching && String.Equals(watchedFolderPath, s.WatchedFolderPath)).Any()) ||
                (action != "updating" && scpServiceRepository.Where(s => s.EnableFolderWatching && String.Equals(watchedFolderPath, s.WatchedFolderPath)).Any()))
            {
                throw new ScpServiceException(ScpServiceExceptionCode.WatchedFolderPathConflict, $"The watched folder path \"{watchedFolderPath}\" is already assigned to another service.");
            }
        }

        /// <summary>
        /// Validates watched folder path is not the same as the DICOM local storage path.
        /// </summary>
        /// <param name="scpServiceDto">SCP service information.</param>
        public void ValidateWatchedFolderPathIsNotLocalStoragePath(ScpServiceDto scpServiceDto)
        {
            if (scpServiceDto == null)
                throw new ArgumentNullException(nameof(scpServiceDto));

            if (scpServiceDto.EnableLocalStorageOriginal &&
                String.Equals(scpServiceDto.WatchedFolderPath, scpServiceDto.LocalStoragePathOriginal))
            {
                throw new ScpServiceException(ScpServiceExceptionCode.NoMatchOfWatchedAndLocalStoragePath, $"The watched folder path \"{scpServiceDto.WatchedFolderPath}\" is assigned as the original DICOM local storage path.");
            }
            if (scpServiceDto.EnableLocalStorageAnonymized &&
                String.Equals(scpServiceDto.WatchedFolderPath, scpServiceDto.LocalStoragePathAnonymized))
            {
                throw new ScpServiceException(ScpServiceExceptionCode.NoMatchOfWatchedAndLocalStoragePath, $"The watched folder path \"{scpServiceDto.WatchedFolderPath}\" is assigned as the anonymized DICOM local storage path.");
            }
        }

        /// <summary>
        /// Validates watched folder path is not the same as the original DICOM local storage path of another service.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="watchedFolderPath">Watched folder path.</param>
        public void ValidateWatchedFolderPathIsNotLocalStoragePathOriginal(IScpServiceRepository scpServiceRepository, Guid? serviceId, string watchedFolderPath)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));

            var action = (serviceId != null) ? "updating" : "creating";
            bool match = false;
            string serviceName = string.Empty;
            if (action == "updating")
            {
                var conflict = scpServiceRepository.Where(s => s.Id != serviceId.Value && s.EnableLocalStorageOriginal && String.Equals(watchedFolderPath, s.LocalStoragePathOriginal)).FirstOrDefault();
                if (conflict != null)
                {
                    match = true;
                    serviceName = conflict.Name;
                }
            }
            else
            {
                var conflict = scpServiceRepository.Where(s => s.EnableLocalStorageOriginal && String.Equals(watchedFolderPath, s.LocalStoragePathOriginal)).FirstOrDefault();
                if (conflict != null)
                {
                    match = true;
                    serviceName = conflict.Name;
                }
            }
            if (match)
            {
                throw new ScpServiceException(ScpServiceExceptionCode.NoMatchOfWatchedAndLocalStoragePath, $"The watched folder path \"{watchedFolderPath}\" is assigned as the original DICOM local storage path for service \"{serviceName}\".");
            }
        }

        /// <summary>
        /// Validates watched folder path is not the same as the anonymized DICOM local storage path of another service.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="watchedFolderPath">Watched folder path.</param>
        public void ValidateWatchedFolderPathIsNotLocalStoragePathAnonymized(IScpServiceRepository scpServiceRepository, Guid? serviceId, string watchedFolderPath)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));

            var action = (serviceId != null) ? "updating" : "creating";
            bool match = false;
            string serviceName = string.Empty;
            if (action == "updating")
            {
                var conflict = scpServiceRepository.Where(s => s.Id != serviceId.Value && s.EnableLocalStorageAnonymized && String.Equals(watchedFolderPath, s.LocalStoragePathAnonymized)).FirstOrDefault();
                if (conflict != null)
                {
                    match = true;
                    serviceName = conflict.Name;
                }
            }
            else
            {
                var conflict = scpServiceRepository.Where(s => s.EnableLocalStorageAnonymized && String.Equals(watchedFolderPath, s.LocalStoragePathAnonymized)).FirstOrDefault();
                if (conflict != null)
                {
                    match = true;
                    serviceName = conflict.Name;
                }
            }
            if (match)
            {
                throw new ScpServiceException(ScpServiceExceptionCode.NoMatchOfWatchedAndLocalStoragePath, $"The watched folder path \"{watchedFolderPath}\" is assigned as the anonymized DICOM local storage path for service \"{serviceName}\".");
            }
        }

        /// <summary>
        /// Validates anonymization configuration.
        /// </summary>
        /// <param name="isAnonymizationEnabled">Indicates whether anonymization is enabled.</param>
        /// <param name="anonymizationConfigurationFilePath">Anonymization configuration file path.</param>
        public void ValidateAnonymizationConfiguration(bool isAnonymizationEnabled, string anonymizationConfigurationFilePath)
        {
            if (isAnonymizationEnabled)
            {
                _fileSystemService.ValidatePathIsContainedWithinDirectory(false, "anonymization configuration", anonymizationConfigurationFilePath, _rootDirectoriesProvider.AnonymizationConfiguration, ScpServiceExceptionCode.AnonymizationConfigurationPathUnique);
                // Validate the XML file for the Anonymization Configuration
                try
                {
                    var anonymizationConfig = new AnonymizationConfiguration();
                    anonymizationConfig.LoadXml(anonymizationConfigurationFilePath);
                }
                catch (Exception ex)
                {
                    throw new ScpServiceException(ScpServiceExceptionCode.AnonymizationConfigurationPathUnique, $"Anonymization configuration error: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Validates destinations configuration.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="scpServiceDto">SCP service information.</param>
        /// <param name="fentaTorApiWrapper">FentaTor API wrapper.</param>
        public async Task ValidateDestinationsConfigurationAsync(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceDto scpServiceDto, IFentaTorApiWrapper fentaTorApiWrapper)
        {
            if (scpServiceDto == null)
                throw new ArgumentNullException(nameof(scpServiceDto));
            if (fentaTorApiWrapper == null)
                throw new ArgumentNullException(nameof(fentaTorApiWrapper));

            // Validate workspace ID
            await ValidateWorkspaceIdAsync(fentaTorApiWrapper, scpServiceDto.EnableCloudStorage, scpServiceDto.WorkspaceId);

            // Validate local storage for original DICOM files
            ValidateOriginalDicomLocalStoragePath(scpServiceDto.EnableLocalStorageOriginal, scpServiceDto.LocalStoragePathOriginal);
            ValidateLocalStoragePathOriginalIsNotWatchedFolderPath(scpServiceRepository, serviceId, scpServiceDto.LocalStoragePathOriginal);

            // Validate local storage for anonymized DICOM files
            ValidateAnonymizedDicomLocalStoragePath(scpServiceDto.EnableLocalStorageAnonymized, scpServiceDto.LocalStoragePathAnonymized);
            ValidateLocalStoragePathAnonymizedIsNotWatchedFolderPath(scpServiceRepository, serviceId, scpServiceDto.LocalStoragePathAnonymized);
        }

        /// <summary>
        /// Validates existing destinations configuration.
        /// </summary>
        /// <param name="scpService">SCP service entity.</param>
        /// <param name="fentaTorApiWrapper">FentaTor API wrapper.</param>
        public async Task ValidateDestinationsConfigurationAsync(ScpService scpService, IFentaTorApiWrapper fentaTorApiWrapper)
        {
            if (scpService == null)
                throw new ArgumentNullException(nameof(scpService));
            if (fentaTorApiWrapper == null)
                throw new ArgumentNullException(nameof(fentaTorApiWrapper));

            // Validate workspace ID
            await ValidateWorkspaceIdAsync(fentaTorApiWrapper, scpService.EnableCloudStorage, scpService.WorkspaceId);

            // Validate local storage for original DICOM files
            ValidateOriginalDicomLocalStoragePath(scpService.EnableLocalStorageOriginal, scpService.LocalStoragePathOriginal);

            // Validate local storage for anonymized DICOM files
            ValidateAnonymizedDicomLocalStoragePath(scpService.EnableLocalStorageAnonymized, scpService.LocalStoragePathAnonymized);
        }

        /// <summary>
        /// Validates workspace ID.
        /// </summary>
        /// <param name="fentaTorApiWrapper">FentaTor API wrapper.</param>
        /// <param name="isCloudStorageEnabled">Value indicating whether cloud storage is enabled.</param>
        /// <param name="workspaceId">Workspace ID.</param>
        public async Task ValidateWorkspaceIdAsync(IFentaTorApiWrapper fentaTorApiWrapper, bool isCloudStorageEnabled, string workspaceId)
        {
            if (fentaTorApiWrapper == null)
                throw new ArgumentNullException(nameof(fentaTorApiWrapper));

            if (isCloudStorageEnabled)
            {
                if (workspaceId == null)
                    throw new ArgumentNullException(nameof(workspaceId));

                try
                {
                    await fentaTorApiWrapper.ResolveWorkspaceAsync(workspaceId);
                }
                catch (FentaTorWorkspaceLookupException)
                {
                    throw new ScpServiceException(ScpServiceExceptionCode.WorkspaceIdConflict, $"The workspace ID '{workspaceId}' is invalid.");
                }
            }
        }

        /// <summary>
        /// Validates original DICOM local storage settings.
        /// </summary>
        /// <param name="isOriginalDicomLocalStorageEnabled">Value indicating whether original DICOM local storage should be enabled.</param>
        /// <param name="originalDicomLocalStoragePath">Original DICOM local storage path.</param>
        public void ValidateOriginalDicomLocalStoragePath(bool isOriginalDicomLocalStorageEnabled, string originalDicomLocalStoragePath)
        {
            if (isOriginalDicomLocalStorageEnabled)
            {
                _fileSystemService.ValidatePathIsContainedWithinDirectory(true, "original DICOM local storage", originalDicomLocalStoragePath, _rootDirectoriesProvider.OriginalDicomLocalStorage, ScpServiceExceptionCode.OriginalDicomLocalStoragePathInvalidOrMissing);
            }
        }

        /// <summary>
        /// Validates original DICOM local storage path is not the same as the watched folder path.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="localStoragePathOriginal">Local storage path for original DICOM files.</param>
        public void ValidateLocalStoragePathOriginalIsNotWatchedFolderPath(IScpServiceRepository scpServiceRepository, Guid? serviceId, string localStoragePathOriginal)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));

            var action = (serviceId != null) ? "updating" : "creating";
            bool match = false;
            string serviceName = string.Empty;
            if (action == "updating")
            {
                var conflict = scpServiceRepository.Where(s => s.Id != serviceId.Value && s.EnableFolderWatching && String.Equals(localStoragePathOriginal, s.WatchedFolderPath)).FirstOrDefault();
                if (conflict != null)
                {
                    match = true;
                    serviceName = conflict.Name;
                }
            }
            else
            {
                var conflict = scpServiceRepository.Where(s => s.EnableFolderWatching && String.Equals(localStoragePathOriginal, s.WatchedFolderPath)).FirstOrDefault();
                if (conflict != null)
                {
                    match = true;
                    serviceName = conflict.Name;
                }
            }
            if (match)
            {
                throw new ScpServiceException(ScpServiceExceptionCode.NoMatchOfLocalStoragePathAndWatchedFolderPath, $"The original DICOM local storage path \"{localStoragePathOriginal}\" is assigned as the watched folder path for service \"{serviceName}\".");
            }
        }

        /// <summary>
        /// Validates anonymized DICOM local storage settings.
        /// </summary>
        /// <param name="isAnonymizedDicomLocalStorageEnabled">Value indicating whether anonymized DICOM local storage should be enabled.</param>
        /// <param name="anonymizedDicomLocalStoragePath">Anonymized DICOM local storage path.</param>
        public void ValidateAnonymizedDicomLocalStoragePath(bool isAnonymizedDicomLocalStorageEnabled, string anonymizedDicomLocalStoragePath)
        {
            if (isAnonymizedDicomLocalStorageEnabled)
            {
                _fileSystemService.ValidatePathIsContainedWithinDirectory(true, "anonymized DICOM local storage", anonymizedDicomLocalStoragePath, _rootDirectoriesProvider.AnonymizedDicomLocalStorage, ScpServiceExceptionCode.AnonymizedDicomLocalStoragePathInvalidOrMissing);
            }
        }

        /// <summary>
        /// Validates anonymized DICOM local storage path is not the same as the watched folder path.
        /// </summary>
        /// <param name="scpServiceRepository">SCP service repository.</param>
        /// <param name="serviceId">Service ID.</param>
        /// <param name="localStoragePathAnonymized">Local storage path for anonymized DICOM files.</param>
        public void ValidateLocalStoragePathAnonymizedIsNotWatchedFolderPath(IScpServiceRepository scpServiceRepository, Guid? serviceId, string localStoragePathAnonymized)
        {
            if (scpServiceRepository == null)
                throw new ArgumentNullException(nameof(scpServiceRepository));

            var action = (serviceId != null) ? "updating" : "creating";
            bool match = false;
            string serviceName = string.Empty;
            if (action == "updating")
            {
                var conflict = scpServiceRepository.Where(s => s.Id != serviceId.Value && s.EnableFolderWatching && String.Equals(localStoragePathAnonymized, s.WatchedFolderPath)).FirstOrDefault();
                if (conflict != null)
                {
                    match = true;
                    serviceName = conflict.Name;
                }
            }
            else
            {
                var conflict = scpServiceRepository.Where(s => s.EnableFolderWatching && String.Equals(localStoragePathAnonymized, s.WatchedFolderPath)).FirstOrDefault();
                if (conflict != null)
                {
                    match = true;
                    serviceName = conflict.Name;
                }
            }
            if (match)
            {
                throw new ScpServiceException(ScpServiceExceptionCode.NoMatchOfLocalStoragePathAndWatchedFolderPath, $"The anonymized DICOM local storage path \"{localStoragePathAnonymized}\" is assigned as the watched folder path for service \"{serviceName}\".");
            }
        }
    }
}
