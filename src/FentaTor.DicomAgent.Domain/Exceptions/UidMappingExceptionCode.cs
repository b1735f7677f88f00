/*
 * Codes for UID mapping failures: two null-or-empty input checks, then DatabaseError as value 2.
 */
namespace FentaTor.DicomAgent.Domain.Exceptions
{
    public enum UidMappingExceptionCode
    {
        OriginalUidNullOrEmpty,
        AnonymizedUidNullOrEmpty,
        DatabaseError
    }
}
