/*
 * Derives a relative storage path for a received dataset as PatientID_PatientName, then
 * StudyInstanceUID, then Modality.SOPInstanceUID.dcm. Optional tags fall back to the literal
 * "null", while the two UIDs are required and their absence throws. Each of the three parts is
 * sanitized on its own before Path.Combine joins them.
 */
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.Exceptions;
using Dicom;
using System;
using System.Linq;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    public static class DicomDatasetUtilities
    {
        /// <param name="dataset">Dataset with valid StudyInstanceUID and SOPInstanceUID elements</param>
        /// <returns>A relative path string to be used when storing DICOM</returns>
        /// <exception cref="System.ArgumentNullException">dataset cannot be null.</exception>
        /// <exception cref="FentaTor.DicomAgent.Infrastructure.Exceptions.CStoreScpManagerException">StudyInstanceUID or SOPInstanceUID cannot be extracted.</exception>
        public static string BuildRelativePathForStorage(DicomDataset dataset)
        {
            if (dataset is null)
            {
                throw new ArgumentNullException(nameof(dataset));
            }

            if (!dataset.TryGetSingleValue(DicomTag.PatientID, out string patientID))
            {
                patientID = "null";
            }

            if (!dataset.TryGetSingleValue(DicomTag.PatientName, out string patientName))
            {
                patientName = "null";
            }

            // The two UIDs name the subfolder and the file, so each one's absence throws with a
            // code naming which tag is missing.
            if (!dataset.TryGetSingleValue(DicomTag.StudyInstanceUID, out string studyInstanceUID))
            {
                throw new CStoreScpManagerException(ScpServiceExceptionCode.MissingStudyInstanceUID);
            }

            if (!dataset.TryGetSingleValue(DicomTag.SOPInstanceUID, out string sopInstanceUID))
            {
                throw new CStoreScpManagerException(ScpServiceExceptionCode.MissingSopInstanceUID);
            }

            if (!dataset.TryGetSingleValue(DicomTag.Modality, out string modality))
            {
                modality = "null";
            }

            // For PatientID 123, no PatientName, Modality CT, study 4.5 and SOPInstanceUID 1.2.3,
            // the result is 123_null, then 4.5, then CT.1.2.3.dcm, joined with the platform
            // separator.
            string folder = ToPathSegment($"{patientID}_{patientName}");
            string subfolder = ToPathSegment(studyInstanceUID);
            string file = ToPathSegment($"{modality}.{sopInstanceUID}.dcm");
            return System.IO.Path.Combine(folder, subfolder, file);
        }

        /// <summary>
        /// Replaces invalid file-name characters and both slash kinds with '_', so a tag value such
        /// as "a/b" becomes "a_b" and cannot add directory levels.
        /// </summary>
        private static string ToPathSegment(string value)
        {
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            string segment = new string(value.Select(c => invalid.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
            // A segment made only of dots, such as "..", becomes "__", so it cannot point at the
            // current or parent folder.
            return segment.Trim('.').Length == 0 ? segment.Replace('.', '_') : segment;
        }
    }
}
