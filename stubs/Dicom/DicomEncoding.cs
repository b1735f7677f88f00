// Stand-in for fo-dicom 4: DicomEncoding, the text encoding of a Specific Character Set.
using System.Text;

namespace Dicom
{
    public static class DicomEncoding
    {
        /// <summary>The default character repertoire (ASCII).</summary>
        public static readonly Encoding Default = Encoding.ASCII;

        static DicomEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>Returns the encoding of a Specific Character Set defined term; unknown terms give Default.</summary>
        public static Encoding GetEncoding(string charset)
        {
            switch (charset?.Trim().Replace("ISO 2022 IR ", "ISO_IR ").Replace("ISO_IR ", string.Empty))
            {
                case "100": return Encoding.Latin1;
                case "101": return Encoding.GetEncoding("iso-8859-2");
                case "109": return Encoding.GetEncoding("iso-8859-3");
                case "110": return Encoding.GetEncoding("iso-8859-4");
                case "144": return Encoding.GetEncoding("iso-8859-5");
                case "127": return Encoding.GetEncoding("iso-8859-6");
                case "126": return Encoding.GetEncoding("iso-8859-7");
                case "138": return Encoding.GetEncoding("iso-8859-8");
                case "148": return Encoding.GetEncoding("iso-8859-9");
                case "203": return Encoding.GetEncoding("iso-8859-15");
                case "166": return Encoding.GetEncoding("windows-874");
                case "13": return Encoding.GetEncoding("shift_jis");
                case "87": return Encoding.GetEncoding("iso-2022-jp");
                case "149": return Encoding.GetEncoding("ks_c_5601-1987");
                case "58": return Encoding.GetEncoding("gb2312");
                case "192": return Encoding.UTF8;
                case "GB18030": return Encoding.GetEncoding("gb18030");
                case "GBK": return Encoding.GetEncoding("gbk");
                default: return Default;
            }
        }
    }
}
