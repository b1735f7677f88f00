/*
 * Outcome labels for one content item when two DICOM datasets are compared, attached through
 * CompareResult.
 */
namespace FentaTor.DicomAgent.Infrastructure.DicomTools
{
    public enum DicomContentItemCompareResult
    {
        None,
        Unmodified,
        Added,
        Removed,
        Modified
    }

    public interface IComparedDicomContentItem : IDicomContentItem
    {
        DicomContentItemCompareResult CompareResult { get; set; }
    }
}
