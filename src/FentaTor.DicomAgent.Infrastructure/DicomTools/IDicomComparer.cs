/*
 * Exposes comparison results for two DICOM datasets, one sequence of labelled content items each.
 */
using System.Collections.Generic;

namespace FentaTor.DicomAgent.Infrastructure.DicomTools
{
    public interface IDicomComparer
    {
        IEnumerable<IComparedDicomContentItem> DicomDataset1CompareResults { get; }
        IEnumerable<IComparedDicomContentItem> DicomDataset2CompareResults { get; }
    }
}
