namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// Defines a factory that creates storers of C-Store SCP server received incoming DICOM files to configured locations.
    /// </summary>
    public interface IDicomFileStorerFactory
    {
        /// <summary>
        /// Creates a storer bound to one SCP configuration and logger, using the given factory to
        /// open associations.
        /// </summary>
        IDicomFileStorer Create(ICStoreScpConfiguration configuration, IDicomLogger logger, ICStoreScpAssociationFactory cStoreScpAssociationFactory);
    }
}
