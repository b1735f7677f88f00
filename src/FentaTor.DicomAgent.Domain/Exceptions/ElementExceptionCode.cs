/*
 * Codes classifying per-element problems; MissingTag is value 0, so an unset code reads as
 * MissingTag.
 */
namespace FentaTor.DicomAgent.Domain.Exceptions
{
    public enum ElementExceptionCode
    {
        MissingTag,
        MalformedTag,
        PrivateTagWithoutCreator,
        InvalidValueRepresentation,
        MissingRule,
        InvalidRuleName,
        InvalidRuleUsage
    }
}
