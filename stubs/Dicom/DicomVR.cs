// Stand-in for fo-dicom 4: DicomVR, the value representations a file holds.
using System;
using System.Collections.Generic;

namespace Dicom
{
    public sealed class DicomVR
    {
        private static readonly Dictionary<string, DicomVR> ByCode = new Dictionary<string, DicomVR>();

        public static readonly DicomVR AE = Add("AE", true, ' ', 0);
        public static readonly DicomVR AS = Add("AS", true, ' ', 0);
        public static readonly DicomVR AT = Add("AT", false, '\0', 4);
        public static readonly DicomVR CS = Add("CS", true, ' ', 0);
        public static readonly DicomVR DA = Add("DA", true, ' ', 0);
        public static readonly DicomVR DS = Add("DS", true, ' ', 0);
        public static readonly DicomVR DT = Add("DT", true, ' ', 0);
        public static readonly DicomVR FD = Add("FD", false, '\0', 8);
        public static readonly DicomVR FL = Add("FL", false, '\0', 4);
        public static readonly DicomVR IS = Add("IS", true, ' ', 0);
        public static readonly DicomVR LO = Add("LO", true, ' ', 0);
        public static readonly DicomVR LT = Add("LT", true, ' ', 0);
        public static readonly DicomVR OB = Add("OB", false, '\0', 1);
        public static readonly DicomVR OD = Add("OD", false, '\0', 8);
        public static readonly DicomVR OF = Add("OF", false, '\0', 4);
        public static readonly DicomVR OL = Add("OL", false, '\0', 4);
        public static readonly DicomVR OV = Add("OV", false, '\0', 8);
        public static readonly DicomVR OW = Add("OW", false, '\0', 2);
        public static readonly DicomVR PN = Add("PN", true, ' ', 0);
        public static readonly DicomVR SH = Add("SH", true, ' ', 0);
        public static readonly DicomVR SL = Add("SL", false, '\0', 4);
        public static readonly DicomVR SQ = Add("SQ", false, '\0', 0);
        public static readonly DicomVR SS = Add("SS", false, '\0', 2);
        public static readonly DicomVR ST = Add("ST", true, ' ', 0);
        public static readonly DicomVR SV = Add("SV", false, '\0', 8);
        public static readonly DicomVR TM = Add("TM", true, ' ', 0);
        public static readonly DicomVR UC = Add("UC", true, ' ', 0);
        public static readonly DicomVR UI = Add("UI", true, '\0', 0);
        public static readonly DicomVR UL = Add("UL", false, '\0', 4);
        public static readonly DicomVR UN = Add("UN", false, '\0', 1);
        public static readonly DicomVR UR = Add("UR", true, ' ', 0);
        public static readonly DicomVR US = Add("US", false, '\0', 2);
        public static readonly DicomVR UT = Add("UT", true, ' ', 0);
        public static readonly DicomVR UV = Add("UV", false, '\0', 8);

        private DicomVR(string code, bool isString, char paddingValue, int unitSize)
        {
            Code = code;
            IsString = isString;
            // PaddingValue is a char here, while fo-dicom's DicomVR.PaddingValue is a byte.
            PaddingValue = paddingValue;
            UnitSize = unitSize;
        }

        public string Code { get; }

        /// <summary>True for the VRs whose value is text.</summary>
        internal bool IsString { get; }

        /// <summary>The byte that pads a value to even length.</summary>
        internal char PaddingValue { get; }

        /// <summary>The size of one binary value (0 for text and SQ).</summary>
        internal int UnitSize { get; }

        /// <summary>True for the text VRs whose value is never split at a backslash.</summary>
        internal bool IsSingleValuedText => this == LT || this == ST || this == UT || this == UR;

        /// <summary>True when Explicit VR encodes the length in 4 bytes after 2 reserved bytes.</summary>
        internal bool Has32BitLength => this == OB || this == OD || this == OF || this == OL || this == OV || this == OW
            || this == SQ || this == SV || this == UC || this == UN || this == UR || this == UT || this == UV;

        public override string ToString() => Code;

        /// <summary>
        /// Parse and TryParse are internal here but public in fo-dicom.
        /// </summary>
        internal static DicomVR Parse(string code)
        {
            if (ByCode.TryGetValue(code, out DicomVR vr))
                return vr;
            throw new DicomDataException($"Unknown value representation \"{code}\".");
        }

        internal static bool TryParse(string code, out DicomVR vr) => ByCode.TryGetValue(code, out vr);

        private static DicomVR Add(string code, bool isString, char paddingValue, int unitSize)
        {
            var vr = new DicomVR(code, isString, paddingValue, unitSize);
            ByCode.Add(code, vr);
            return vr;
        }
    }

    /// <summary>Thrown when DICOM data cannot be read, written or converted.</summary>
    public class DicomDataException : Exception
    {
        /// <summary>
        /// Derives straight from Exception, unlike fo-dicom's DicomDataException, which derives
        /// from DicomException, so a catch of DicomException does not catch it here.
        /// </summary>
        public DicomDataException(string message) : base(message)
        {
        }
    }
}
