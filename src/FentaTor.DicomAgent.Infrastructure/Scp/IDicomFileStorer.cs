using FentaTor.DicomAgent.Infrastructure.FileSystem;


namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// Defines a  storer of C-Store SCP server received incoming DICOM files to configured locations.
    /// </summary>
    public interface IDicomFileStorer
    {
        /// <remarks>
        /// The async void forces it to run in a background thread so a
        /// delay anywhere in the routine won't inhibit handling of other
        /// concurrent batches which might have just arrived.
        /// </remarks>
        public void HandleBatchReadyEventAsync(object sender, BatchReadyEventArgs eventArgs);
    }
}
