using Dicom.Log;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// Defines a DICOM-specific logger wrapping a standard logger.
    /// </summary>
    public interface IDicomLogger
    {
        /// <summary>
        /// Logs a message at the provided level.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <param name="msg">The message format.</param>
        /// <param name="args">The message format arguments.</param>
        void Log(LogLevel level, string msg, params object[] args);
    }
}
