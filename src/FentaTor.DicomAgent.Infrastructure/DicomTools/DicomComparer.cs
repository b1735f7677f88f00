using Dicom;
using Dicom.IO.Buffer;
using System.Collections.Generic;
using System.Linq;

namespace FentaTor.DicomAgent.Infrastructure.DicomTools
{
    /// <summary>
    /// Builds two index-aligned row lists, one per dataset. Every step adds exactly one entry to
    /// each list, using null or a placeholder row on the side that lacks the item, so row i in both
    /// lists always describes the same position.
    /// </summary>
    public class DicomComparer : IDicomComparer
    {
        private ushort _level;
        private List<IComparedDicomContentItem> _dataset1CompareResults;
        private List<IComparedDicomContentItem> _dataset2CompareResults;

        /// <summary>
        /// Returns a copy on each call, so callers cannot change the stored results.
        /// </summary>
        public IEnumerable<IComparedDicomContentItem> DicomDataset1CompareResults => _dataset1CompareResults.ToList();

        public IEnumerable<IComparedDicomContentItem> DicomDataset2CompareResults => _dataset2CompareResults.ToList();

        /// <summary>
        /// Constructor. This constructor compares the passed datasets.
        /// </summary>
        /// <param name="dicomDataset1">Source dataset</param>
        /// <param name="dicomDataset2">Target dataset</param>
        public DicomComparer(DicomDataset dicomDataset1, DicomDataset dicomDataset2)
        {
            // _level is the indent depth of the rows being added; every increment below is undone
            // before its method returns.
            _level = 0;
            _dataset1CompareResults = new List<IComparedDicomContentItem>();
            _dataset2CompareResults = new List<IComparedDicomContentItem>();

            // All comparison work happens here; the results do not change after construction.
            CompareDatasets(dicomDataset1, dicomDataset2);
        }

        /// <summary>
        /// Compares two DICOM datasets, which are collections of Dicom Items
        /// </summary>
        /// <param name="dicomDataset1">Source dataset</param>
        /// <param name="dicomDataset2">Target dataset</param>
        private void CompareDatasets(DicomDataset dicomDataset1, DicomDataset dicomDataset2)
        {
            // A null dataset is treated as empty, so comparing it with a real one reports every
            // item of the other side as added or removed.
            var dicomDataset1Items = new Queue<DicomItem>(dicomDataset1 ?? new DicomDataset());
            var dicomDataset2Items = new Queue<DicomItem>(dicomDataset2 ?? new DicomDataset());

            // Merge walk over two tag-sorted queues: each pass dequeues at least one item, so the
            // loop ends. It relies on both datasets enumerating in ascending tag order; items out
            // of order would be reported as removed and added instead of being paired.
            while (dicomDataset1Items.Count > 0 || dicomDataset2Items.Count > 0)
            {
                DicomItem dicomItem1 = null;
                if (dicomDataset1Items.Count > 0) {
                    dicomItem1 = dicomDataset1Items.Peek();
                }
                DicomItem dicomItem2 = null;
                if (dicomDataset2Items.Count > 0) {
                    dicomItem2 = dicomDataset2Items.Peek();
                }

                // Is the item in Source at a lower tag than the one in Target?
                if (dicomItem1 != null
                    && dicomItem2 != null
                    && (dicomItem1.Tag.Group < dicomItem2.Tag.Group
                    || (dicomItem1.Tag.Group == dicomItem2.Tag.Group && dicomItem1.Tag.Element < dicomItem2.Tag.Element))
                    )
                {
                    // Yes it is, so it is removed
                    AddItem(dicomItem1, null);
                    _ = dicomDataset1Items.Dequeue();
                    continue;
                }

                // Is the item in Target at a lower tag than the one in Source? 
                if (dicomItem2 != null 
                    && dicomItem1 != null
                    && (dicomItem2.Tag.Group < dicomItem1.Tag.Group
                    || (dicomItem2.Tag.Group == dicomItem1.Tag.Group && dicomItem2.Tag.Element < dicomItem1.Tag.Element))
                    )
                {
                    // Yes it is, so it is added
                    AddItem(null, dicomItem2);
                    _ = dicomDataset2Items.Dequeue();
                    continue;
                }

                // The items either lie at same tag, or one or the other is null

                AddItem(dicomItem1, dicomItem2);

                // Reached when both tags are equal or one queue is empty; only the side that
                // supplied an item is dequeued.
                if (dicomItem1 != null) { dicomDataset1Items.Dequeue(); }

                if (dicomItem2 != null) { dicomDataset2Items.Dequeue(); }
            }
        }

