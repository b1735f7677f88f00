using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;

using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// Defines a manager that manages the lifetimes of instances of C-Store SCP server instances.
    /// </summary>
    public interface ICStoreScpMgr
    {
        /// <summary>
        /// Stops a CStoreScp server.
        /// </summary>
        /// <param name="scpService">To object being stopped.</param>
        void StopScpService(ScpService scpService);

        /// <summary>
        /// Asynchronously starts a CStoreScp server.
        /// </summary>
        /// <param name="scpService">To object being started.</param>
        Task StartScpServiceAsync(ScpService scpService);

        /// <summary>
        /// Set the temporary DICOM store path to a new path.
        /// </summary>
        /// <param name="temporaryStoragePath">The new path that the temporary DICOM store path should be set to.</param>
        void SetTemporaryDicomStorePath(string temporaryStoragePath);
    }
}
