using FentaTor.DicomAgent.Infrastructure.Anonymization;
using FentaTor.DicomAgent.Infrastructure.FileSystem;
using FentaTor.DicomAgent.Infrastructure.RemoteServer;

using System;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// Defines a C-Store SCP configuration used to accept C-Store commands.
    /// </summary>
    public interface ICStoreScpConfiguration : IDisposable
    {
        /// <summary>
        /// Gets the FentaTor API wrapper if activated and proper.
        /// </summary>
        IFentaTorApiWrapper FentaTorApiWrapper { get; }

        /// <summary>
        /// Gets the name of the SCP server.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets whether the configuration includes binding server TCP listener socket to AE title and network configuration settings.
        /// </summary>
        bool EnableTcpIp { get; }

        /// <summary>
        /// Gets the AE title the server AssociationAcceptor instance will listen on.
        /// </summary>
        string AeTitle { get; }

        /// <summary>
        /// Gets the TCP/IP port address the DICOM server AssociationAcceptor component will be listening on.
        /// </summary>
        /// <remarks>
        /// Do not re-assign port numbers between data destinations
        /// or else front end applications in some cases might associate the
        /// same port with more than one monitored resource due to lag time
        /// in expiring cached contexts on client devices (e.g. browsers).
        /// </remarks>
        int Port { get; }

        /// <summary>
        /// Gets whether the configuration includes binding server FileSystemWatcher to rootData scp folder.
        /// </summary>
        bool EnableFolderWatching { get; }

        /// <summary>
        /// Gets the URI the DICOM server FileSystemWatcher component will be monitoring.
        /// </summary>
        /// <remarks>
        /// Include previously configured scp data directory in the
        /// URI as TargetDirectory. Do not re-assign target directories for the SCP
        /// between data destinations or else front end applications in some cases
        /// might associate the same port with more than one monitored resource due
        /// to lag time in expiring cached contexts on client devices (e.g. browsers).
        /// </remarks>
        Uri WatchedFolderPathUri { get; }

        /// <summary>
        /// Gets or sets whether anonymization is enabled.
        /// </summary>
        bool IsAnonymizationEnabled { get; set; }

        /// <summary>
        /// Gets or sets the anonymizer to use when anonymizing incoming data.
        /// </summary>
        IAnonymizer Anonymizer { get; set; }

        /// <summary>
        /// Gets whether remote cloud storage is enabled.
        /// </summary>
        bool IsFentaTorCloudStorageEnabled { get; }

        /// <summary>
        /// Gets the ID of the FentaTor workspace the server stores to.
        /// </summary>
        string WorkspaceId { get; }

        /// <summary>
        /// Gets whether local file storage for original (pre-anonymization) data is enabled.
        /// </summary>
        bool IsLocalFileStorageOriginalEnabled { get; }

        /// <summary>
        /// Gets the URI of the root directory to store original local file data.
        /// </summary>
        Uri LocalFileStorageOriginalRootDirectoryUri { get; }

        /// <summary>
        /// Gets whether local file storage for anonymized data is enabled.
        /// </summary>
        bool IsLocalFileStorageAnonymizedEnabled { get; }

        /// <summary>
        /// Gets the URI of the root directory to store anonymized local file data.
        /// </summary>
        Uri LocalFileStorageAnonymizedRootDirectoryUri { get; }
    }
}
