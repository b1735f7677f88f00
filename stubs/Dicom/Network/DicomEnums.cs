// Stand-in for fo-dicom 4: DIMSE priority and the A-ASSOCIATE-RJ / A-ABORT codes of PS3.8.
namespace Dicom.Network
{
    public enum DicomPriority
    {
        Medium = 0x0000,
        High = 0x0001,
        Low = 0x0002
    }

    public enum DicomRejectResult
    {
        Permanent = 1,
        Transient = 2
    }

    public enum DicomRejectSource
    {
        ServiceUser = 1,
        ServiceProviderACSE = 2,
        ServiceProviderPresentation = 3
    }

    public enum DicomRejectReason
    {
        NoReasonGiven = 1,
        ApplicationContextNotSupported = 2,
        CallingAENotRecognized = 3,
        CalledAENotRecognized = 7
    }

    public enum DicomAbortSource
    {
        ServiceUser = 0,
        ServiceProvider = 2
    }

    public enum DicomAbortReason
    {
        NotSpecified = 0,
        UnrecognizedPDU = 1,
        UnexpectedPDU = 2,
        UnrecognizedPDUParameter = 4,
        UnexpectedPDUParameter = 5,
        InvalidPDUParameter = 6
    }
}