        /// <summary>
        /// Compares two DICOM sequences which are collections of DICOM datasets
        /// </summary>
        /// <param name="dicomSequence1">Source DICOM sequence</param>
        /// <param name="dicomSequence2">Target DICOM sequence</param>
        private void CompareSequences(DicomSequence dicomSequence1, DicomSequence dicomSequence2)
        {
            // If we have a null first, it must be that the sequence was added
            if (dicomSequence1 is null)
            {
                // A sequence on one side only still has every item listed, each as Added or
                // Removed.
                AddItem(dicomSequence1, _dataset1CompareResults, DicomContentItemCompareResult.None);
                AddItem(dicomSequence2, _dataset2CompareResults, DicomContentItemCompareResult.Added);
            }
            // If we have a null second, it must be that the sequence was removed
            else if (dicomSequence2 is null)
            {
                AddItem(dicomSequence1, _dataset1CompareResults, DicomContentItemCompareResult.Removed);
                AddItem(dicomSequence2, _dataset2CompareResults, DicomContentItemCompareResult.None);
            }
            // The sequences are the same
            else
            {
                // Both sides have the sequence, so its own row is Unmodified; any difference shows
                // up in the item rows beneath it.
                AddItem(dicomSequence1, _dataset1CompareResults, DicomContentItemCompareResult.Unmodified);
                AddItem(dicomSequence2, _dataset2CompareResults, DicomContentItemCompareResult.Unmodified);
            }

            // Item rows sit one level below the sequence row and their contents two levels below.
            _level++;

            int maxCount = 0;
            if ((dicomSequence1 is not null)) {
                maxCount = dicomSequence1.Items.Count; 
            }
            if (dicomSequence2 is not null 
                && dicomSequence2.Items.Count > maxCount) {
                maxCount = dicomSequence2.Items.Count;
            }

            // Items are paired by position, not by content. For 2 source items against 3 target
            // items, the third shows as Added in the target and null in the source; an item
            // inserted in the middle shifts every later pairing.
            for (int i = 0; i < maxCount; i++)
            {
                DicomDataset dicomDataset1 = null;
                if (dicomSequence1 is not null 
                    && i < dicomSequence1.Items.Count) {
                    dicomDataset1 = dicomSequence1.Items[i];
                }
                DicomDataset dicomDataset2 = null;
                if (dicomSequence2 is not null
                    && i < dicomSequence2.Items.Count) {
                    dicomDataset2 = dicomSequence2.Items[i];
                }

                if (dicomDataset1 is null)
                {
                    _dataset1CompareResults.Add(null);
                    _dataset2CompareResults.Add(new ComparedDicomContentItem(_level)
                    {
                        Description = GetTagName(DicomTag.Item),
                        CompareResult = DicomContentItemCompareResult.Added
                    }
                    );
                }
                else if (dicomDataset2 is null)
                {
                    _dataset1CompareResults.Add(new ComparedDicomContentItem(_level)
                    {
                        Description = GetTagName(DicomTag.Item),
                        CompareResult = DicomContentItemCompareResult.Removed
                    }
                    );
                    _dataset2CompareResults.Add(null);
                }
                else
                {
                    // Paired item rows carry no explicit result; differences appear in their
                    // contents.
                    _dataset1CompareResults.Add(new ComparedDicomContentItem(_level)
                    {
                        Description = GetTagName(DicomTag.Item)
                    }
                    );
                    _dataset2CompareResults.Add(new ComparedDicomContentItem(_level)
                    {
                        Description = GetTagName(DicomTag.Item)
                    }
                    );
                }

                _level++;
                // A missing item is passed as null and read as an empty dataset, so its
                // counterpart's contents all show as Added or Removed.
                CompareDatasets(dicomDataset1, dicomDataset2);
                _level--;
            }

            _level--;
        }

