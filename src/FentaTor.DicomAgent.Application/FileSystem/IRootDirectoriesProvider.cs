namespace FentaTor.DicomAgent.Application.FileSystem
{
    /// <summary>
    /// This interface is responsible to define the root directories that will be used by ScpServices
    /// This is useful to create a root directory for one or more subdirectories.
    /// </summary>
    public interface IRootDirectoriesProvider
    {
        /// <summary>
        /// Each property is a root directory under which ScpServices create their own
        /// subdirectories.
        /// </summary>
        string AnonymizationConfiguration { get; }
        string AnonymizedDicomLocalStorage { get; }
        string Credentials { get; }
        string OriginalDicomLocalStorage { get; }
        string Watched { get; }
    }
}
