/*
 * Chooses how long to wait before the next retry: throttling errors get a growing delay capped by
 * a retry limit, and every other exception gets the caller's default delay unchanged.
 */
using FentaTor.DicomAgent.Domain.Exceptions;
using System;

namespace FentaTor.DicomAgent.Infrastructure.Common
{
    public class RetryProvider : IRetryProvider
    {
        private const double _steadyState = 982_586;

        private const ulong _maxRetries = 100;

        public int? GetRetryDelay(Exception ex, ulong retry, int defaultDelay)
        {
            if (ex is ScpServiceException && ((ScpServiceException)ex).ExceptionCode == ScpServiceExceptionCode.FileTransferApiThrottleLimitExceeded)
            {
                // Retries 0 through 99 get a delay, and from retry 100 on null tells the caller to
                // stop; retry 0 gives about 38,300 and retry 99 about 964,000, rising toward
                // _steadyState.
                if (retry + 1 > _maxRetries)
                {
                    return null;
                }
                // Calculated according to: https://en.wikipedia.org/wiki/Exponential_backoff
                return Convert.ToInt32(_steadyState * (1 - Math.Exp(-Convert.ToInt32(retry + 1) / 25.132741228718345)));
            }
            return defaultDelay;
        }
    }
}
