using FentaTor.DicomAgent.Infrastructure.RemoteServer.Models;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.RemoteServer
{

    /// <summary>
    /// Defines a FentaTor API wrapper instances work against.
    /// </summary>
    /// <remarks>
    /// Exists because interfaces have limitations and inheritance outside of interface
    /// implementation can take place when passing parameters or returning object between
    /// library APIs. Since the underlying API is maintained internal to this library,
    /// it makes sense to mask those implementation details and offer the simpler method
    /// of passing objects back and forth using the DicomSmart object models instead of
    /// dictating usage of a particular API in a library referencing it. For example,
    /// 'FentaTor.DicomAgent.PluginFramework.IDicomSmart'
    /// </remarks>
    public interface IFentaTorApiWrapper
    {
        /// <summary>
        /// Gets the status of credentials in the plugin configuration.
        /// </summary>
        Task<FentaTorCredentialsStatus> GetCredentialsStatusAsync();

        /// <summary>
        /// Gets the status of the domain in the plugin configuration.
        /// </summary>
        Task<FentaTorDomainStatus> GetDomainStatusAsync();

        /// <summary>
        /// Asynchronously upload DICOM to a workspace item in the FentaTor domain configured in the plugin.
        /// </summary>
        /// <param name="workspaceItem">The workspace item that will contain the DICOM.</param>
        /// <param name="path">The path on the local file system to get DICOM for upload.</param>
        Task<IList<Upload.UploadResult>> UploadDicomAsync(WorkspaceItem workspaceItem, string path);

        /// <summary>
        /// Asynchronously gets the results uploading DICOM to a workspace item in FentaTor.
        /// </summary>
        /// <param name="workspaceItem">The workspace item used for upload.</param>
        /// <param name="uploadResults">The results returned from invoking UploadDicomAsync.</param>
        Task<Upload.UploadProcessingResults> GetUploadProcessingResultsAsync(WorkspaceItem workspaceItem, IList<Upload.UploadResult> uploadResults);

        /// <summary>
        /// Gets an internal type representing a series of imported DICOM items.
        /// </summary>
        /// <param name="workspaceId">The workspace ID to identify upload location.</param>
        /// <param name="uploadProcessingResults">The upload processing results.</param>
        Upload.UploadBatch GetUploadBatch(string workspaceId, IList<Upload.UploadProcessingResult> uploadProcessingResults);

        /// <summary>
        /// Asynchronously resolve a workspace ID into a workspace instance.
        /// </summary>
        /// <param name="workspaceId">The workspace ID to resolve.</param>
        /// <returns>The resolved workspace instance, used for future requests.</returns>
        Task<FentaTorWorkspaceItem> ResolveWorkspaceAsync(string workspaceId);

        /// <summary>
        /// Resolves a workspace ID into a workspace item.
        /// </summary>
        /// <param name="workspaceId">The workspace ID to resolve.</param>
        Task<WorkspaceItem> ResolveWorkspaceItemAsync(string workspaceId);

        /// <summary>
        /// Asynchronously query the available workspaces.
        /// </summary>
        /// <returns>Available workspaces.</returns>
        Task<IEnumerable<FentaTorWorkspaceItem>> QueryWorkspacesAsync();
    }
}
