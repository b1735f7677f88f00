/*
 * Declares the checks made on a service configuration: name, API address and credentials file,
 * TCP/IP, folder watching, anonymization, local storage and destinations. Entry points exist for a
 * new DTO, a stored aggregate and an update that has both. The finer checks take plain values,
 * with a repository and nullable serviceId where uniqueness or overlap between services is
 * involved.
 */
using System;
using System.Threading.Tasks;
using FentaTor.DicomAgent.Application.FileSystem;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;

namespace FentaTor.DicomAgent.Application.Scps.CommandHandlers
{
    public interface IScpCommandValidator
    {
        /// <summary>
        /// Checks a configuration given only as a DTO, using the repository and API wrapper
        /// factory, and yields FentaTorCredentials.
        /// </summary>
        Task<FentaTorCredentials> ValidateNewConfigurationAsync(IScpServiceRepository scpServiceRepository, IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, ScpServiceDto scpServiceDto);
        /// <summary>
        /// Re-checks an already stored aggregate; it takes no repository and yields no value.
        /// </summary>
        Task ValidateExistingConfigurationAsync(IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, ScpService scpService);
        /// <summary>
        /// Receives both the stored aggregate and the incoming DTO and, like the new-service check,
        /// yields FentaTorCredentials.
        /// </summary>
        Task<FentaTorCredentials> ValidateUpdatedConfigurationAsync(IScpServiceRepository scpServiceRepository, IFentaTorApiWrapperFactory fentaTorApiWrapperFactory, ScpService scpServiceToUpdate, ScpServiceDto scpServiceDto);
        void ValidateGeneralConfiguration(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceDto scpServiceDto);
        void ValidateName(string serviceName);
        void ValidateUniqueName(IScpServiceRepository scpServiceRepository, Guid? serviceId, string serviceName);
        void ValidateFentaTorApiConfiguration(string baseUrl, string credentialsFilePath);
        void ValidateBaseUrl(string baseUrl);
        void ValidateCredentialsFilePath(string credentialsFilePath);
        void ValidateSourcesConfiguration(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceDto scpServiceDto);
        /// <summary>
        /// Takes the status, the TCP/IP flag, the AE title and the port, which are the inputs the
        /// AE title and port checks below divide between them.
        /// </summary>
        void ValidateTcpIpConfiguration(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceStatus status, bool enableTcpIp, string aeTitle, int port);
        void ValidateAeTitle(string aeTitle);
        void ValidateUniqueAeTitle(IScpServiceRepository scpServiceRepository, Guid? serviceId, string aeTitle);
        void ValidatePort(int port);
        void ValidateUniquePort(IScpServiceRepository scpServiceRepository, Guid? serviceId, int port);
        /// <summary>
        /// Unlike the unique-port check, this uses no repository, only the status, the TCP/IP flag
        /// and the port.
        /// </summary>
        void ValidatePortNotInUse(ScpServiceStatus status, bool enableTcpIp, int port);
        void ValidateFolderWatchingConfiguration(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceDto scpServiceDto);
        void ValidateWatchedFolderPath(bool enableFolderWatching, string watchedFolderPath);
        void ValidateUniqueWatchedFolderPath(IScpServiceRepository scpServiceRepository, Guid? serviceId, string watchedFolderPath);
        void ValidateWatchedFolderPathIsNotLocalStoragePath(ScpServiceDto scpServiceDto);
        void ValidateWatchedFolderPathIsNotLocalStoragePathOriginal(IScpServiceRepository scpServiceRepository, Guid? serviceId, string watchedFolderPath);
        void ValidateWatchedFolderPathIsNotLocalStoragePathAnonymized(IScpServiceRepository scpServiceRepository, Guid? serviceId, string watchedFolderPath);
        void ValidateAnonymizationConfiguration(bool isAnonymizationEnabled, string anonymizationConfigurationFilePath);
        /// <summary>
        /// The two overloads check destinations from a DTO with the repository or from a stored
        /// aggregate, and both take a built IFentaTorApiWrapper, not the factory.
        /// </summary>
        Task ValidateDestinationsConfigurationAsync(IScpServiceRepository scpServiceRepository, Guid? serviceId, ScpServiceDto scpServiceDto, IFentaTorApiWrapper fentaTorApiWrapper);
        Task ValidateDestinationsConfigurationAsync(ScpService scpService, IFentaTorApiWrapper fentaTorApiWrapper);
        /// <summary>
        /// The cloud storage flag travels with the workspace id, just as the enable flags travel
        /// with the storage paths below.
        /// </summary>
        Task ValidateWorkspaceIdAsync(IFentaTorApiWrapper fentaTorApiWrapper, bool isCloudStorageEnabled, string workspaceId);
        void ValidateOriginalDicomLocalStoragePath(bool isOriginalDicomLocalStorageEnabled, string originalDicomLocalStoragePath);
        void ValidateLocalStoragePathOriginalIsNotWatchedFolderPath(IScpServiceRepository scpServiceRepository, Guid? serviceId, string localStoragePathOriginal);
        void ValidateAnonymizedDicomLocalStoragePath(bool isAnonymizedDicomLocalStorageEnabled, string anonymizedDicomLocalStoragePath);
        void ValidateLocalStoragePathAnonymizedIsNotWatchedFolderPath(IScpServiceRepository scpServiceRepository, Guid? serviceId, string localStoragePathAnonymized);
    }
}
