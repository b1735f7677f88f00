/*
 * Holds one displayable row of DICOM content, a nesting level plus four optional texts, with value
 * equality over all five properties and a fixed-column text form.
 */
using System;

namespace FentaTor.DicomAgent.Infrastructure.DicomTools
{
    public class DicomContentItem : IDicomContentItem, IEquatable<DicomContentItem>
    {
        public ushort Level { get; set; }
        public string Description { get; set; }
        public string Vr { get; set; }
        public string Length { get; set; }
        public string Value { get; set; }

        public override bool Equals(object obj) => Equals(obj as DicomContentItem); 

        public bool Equals(DicomContentItem other) => other is not null && Level == other.Level && Description == other.Description && Vr == other.Vr && Length == other.Length && Value == other.Value;

        public override int GetHashCode() => HashCode.Combine(Level, Description, Vr, Length, Value);

        /// <summary>
        /// Level is right-aligned to two characters and a missing Vr or Length prints as --, so
        /// level 1 with only description X gives " 1 X -- -- ".
        /// </summary>
        public override string ToString() => String.Format("{0,2} {1} {2} {3} {4}", Level, Description ?? "", Vr ?? "--", Length ?? "--", Value ?? "");
    }
}
