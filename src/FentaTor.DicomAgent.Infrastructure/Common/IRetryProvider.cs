using System;

namespace FentaTor.DicomAgent.Infrastructure.Common
{
    /// <summary>
    /// Defines a provider that determines the number of seconds to wait between retry attempts.
    /// </summary>
    public interface IRetryProvider
    {
        /// <summary>
        /// Gets the number of seconds to delay until the next retry based on the provided exception, retry number, and default delay.
        /// </summary>
        /// <param name="ex">The caught exception that caused the retry attempt. Can be null.</param>
        /// <param name="retry">The current retry number that is about to take place.</param>
        /// <param name="defaultDelay">The most common delay between retries for the caller scenario.</param>
        /// <returns>The number of seconds to delay until the next retry, or null if the delay should not be changed from the provided default.</returns>
        int? GetRetryDelay(Exception ex, ulong retry, int defaultDelay);
    }
}
