using System;
using System.IO;
using System.Linq;
using FentaTor.DicomAgent.Domain.Anonymization.Configuration;
using FentaTor.DicomAgent.Domain.Exceptions;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    public class AnonymizationConfigurationTests
    {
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

        private static string Attribute(string name, string value)
        {
            return value == null ? "" : $" {name}=\"{value}\"";
        }

        [Fact]
        public void ValidFileLoadsAndValidates()
        {
            var configuration = Load(@"<?xml version=""1.0"" encoding=""utf-8""?>
<AnonymizationConfiguration>
  <GlobalDateTimeShift>-00030000000</GlobalDateTimeShift>
  <Element Name=""Patient ID"" Tag=""(0010,0020)"" Vr=""LO"" Rule=""GENERATEPATIENT"" Value=""PAT[00000]"" />
  <Element Name=""Patient's Name"" Tag=""(0010,0010)"" Vr=""PN"" Rule=""COPYPATIENTID"" />
  <Element Name=""Study Date"" Tag=""(0008,0020)"" Vr=""DA"" Rule=""SHIFT"" />
  <Element Name=""Study Instance UID"" Tag=""(0020,000D)"" Vr=""UI"" Rule=""GENERATEUID"" />
  <Element Name=""Institution Name"" Tag=""(0008,0080)"" Vr=""LO"" Rule=""FIXED"" Value=""ANONYMOUS"" />
  <Element Name=""Referring Physician's Name"" Tag=""(0008,0090)"" Vr=""PN"" Rule=""CLEAR"" />
  <Element Name=""Other Patient IDs Sequence"" Tag=""(0010,1002)"" Vr=""SQ"" Rule=""REMOVE"" />
  <Element Name=""Scanner Data"" Tag=""(0029,1010)"" Vr=""OB"" Rule=""KEEP"" PrivateCreator=""ACME 1.0"" />
</AnonymizationConfiguration>");

            Assert.Equal("-00030000000", configuration.GlobalDateTimeShift);
            Assert.Equal(new[] { "GENERATEPATIENT", "COPYPATIENTID", "SHIFT", "GENERATEUID", "FIXED", "CLEAR", "REMOVE", "KEEP" }, configuration.Elements.Select(e => e.Rule));
            Element patientId = configuration.Elements[0];
            Assert.Equal(("Patient ID", "(0010,0020)", "LO", "PAT[00000]"), (patientId.Name, patientId.Tag, patientId.Vr, patientId.Value));
            Assert.Equal("ACME 1.0", configuration.Elements[7].PrivateCreator);
        }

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
            string xml = "<AnonymizationConfiguration><GlobalDateTimeShift>+00000000000</GlobalDateTimeShift>"
                + $"<Element Name=\"Test\"{Attribute("Tag", tag)}{Attribute("Vr", vr)}{Attribute("Rule", rule)}{Attribute("Value", value)}{Attribute("PrivateCreator", privateCreator)} />"
                + "</AnonymizationConfiguration>";

            var exception = Assert.Throws<AnonymizationConfigurationException>(() => Load(xml));

            Assert.Equal(AnonymizationConfigurationExceptionCode.ElementError, exception.ExceptionCode);
            Assert.Equal(expectedCode, Assert.IsType<ElementException>(exception.InnerException).ExceptionCode);
        }
    }
}
