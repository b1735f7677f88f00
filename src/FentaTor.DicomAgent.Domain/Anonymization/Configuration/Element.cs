using System;
using System.Linq;
using System.Text.RegularExpressions;
using FentaTor.DicomAgent.Domain.Exceptions;

namespace FentaTor.DicomAgent.Domain.Anonymization.Configuration
{
    /// <summary>
    /// One anonymization rule: what the Anonymizer does with the DICOM element that has this tag
    /// (and, for a private tag, this private creator).
    /// </summary>
    public class Element
    {
        /// <summary>
        /// The number placeholder in a GENERATEPATIENT value: zeros between square brackets, one
        /// per digit. "AB[000]C" gives AB000C, AB001C, and so on.
        /// </summary>
        public static readonly Regex GeneratePatientValueRegEx = new Regex(@"\[0+\]");

        private const string PatientIdTag = "(0010,0020)";
        private const string PatientNameTag = "(0010,0010)";

        /// <summary>
        /// Upper-case hex, the form the Anonymizer builds to look rules up.
        /// </summary>
        private static readonly Regex TagRegEx = new Regex(@"^\([0-9A-F]{4},[0-9A-F]{4}\)$");

        private static readonly string[] Rules = { "KEEP", "REMOVE", "CLEAR", "FIXED", "GENERATEUID", "SHIFT", "GENERATEPATIENT", "COPYPATIENTID" };

        private static readonly string[] StringValueRepresentations = { "AE", "AS", "CS", "DA", "DS", "DT", "IS", "LO", "LT", "PN", "SH", "ST", "TM", "UC", "UI", "UR", "UT" };

        private static readonly string[] ValueRepresentations = StringValueRepresentations.Concat(new[] { "AT", "FD", "FL", "OB", "OD", "OF", "OL", "OV", "OW", "SL", "SQ", "SS", "SV", "UL", "UN", "US", "UV" }).ToArray();

        public string Name { get; private set; }
        public string Tag { get; private set; }
        public string Vr { get; private set; }
        public string Rule { get; private set; }
        public string Value { get; private set; }
        public string PrivateCreator { get; private set; }

        public Element(string name, string tag, string vr, string rule, string value, string privateCreator)
        {
            Name = name;
            Tag = tag;
            Vr = vr;
            Rule = rule;
            Value = value;
            PrivateCreator = privateCreator;
        }

        public void ValidateData()
        {
            if (String.IsNullOrWhiteSpace(Tag))
                throw new ElementException(ElementExceptionCode.MissingTag, $"The element \"{Name}\" has no tag.");
            if (!TagRegEx.IsMatch(Tag))
                throw new ElementException(ElementExceptionCode.MalformedTag, $"The tag of the element \"{this}\" must have the form (GGGG,EEEE) in upper-case hexadecimal.");
            // Private tags have an odd group number.
            if (Convert.ToInt32(Tag.Substring(1, 4), 16) % 2 == 1 && String.IsNullOrEmpty(PrivateCreator))
                throw new ElementException(ElementExceptionCode.PrivateTagWithoutCreator, $"The private element \"{this}\" has no private creator.");
            if (!ValueRepresentations.Contains(Vr))
                throw new ElementException(ElementExceptionCode.InvalidValueRepresentation, $"\"{Vr}\" is not a valid value representation for the element \"{this}\".");
            if (String.IsNullOrWhiteSpace(Rule))
                throw new ElementException(ElementExceptionCode.MissingRule, $"The element \"{this}\" has no rule.");
            if (!Rules.Contains(Rule))
                throw new ElementException(ElementExceptionCode.InvalidRuleName, $"\"{Rule}\" is not a valid rule for the element \"{this}\".");
            // These mirror how the Anonymizer applies each rule. On Patient ID and Patient's Name
            // it writes Value for any rule but GENERATEPATIENT and COPYPATIENTID, so REMOVE and
            // CLEAR would not do what they say there.
            bool isPatientIdOrName = Tag == PatientIdTag || Tag == PatientNameTag;
            bool isRuleUsageValid = Rule switch
            {
                "REMOVE" or "CLEAR" => !isPatientIdOrName,
                "FIXED" => StringValueRepresentations.Contains(Vr),
                "GENERATEUID" => Vr == "UI",
                "SHIFT" => Vr is "DA" or "TM" or "DT",
                "GENERATEPATIENT" => isPatientIdOrName && Value != null && GeneratePatientValueRegEx.IsMatch(Value),
                "COPYPATIENTID" => Tag == PatientNameTag,
                _ => true
            };
            if (!isRuleUsageValid)
                throw new ElementException(ElementExceptionCode.InvalidRuleUsage, $"The rule \"{Rule}\" cannot be applied to the element \"{this}\" with value representation \"{Vr}\" and value \"{Value}\".");
        }

        public override string ToString()
        {
            return String.IsNullOrEmpty(PrivateCreator) ? $"{Name} {Tag}" : $"{Name} {Tag} {PrivateCreator}";
        }
    }
}
