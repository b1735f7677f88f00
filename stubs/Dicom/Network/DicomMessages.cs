// Stand-in for fo-dicom 4: the C-ECHO and C-STORE requests and responses (PS3.7 9.1.5, 9.1.1).
namespace Dicom.Network
{
    public class DicomCEchoRequest
    {
        internal DicomCEchoRequest()
        {
        }
    }

    public class DicomCEchoResponse
    {
        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status)
        {
            Status = status;
        }

        internal DicomStatus Status { get; }
    }

    public class DicomCStoreRequest
    {
        /// <summary>A request for a Part 10 file on disk; File.Name is that path.</summary>
        public DicomCStoreRequest(string path, DicomPriority priority)
        {
            File = DicomFile.Open(path);
            SOPClassUID = DicomUID.Parse(File.Dataset.GetString(DicomTag.SOPClassUID));
            SOPInstanceUID = DicomUID.Parse(File.Dataset.GetString(DicomTag.SOPInstanceUID));
        }

        /// <summary>A request received on the network; file is null when no dataset came with it.</summary>
        internal DicomCStoreRequest(DicomUID sopClassUID, DicomUID sopInstanceUID, DicomFile file)
        {
            SOPClassUID = sopClassUID;
            SOPInstanceUID = sopInstanceUID;
            File = file;
        }

        public DicomUID SOPClassUID { get; }

        public DicomUID SOPInstanceUID { get; }

        public DicomFile File { get; }

        public DicomDataset Dataset => File?.Dataset;

        public bool HasDataset => Dataset != null;
    }

    public class DicomCStoreResponse
    {
        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status)
        {
            Status = status;
        }

        internal DicomStatus Status { get; }
    }
}
