// Stand-in for fo-dicom 4: reads a dataset from a stream (Implicit or Explicit VR Little Endian).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Dicom.IO.Buffer;

namespace Dicom.IO
{
    /// <summary>
    /// Builds the dataset in one pass, while fo-dicom's DicomReader reports each element to an
    /// IDicomReaderObserver that assembles the dataset.
    /// </summary>
    public static class DicomDatasetReader
    {
        /// <summary>Reads the dataset encoded in <paramref name="syntax"/> up to the end of the stream.</summary>
        public static DicomDataset Read(Stream stream, DicomTransferSyntax syntax)
        {
            // Only Implicit and Explicit VR Little Endian pass this check, whereas fo-dicom also
            // reads Explicit VR Big Endian and deflated datasets.
            syntax.ThrowIfNotSupported();
            DicomDataset dataset = new DicomReader(stream, null).ReadDataset(syntax.IsExplicitVR, UndefinedLength, DicomEncoding.Default, false);
            dataset.InternalTransferSyntax = syntax;
            return dataset;
        }

        internal const uint UndefinedLength = 0xFFFFFFFF;
    }

    /// <summary>
    /// Reads little endian datasets. With a file, a value over 64 KiB is not read but left as a
    /// <see cref="FileByteBuffer"/> over that file.
    /// </summary>
    internal sealed class DicomReader
    {
        private const uint LargeValueSize = 64 * 1024;
        private const uint Undefined = DicomDatasetReader.UndefinedLength;
        private readonly Stream _stream;
        private readonly IFileReference _file;
        private readonly byte[] _header = new byte[8];
        private long _position;

        internal DicomReader(Stream stream, IFileReference file)
        {
            _stream = stream;
            _file = file;
            _position = stream.CanSeek ? stream.Position : 0;
        }

        /// <summary>
        /// Reads items until <paramref name="length"/> bytes are read, an Item Delimitation Item, the
        /// end of the stream (undefined length) or, with <paramref name="metaOnly"/>, a tag past group 0002.
        /// </summary>
        internal DicomDataset ReadDataset(bool explicitVR, uint length, Encoding encoding, bool metaOnly)
        {
            var dataset = new DicomDataset();
            long end = length == Undefined ? long.MaxValue : _position + length;
            while (_position < end)
            {
                int read = _stream.ReadAtLeast(_header.AsSpan(0, 4), 4, false);
                _position += read;
                if (read == 0 && length == Undefined)
                    break;
                if (read < 4)
                    throw new DicomDataException("The DICOM data ends in the middle of an element.");
                var tag = new DicomTag(BinaryPrimitives.ReadUInt16LittleEndian(_header), BinaryPrimitives.ReadUInt16LittleEndian(_header.AsSpan(2)));
                if (metaOnly && tag.Group != 0x0002)
                {
                    _stream.Seek(-4, SeekOrigin.Current);
                    _position -= 4;
                    break;
                }
                if (tag == DicomTag.ItemDelimitationItem)
                {
                    ReadUInt32();
                    break;
                }
                DicomVR vr = ReadVR(tag, explicitVR, out uint valueLength);
                bool isSequence = vr == DicomVR.SQ || (valueLength == Undefined && vr == DicomVR.UN && tag != DicomTag.PixelData);
                if (isSequence)
                    dataset.AddOrUpdate(ReadSequence(tag, explicitVR && vr == DicomVR.SQ, valueLength, encoding));
                else if (valueLength == Undefined)
                    dataset.AddOrUpdate(ReadFragments(tag, vr));
                else
                {
                    DicomElement element = DicomElementFactory.Create(vr, tag, encoding, ReadValue(valueLength));
                    if (tag == DicomTag.SpecificCharacterSet)
                        encoding = DicomEncoding.GetEncoding(element.Get<string[]>() is { Length: > 0 } terms ? terms[terms.Length > 1 ? 1 : 0] : null);
                    dataset.AddOrUpdate(element);
                }
            }
            return dataset;
        }

