/*
 * Checks that loading a malformed anonymization rule file fails with an
 * AnonymizationConfigurationException whose code names the fault. A fault in a single Element is
 * reported as ElementError, with the exact cause in an inner ElementException. Every case goes
 * through Load, which runs LoadXml on a temporary file. Only the file-not-found case builds its
 * own path instead.
 */
using System;
using System.IO;
using FentaTor.DicomAgent.Domain.Anonymization.Configuration;
using FentaTor.DicomAgent.Domain.Exceptions;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    public class AnonymizationConfigurationTests
    {
        /// <summary>
        /// Writes the XML to a fresh temporary file and loads it from there. The finally block
        /// deletes the file whether LoadXml returns or throws, so the failing cases, which all
        /// throw, leave no files behind.
        /// </summary>
        private static AnonymizationConfiguration Load(string xml)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, xml);
                var configuration = new AnonymizationConfiguration();
                configuration.LoadXml(path);
                return configuration;
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// A null value drops the attribute entirely rather than writing it empty, so a case can
        /// test a missing attribute. For example, Attribute("Tag", null) gives "", and
        /// Attribute("Vr", "LO") gives ` Vr="LO"` with a leading space.
        /// </summary>
        private static string Attribute(string name, string value)
        {
            return value == null ? "" : $" {name}=\"{value}\"";
        }

        /// <summary>
        /// In order, the cases are: no file; an unclosed element that cannot be deserialized; a
        /// shift with only ten digits after the sign, one fewer than the valid "+00000000000" used
        /// below; and a file with no shift element at all. The last two give the same code.
        /// </summary>
        [Theory]
        [InlineData(null, AnonymizationConfigurationExceptionCode.FileNotFound)]
        [InlineData("<AnonymizationConfiguration><GlobalDateTimeShift>", AnonymizationConfigurationExceptionCode.DeserializationError)]
        [InlineData("<AnonymizationConfiguration><GlobalDateTimeShift>+0001012300</GlobalDateTimeShift></AnonymizationConfiguration>", AnonymizationConfigurationExceptionCode.GlobalDateTimeShiftMalformed)]
        [InlineData("<AnonymizationConfiguration />", AnonymizationConfigurationExceptionCode.GlobalDateTimeShiftMalformed)]
        public void InvalidFileReportsItsCode(string xml, AnonymizationConfigurationExceptionCode expectedCode)
        {
            var exception = Assert.Throws<AnonymizationConfigurationException>(() =>
            {
                if (xml == null)
                    new AnonymizationConfiguration().LoadXml(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "anonymization.xml"));
                else
                    Load(xml);
            });
            Assert.Equal(expectedCode, exception.ExceptionCode);
        }

        /// <summary>
        /// The cases show the following rules. The tag must be present and written in upper-case
        /// hex. A tag in an odd group needs a PrivateCreator. The VR must be known. Rule names are
        /// case-sensitive. GENERATEPATIENT needs a non-DA VR and a value with a bracketed number
        /// part. COPYPATIENTID and REMOVE are refused on (0010,0020). GENERATEUID and SHIFT are
        /// refused on an LO element. FIXED is refused on a US element.
        /// </summary>
        [Theory]
        [InlineData(null, "LO", "KEEP", null, null, ElementExceptionCode.MissingTag)]
        [InlineData("(0008,103e)", "LO", "KEEP", null, null, ElementExceptionCode.MalformedTag)]
        [InlineData("(0029,1010)", "OB", "REMOVE", null, null, ElementExceptionCode.PrivateTagWithoutCreator)]
        [InlineData("(0008,103E)", "XX", "KEEP", null, null, ElementExceptionCode.InvalidValueRepresentation)]
        [InlineData("(0008,103E)", "LO", null, null, null, ElementExceptionCode.MissingRule)]
        [InlineData("(0008,103E)", "LO", "Keep", null, null, ElementExceptionCode.InvalidRuleName)]
        [InlineData("(0010,0030)", "DA", "GENERATEPATIENT", "PAT[000]", null, ElementExceptionCode.InvalidRuleUsage)]
        [InlineData("(0010,0020)", "LO", "GENERATEPATIENT", "PAT000", null, ElementExceptionCode.InvalidRuleUsage)]
        [InlineData("(0010,0020)", "LO", "COPYPATIENTID", null, null, ElementExceptionCode.InvalidRuleUsage)]
        [InlineData("(0010,0020)", "LO", "REMOVE", null, null, ElementExceptionCode.InvalidRuleUsage)]
        [InlineData("(0008,103E)", "LO", "GENERATEUID", null, null, ElementExceptionCode.InvalidRuleUsage)]
        [InlineData("(0008,103E)", "LO", "SHIFT", null, null, ElementExceptionCode.InvalidRuleUsage)]
        [InlineData("(0028,0010)", "US", "FIXED", "1", null, ElementExceptionCode.InvalidRuleUsage)]
        public void InvalidElementReportsItsCode(string tag, string vr, string rule, string value, string privateCreator, ElementExceptionCode expectedCode)
        {
            // A valid eleven-digit shift is given so that only the Element can make loading fail.
            string xml = "<AnonymizationConfiguration><GlobalDateTimeShift>+00000000000</GlobalDateTimeShift>"
                + $"<Element Name=\"Test\"{Attribute("Tag", tag)}{Attribute("Vr", vr)}{Attribute("Rule", rule)}{Attribute("Value", value)}{Attribute("PrivateCreator", privateCreator)} />"
                + "</AnonymizationConfiguration>";

            var exception = Assert.Throws<AnonymizationConfigurationException>(() => Load(xml));

            Assert.Equal(AnonymizationConfigurationExceptionCode.ElementError, exception.ExceptionCode);
            // The outer code is always ElementError for these cases. IsType fails the test if the
            // inner exception is missing or of another type, before its code is compared.
            Assert.Equal(expectedCode, Assert.IsType<ElementException>(exception.InnerException).ExceptionCode);
        }
    }
}
