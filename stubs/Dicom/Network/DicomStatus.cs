// Stand-in for fo-dicom 4: DIMSE status (PS3.7 annex C) as carried in a response.
namespace Dicom.Network
{
    public class DicomStatus
    {
        public static readonly DicomStatus Success = new DicomStatus(0x0000);
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110);
        public static readonly DicomStatus ClassInstanceConflict = new DicomStatus(0x0119);

        private DicomStatus(ushort code)
        {
            Code = code;
        }

        /// <summary>
        /// Copies only Code; fo-dicom's statuses also carry a state and description.
        /// </summary>
        public DicomStatus(DicomStatus status, string comment)
        {
            Code = status.Code;
            ErrorComment = comment;
        }

        public ushort Code { get; }

        public string ErrorComment { get; }
    }
}
