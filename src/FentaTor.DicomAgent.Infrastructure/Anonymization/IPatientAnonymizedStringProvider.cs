using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Anonymization
{
    /// <summary>
    /// Defines a service that provides anonymized strings for patient ID and name values.
    /// </summary>
    public interface IPatientAnonymizedStringProvider
    {
        /// <summary>
        /// Gets the anonymized patient ID corresponding to an original patient ID.
        /// </summary>
        /// <param name="originalPatientId">The original patient ID.</param>
        /// <param name="generatePatientIdRuleValue">The rule value used to generate the uniqueness portion of the anonymized patient ID.</param>
        Task<string> GetAnonymizedPatientIdAsync(string originalPatientId, string generatePatientIdRuleValue);

        /// <summary>
        /// Gets the anonymized patient name corresponding to an original patient ID.
        /// </summary>
        /// <param name="originalPatientId">The original patient ID.</param>
        /// <param name="generatePatientNameRuleValue">The rule value used to generate the uniqueness portion of the anonymized patient name.</param>
        Task<string> GetAnonymizedPatientNameAsync(string originalPatientId, string generatePatientNameRuleValue);
    }
}
