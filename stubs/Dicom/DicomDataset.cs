// Stand-in for fo-dicom 4: DicomDataset, the items of a dataset in ascending tag order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dicom
{
    public class DicomDataset : IEnumerable<DicomItem>
    {
        private readonly SortedDictionary<DicomTag, DicomItem> _items = new SortedDictionary<DicomTag, DicomItem>();

        /// <summary>The transfer syntax the dataset was read in (null for one built in memory).</summary>
        internal DicomTransferSyntax InternalTransferSyntax { get; set; }

        public bool Contains(DicomTag tag) => _items.ContainsKey(tag);

        /// <summary>Returns the item with this tag if it is a <typeparamref name="T"/>, otherwise null.</summary>
        public T GetDicomItem<T>(DicomTag tag) where T : DicomItem => _items.TryGetValue(tag, out DicomItem item) ? item as T : null;

        /// <summary>Returns the whole value of an element (values joined by backslashes), or null when the tag is absent.</summary>
        public string GetString(DicomTag tag)
        {
            if (!_items.TryGetValue(tag, out DicomItem item))
                return null;
            if (item is DicomElement element)
                return element.Get<string>();
            throw new DicomDataException($"{tag} is a {item.ValueRepresentation} item, not an element with a value.");
        }

        /// <summary>Gets the value of an element that holds exactly one value convertible to T.</summary>
        public bool TryGetSingleValue<T>(DicomTag tag, out T value)
        {
            value = default;
            if (GetDicomItem<DicomElement>(tag) is not DicomElement element || element.GetValues().Length != 1)
                return false;
            try
            {
                value = element.Get<T>(0);
                return true;
            }
            catch (Exception e) when (e is DicomDataException || e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) => TryGetSingleValue(tag, out T value) ? value : defaultValue;

        public DicomDataset AddOrUpdate(params DicomItem[] items)
        {
            foreach (DicomItem item in items)
                _items[item.Tag] = item;
            return this;
        }

        /// <summary>
        /// Adds or replaces the element with these values; its VR is the dictionary's, or for a tag
        /// outside the dictionary the VR of the element it replaces.
        /// </summary>
        public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values) => AddOrUpdate(GetVR(tag), tag, DicomEncoding.Default, values);

        public DicomDataset AddOrUpdate(DicomTag tag, Encoding encoding, params string[] values) => AddOrUpdate(GetVR(tag), tag, encoding, values);

        public DicomDataset AddOrUpdate<T>(DicomVR vr, DicomTag tag, params T[] values) => AddOrUpdate(vr, tag, DicomEncoding.Default, values);

        public void Remove(Func<DicomItem, bool> selector)
        {
            foreach (DicomItem item in _items.Values.Where(selector).ToList())
                _items.Remove(item.Tag);
        }

        public void Clear() => _items.Clear();

        /// <summary>Copies the dataset and, deeply, its sequences; elements (immutable) are shared.</summary>
        public DicomDataset Clone()
        {
            var clone = new DicomDataset { InternalTransferSyntax = InternalTransferSyntax };
            foreach (DicomItem item in _items.Values)
                clone._items.Add(item.Tag, item is DicomSequence sequence ? new DicomSequence(sequence.Tag, sequence.Items.Select(d => d.Clone()).ToArray()) : item);
            return clone;
        }

        public IEnumerator<DicomItem> GetEnumerator() => _items.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private DicomVR GetVR(DicomTag tag)
        {
            DicomVR vr = tag.DictionaryEntry.ValueRepresentation ?? (_items.TryGetValue(tag, out DicomItem item) ? item.ValueRepresentation : null);
            return vr ?? throw new DicomDataException($"The VR of {tag} is not known: pass it with the value.");
        }

        private DicomDataset AddOrUpdate<T>(DicomVR vr, DicomTag tag, Encoding encoding, T[] values)
        {
            values ??= Array.Empty<T>();
            DicomItem item;
            if (vr == DicomVR.SQ)
                item = new DicomSequence(tag, values.Cast<DicomDataset>().ToArray());
            else if (vr.IsString)
                item = DicomElementFactory.Create(vr, tag, encoding, DicomStringElement.Encode(vr, encoding, values.Select(v => v?.ToString()).ToArray()));
            else
                item = DicomElementFactory.Create(vr, tag, encoding, DicomValueElement.Encode(vr, values));
            _items[tag] = item;
            return this;
        }
    }
}
