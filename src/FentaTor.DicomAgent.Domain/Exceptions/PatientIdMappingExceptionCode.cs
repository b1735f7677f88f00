/*
 * Codes for patient ID mapping failures, numbered 0 to 5 in order; an unset value, 0, reads as
 * OriginalPatientIdNullOrEmpty.
 */
namespace FentaTor.DicomAgent.Domain.Exceptions
{
    public enum PatientIdMappingExceptionCode
    {
        OriginalPatientIdNullOrEmpty,
        GeneratePatientIdRuleValueNullOrEmpty,
        GeneratePatientIdRuleValueInvalid,
        AnonymizedPatientIdNullOrEmpty,
        DatabaseError,
        UnknownError
    }
}
