// Stand-in for fo-dicom 4: the byte buffers that hold element values (Dicom.IO.Buffer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dicom.IO.Buffer
{
    /// <summary>
    /// Unlike fo-dicom's IByteBuffer, which also has IsMemory and GetByteRange, this interface
    /// offers only Data and Size, so a part of a value can be had only by taking all of Data.
    /// </summary>
    public interface IByteBuffer
    {
        /// <summary>The bytes of the value (read from disk on each call for a file buffer).</summary>
        byte[] Data { get; }

        uint Size { get; }
    }

    public sealed class MemoryByteBuffer : IByteBuffer
    {
        public MemoryByteBuffer(byte[] data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public byte[] Data { get; }

        public uint Size => (uint)Data.Length;
    }

    public sealed class EmptyBuffer : IByteBuffer
    {
        public static readonly IByteBuffer Value = new EmptyBuffer();

        private EmptyBuffer()
        {
        }

        public byte[] Data => Array.Empty<byte>();

        public uint Size => 0;
    }

    /// <summary>A value left in a file: the bytes at Position are read when Data is asked for.</summary>
    public sealed class FileByteBuffer : IByteBuffer
    {
        public FileByteBuffer(IFileReference file, long position, uint size)
        {
            File = file ?? throw new ArgumentNullException(nameof(file));
            Position = position;
            Size = size;
        }

        public IFileReference File { get; }

        public long Position { get; }

        public uint Size { get; }

        public byte[] Data
        {
            get
            {
                byte[] data = new byte[Size];
                // This stub opens the path itself, while fo-dicom's FileByteBuffer reads its range
                // through the IFileReference, whose GetByteRange this stub's interface lacks.
                using (var stream = new FileStream(File.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Position = Position;
                    stream.ReadExactly(data, 0, data.Length);
                }
                return data;
            }
        }
    }

    public sealed class RangeByteBuffer : IByteBuffer
    {
        public RangeByteBuffer(IByteBuffer buffer, uint offset, uint length)
        {
            Internal = buffer ?? throw new ArgumentNullException(nameof(buffer));
            Offset = offset;
            Size = length;
        }

        public IByteBuffer Internal { get; }

        public uint Offset { get; }

        public uint Size { get; }

        public byte[] Data => Internal.Data.AsSpan((int)Offset, (int)Size).ToArray();
    }

    /// <summary>Pads an odd-length buffer with one zero byte.</summary>
    public sealed class EvenLengthBuffer : IByteBuffer
    {
        public EvenLengthBuffer(IByteBuffer buffer)
        {
            Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        }

        public IByteBuffer Buffer { get; }

        public uint Size => (Buffer.Size + 1) & ~1u;

        public byte[] Data
        {
            get
            {
                byte[] data = Buffer.Data;
                if (data.Length % 2 == 1)
                    Array.Resize(ref data, data.Length + 1);
                return data;
            }
        }
    }

    /// <summary>Swaps each value of UnitSize bytes when the endianness differs from the machine's.</summary>
    public sealed class EndianByteBuffer : IByteBuffer
    {
        /// <summary>
        /// The byte order is given as a bool here, where fo-dicom takes an Endian value.
        /// </summary>
        public EndianByteBuffer(IByteBuffer buffer, bool isBigEndian, int unitSize)
        {
            Internal = buffer ?? throw new ArgumentNullException(nameof(buffer));
            IsBigEndian = isBigEndian;
            UnitSize = unitSize;
        }

        public IByteBuffer Internal { get; }

        public bool IsBigEndian { get; }

        public int UnitSize { get; }

        public uint Size => Internal.Size;

        public byte[] Data
        {
            get
            {
                byte[] data = Internal.Data;
                if (IsBigEndian == BitConverter.IsLittleEndian && UnitSize > 1)
                {
                    data = (byte[])data.Clone();
                    for (int i = 0; i + UnitSize <= data.Length; i += UnitSize)
                        Array.Reverse(data, i, UnitSize);
                }
                return data;
            }
        }
    }

    public sealed class CompositeByteBuffer : IByteBuffer
    {
        public CompositeByteBuffer(params IByteBuffer[] buffers)
        {
            Buffers = new List<IByteBuffer>(buffers);
        }

        public IList<IByteBuffer> Buffers { get; }

        public uint Size => (uint)Buffers.Sum(b => (long)b.Size);

        public byte[] Data => Buffers.SelectMany(b => b.Data).ToArray();
    }
}
