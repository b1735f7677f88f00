using Dicom.Network;

using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// Defines a factory to create new instances of C-Store SCP association to send commands to a C-Store SCU.
    /// </summary>
    public interface ICStoreScpAssociationFactory
    {
        /// <summary>
        /// Asynchronously creates a new instance of IStoreScpAssociation with the given server configuration.
        /// </summary>
        /// <param name="configuration">The server configuration.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="dicomSource">The source for the command to be sent.</param>
        /// <returns>When the operation completes, the established IStoreScpAssociation with the given server configuration.</returns>
        Task<ICStoreScpAssociation> CreateAsync(ICStoreScpConfiguration configuration, IDicomLogger logger, string dicomSource);
    }
}
