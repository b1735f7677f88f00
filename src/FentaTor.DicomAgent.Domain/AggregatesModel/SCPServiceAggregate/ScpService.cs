/*
 * Holds the stored settings of one receiving service. Each property is a column of the ScpServices
 * table, and the create handler fills them from a DTO.
 */
using FentaTor.DicomAgent.Domain.SeedWork;

namespace FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate
{
    /// <summary>
    /// One receiving service: its DICOM sources, anonymization, destinations and status.
    /// </summary>
    public class ScpService : Entity, IAggregateRoot
    {
        public string Name { get; set; }
        public bool EnableTcpIp { get; set; }
        public string AeTitle { get; set; }
        /// <summary>
        /// Unique across services by a database index, as are Name and AeTitle.
        /// </summary>
        public int Port { get; set; }
        public bool EnableFolderWatching { get; set; }
        public string WatchedFolderPath { get; set; }
        public string BaseUrl { get; set; }
        /// <summary>
        /// Set from the credentials returned at creation, and read back when workspaces are listed
        /// without a file.
        /// </summary>
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public bool EnableAnonymization { get; set; }
        public string AnonymizationConfigurationPath { get; set; }
        public bool EnableCloudStorage { get; set; }
        public string WorkspaceId { get; set; }
        public bool EnableLocalStorageOriginal { get; set; }
        public string LocalStoragePathOriginal { get; set; }
        public bool EnableLocalStorageAnonymized { get; set; }
        public string LocalStoragePathAnonymized { get; set; }
        /// <summary>
        /// Stored as an integer. New services start Stopped, and delete refuses Running ones.
        /// </summary>
        public ScpServiceStatus Status { get; set; }
    }
}
