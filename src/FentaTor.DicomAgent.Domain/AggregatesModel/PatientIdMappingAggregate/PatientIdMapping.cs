using FentaTor.DicomAgent.Domain.SeedWork;

namespace FentaTor.DicomAgent.Domain.AggregatesModel.PatientIdMappingAggregate
{
    /// <summary>
    /// The patient ID generated for an original patient ID under one GENERATEPATIENT rule value.
    /// </summary>
    public class PatientIdMapping : Entity, IAggregateRoot
    {
        public string OriginalPatientId { get; private set; }
        public string GeneratePatientIdRuleValue { get; private set; }
        public string AnonymizedPatientId { get; private set; }

        public PatientIdMapping(string originalPatientId, string generatePatientIdRuleValue, string anonymizedPatientId)
        {
            OriginalPatientId = originalPatientId;
            GeneratePatientIdRuleValue = generatePatientIdRuleValue;
            AnonymizedPatientId = anonymizedPatientId;
        }
    }
}
