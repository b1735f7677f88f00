/*
 * Pairs an ScpServiceExceptionCode with a readable message; both properties keep public setters,
 * so they can be changed after construction.
 */
namespace FentaTor.DicomAgent.Domain.Exceptions
{
    /// <summary>
    /// The body of every API error.
    /// </summary>
    public class ScpServiceError
    {
        public ScpServiceExceptionCode ErrorCode { get; set; }
        public string ErrorMsg { get; set; }

        public ScpServiceError(ScpServiceExceptionCode errorCode, string errorMsg)
        {
            ErrorCode = errorCode;
            ErrorMsg = errorMsg;
        }
    }
}
