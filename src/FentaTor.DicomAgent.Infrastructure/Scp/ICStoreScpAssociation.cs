using Dicom.Network;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// Defines an association the C-Store SCP makes with a C-Store SCU that it is performing a STORE command for.
    /// </summary>
    public interface ICStoreScpAssociation
    {
        /// <summary>
        /// Initiate a STORE command.
        /// </summary>
        /// <param name="requestInfo">Information about the store comamnd.</param>
        void InitiateStore(ICStoreRequestInfo requestInfo);

        /// <summary>
        /// Asynchronously close the connection to the C-Store SCU and release all managed and unmanaged resources.
        /// </summary>
        /// <returns>When the operation completes, the results of the complete operations, by request.</returns>
        Task<Dictionary<ICStoreRequestInfo, bool>> CompleteAsync();
    }
}
