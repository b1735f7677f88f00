// Stand-in for fo-dicom 4: DIMSE priority and the A-ASSOCIATE-RJ / A-ABORT codes of PS3.8.
namespace Dicom.Network
{
    public enum DicomPriority
    {
        Medium = 0x0000
    }

    public enum DicomRejectResult
    {
        Permanent = 1
    }

    public enum DicomRejectSource
    {
        ServiceUser = 1
    }

    public enum DicomRejectReason
    {
        CalledAENotRecognized = 7
    }

    public enum DicomAbortSource
    {
        ServiceProvider = 2
    }

    public enum DicomAbortReason
    {
        NotSpecified = 0,
        UnrecognizedPDU = 1,
        UnexpectedPDU = 2
    }
}