        private DicomVR ReadVR(DicomTag tag, bool explicitVR, out uint valueLength)
        {
            if (!explicitVR || tag.Group == 0xFFFE)
            {
                valueLength = ReadUInt32();
                DicomVR known = tag.DictionaryEntry.ValueRepresentation;
                return known ?? (valueLength == Undefined || StartsWithItem(valueLength) ? DicomVR.SQ : DicomVR.UN);
            }
            ReadExactly(4);
            string code = Encoding.ASCII.GetString(_header, 0, 2);
            // An unknown VR is read as UN, with the 4-byte length of the newer VRs.
            if (!DicomVR.TryParse(code, out DicomVR vr))
                vr = DicomVR.UN;
            if (vr.Has32BitLength || vr == DicomVR.UN)
                valueLength = ReadUInt32();
            else
                valueLength = BinaryPrimitives.ReadUInt16LittleEndian(_header.AsSpan(2));
            return vr;
        }

        /// <summary>Reads the items of a sequence; UN of undefined length holds Implicit VR items.</summary>
        private DicomSequence ReadSequence(DicomTag tag, bool explicitVR, uint length, Encoding encoding)
        {
            var sequence = new DicomSequence(tag);
            long end = length == Undefined ? long.MaxValue : _position + length;
            while (_position < end)
            {
                DicomTag itemTag = ReadItemHeader(out uint itemLength);
                if (itemTag == DicomTag.SequenceDelimitationItem)
                    break;
                if (itemTag != DicomTag.Item)
                    throw new DicomDataException($"Expected an item in the sequence {tag}, found {itemTag}.");
                sequence.Items.Add(ReadDataset(explicitVR, itemLength, encoding, false));
            }
            return sequence;
        }

        /// <summary>Reads encapsulated pixel data: the basic offset table item, then one item per fragment.</summary>
        private DicomFragmentSequence ReadFragments(DicomTag tag, DicomVR vr)
        {
            var fragments = new DicomFragmentSequence(tag, vr == DicomVR.OW ? DicomVR.OW : DicomVR.OB);
            bool first = true;
            while (true)
            {
                DicomTag itemTag = ReadItemHeader(out uint itemLength);
                if (itemTag == DicomTag.SequenceDelimitationItem)
                    break;
                if (itemTag != DicomTag.Item || itemLength == Undefined)
                    throw new DicomDataException($"Expected a fragment item in the encapsulated {tag}, found {itemTag}.");
                IByteBuffer value = ReadValue(itemLength);
                if (first)
                {
                    byte[] table = value.Data;
                    for (int i = 0; i + 4 <= table.Length; i += 4)
                        fragments.OffsetTable.Add(BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i)));
                }
                else
                    fragments.Fragments.Add(value);
                first = false;
            }
            return fragments;
        }

        /// <summary>True when a value of unknown VR begins with an item tag, so it is a sequence.</summary>
        private bool StartsWithItem(uint length)
        {
            if (length < 8 || !_stream.CanSeek)
                return false;
            ReadExactly(4);
            _stream.Seek(-4, SeekOrigin.Current);
            _position -= 4;
            return BinaryPrimitives.ReadUInt32LittleEndian(_header) == 0xE000FFFE;
        }

        private DicomTag ReadItemHeader(out uint length)
        {
            ReadExactly(8);
            length = BinaryPrimitives.ReadUInt32LittleEndian(_header.AsSpan(4));
            return new DicomTag(BinaryPrimitives.ReadUInt16LittleEndian(_header), BinaryPrimitives.ReadUInt16LittleEndian(_header.AsSpan(2)));
        }

        private IByteBuffer ReadValue(uint length)
        {
            if (length == 0)
                return EmptyBuffer.Value;
            if (_file != null && length > LargeValueSize)
            {
                var buffer = new FileByteBuffer(_file, _position, length);
                _stream.Seek(length, SeekOrigin.Current);
                _position += length;
                if (_position > _stream.Length)
                    throw new DicomDataException("The DICOM data ends in the middle of a value.");
                return buffer;
            }
            var data = new byte[length];
            if (_stream.ReadAtLeast(data, data.Length, false) < data.Length)
                throw new DicomDataException("The DICOM data ends in the middle of a value.");
            _position += length;
            return new MemoryByteBuffer(data);
        }

        private uint ReadUInt32()
        {
            ReadExactly(4);
            return BinaryPrimitives.ReadUInt32LittleEndian(_header);
        }

        private void ReadExactly(int count)
        {
            if (_stream.ReadAtLeast(_header.AsSpan(0, count), count, false) < count)
                throw new DicomDataException("The DICOM data ends in the middle of an element.");
            _position += count;
        }
    }
}
