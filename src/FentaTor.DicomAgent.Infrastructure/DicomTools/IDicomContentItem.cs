/*
 * Describes one DICOM content item by level, description, VR, length and value.
 */
namespace FentaTor.DicomAgent.Infrastructure.DicomTools
{
    public interface IDicomContentItem
    {
        ushort Level { get; set; }
        string Description { get; set; }
        string Vr { get; set; }
        string Length { get; set; }
        string Value { get; set; }
    }
}
