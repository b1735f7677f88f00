using Dicom;
using FentaTor.DicomAgent.Domain.Anonymization.Configuration;

using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Anonymization
{
    /// <summary>
    /// Defines an anonymizer that anonymizes DICOM datasets.
    /// </summary>
    public interface IAnonymizer
    {
        /// <summary>
        /// Asynchronously anonymizes a provided DICOM dataset.
        /// </summary>
        /// <param name="dicomDataset">The original DICOM Dataset.</param>
        /// <returns>The anonymized DICOM dataset.</returns>
        Task<DicomDataset> AnonymizeAsync(DicomDataset dicomDataset);
    }
}
