// Stand-in for fo-dicom 4: the C-ECHO and C-STORE requests and responses (PS3.7 9.1.5, 9.1.1).
namespace Dicom.Network
{
    public class DicomCEchoRequest
    {
        internal DicomCEchoRequest(ushort messageID)
        {
            MessageID = messageID;
        }

        internal ushort MessageID { get; }
    }

    public class DicomCEchoResponse
    {
        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status)
        {
            Request = request;
            Status = status;
        }

        internal DicomCEchoRequest Request { get; }

        internal DicomStatus Status { get; }
    }

    public class DicomCStoreRequest
    {
        /// <summary>A request for a Part 10 file on disk; File.Name is that path.</summary>
        public DicomCStoreRequest(string path, DicomPriority priority)
            : this(DicomFile.Open(path))
        {
        }

        internal DicomCStoreRequest(DicomFile file)
        {
            File = file;
            SOPClassUID = DicomUID.Parse(file.Dataset.GetString(DicomTag.SOPClassUID));
            SOPInstanceUID = DicomUID.Parse(file.Dataset.GetString(DicomTag.SOPInstanceUID));
        }

        /// <summary>A request received on the network; file is null when no dataset came with it.</summary>
        internal DicomCStoreRequest(ushort messageID, DicomUID sopClassUID, DicomUID sopInstanceUID, DicomFile file)
        {
            MessageID = messageID;
            SOPClassUID = sopClassUID;
            SOPInstanceUID = sopInstanceUID;
            File = file;
        }

        internal ushort MessageID { get; }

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
            Request = request;
            Status = status;
        }

        internal DicomCStoreRequest Request { get; }

        internal DicomStatus Status { get; }
    }
}