        /// <summary>
        /// Compares two DICOM frament sequences
        /// </summary>
        /// <param name="dicomItem1">Source item which could be a fragment sequence</param>
        /// <param name="dicomItem2">Target item which also could be a fragment sequence</param>
        private void CompareFragments(DicomItem dicomItem1, DicomItem dicomItem2)
        {
            // We really can get a null first, but not a null second, because comparison of NULL to NULL will be caught
            DicomFragmentSequence dicomFragmentSequence1 = null;
            // Precondition: at least one of the two items is a DicomFragmentSequence, because the
            // offset table and fragment steps dereference whichever side has one.
            DicomFragmentSequence dicomFragmentSequence2 = null;

            if (dicomItem1 is null)
            {
                AddItem(dicomItem1, _dataset1CompareResults, DicomContentItemCompareResult.None);
                AddItem(dicomItem2, _dataset2CompareResults, DicomContentItemCompareResult.Added);
                dicomFragmentSequence2 = dicomItem2 as DicomFragmentSequence;
            }
            else if (dicomItem2 is null)
            {
                AddItem(dicomItem1, _dataset1CompareResults, DicomContentItemCompareResult.Removed);
                AddItem(dicomItem2, _dataset2CompareResults, DicomContentItemCompareResult.None);
                dicomFragmentSequence1 = dicomItem1 as DicomFragmentSequence;
            }
            else if (!(dicomItem1 is DicomFragmentSequence))
            {
                // A fragment sequence against a plain item is Modified on both sides; the plain
                // side then gets placeholder rows for the offset table and every fragment.
                AddItem(dicomItem1, _dataset1CompareResults, DicomContentItemCompareResult.Modified);
                AddItem(dicomItem2, _dataset2CompareResults, DicomContentItemCompareResult.Modified);
                dicomFragmentSequence2 = dicomItem2 as DicomFragmentSequence;
            }
            else if (!(dicomItem2 is DicomFragmentSequence))
            {
                AddItem(dicomItem1, _dataset1CompareResults, DicomContentItemCompareResult.Modified);
                AddItem(dicomItem2, _dataset2CompareResults, DicomContentItemCompareResult.Modified);
                dicomFragmentSequence1 = dicomItem1 as DicomFragmentSequence;
            }
            else
            {
                AddItem(dicomItem1, _dataset1CompareResults, DicomContentItemCompareResult.Unmodified);
                AddItem(dicomItem2, _dataset2CompareResults, DicomContentItemCompareResult.Unmodified);
                dicomFragmentSequence1 = dicomItem1 as DicomFragmentSequence;
                dicomFragmentSequence2 = dicomItem2 as DicomFragmentSequence;
            }

            _level++;

            // The offset table
            if (dicomFragmentSequence1 is null)
            {
                // The side without a fragment sequence gets a placeholder row with no description,
                // not a null entry, keeping the lists aligned.
                AddItem(null, null, null, _dataset1CompareResults, DicomContentItemCompareResult.None);
                // Offset table length is shown as four bytes per entry: 3 entries give length 12
                // and value "@entries=3".
                AddItem("Offset Table", (uint)(dicomFragmentSequence2.OffsetTable.Count * 4), string.Format("@entries={0}", dicomFragmentSequence2.OffsetTable.Count), _dataset2CompareResults, DicomContentItemCompareResult.Modified);
            }
            else if (dicomFragmentSequence2 is null)
            {
                AddItem("Offset Table", (uint)(dicomFragmentSequence1.OffsetTable.Count * 4), string.Format("@entries={0}", dicomFragmentSequence1.OffsetTable.Count), _dataset1CompareResults, DicomContentItemCompareResult.Modified);
                AddItem(null, null, null, _dataset2CompareResults, DicomContentItemCompareResult.None);
            }
            else
            {
                // Tables differ if their entry counts differ or any entry differs at the same
                // index; both rows get the same result.
                DicomContentItemCompareResult dicomContentItemCompareResult = DicomContentItemCompareResult.Unmodified;

                // Let's see if these are different
                if (dicomFragmentSequence1.OffsetTable.Count != dicomFragmentSequence2.OffsetTable.Count)
                {
                    dicomContentItemCompareResult = DicomContentItemCompareResult.Modified;
                }
                else
                {
                    for (int i = 0; i < dicomFragmentSequence1.OffsetTable.Count; i++)
                    {
                        if (dicomFragmentSequence1.OffsetTable[i] != dicomFragmentSequence2.OffsetTable[i])
                        {
                            dicomContentItemCompareResult = DicomContentItemCompareResult.Modified;
                            break;
                        }
                    }
                }

                AddItem("Offset Table", (uint)(dicomFragmentSequence1.OffsetTable.Count * 4), string.Format("@entries={0}", dicomFragmentSequence1.OffsetTable.Count), _dataset1CompareResults, dicomContentItemCompareResult);
                AddItem("Offset Table", (uint)(dicomFragmentSequence2.OffsetTable.Count * 4), string.Format("@entries={0}", dicomFragmentSequence2.OffsetTable.Count), _dataset2CompareResults, dicomContentItemCompareResult);
            }

            // Now write out the frame data themselves
            int maxCount = 0;
            if ((dicomFragmentSequence1 is not null))
            {
                maxCount = dicomFragmentSequence1.Fragments.Count;
            }
            if (dicomFragmentSequence2 is not null
                && dicomFragmentSequence2.Fragments.Count > maxCount)
            {
                maxCount = dicomFragmentSequence2.Fragments.Count;
            }

            string frameLabel = "Fragment";

            // Fragments are paired by index; an unmatched fragment is Modified on its own side,
            // not Added or Removed, opposite a placeholder row.
            for (int ctr = 0; ctr < maxCount; ctr++)
            {
                IByteBuffer dicomFragment1 = null;
                if (dicomFragmentSequence1 is not null
                    && ctr < dicomFragmentSequence1.Fragments.Count)
                {
                    dicomFragment1 = dicomFragmentSequence1.Fragments[ctr];
                }
                IByteBuffer dicomFragment2 = null;
                if (dicomFragmentSequence2 is not null
                    && ctr < dicomFragmentSequence2.Fragments.Count)
                {
                    dicomFragment2 = dicomFragmentSequence2.Fragments[ctr];
                }

                if (dicomFragment1 is null)
                {
                    AddItem(null, null, null, _dataset1CompareResults, DicomContentItemCompareResult.None);
                    AddItem(frameLabel, dicomFragment2.Size, null, _dataset2CompareResults, DicomContentItemCompareResult.Modified);
                }
                else if (dicomFragment2 is null)
                {
                    AddItem(frameLabel, dicomFragment1.Size, null, _dataset1CompareResults, DicomContentItemCompareResult.Modified);
                    AddItem(null, null, null, _dataset2CompareResults, DicomContentItemCompareResult.None);
                }
                else
                {
                    // Paired fragments are compared byte for byte over their full data; both rows
                    // share the result, and their Value is empty rather than null.
                    DicomContentItemCompareResult dicomContentItemCompareResult = DicomContentItemCompareResult.Unmodified;

                    // Let's see if these are different
                    if (!Compare(dicomFragment1.Data, dicomFragment2.Data))
                    {
                        dicomContentItemCompareResult = DicomContentItemCompareResult.Modified;
                    }

                    AddItem(frameLabel, dicomFragment1.Size, string.Empty, _dataset1CompareResults, dicomContentItemCompareResult);
                    AddItem(frameLabel, dicomFragment2.Size, string.Empty, _dataset2CompareResults, dicomContentItemCompareResult);
                }
            }

            _level--;
        }

