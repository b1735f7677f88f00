/*
 * Lists lifecycle states of an SCP service; Unknown is value 0, so an unset field reads as
 * Unknown.
 */
namespace FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate
{
    public enum ScpServiceStatus
    {
        Unknown,
        Running,
        Stopped,
        Paused,
        Pausing,
        Starting,
        Stopping,
        Suspended,
        FailedToStart,
        /// <summary>
        /// These aliases reuse earlier values, e.g. Off equals Stopped (2), so comparisons cannot
        /// tell the two apart.
        /// </summary>
        On = Running,
        Off = Stopped,
        CrashRecovery = Starting,
        Reconnecting = Suspended,
        Error = FailedToStart
    }
}
