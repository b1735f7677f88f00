namespace FentaTor.DicomAgent.Infrastructure.Common
{
    /// <summary>
    /// Defines a version provider that provides the version in a human-readble format.
    /// </summary>
    public interface IVersionProvider
    {
        /// <summary>
        /// Gets the version in a human-readable format.
        /// </summary>
        string Version { get; }
    }
}
