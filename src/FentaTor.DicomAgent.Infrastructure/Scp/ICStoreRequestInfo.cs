using Dicom;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// Defines information for the STORE requests to be included in the association between C-Store SCP and C-Store SCU.
    /// </summary>
    public interface ICStoreRequestInfo
    {
        /// <summary>
        /// Gets or sets the patient ID.
        /// </summary>
        string PatientId { get; set; }

        /// <summary>
        /// Gets or sets whether to scan image files after performing the STORE command.
        /// </summary>
        bool IsImage { get; set; }

        /// <summary>
        /// Gets or sets the series instance UID.
        /// </summary>
        string SeriesInstanceUid { get; set; }

        /// <summary>
        /// Gets or sets the SOP instance UID.
        /// </summary>
        string SopInstanceUid { get; set; }

        /// <summary>
        /// Gets or sets the modality.
        /// </summary>
        string Modality { get; set; }

        /// <summary>
        /// Gets or sets the received DICOM File.
        /// </summary>
        DicomFile ReceivedDicomFile { get; set; }

        /// <summary>
        /// Gets or sets the received dataset within the DICOM file.
        /// </summary>
        DicomDataset ReceivedDicomDataset { get; set; }

    }
}
