// Stand-in for fo-dicom 4: DicomUID, its storage category and DicomTransferSyntax.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Dicom
{
    public enum DicomUidType
    {
        Unknown,
        SOPClass,
        TransferSyntax
    }

    /// <summary>None for anything that is not a storage SOP class; Image for image storage; Other for the rest.</summary>
    public enum DicomStorageCategory
    {
        None,
        Image,
        /// <summary>
        /// Other covers every non-image storage class, which fo-dicom's enum splits into categories
        /// such as PresentationState, StructuredReport and Document.
        /// </summary>
        Other
    }

    public sealed class DicomUID : IEquatable<DicomUID>
    {
        private const string StorageRoot = "1.2.840.10008.5.1.4.1.1.";

        /// <summary>The image storage SOP classes, after the storage root (PS3.4 annex B).</summary>
        private static readonly string[] ImageStorageSuffixes =
        {
            "1", "1.1", "1.1.1", "1.2", "1.2.1", "1.3", "1.3.1", "2", "2.1", "2.2", "3", "3.1", "4", "4.1", "4.2", "4.3", "4.4",
            "5", "6", "6.1", "6.2", "6.3", "7", "7.1", "7.2", "7.3", "7.4", "12.1", "12.1.1", "12.2", "12.2.1", "12.3",
            "13.1.1", "13.1.2", "13.1.3", "13.1.4", "13.1.5", "14.1", "14.2", "20", "30", "77.1", "77.1.1", "77.1.1.1",
            "77.1.2", "77.1.2.1", "77.1.3", "77.1.4", "77.1.4.1", "77.1.5.1", "77.1.5.2", "77.1.5.4", "77.1.5.5",
            "77.1.5.6", "77.1.5.7", "77.1.5.8", "77.1.6", "77.1.7", "77.1.8", "77.1.9", "81.1", "82.1", "128", "128.1",
            "130", "481.1"
        };

        private static readonly ConcurrentDictionary<string, DicomUID> Registered = new ConcurrentDictionary<string, DicomUID>();

        public static readonly DicomUID Verification = Known("1.2.840.10008.1.1", "Verification SOP Class", DicomUidType.SOPClass);

        /// <summary>
        /// retired is accepted but not kept, whereas fo-dicom's DicomUID exposes it as IsRetired.
        /// </summary>
        public DicomUID(string uid, string name, DicomUidType type, bool retired = false)
        {
            UID = uid ?? throw new ArgumentNullException(nameof(uid));
            Name = name;
            Type = type;
        }

        public string UID { get; }

        public string Name { get; }

        public DicomUidType Type { get; }

        /// <summary>
        /// Every SOP class under the storage root and every registered private SOP class is storage.
        /// </summary>
        public DicomStorageCategory StorageCategory
        {
            get
            {
                if (UID.StartsWith(StorageRoot, StringComparison.Ordinal))
                    return ImageStorageSuffixes.Contains(UID.Substring(StorageRoot.Length)) ? DicomStorageCategory.Image : DicomStorageCategory.Other;
                return Registered.TryGetValue(UID, out DicomUID known) && known.Type == DicomUidType.SOPClass && !UID.StartsWith("1.2.840.10008.", StringComparison.Ordinal)
                    ? DicomStorageCategory.Other
                    : DicomStorageCategory.None;
            }
        }

        public bool IsImageStorage => StorageCategory == DicomStorageCategory.Image;

        public static void Register(DicomUID uid) => Registered[uid.UID] = uid;

        /// <summary>Returns the known UID with this value, or a new one of type Unknown.</summary>
        public static DicomUID Parse(string s)
        {
            string uid = s?.Trim().TrimEnd('\0') ?? throw new ArgumentNullException(nameof(s));
            // Only registered UIDs are found. So a standard storage SOP class that was never
            // registered comes back with type Unknown and name "Unknown", where fo-dicom returns
            // its own dictionary entry. StorageCategory still classes such a UID, because it
            // checks the UID's prefix.
            return Registered.TryGetValue(uid, out DicomUID known) ? known : new DicomUID(uid, "Unknown", DicomUidType.Unknown);
        }

        public bool Equals(DicomUID other) => other is not null && UID == other.UID;

        public override bool Equals(object obj) => Equals(obj as DicomUID);

        public override int GetHashCode() => UID.GetHashCode();

        public override string ToString() => UID;

        public static bool operator ==(DicomUID a, DicomUID b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(DicomUID a, DicomUID b) => !(a == b);

        internal static DicomUID Known(string uid, string name, DicomUidType type)
        {
            var known = new DicomUID(uid, name, type);
            Register(known);
            return known;
        }
    }

    public sealed class DicomTransferSyntax : IEquatable<DicomTransferSyntax>
    {
        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax(DicomUID.Known("1.2.840.10008.1.2", "Implicit VR Little Endian", DicomUidType.TransferSyntax));
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax(DicomUID.Known("1.2.840.10008.1.2.1", "Explicit VR Little Endian", DicomUidType.TransferSyntax));
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = new DicomTransferSyntax(DicomUID.Known("1.2.840.10008.1.2.2", "Explicit VR Big Endian", DicomUidType.TransferSyntax));
        public static readonly DicomTransferSyntax DeflatedExplicitVRLittleEndian = new DicomTransferSyntax(DicomUID.Known("1.2.840.10008.1.2.1.99", "Deflated Explicit VR Little Endian", DicomUidType.TransferSyntax));
        public static readonly DicomTransferSyntax GEPrivateImplicitVRBigEndian = new DicomTransferSyntax(DicomUID.Known("1.2.840.113619.5.2", "GE Private Implicit VR Big Endian", DicomUidType.TransferSyntax));

        private DicomTransferSyntax(DicomUID uid)
        {
            UID = uid;
        }

        public DicomUID UID { get; }

        internal bool IsExplicitVR => this != ImplicitVRLittleEndian;

        /// <summary>
        /// Implicit and Explicit VR Little Endian, and every other syntax whose dataset is Explicit VR
        /// Little Endian (those with encapsulated pixel data); not big endian, deflated or GE private.
        /// </summary>
        internal bool IsSupported => this != ExplicitVRBigEndian && this != DeflatedExplicitVRLittleEndian && this != GEPrivateImplicitVRBigEndian;

        /// <summary>Returns the transfer syntax with this UID; an unknown UID gives a new instance keeping it.</summary>
        public static DicomTransferSyntax Parse(string uid)
        {
            DicomUID parsed = DicomUID.Parse(uid);
            foreach (DicomTransferSyntax known in new[] { ImplicitVRLittleEndian, ExplicitVRLittleEndian, ExplicitVRBigEndian, DeflatedExplicitVRLittleEndian, GEPrivateImplicitVRBigEndian })
            {
                if (known.UID == parsed)
                    return known;
            }
            return new DicomTransferSyntax(parsed);
        }

        internal void ThrowIfNotSupported()
        {
            // fo-dicom reads and writes Explicit VR Big Endian and Deflated Explicit VR Little
            // Endian datasets; this stub throws for them.
            if (!IsSupported)
                throw new DicomDataException($"The transfer syntax {UID.Name} ({UID.UID}) is not supported: only Implicit and Explicit VR Little Endian datasets can be read and written.");
        }

        public bool Equals(DicomTransferSyntax other) => other is not null && UID == other.UID;

        public override bool Equals(object obj) => Equals(obj as DicomTransferSyntax);

        public override int GetHashCode() => UID.GetHashCode();

        public override string ToString() => UID.Name;

        public static bool operator ==(DicomTransferSyntax a, DicomTransferSyntax b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(DicomTransferSyntax a, DicomTransferSyntax b) => !(a == b);
    }
}
