// Stand-in for fo-dicom 4: DicomTag, the small tag dictionary the agent and the file reader need, and
// for every other tag the DICOM data dictionary that Debian's dcmtk installs as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Dicom
{
    public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
    {
        private static readonly Dictionary<DicomTag, DicomDictionaryEntry> Dictionary = new Dictionary<DicomTag, DicomDictionaryEntry>();

        /// <summary>
        /// Only the tags listed below are named here; any other tag gets its name and VR from
        /// dcmtk's dicom.dic, found at run time. fo-dicom instead has its whole dictionary built
        /// into the library. Without that file, every unlisted tag gets a placeholder entry.
        /// </summary>
        private static readonly Lazy<Dictionary<DicomTag, DicomDictionaryEntry>> DataDictionary = new Lazy<Dictionary<DicomTag, DicomDictionaryEntry>>(LoadDataDictionary);

        public static readonly DicomTag AffectedSOPClassUID = Known(0x0000, 0x0002, "Affected SOP Class UID", "UI");
        public static readonly DicomTag CommandField = Known(0x0000, 0x0100, "Command Field", "US");
        public static readonly DicomTag MessageID = Known(0x0000, 0x0110, "Message ID", "US");
        public static readonly DicomTag MessageIDBeingRespondedTo = Known(0x0000, 0x0120, "Message ID Being Responded To", "US");
        public static readonly DicomTag CommandDataSetType = Known(0x0000, 0x0800, "Command Data Set Type", "US");
        public static readonly DicomTag Status = Known(0x0000, 0x0900, "Status", "US");
        public static readonly DicomTag ErrorComment = Known(0x0000, 0x0902, "Error Comment", "LO");
        public static readonly DicomTag AffectedSOPInstanceUID = Known(0x0000, 0x1000, "Affected SOP Instance UID", "UI");
        public static readonly DicomTag FileMetaInformationGroupLength = Known(0x0002, 0x0000, "File Meta Information Group Length", "UL");
        public static readonly DicomTag FileMetaInformationVersion = Known(0x0002, 0x0001, "File Meta Information Version", "OB");
        public static readonly DicomTag MediaStorageSOPClassUID = Known(0x0002, 0x0002, "Media Storage SOP Class UID", "UI");
        public static readonly DicomTag MediaStorageSOPInstanceUID = Known(0x0002, 0x0003, "Media Storage SOP Instance UID", "UI");
        public static readonly DicomTag TransferSyntaxUID = Known(0x0002, 0x0010, "Transfer Syntax UID", "UI");
        public static readonly DicomTag ImplementationClassUID = Known(0x0002, 0x0012, "Implementation Class UID", "UI");
        public static readonly DicomTag ImplementationVersionName = Known(0x0002, 0x0013, "Implementation Version Name", "SH");
        public static readonly DicomTag SpecificCharacterSet = Known(0x0008, 0x0005, "Specific Character Set", "CS");
        public static readonly DicomTag SOPClassUID = Known(0x0008, 0x0016, "SOP Class UID", "UI");
        public static readonly DicomTag SOPInstanceUID = Known(0x0008, 0x0018, "SOP Instance UID", "UI");
        public static readonly DicomTag Modality = Known(0x0008, 0x0060, "Modality", "CS");
        public static readonly DicomTag PatientName = Known(0x0010, 0x0010, "Patient's Name", "PN");
        public static readonly DicomTag PatientID = Known(0x0010, 0x0020, "Patient ID", "LO");
        public static readonly DicomTag PatientIdentityRemoved = Known(0x0012, 0x0062, "Patient Identity Removed", "CS");
        public static readonly DicomTag DeidentificationMethod = Known(0x0012, 0x0063, "De-identification Method", "LO");
        public static readonly DicomTag StudyInstanceUID = Known(0x0020, 0x000D, "Study Instance UID", "UI");
        public static readonly DicomTag SeriesInstanceUID = Known(0x0020, 0x000E, "Series Instance UID", "UI");
        public static readonly DicomTag PixelData = Known(0x7FE0, 0x0010, "Pixel Data", "OW");
        /// <summary>
        /// The item and delimitation tags get a null VR here, where fo-dicom's dictionary gives
        /// them DicomVR.NONE.
        /// </summary>
        public static readonly DicomTag Item = Known(0xFFFE, 0xE000, "Item", null);
        public static readonly DicomTag ItemDelimitationItem = Known(0xFFFE, 0xE00D, "Item Delimitation Item", null);
        public static readonly DicomTag SequenceDelimitationItem = Known(0xFFFE, 0xE0DD, "Sequence Delimitation Item", null);

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        public ushort Group { get; }

        public ushort Element { get; }

        public bool IsPrivate => (Group & 1) == 1;

        /// <summary>
        /// The entry of the small dictionary or else of the data dictionary file, or a placeholder
        /// ("Group Length", "Private Creator" or "Unknown") whose VR is null (UL and LO for the first two).
        /// </summary>
        public DicomDictionaryEntry DictionaryEntry
        {
            get
            {
                if (Dictionary.TryGetValue(this, out DicomDictionaryEntry entry) || DataDictionary.Value.TryGetValue(this, out entry))
                    return entry;
                if (Element == 0)
                    return new DicomDictionaryEntry("Group Length", DicomVR.UL);
                if (IsPrivate && Element >= 0x0010 && Element <= 0x00FF)
                    return new DicomDictionaryEntry("Private Creator", DicomVR.LO);
                // An unknown tag's entry has a null VR, whereas fo-dicom's entry for an unknown
                // tag carries UN.
                return new DicomDictionaryEntry("Unknown", null);
            }
        }

        /// <summary>Parses "(gggg,eeee)", "gggg,eeee" or "ggggeeee" (hexadecimal).</summary>
        public static DicomTag Parse(string s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));
            string hex = s.Trim().TrimStart('(').TrimEnd(')').Replace(",", string.Empty);
            if (hex.Length != 8
                || !ushort.TryParse(hex.Substring(0, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort group)
                || !ushort.TryParse(hex.Substring(4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort element))
                throw new FormatException($"\"{s}\" is not a DICOM tag of the form (gggg,eeee).");
            return new DicomTag(group, element);
        }

        public override string ToString() => $"({Group:x4},{Element:x4})";

        public bool Equals(DicomTag other) => other is not null && Group == other.Group && Element == other.Element;

        public override bool Equals(object obj) => Equals(obj as DicomTag);

        public override int GetHashCode() => (Group << 16) | Element;

        public int CompareTo(DicomTag other) => ((uint)((Group << 16) | Element)).CompareTo((uint)((other.Group << 16) | other.Element));

        public static bool operator ==(DicomTag a, DicomTag b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(DicomTag a, DicomTag b) => !(a == b);

        /// <summary>
        /// Reads dcmtk's dicom.dic (from DCMDICTPATH when set, else under /usr/share/libdcmtk*/): lines
        /// "(gggg,eeee)&lt;TAB&gt;VR&lt;TAB&gt;Keyword...". Tag ranges and VRs outside DICOM's are skipped;
        /// without the file the dictionary is empty.
        /// </summary>
        private static Dictionary<DicomTag, DicomDictionaryEntry> LoadDataDictionary()
        {
            var entries = new Dictionary<DicomTag, DicomDictionaryEntry>();
            string paths = Environment.GetEnvironmentVariable("DCMDICTPATH");
            IEnumerable<string> files = string.IsNullOrEmpty(paths)
                ? (Directory.Exists("/usr/share") ? Directory.GetDirectories("/usr/share", "libdcmtk*").Select(d => Path.Combine(d, "dicom.dic")) : Enumerable.Empty<string>())
                : paths.Split(Path.PathSeparator);
            foreach (string line in files.Where(File.Exists).SelectMany(File.ReadLines))
            {
                string[] fields = line.Split('\t');
                if (fields.Length >= 3 && fields[0].Length == 11 && fields[0].IndexOfAny(new[] { 'x', '-' }) < 0 && !line.StartsWith('#') && DicomVR.TryParse(fields[1], out DicomVR vr))
                    entries[Parse(fields[0])] = new DicomDictionaryEntry(fields[2], vr);
            }
            return entries;
        }

        private static DicomTag Known(ushort group, ushort element, string name, string vr)
        {
            var tag = new DicomTag(group, element);
            Dictionary[tag] = new DicomDictionaryEntry(name, vr == null ? null : DicomVR.Parse(vr));
            return tag;
        }
    }

    /// <summary>
    /// Holds a single VR, where fo-dicom's DicomDictionaryEntry holds an array,
    /// ValueRepresentations, along with a keyword, a value multiplicity and a retired flag.
    /// </summary>
    public sealed class DicomDictionaryEntry
    {
        internal DicomDictionaryEntry(string name, DicomVR vr)
        {
            Name = name;
            ValueRepresentation = vr;
        }

        public string Name { get; }

        /// <summary>The VR of the tag, or null when it is not known.</summary>
        public DicomVR ValueRepresentation { get; }
    }
}
