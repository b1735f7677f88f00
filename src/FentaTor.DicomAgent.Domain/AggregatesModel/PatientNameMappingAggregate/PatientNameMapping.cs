using FentaTor.DicomAgent.Domain.SeedWork;

namespace FentaTor.DicomAgent.Domain.AggregatesModel.PatientNameMappingAggregate
{
    /// <summary>
    /// The patient's name generated for an original patient ID under one GENERATEPATIENT rule value.
    /// </summary>
    public class PatientNameMapping : Entity, IAggregateRoot
    {
        public string OriginalPatientId { get; private set; }
        public string GeneratePatientNameRuleValue { get; private set; }
        public string AnonymizedPatientName { get; private set; }

        public PatientNameMapping(string originalPatientId, string generatePatientNameRuleValue, string anonymizedPatientName)
        {
            OriginalPatientId = originalPatientId;
            GeneratePatientNameRuleValue = generatePatientNameRuleValue;
            AnonymizedPatientName = anonymizedPatientName;
        }
    }
}
