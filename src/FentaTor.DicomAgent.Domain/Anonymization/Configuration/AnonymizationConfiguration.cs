using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FentaTor.DicomAgent.Domain.Exceptions;

namespace FentaTor.DicomAgent.Domain.Anonymization.Configuration
{
    /// <summary>
    /// The anonymization rules of one service, read from its XML file:
    /// &lt;AnonymizationConfiguration&gt; holding &lt;GlobalDateTimeShift&gt; and &lt;Element&gt;
    /// entries whose attributes are Name, Tag, Vr, Rule, Value and PrivateCreator.
    /// </summary>
    public class AnonymizationConfiguration
    {
        /// <summary>
        /// Sign, five digits of days, then two each of hours, minutes and seconds, as the
        /// Anonymizer parses it.
        /// </summary>
        private static readonly Regex GlobalDateTimeShiftRegEx = new Regex(@"^[+-][0-9]{11}$");

        public string GlobalDateTimeShift { get; private set; }
        public List<Element> Elements { get; private set; } = new List<Element>();

        /// <summary>
        /// Reads the file and validates it.
        /// </summary>
        public void LoadXml(string path)
        {
            if (!File.Exists(path))
                throw new AnonymizationConfigurationException(AnonymizationConfigurationExceptionCode.FileNotFound, $"The anonymization configuration file \"{path}\" does not exist.");
            XElement root;
            try
            {
                root = XDocument.Load(path).Root;
            }
            catch (Exception ex)
            {
                throw new AnonymizationConfigurationException(AnonymizationConfigurationExceptionCode.DeserializationError, $"The anonymization configuration file \"{path}\" could not be read: {ex.Message}", ex);
            }
            GlobalDateTimeShift = (string)root.Element("GlobalDateTimeShift");
            Elements = root.Elements("Element")
                .Select(e => new Element((string)e.Attribute("Name"), (string)e.Attribute("Tag"), (string)e.Attribute("Vr"), (string)e.Attribute("Rule"), (string)e.Attribute("Value"), (string)e.Attribute("PrivateCreator")))
                .ToList();
            ValidateData();
        }

        public void ValidateData()
        {
            if (GlobalDateTimeShift == null || !GlobalDateTimeShiftRegEx.IsMatch(GlobalDateTimeShift))
                throw new AnonymizationConfigurationException(AnonymizationConfigurationExceptionCode.GlobalDateTimeShiftMalformed, $"The global date-time shift \"{GlobalDateTimeShift}\" must be a sign followed by 5 digits of days and 2 digits each of hours, minutes and seconds, e.g. \"+00010123000\".");
            foreach (Element element in Elements)
            {
                try
                {
                    element.ValidateData();
                }
                catch (ElementException ex)
                {
                    throw new AnonymizationConfigurationException(AnonymizationConfigurationExceptionCode.ElementError, ex.Message, ex);
                }
            }
        }
    }
}
