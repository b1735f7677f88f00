/*
 * Creates a DicomFileStorer from its three arguments behind IDicomFileStorerFactory, so the SCP
 * manager builds one storer per started folder-watching service.
 */
using System.Diagnostics.CodeAnalysis;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    [ExcludeFromCodeCoverage]
    public class DicomFileStorerFactory : IDicomFileStorerFactory
    {
        public IDicomFileStorer Create(ICStoreScpConfiguration configuration, IDicomLogger logger, ICStoreScpAssociationFactory cStoreScpAssociationFactory)
        {
            return new DicomFileStorer(configuration, logger, cStoreScpAssociationFactory);
        }
    }
}
