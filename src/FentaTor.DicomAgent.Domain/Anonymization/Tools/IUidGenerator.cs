/*
 * Puts the production of new UID strings behind a single GenerateUid call.
 */
namespace FentaTor.DicomAgent.Domain.Anonymization.Tools
{
    public interface IUidGenerator
    {
        string GenerateUid();
    }
}
