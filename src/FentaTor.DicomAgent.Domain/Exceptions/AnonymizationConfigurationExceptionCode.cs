/*
 * Codes classifying anonymization configuration failures; GlobalDateTimeShiftMalformed is value 0,
 * the enum's default.
 */
namespace FentaTor.DicomAgent.Domain.Exceptions
{
    public enum AnonymizationConfigurationExceptionCode
    {
        GlobalDateTimeShiftMalformed,
        FileNotFound,
        DeserializationError,
        ElementError,
    }
}
