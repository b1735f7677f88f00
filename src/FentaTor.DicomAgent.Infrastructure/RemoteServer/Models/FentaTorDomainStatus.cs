/*
 * Result of GetDomainStatusAsync; ErrorMessage is null when IsOk.
 */
namespace FentaTor.DicomAgent.Infrastructure.RemoteServer.Models
{
    public class FentaTorDomainStatus
    {
        public bool IsOk { get; set; }

        public string ErrorMessage { get; set; }
    }
}