        /// <summary>
        /// Compares two byte arrays
        /// </summary>
        /// <param name="b1">Source byte array</param>
        /// <param name="b2">Target byte array</param>
        /// <returns>True if the arrays consist of the same bytes in the same order, false otherwise</returns>
        private static bool Compare(byte[] b1, byte[] b2)
        {
            // Neither array may be null. The length check comes first so the loop index stays
            // within both arrays.
            if (b1.Length != b2.Length) {
                return false;
            }

            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] != b2[i]) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the name of the tag
        /// </summary>
        /// <returns>The name of the tag</returns>
        private static string GetTagName(DicomTag t)
        {
            // Tag text is upper-cased so its hex digits show in capitals, e.g. DicomTag.Item gives
            // "(FFFE,E000) Item".
            return t.ToString().ToUpper() + " " + t.DictionaryEntry.Name;
        }

        /// <summary>
        /// This function creates a ComparedDicomContentItem from the passed values and adds it to the list
        /// </summary>
        /// <param name="description">Item description</param>
        /// <param name="length">Item length</param>
        /// <param name="value">Item value</param>
        /// <param name="datasetCompareResults">The list into which to add the item</param>
        /// <param name="dicomContentItemCompareResult">The item's comparison results</param>
        private void AddItem(string description, uint? length, string value, List<IComparedDicomContentItem> datasetCompareResults, DicomContentItemCompareResult dicomContentItemCompareResult)
        {
            // Called with null description, length and value to make a placeholder row: an object
            // with result None, not a null entry.
            var comparedDicomContentItem = new ComparedDicomContentItem(_level);
            comparedDicomContentItem.Description = description;
            comparedDicomContentItem.Length = length.HasValue ? length.ToString() : null;
            comparedDicomContentItem.Value = value;
            comparedDicomContentItem.CompareResult = dicomContentItemCompareResult;
            datasetCompareResults.Add(comparedDicomContentItem);
        }

