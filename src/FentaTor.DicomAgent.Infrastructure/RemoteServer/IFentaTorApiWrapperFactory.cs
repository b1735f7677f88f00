namespace FentaTor.DicomAgent.Infrastructure.RemoteServer
{
    /// <summary>
    /// Defines a factory responsible for creating new FentaTor API wrappers.
    /// </summary>
    public interface IFentaTorApiWrapperFactory
    {
        /// <summary>
        /// Create a new specific FentaTor API wrapper.
        /// </summary>
        /// <remarks>
        /// When the dicom agent is configured to use remote server FentaTor storage,
        /// the base url, client ID, and client secret will be referenced from configuration.
        /// </remarks>
        IFentaTorApiWrapper Create(string baseUrl, string clientId, string clientSecret);
    }
}
