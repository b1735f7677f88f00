/*
 * Codes for patient name mapping failures, numbered 0 to 5 in declaration order; DatabaseError is
 * 4 and UnknownError is 5.
 */
namespace FentaTor.DicomAgent.Domain.Exceptions
{
    public enum PatientNameMappingExceptionCode
    {
        OriginalPatientIdNullOrEmpty,
        GeneratePatientNameRuleValueNullOrEmpty,
        GeneratePatientNameRuleValueInvalid,
        AnonymizedPatientNameNullOrEmpty,
        DatabaseError,
        UnknownError
    }
}
