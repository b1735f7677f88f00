/*
 * Builds two small datasets that keep, change, drop and add elements, and gives each a one-item
 * sequence whose item UID differs. Both go through the comparer, which returns one row list per
 * dataset. The test expects the two lists to be equally long so their rows line up. Each value is
 * then looked up in either list and its change mark checked, and the nested UID must sit at a
 * level above zero.
 */
using System.Linq;
using Dicom;
using FentaTor.DicomAgent.Infrastructure.DicomTools;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    public class DicomComparerTests
    {
        [Fact]
        public void Compared_datasets_give_aligned_rows_marked_by_change_including_sequence_items()
        {
            var item1 = new DicomDataset();
            item1.AddOrUpdate(DicomTag.SOPInstanceUID, "1.2.3");
            var item2 = new DicomDataset();
            item2.AddOrUpdate(DicomTag.SOPInstanceUID, "1.2.4");
            // The sequence tag is built from raw group and element numbers, and both datasets use
            // the same tag so the comparer pairs their items.
            var sequenceTag = new DicomTag(0x0008, 0x1115);

            var source = new DicomDataset();
            source.AddOrUpdate(DicomTag.Modality, "CT");
            source.AddOrUpdate(DicomTag.PatientName, "Doe^John");
            source.AddOrUpdate(DicomTag.PatientID, "P1");
            source.AddOrUpdate(DicomVR.SQ, sequenceTag, item1);
            var target = new DicomDataset();
            target.AddOrUpdate(DicomTag.Modality, "CT");
            target.AddOrUpdate(DicomTag.PatientName, "Roe^Jane");
            target.AddOrUpdate(DicomTag.StudyInstanceUID, "1.2.5");
            target.AddOrUpdate(DicomVR.SQ, sequenceTag, item2);

            var comparer = new DicomComparer(source, target);
            var rows1 = comparer.DicomDataset1CompareResults.ToList();
            var rows2 = comparer.DicomDataset2CompareResults.ToList();

            // Equal counts let each row index pair an element from the first dataset with one from
            // the second.
            Assert.Equal(rows1.Count, rows2.Count);
            DicomContentItemCompareResult ResultOf(string value) =>
                rows1.Concat(rows2).First(r => r != null && r.Value == value).CompareResult;
            Assert.Equal(DicomContentItemCompareResult.Unmodified, ResultOf("CT"));
            Assert.Equal(DicomContentItemCompareResult.Modified, ResultOf("Roe^Jane"));
            Assert.Equal(DicomContentItemCompareResult.Removed, ResultOf("P1"));
            Assert.Equal(DicomContentItemCompareResult.Added, ResultOf("1.2.5"));
            Assert.Equal(DicomContentItemCompareResult.Modified, ResultOf("1.2.4"));
            Assert.Contains(rows2, r => r != null && r.Value == "1.2.4" && r.Level > 0);
        }
    }
}
