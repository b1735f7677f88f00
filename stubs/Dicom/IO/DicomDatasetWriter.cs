// Stand-in for fo-dicom 4: writes a dataset to a stream (Implicit or Explicit VR Little Endian).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Dicom.IO.Buffer;

namespace Dicom.IO
{
    /// <summary>
    /// Writes the items in tag order, sequences and items with undefined length. Group lengths of
    /// groups past 0002 are left out, as they may no longer be right after a change.
    /// </summary>
    public static class DicomDatasetWriter
    {
        /// <summary>
        /// Takes no write options: fo-dicom's DicomWriter takes DicomWriteOptions that can ask for
        /// explicit-length sequences and items or kept group lengths, while this stub always writes
        /// undefined lengths.
        /// </summary>
        public static void Write(Stream stream, DicomDataset dataset, DicomTransferSyntax syntax)
        {
            // Refuses every syntax but Implicit and Explicit VR Little Endian, where fo-dicom also
            // writes Explicit VR Big Endian and deflated data.
            syntax.ThrowIfNotSupported();
            WriteDataset(stream, dataset, syntax.IsExplicitVR);
        }

        private static void WriteDataset(Stream stream, DicomDataset dataset, bool explicitVR)
        {
            foreach (DicomItem item in dataset)
            {
                if (item.Tag.Element == 0x0000 && item.Tag.Group > 0x0002)
                    continue;
                switch (item)
                {
                    case DicomElement element:
                        byte[] data = element.Buffer.Data;
                        bool pad = data.Length % 2 == 1;
                        WriteHeader(stream, item.Tag, item.ValueRepresentation, (uint)data.Length + (pad ? 1u : 0u), explicitVR);
                        stream.Write(data);
                        if (pad)
                            stream.WriteByte((byte)item.ValueRepresentation.PaddingValue);
                        break;
                    case DicomSequence sequence:
                        WriteHeader(stream, item.Tag, DicomVR.SQ, DicomDatasetReader.UndefinedLength, explicitVR);
                        foreach (DicomDataset sequenceItem in sequence.Items)
                        {
                            WriteItemHeader(stream, DicomTag.Item, DicomDatasetReader.UndefinedLength);
                            WriteDataset(stream, sequenceItem, explicitVR);
                            WriteItemHeader(stream, DicomTag.ItemDelimitationItem, 0);
                        }
                        WriteItemHeader(stream, DicomTag.SequenceDelimitationItem, 0);
                        break;
                    case DicomFragmentSequence fragments:
                        WriteHeader(stream, item.Tag, item.ValueRepresentation, DicomDatasetReader.UndefinedLength, explicitVR);
                        WriteItemHeader(stream, DicomTag.Item, (uint)fragments.OffsetTable.Count * 4);
                        foreach (uint offset in fragments.OffsetTable)
                            WriteUInt32(stream, offset);
                        foreach (IByteBuffer fragment in fragments.Fragments)
                        {
                            byte[] fragmentData = new EvenLengthBuffer(fragment).Data;
                            WriteItemHeader(stream, DicomTag.Item, (uint)fragmentData.Length);
                            stream.Write(fragmentData);
                        }
                        WriteItemHeader(stream, DicomTag.SequenceDelimitationItem, 0);
                        break;
                }
            }
        }

        private static void WriteHeader(Stream stream, DicomTag tag, DicomVR vr, uint length, bool explicitVR)
        {
            WriteTag(stream, tag);
            if (!explicitVR)
            {
                WriteUInt32(stream, length);
                return;
            }
            // A value too long for a 2-byte length is written as UN.
            if (!vr.Has32BitLength && length > 0xFFFF)
                vr = DicomVR.UN;
            stream.Write(Encoding.ASCII.GetBytes(vr.Code));
            if (vr.Has32BitLength)
            {
                stream.Write(stackalloc byte[2]);
                WriteUInt32(stream, length);
            }
            else
            {
                Span<byte> b = stackalloc byte[2];
                BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)length);
                stream.Write(b);
            }
        }

        private static void WriteItemHeader(Stream stream, DicomTag tag, uint length)
        {
            WriteTag(stream, tag);
            WriteUInt32(stream, length);
        }

        private static void WriteTag(Stream stream, DicomTag tag)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteUInt16LittleEndian(b, tag.Group);
            BinaryPrimitives.WriteUInt16LittleEndian(b.Slice(2), tag.Element);
            stream.Write(b);
        }

        private static void WriteUInt32(Stream stream, uint value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(b, value);
            stream.Write(b);
        }
    }
}
