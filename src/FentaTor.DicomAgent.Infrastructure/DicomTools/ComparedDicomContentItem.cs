/*
 * Extends a content item with the outcome of a comparison, and includes that outcome in equality,
 * hashing and text output. Two items whose inherited data match but whose results differ are
 * therefore not equal.
 */
using System;

namespace FentaTor.DicomAgent.Infrastructure.DicomTools
{
    public class ComparedDicomContentItem : DicomContentItem, IComparedDicomContentItem, IEquatable<ComparedDicomContentItem>
    {
        public DicomContentItemCompareResult CompareResult { get; set; }

        /// <summary>
        /// Only the level is set here; every other inherited field starts null and the result
        /// starts as Unmodified until a caller assigns them.
        /// </summary>
        public ComparedDicomContentItem(ushort level)
        {
            Level = level;
            Description = null;
            Vr = null;
            Length = null;
            Value = null;

            CompareResult = DicomContentItemCompareResult.Unmodified;
        }

        public override bool Equals(object? obj)
        {
            // The `as` cast gives null for any other type, so such objects compare unequal.
            return Equals(obj as ComparedDicomContentItem);
        }

        public bool Equals(ComparedDicomContentItem? other)
        {
            return other != null &&
                   base.Equals(other) &&
                   CompareResult == other.CompareResult;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(base.GetHashCode(), CompareResult);
        }

        public override string ToString()
        {
            return $"{base.ToString()} {CompareResult}";
        }
    }
}