        /// <summary>
        /// This function creates the list of strings that represent a set of values for this tag and adds the tag to it
        /// It also adds tags (recursively) to the list passed in based upon if they are sequences or not
        /// </summary>
        /// <param name="dicomItem">DICOM tag type item</param>
        /// <param name="dicomDatasetCompareResult">The dataset that the item belongs to</param>
        /// <param name="dicomContentItemCompareResult">The item's comparison results</param>
        private void AddItem(DicomItem dicomItem, List<IComparedDicomContentItem> dicomDatasetCompareResult, DicomContentItemCompareResult dicomContentItemCompareResult)
        {
            // A missing item adds a null entry so the two lists stay aligned.
            if (dicomItem is not null)
            {
                var comparedDicomContentItem = new ComparedDicomContentItem(_level);
                comparedDicomContentItem.Level = _level;
                comparedDicomContentItem.Description = GetTagName(dicomItem.Tag);
                comparedDicomContentItem.Vr = dicomItem.ValueRepresentation.Code;
                // Only plain elements get a length and value; sequence and fragment sequence rows
                // show just the tag name and VR.
                if (dicomItem is DicomElement)
                {
                    var dicomElement = dicomItem as DicomElement;
                    comparedDicomContentItem.Length = dicomElement.Length.ToString();

                    // If the element is greater than 2048 bytes, write a message saying that it's large
                    // Otherwise just join the values using a backslash and write that out
                    if (dicomElement.Length <= 2048)
                    {
                        comparedDicomContentItem.Value = string.Join(@"\", dicomElement.Get<string[]>());
                    }
                    else
                    {
                        comparedDicomContentItem.Value = "<large value not displayed>";
                    }
                }

                comparedDicomContentItem.CompareResult = dicomContentItemCompareResult;
                dicomDatasetCompareResult.Add(comparedDicomContentItem);
            }
            else
            {
                dicomDatasetCompareResult.Add(null);
            }
        }

        /// <summary>
        /// Adds a collection of Dicom Items or Sequences into one of two datasets
        /// </summary>
        /// <param name="dicomItem1">A tag which could be null. A parameter to show the sources.</param>
        /// <param name="dicomItem2">Another tag which could be null.A parameter to show the targets.</param>
        private void AddItem(DicomItem dicomItem1, DicomItem dicomItem2)
        {
            // The sequence check comes first so a sequence present on one side only still has its
            // items listed. The null checks come next, so a fragment sequence present on one side
            // only is a single row without its offset table or fragments.
            if (dicomItem1 is DicomSequence || dicomItem2 is DicomSequence)
            {
                CompareSequences(dicomItem1 as DicomSequence, dicomItem2 as DicomSequence);
            }
            else if (dicomItem2 is null && dicomItem1 is not null)
            {
                AddItem(dicomItem1, _dataset1CompareResults, DicomContentItemCompareResult.Removed);
                AddItem(dicomItem2, _dataset2CompareResults, DicomContentItemCompareResult.None);
            }
            else if (dicomItem1 is null && dicomItem2 is not null)
            {
                AddItem(dicomItem1, _dataset1CompareResults, DicomContentItemCompareResult.None);
                AddItem(dicomItem2, _dataset2CompareResults, DicomContentItemCompareResult.Added);
            }
            else if (dicomItem1 is DicomElement && dicomItem2 is DicomElement)
            {
                var dicomElement1 = dicomItem1 as DicomElement;
                var dicomElement2 = dicomItem2 as DicomElement;

                var dicomContentItemCompareResult = DicomContentItemCompareResult.Unmodified;

                // A VR change is Modified without looking at the bytes; otherwise the raw value
                // bytes decide, so values written differently but meaning the same count as
                // Modified.
                if (dicomElement1.ValueRepresentation != dicomElement2.ValueRepresentation)
                {
                    dicomContentItemCompareResult = DicomContentItemCompareResult.Modified;
                }
                else if (!Compare(dicomElement1.Buffer.Data, dicomElement2.Buffer.Data))
                {
                    dicomContentItemCompareResult = DicomContentItemCompareResult.Modified;
                }

                AddItem(dicomItem1, _dataset1CompareResults, dicomContentItemCompareResult);
                AddItem(dicomItem2, _dataset2CompareResults, dicomContentItemCompareResult);
            }
            else if (dicomItem1 is DicomFragmentSequence || dicomItem2 is DicomFragmentSequence)
            {
                // Reached with both items non-null and at least one a fragment sequence.
                CompareFragments(dicomItem1, dicomItem2);
            }
            else if (dicomItem1 is DicomElement || dicomItem2 is DicomElement)
            {
                // An element against any other kind of item is Modified on both sides.
                AddItem(dicomItem1, _dataset1CompareResults, DicomContentItemCompareResult.Modified);
                AddItem(dicomItem2, _dataset2CompareResults, DicomContentItemCompareResult.Modified);
            }
            else
            {
                // Both present and neither an element, sequence nor fragment sequence: marked
                // Unmodified without comparing content.
                AddItem(dicomItem1, _dataset1CompareResults, DicomContentItemCompareResult.Unmodified);
                AddItem(dicomItem2, _dataset2CompareResults, DicomContentItemCompareResult.Unmodified);
            }
        }
    }
}
