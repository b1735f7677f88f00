/*
 * Captures, from one incoming C-STORE request, the identifiers and payload that later storage
 * steps read, taking each tag from the request dataset with a fallback value when the tag is
 * absent.
 */
using Dicom;
using Dicom.Network;

namespace FentaTor.DicomAgent.Infrastructure.Scp;

public class CStoreRequestInfo : ICStoreRequestInfo {
    public string PatientId { get; set; }
    public bool IsImage { get; set; }
    public string SeriesInstanceUid { get; set; }
    public string Modality { get; set; }
    public string SopInstanceUid { get; set; }
    public DicomFile ReceivedDicomFile { get; set; }
    public DicomDataset ReceivedDicomDataset { get; set; }

    public CStoreRequestInfo(DicomCStoreRequest request) {
        PatientId = request.Dataset.GetSingleValueOrDefault(DicomTag.PatientID, "");
        IsImage = request.SOPClassUID.IsImageStorage;
        // SeriesInstanceUid is filled only for image storage SOP classes; for any other class it
        // stays null, not empty.
        if (IsImage) {
            SeriesInstanceUid = request.Dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, string.Empty);
        }
        Modality = request.Dataset.GetSingleValueOrDefault(DicomTag.Modality, "OT");
        SopInstanceUid = request.SOPInstanceUID.UID;
        ReceivedDicomFile = request.File;
        ReceivedDicomDataset = request.Dataset;
    }
}
