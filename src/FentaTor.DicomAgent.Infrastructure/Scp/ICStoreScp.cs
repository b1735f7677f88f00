namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// The DICOM service that handles one association of a running SCP service.
    /// </summary>
    public interface ICStoreScp
    {
    }
}
