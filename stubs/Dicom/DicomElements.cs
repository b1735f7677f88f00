// Stand-in for fo-dicom 4: DicomItem and its kinds (elements of each VR, sequences, fragment sequences).
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Dicom.IO.Buffer;

namespace Dicom
{
    public abstract class DicomItem
    {
        protected DicomItem(DicomTag tag)
        {
            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
        }

        public DicomTag Tag { get; }

        public abstract DicomVR ValueRepresentation { get; }

        public override string ToString() => $"{Tag} {ValueRepresentation}";
    }

    public abstract class DicomElement : DicomItem
    {
        protected DicomElement(DicomTag tag, IByteBuffer buffer) : base(tag)
        {
            Buffer = buffer ?? EmptyBuffer.Value;
        }

        public IByteBuffer Buffer { get; }

        /// <summary>The length of the value in bytes.</summary>
        public uint Length => Buffer.Size;

        /// <summary>
        /// Returns value <paramref name="item"/> as T (string, numbers, DateTime for DA/TM/DT); string[]
        /// gives every value and string with item -1 the whole value, values joined by backslashes.
        /// </summary>
        public T Get<T>(int item = -1)
        {
            object[] values = GetValues();
            if (typeof(T) == typeof(string[]))
                return (T)(object)values.Select(ToText).ToArray();
            if (typeof(T) == typeof(string) && item == -1)
                return (T)(object)string.Join("\\", values.Select(ToText));
            int index = Math.Max(item, 0);
            if (index >= values.Length)
                throw new DicomDataException($"{Tag} has no value at index {index}.");
            object value = values[index];
            if (value is T same)
                return same;
            if (typeof(T) == typeof(string))
                return (T)(object)ToText(value);
            if (typeof(T) == typeof(DateTime))
                return (T)(object)ToDateTime(ToText(value));
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        internal abstract object[] GetValues();

        private protected virtual DateTime ToDateTime(string value) => throw new DicomDataException($"{Tag} ({ValueRepresentation}) holds no date or time.");

        private static string ToText(object value) => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>An element whose value is text in <see cref="Encoding"/>, values split at backslashes.</summary>
    public abstract class DicomStringElement : DicomElement
    {
        private protected DicomStringElement(DicomTag tag, Encoding encoding, IByteBuffer buffer) : base(tag, buffer)
        {
            Encoding = encoding ?? DicomEncoding.Default;
        }

        /// <summary>
        /// fo-dicom gives each string element kind a constructor from string values, but in this
        /// stub only DicomDate, DicomDateTime, DicomTime and DicomUniqueIdentifier have one, and
        /// the rest take only bytes.
        /// </summary>
        private protected DicomStringElement(DicomTag tag, DicomVR vr, Encoding encoding, string[] values)
            : this(tag, encoding, Encode(vr, encoding ?? DicomEncoding.Default, values))
        {
        }

        public Encoding Encoding { get; }

        internal override object[] GetValues()
        {
            string text = Encoding.GetString(Buffer.Data).TrimEnd(' ', '\0');
            if (text.Length == 0)
                return Array.Empty<object>();
            if (ValueRepresentation.IsSingleValuedText)
                return new object[] { text };
            return text.Split('\\').Select(v => (object)v.Trim(' ', '\0')).ToArray();
        }

        internal static IByteBuffer Encode(DicomVR vr, Encoding encoding, string[] values)
        {
            byte[] data = encoding.GetBytes(string.Join("\\", values ?? Array.Empty<string>()));
            if (data.Length % 2 == 1)
            {
                Array.Resize(ref data, data.Length + 1);
                data[data.Length - 1] = (byte)vr.PaddingValue;
            }
            return data.Length == 0 ? EmptyBuffer.Value : new MemoryByteBuffer(data);
        }

        /// <summary>Parses a DA, TM or DT value; missing trailing parts count as their lowest value.</summary>
        private protected static DateTime ParseDateTime(string value, bool hasDate, bool hasTime)
        {
            string v = value.Replace(".", hasDate && !hasTime ? string.Empty : ".");
            int zone = v.IndexOfAny(new[] { '+', '-' }, hasDate ? 8 : 0);
            if (zone >= 0 && hasDate && hasTime)
                v = v.Substring(0, zone);
            int dateLength = hasDate ? 8 : 0;
            string date = hasDate ? v.Substring(0, Math.Min(dateLength, v.Length)).PadRight(8, '0') : "00010101";
            if (hasDate && date.Substring(4) == "0000")
                date = date.Substring(0, 4) + "0101";
            else if (hasDate && date.Substring(6) == "00")
                date = date.Substring(0, 6) + "01";
            string time = hasTime && v.Length > dateLength ? v.Substring(dateLength) : string.Empty;
            string fraction = time.Contains('.') ? time.Substring(time.IndexOf('.') + 1) : string.Empty;
            time = (time.Contains('.') ? time.Substring(0, time.IndexOf('.')) : time).Replace(":", string.Empty).PadRight(6, '0');
            string text = date + time + "." + fraction.PadRight(6, '0').Substring(0, 6);
            if (!DateTime.TryParseExact(text, "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
                throw new DicomDataException($"\"{value}\" is not a valid DICOM date or time.");
            return result;
        }
    }

    public sealed class DicomApplicationEntity : DicomStringElement
    {
        public DicomApplicationEntity(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.AE;
    }

    public sealed class DicomAgeString : DicomStringElement
    {
        public DicomAgeString(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.AS;
    }

    public sealed class DicomCodeString : DicomStringElement
    {
        public DicomCodeString(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.CS;
    }

    public sealed class DicomDate : DicomStringElement
    {
        public DicomDate(DicomTag tag, params string[] values) : base(tag, DicomVR.DA, null, values) { }
        public DicomDate(DicomTag tag, params DateTime[] values) : this(tag, values.Select(v => v.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).ToArray()) { }
        public DicomDate(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.DA;
        private protected override DateTime ToDateTime(string value) => ParseDateTime(value, true, false);
    }

    public sealed class DicomDecimalString : DicomStringElement
    {
        public DicomDecimalString(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.DS;
    }

    public sealed class DicomDateTime : DicomStringElement
    {
        public DicomDateTime(DicomTag tag, params string[] values) : base(tag, DicomVR.DT, null, values) { }
        public DicomDateTime(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.DT;
        private protected override DateTime ToDateTime(string value) => ParseDateTime(value, true, true);
    }

    public sealed class DicomIntegerString : DicomStringElement
    {
        public DicomIntegerString(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.IS;
    }

    public sealed class DicomLongString : DicomStringElement
    {
        public DicomLongString(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.LO;
    }

    public sealed class DicomLongText : DicomStringElement
    {
        public DicomLongText(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.LT;
    }

    public sealed class DicomPersonName : DicomStringElement
    {
        public DicomPersonName(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.PN;
    }

    public sealed class DicomShortString : DicomStringElement
    {
        public DicomShortString(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.SH;
    }

    public sealed class DicomShortText : DicomStringElement
    {
        public DicomShortText(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.ST;
    }

    public sealed class DicomTime : DicomStringElement
    {
        public DicomTime(DicomTag tag, params string[] values) : base(tag, DicomVR.TM, null, values) { }
        public DicomTime(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.TM;
        private protected override DateTime ToDateTime(string value) => ParseDateTime(value, false, true);
    }

    public sealed class DicomUnlimitedCharacters : DicomStringElement
    {
        public DicomUnlimitedCharacters(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.UC;
    }

    public sealed class DicomUniqueIdentifier : DicomStringElement
    {
        public DicomUniqueIdentifier(DicomTag tag, params string[] values) : base(tag, DicomVR.UI, null, values) { }
        public DicomUniqueIdentifier(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.UI;
    }

    public sealed class DicomUniversalResource : DicomStringElement
    {
        public DicomUniversalResource(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.UR;
    }

    public sealed class DicomUnlimitedText : DicomStringElement
    {
        public DicomUnlimitedText(DicomTag tag, Encoding encoding, IByteBuffer data) : base(tag, encoding, data) { }
        public override DicomVR ValueRepresentation => DicomVR.UT;
    }

    /// <summary>
    /// An element whose value is little endian binary numbers (or tags for AT). Each kind has exactly one
    /// (DicomTag, IByteBuffer) constructor; values are encoded only for the VRs the stand-in writes
    /// itself (UL, US, OB).
    /// </summary>
    public abstract class DicomValueElement : DicomElement
    {
        /// <summary>
        /// fo-dicom's numeric kinds, such as DicomUnsignedShort, also have constructors taking
        /// typed values, like params ushort[]. Here the only way in is bytes, from Encode or from a
        /// buffer that was read.
        /// </summary>
        private protected DicomValueElement(DicomTag tag, IByteBuffer data) : base(tag, data)
        {
        }

        internal override object[] GetValues()
        {
            byte[] data = Buffer.Data;
            int size = ValueRepresentation.UnitSize;
            var values = new object[data.Length / size];
            for (int i = 0; i < values.Length; i++)
                values[i] = Decode(ValueRepresentation, data.AsSpan(i * size, size));
            return values;
        }

        private static object Decode(DicomVR vr, ReadOnlySpan<byte> b) => vr.Code switch
        {
            "AT" => new DicomTag(BinaryPrimitives.ReadUInt16LittleEndian(b), BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(2))),
            "FD" or "OD" => BinaryPrimitives.ReadDoubleLittleEndian(b),
            "FL" or "OF" => BinaryPrimitives.ReadSingleLittleEndian(b),
            "OL" or "UL" => BinaryPrimitives.ReadUInt32LittleEndian(b),
            "OV" or "UV" => BinaryPrimitives.ReadUInt64LittleEndian(b),
            "OW" or "US" => BinaryPrimitives.ReadUInt16LittleEndian(b),
            "SL" => BinaryPrimitives.ReadInt32LittleEndian(b),
            "SS" => BinaryPrimitives.ReadInt16LittleEndian(b),
            "SV" => BinaryPrimitives.ReadInt64LittleEndian(b),
            _ => (object)b[0]
        };

        internal static IByteBuffer Encode<T>(DicomVR vr, T[] values)
        {
            int size = vr.UnitSize;
            var data = new byte[values.Length * size];
            for (int i = 0; i < values.Length; i++)
            {
                Span<byte> b = data.AsSpan(i * size, size);
                object v = values[i];
                switch (vr.Code)
                {
                    case "UL": BinaryPrimitives.WriteUInt32LittleEndian(b, To<uint>(v)); break;
                    case "US": BinaryPrimitives.WriteUInt16LittleEndian(b, To<ushort>(v)); break;
                    // For any VR other than UL and US, only the first byte of each unit is
                    // written, holding the value converted to byte, and the rest of the unit stays
                    // zero. FD 1.5, for example, becomes a first byte of 2. fo-dicom, by contrast,
                    // stores such values whole when they are added.
                    default: b[0] = To<byte>(v); break;
                }
            }
            return data.Length == 0 ? EmptyBuffer.Value : new MemoryByteBuffer(data);
        }

        private static TValue To<TValue>(object value) => (TValue)Convert.ChangeType(value, typeof(TValue), CultureInfo.InvariantCulture);
    }

    public sealed class DicomAttributeTag : DicomValueElement
    {
        public DicomAttributeTag(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.AT;
    }

    public sealed class DicomFloatingPointDouble : DicomValueElement
    {
        public DicomFloatingPointDouble(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.FD;
    }

    public sealed class DicomFloatingPointSingle : DicomValueElement
    {
        public DicomFloatingPointSingle(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.FL;
    }

    public sealed class DicomOtherByte : DicomValueElement
    {
        public DicomOtherByte(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.OB;
    }

    public sealed class DicomOtherDouble : DicomValueElement
    {
        public DicomOtherDouble(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.OD;
    }

    public sealed class DicomOtherFloat : DicomValueElement
    {
        public DicomOtherFloat(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.OF;
    }

    public sealed class DicomOtherLong : DicomValueElement
    {
        public DicomOtherLong(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.OL;
    }

    public sealed class DicomOtherVeryLong : DicomValueElement
    {
        public DicomOtherVeryLong(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.OV;
    }

    public sealed class DicomOtherWord : DicomValueElement
    {
        public DicomOtherWord(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.OW;
    }

    public sealed class DicomSignedLong : DicomValueElement
    {
        public DicomSignedLong(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.SL;
    }

    public sealed class DicomSignedShort : DicomValueElement
    {
        public DicomSignedShort(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.SS;
    }

    public sealed class DicomSignedVeryLong : DicomValueElement
    {
        public DicomSignedVeryLong(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.SV;
    }

    public sealed class DicomUnsignedLong : DicomValueElement
    {
        public DicomUnsignedLong(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.UL;
    }

    public sealed class DicomUnknown : DicomValueElement
    {
        public DicomUnknown(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.UN;
    }

    public sealed class DicomUnsignedShort : DicomValueElement
    {
        public DicomUnsignedShort(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.US;
    }

    public sealed class DicomUnsignedVeryLong : DicomValueElement
    {
        public DicomUnsignedVeryLong(DicomTag tag, IByteBuffer data) : base(tag, data) { }
        public override DicomVR ValueRepresentation => DicomVR.UV;
    }

    public sealed class DicomSequence : DicomItem, IEnumerable<DicomDataset>
    {
        public DicomSequence(DicomTag tag, params DicomDataset[] items) : base(tag)
        {
            Items = new List<DicomDataset>(items ?? Array.Empty<DicomDataset>());
        }

        public IList<DicomDataset> Items { get; }

        public override DicomVR ValueRepresentation => DicomVR.SQ;

        public IEnumerator<DicomDataset> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Encapsulated pixel data: the basic offset table and the fragments.</summary>
    public sealed class DicomFragmentSequence : DicomItem
    {
        private readonly DicomVR _vr;

        /// <summary>
        /// Any VR is accepted here, whereas fo-dicom's DicomFragmentSequence is abstract, with
        /// DicomOtherByteFragment and DicomOtherWordFragment for OB and OW.
        /// </summary>
        public DicomFragmentSequence(DicomTag tag, DicomVR vr) : base(tag)
        {
            _vr = vr;
        }

        public IList<uint> OffsetTable { get; } = new List<uint>();

        public IList<IByteBuffer> Fragments { get; } = new List<IByteBuffer>();

        public override DicomVR ValueRepresentation => _vr;
    }

    internal static class DicomElementFactory
    {
        /// <summary>Creates the item of <paramref name="vr"/> over a value's bytes.</summary>
        internal static DicomElement Create(DicomVR vr, DicomTag tag, Encoding encoding, IByteBuffer data) => vr.Code switch
        {
            "AE" => new DicomApplicationEntity(tag, encoding, data),
            "AS" => new DicomAgeString(tag, encoding, data),
            "CS" => new DicomCodeString(tag, encoding, data),
            "DA" => new DicomDate(tag, encoding, data),
            "DS" => new DicomDecimalString(tag, encoding, data),
            "DT" => new DicomDateTime(tag, encoding, data),
            "IS" => new DicomIntegerString(tag, encoding, data),
            "LO" => new DicomLongString(tag, encoding, data),
            "LT" => new DicomLongText(tag, encoding, data),
            "PN" => new DicomPersonName(tag, encoding, data),
            "SH" => new DicomShortString(tag, encoding, data),
            "ST" => new DicomShortText(tag, encoding, data),
            "TM" => new DicomTime(tag, encoding, data),
            "UC" => new DicomUnlimitedCharacters(tag, encoding, data),
            "UI" => new DicomUniqueIdentifier(tag, encoding, data),
            "UR" => new DicomUniversalResource(tag, encoding, data),
            "UT" => new DicomUnlimitedText(tag, encoding, data),
            "AT" => new DicomAttributeTag(tag, data),
            "FD" => new DicomFloatingPointDouble(tag, data),
            "FL" => new DicomFloatingPointSingle(tag, data),
            "OB" => new DicomOtherByte(tag, data),
            "OD" => new DicomOtherDouble(tag, data),
            "OF" => new DicomOtherFloat(tag, data),
            "OL" => new DicomOtherLong(tag, data),
            "OV" => new DicomOtherVeryLong(tag, data),
            "OW" => new DicomOtherWord(tag, data),
            "SL" => new DicomSignedLong(tag, data),
            "SS" => new DicomSignedShort(tag, data),
            "SV" => new DicomSignedVeryLong(tag, data),
            "UL" => new DicomUnsignedLong(tag, data),
            "US" => new DicomUnsignedShort(tag, data),
            "UV" => new DicomUnsignedVeryLong(tag, data),
            _ => new DicomUnknown(tag, data)
        };
    }
}
