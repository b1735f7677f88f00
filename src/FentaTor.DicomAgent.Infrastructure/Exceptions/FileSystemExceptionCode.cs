namespace FentaTor.DicomAgent.Infrastructure.Exceptions
{
    /// <summary>
    /// Codes that identify the cause of a file system exception.
    /// </summary>
    public enum FileSystemExceptionCode
    {
        /// <summary>
        /// The working directory is invalid.
        /// </summary>
        WorkDirectoryInvalid,
    }
}
