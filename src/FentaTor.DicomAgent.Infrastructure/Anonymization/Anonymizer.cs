using Dicom;
using Dicom.IO;
using Dicom.IO.Buffer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FentaTor.DicomAgent.Domain.AggregatesModel.UidMappingAggregate;
using FentaTor.DicomAgent.Domain.Anonymization.Configuration;
using FentaTor.DicomAgent.Domain.Anonymization.Tools;
using FentaTor.DicomAgent.Domain.SeedWork;
using FentaTor.DicomAgent.Infrastructure.Common;
using FentaTor.DicomAgent.Infrastructure.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Anonymization
{
    /// <summary>
    /// Anonymizer class takes an original dicom dataset and produces an anonymized version based on configurated anonymization elements.
    /// </summary>
    public class Anonymizer : IAnonymizer
    {
        /// <summary>
        /// The dicom agent version.
        /// </summary>
        private readonly string _version;

        /// <summary>
        /// The uid generator.
        /// </summary>
        private readonly IUidGenerator _uidGenerator;

        /// <summary>
        /// The provider of anonymized patient identifiers and names.
        /// </summary>
        private readonly IPatientAnonymizedStringProvider _patientAnonymizedStringProvider;

        /// <summary>
        /// The anonymization configuration.
        /// </summary>
        private readonly AnonymizationConfiguration _anonymizationConfiguration;

        /// <summary>
        /// The global date-time shift is positive?
        /// </summary>
        private readonly bool _isGlobalDateTimeShiftPositive;

        /// <summary>
        /// The global date-time shift.
        /// </summary>
        private readonly TimeSpan _globalDateTimeShift;

        /// <summary>
        /// The global time shift.
        /// </summary>
        private readonly TimeSpan _globalTimeShift;

        /// <summary>
        /// The service scope factory.
        /// </summary>
        private readonly IServiceScopeFactory _serviceScopeFactory;

        /// <summary>
        /// The uid mapping lock.
        /// </summary>
        private static readonly SemaphoreSlim _uidMappingLock = new SemaphoreSlim(1);

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger<Anonymizer> _logger;

        /// <summary>
        /// The global date-time shift pattern.
        /// </summary>
        private static readonly string _globalDateTimeShiftPattern = @"^(?<sign>[+-])(?<day>\d{5})(?<hour>\d{2})(?<minute>\d{2})(?<second>\d{2})$";

        /// <summary>
        /// One day.
        /// </summary>
        private static readonly TimeSpan _oneDay = new TimeSpan(1, 0, 0, 0);

        /// <summary>
        /// Initializes a new instance of the <see cref="Anonymizer"/> class.
        /// </summary>
        /// <param name="versionProvider">The version provider.</param>
        /// <param name="uidGenerator">The uid generator.</param>
        /// <param name="patientAnonymizedStringProvider">The patient anonymized string provider.</param>
        /// <param name="anonymizationConfiguration">The anonymization configuration.</param>
        /// <param name="serviceScopeFactory">The service scope factory.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public Anonymizer(IVersionProvider versionProvider, IUidGenerator uidGenerator, IPatientAnonymizedStringProvider patientAnonymizedStringProvider, AnonymizationConfiguration anonymizationConfiguration, IServiceScopeFactory serviceScopeFactory, ILoggerFactory loggerFactory)
        {
            if (versionProvider == null)
                throw new ArgumentNullException(nameof(versionProvider));
            _uidGenerator = uidGenerator ?? throw new ArgumentNullException(nameof(uidGenerator));
            _patientAnonymizedStringProvider = patientAnonymizedStringProvider ?? throw new ArgumentNullException(nameof(patientAnonymizedStringProvider));
            _anonymizationConfiguration = anonymizationConfiguration ?? throw new ArgumentNullException(nameof(anonymizationConfiguration));
            _serviceScopeFactory = serviceScopeFactory ?? throw new ArgumentNullException(nameof(serviceScopeFactory));
            if (loggerFactory == null)
                throw new ArgumentNullException(nameof(loggerFactory));
            _version = versionProvider.Version;
            _logger = loggerFactory.CreateLogger<Anonymizer>();
            _anonymizationConfiguration.ValidateData();
            // First() throws when the configured shift does not match the pattern. A value like
            // "+00010123000" splits into sign "+", 00010 days, 12 hours, 30 minutes and 00
            // seconds.
            Match match = Regex.Matches(_anonymizationConfiguration.GlobalDateTimeShift, _globalDateTimeShiftPattern).First();
            _isGlobalDateTimeShiftPositive = match.Groups["sign"].Value == "+";
            int day = int.Parse(match.Groups["day"].Value);
            int hour = int.Parse(match.Groups["hour"].Value);
            int minute = int.Parse(match.Groups["minute"].Value);
            int second = int.Parse(match.Groups["second"].Value);
            _globalDateTimeShift = new TimeSpan(day, hour, minute, second);
            // TIME values carry no date, so they are shifted only by the hour, minute and second
            // part. For "+00010123000" that is 12:30:00, and the 10 days are dropped.
            _globalTimeShift = new TimeSpan(0, hour, minute, second);
            // KEEP elements are dropped so that matching items are left untouched. Otherwise they
            // would reach the default branch of the rule switch and throw.
            _anonymizationConfiguration.Elements.RemoveAll(e => e.Rule == "KEEP");
        }

        /// <summary>
        /// Anonymizes the specified <see cref="DicomDataset"/> object asynchronously.
        /// </summary>
        /// <param name="dicomDataset">The dicom dataset.</param>
        /// <returns>An anonymized dataset.</returns>
        /// <exception cref="AnonymizerException">When an exception occurs during the anonymization process.</exception>
        /// <exception cref="ArgumentNullException">When the <paramref name="dicomDataset"/> argument is null.</exception>
        public async Task<DicomDataset> AnonymizeAsync(DicomDataset dicomDataset)
        {
            if (dicomDataset == null)
                throw new ArgumentNullException(nameof(dicomDataset));
            // The clone is anonymized, so the caller's dataset stays unchanged and can be logged
            // as the original.
            DicomDataset dicomDatasetClone = dicomDataset.Clone();
            Encoding encoding = DicomEncoding.Default;
            // String values are written using the dataset's own Specific Character Set when it is
            // present.
            if (dicomDatasetClone.TryGetSingleValue(DicomTag.SpecificCharacterSet, out string characterSet))
                encoding = DicomEncoding.GetEncoding(characterSet);
            await AnonymizeDatasetInPlaceAsync(dicomDatasetClone, encoding, 0);
            // These two tags are added after anonymization, so configured rules never act on them.
            dicomDatasetClone.AddOrUpdate(DicomTag.PatientIdentityRemoved, "YES");
            dicomDatasetClone.AddOrUpdate(DicomTag.DeidentificationMethod, $"FentaTor DICOM Agent {_version}");
            LogAnonymization(dicomDataset, dicomDatasetClone);
            return dicomDatasetClone;
        }

        /// <summary>
        /// Anonymizes the dataset from the current level in-place. 
        /// </summary>
        /// <param name="dicomDataset">The dicom dataset to anonymize.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="level">The level.</param>
        private async Task AnonymizeDatasetInPlaceAsync(DicomDataset dicomDataset, Encoding encoding, int level)
        {
            List<DicomItem> dicomItemsToRemove = new List<DicomItem>();
            // Patient rules run first at every level, including nested sequence items, that
            // contain Patient ID or Patient Name.
            await ApplyPatientIdAndNameRulesAsync(dicomDataset, encoding);
            // The loop runs over a snapshot because the rules replace items in the dataset while
            // it is enumerated.
            foreach (DicomItem dicomItem in dicomDataset.ToArray())
            {
                // A private element (gggg,xxyy) belongs to the creator in (gggg,00xx) that reserves its block.
                DicomTag privateCreatorTag = new DicomTag(dicomItem.Tag.Group, (ushort)(dicomItem.Tag.Element >> 8));
                string privateCreator = dicomItem.Tag.IsPrivate ? dicomDataset.GetString(privateCreatorTag) : null;
                await AnonymizeDicomItemAsync(dicomDataset, encoding, dicomItemsToRemove, dicomItem, privateCreator);
            }
            // Removal is deferred until every item has been visited, so the snapshot and the
            // private creator lookups see the full dataset.
            dicomDataset.Remove(dicomItem => dicomItemsToRemove.Contains(dicomItem));
            // Recursive process
            foreach (DicomItem dicomItem in dicomDataset.ToArray())
            {
                if (dicomItem is DicomSequence)
                {
                    DicomSequence sequence = dicomItem as DicomSequence;
                    foreach (DicomDataset sequenceDicomDataset in sequence)
                    {
                        await AnonymizeDatasetInPlaceAsync(sequenceDicomDataset, encoding, level + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Anonymizes a single <see cref="DicomItem"/> item asynchronously.
        /// </summary>
        /// <param name="dicomDataset">The dicom dataset that contains the item to anonymize.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="dicomItemsToRemove">The list of dicom items to remove at the end of dataset anonymization.</param>
        /// <param name="dicomItem">The dicom item.</param>
        /// <param name="privateCreator">The private creator for the current item or null if it is a public item.</param>
        /// <returns></returns>
        /// <exception cref="AnonymizerException">Thrown when the underlying exception is thrown from within this scope.</exception>
        private async Task AnonymizeDicomItemAsync(DicomDataset dicomDataset, Encoding encoding, List<DicomItem> dicomItemsToRemove, DicomItem dicomItem, string privateCreator)
        {
            // This builds the configuration key for the tag, e.g. "(0010,0020)" for Patient ID.
            string tag = $"({dicomItem.Tag.Group:X4},{dicomItem.Tag.Element:X4})";
            // SingleOrDefault throws when more than one configured element matches. For public
            // tags the private creator is null, so any element with the same tag string matches.
            Element element = _anonymizationConfiguration.Elements.SingleOrDefault(e => e.Tag == tag && (privateCreator == null || e.PrivateCreator == privateCreator));
            // The patient ID and name rules were already applied by
            // ApplyPatientIdAndNameRulesAsync at this level, so they are skipped here.
            if (element != null && dicomItem.Tag != DicomTag.PatientID && dicomItem.Tag != DicomTag.PatientName) // They must be processed already
            {
                switch (element.Rule)
                {
                    case "REMOVE":
                        dicomItemsToRemove.Add(dicomItem);
                        break;
                    case "CLEAR":
                        ApplyClearRule(dicomDataset, dicomItem);
                        break;
                    case "FIXED":
                        ApplyFixedRule(element, dicomDataset, encoding, dicomItem);
                        break;
                    case "GENERATEUID":
                        await ApplyGenerateUidRuleAsync(element, dicomDataset, dicomItem);
                        break;
                    case "SHIFT":
                        ApplyShiftRule(element, dicomDataset, dicomItem);
                        break;
                    default:
                        throw new AnonymizerException($"\"{element.Rule}\" is not a valid rule.");
                }
            }
        }

        /// <summary>
        /// Applies the clear rule to the specified <see cref="DicomItem"/>.
        /// </summary>
        /// <param name="dataset">The dataset </param>
        /// <param name="item">The item.</param>
        private static void ApplyClearRule(DicomDataset dataset, DicomItem item)
        {
            DicomTag dicomTag = item.Tag;
            if (item is DicomSequence)
                dataset.AddOrUpdate(DicomVR.SQ, dicomTag, Array.Empty<DicomDataset>());
            else if (item is DicomDateTime)
                dataset.AddOrUpdate(new DicomDateTime(dicomTag, Array.Empty<string>()));
            else if (item is DicomDate)
                dataset.AddOrUpdate(new DicomDate(dicomTag, Array.Empty<string>()));
            else if (item is DicomTime)
                dataset.AddOrUpdate(new DicomTime(dicomTag, Array.Empty<string>()));
            else if (item is DicomStringElement)
                dataset.AddOrUpdate(dicomTag, string.Empty);
            else
            {
                // Other value representations are cleared by building the same item type with an
                // empty buffer through its (DicomTag, IByteBuffer) constructor.
                DicomItem newItem = (DicomItem)GetConstructor(item, typeof(DicomTag), typeof(IByteBuffer)).Invoke(new object[] { dicomTag, EmptyBuffer.Value });
                dataset.AddOrUpdate(newItem);
            }
        }

        /// <summary>
        /// Applies the fixed rule to the specified <see cref="DicomItem"/>.
        /// </summary>
        /// <param name="element">The anonymization element.</param>
        /// <param name="dicomDataset">The dicom dataset.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="item">The item.</param>
        /// <exception cref="AnonymizerException">
        /// Thrown if the rule cannot be applied.
        /// </exception>
        private void ApplyFixedRule(Element element, DicomDataset dicomDataset, Encoding encoding, DicomItem item)
        {
            // FIXED values are written as strings, so only string elements accept them.
            if (!(item is DicomStringElement))
                throw new AnonymizerException($"The \"Fixed\" rule cannot be applied to the element \"{element}\" because the type \"{item.GetType()}\" is not a \"DicomStringElement\".");
            try
            {
                // The tag is parsed from the configuration string rather than taken from the item.
                dicomDataset.AddOrUpdate(DicomTag.Parse(element.Tag), encoding, element.Value);
            }
            catch (Exception exception)
            {
                throw new AnonymizerException($"An exception occurred replacing the value for element \"{element}\"", exception);
            }
        }

        /// <summary>
        /// Applies the GenerateUid rule to the specified <see cref="DicomItem"/>.
        /// </summary>
        /// <param name="element">The anonymization element.</param>
        /// <param name="dicomDataset">The dicom dataset.</param>
        /// <param name="dicomItem">The dicom item.</param>
        /// <exception cref="AnonymizerException">
        /// Thrown if the rule cannot be applied.
        /// </exception>
        private async Task ApplyGenerateUidRuleAsync(Element element, DicomDataset dicomDataset, DicomItem dicomItem)
        {
            IUidMappingRepository uidMappingRepository;
            IQueryable<UidMapping> queryable;
            UidMapping uidMapping;
            bool isLockHeld = false;
            try
            {
                // The original UID is read before anything is replaced, so it keys the mapping
                // lookup.
                string originalUid = dicomDataset.GetString(dicomItem.Tag);
                using (IServiceScope scope = _serviceScopeFactory.CreateScope())
                {
                    // The lock is static, so every instance shares it. It serializes the lookup
                    // and the insert so one original UID never gets two anonymized UIDs. Each
                    // branch releases the lock exactly once before leaving.
                    await _uidMappingLock.WaitAsync();
                    isLockHeld = true;
                    uidMappingRepository = scope.ServiceProvider.GetService<IUidMappingRepository>();
                    queryable = uidMappingRepository.Where(x => x.OriginalUid == originalUid);
                    string anonymizedUid;
                    // An existing mapping is reused so the same original UID always maps to the
                    // same anonymized UID across datasets.
                    if (queryable.Any())
                    {
                        _uidMappingLock.Release();
                        isLockHeld = false;
                        anonymizedUid = queryable.First().AnonymizedUid;
                    }
                    else
                    {
                        anonymizedUid = _uidGenerator.GenerateUid();
                        uidMapping = new UidMapping(originalUid, anonymizedUid);
                        uidMappingRepository.Add(uidMapping);
                        // The mapping is saved before the lock is released, so a concurrent caller
                        // waiting on the lock sees it.
                        await uidMappingRepository.UnitOfWork.SaveEntitiesAsync();
                        _uidMappingLock.Release();
                        isLockHeld = false;
                    }
                    dicomDataset.AddOrUpdate(new DicomUniqueIdentifier(dicomItem.Tag, anonymizedUid));
                }
            }
            catch (Exception exception)
            {
                if (isLockHeld)
                {
                    _uidMappingLock.Release();
                }
                throw new AnonymizerException($"An exception occurred replacing the UID for element \"{element}\"", exception);
            }
        }

        /// <summary>
        /// Applies the patient identifier rule and name rule to the dicom dataset asynchronously.
        /// </summary>
        /// <param name="dicomDataset">The dicom dataset.</param>
        /// <param name="encoding">The encoding.</param>
        /// <exception cref="AnonymizerException">
        /// Thrown if the rule cannot be applied.
        /// </exception>
        private async Task ApplyPatientIdAndNameRulesAsync(DicomDataset dicomDataset, Encoding encoding)
        {
            // Patient ID Rule
            string originalPatientId = null;
            string anonymizedPatientId = null;
            if (dicomDataset.Contains(DicomTag.PatientID))
            {
                originalPatientId = dicomDataset.GetString(DicomTag.PatientID);
                string patientIdTag = $"({DicomTag.PatientID.Group:X4},{DicomTag.PatientID.Element:X4})";
                Element patientIdElement = _anonymizationConfiguration.Elements.SingleOrDefault(e => e.Tag == patientIdTag);
                // The anonymized ID is passed on so the COPYPATIENTID name rule can reuse it.
                anonymizedPatientId = await ApplyPatientIdRuleAsync(patientIdElement, dicomDataset, encoding, originalPatientId);
            }
            // Patient Name Rule
            string originalPatientName = null;
            if (dicomDataset.Contains(DicomTag.PatientName))
            {
                originalPatientName = dicomDataset.GetString(DicomTag.PatientName);
                string patientNameTag = $"({DicomTag.PatientName.Group:X4},{DicomTag.PatientName.Element:X4})";
                Element patientNameElement = _anonymizationConfiguration.Elements.SingleOrDefault(e => e.Tag == patientNameTag);
                // The original ID is passed so that a generated name is keyed on the patient, not
                // on the name.
                await ApplyPatientNameRuleAsync(patientNameElement, dicomDataset, encoding, originalPatientId, anonymizedPatientId, originalPatientName);
            }
        }

        /// <summary>
        /// Applies the patient identifier rule to the specified <see cref="DicomItem"/>.
        /// </summary>
        /// <param name="element">The anonymization element.</param>
        /// <param name="dicomDataset">The dicom dataset.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="originalPatientId">The original patient identifier.</param>
        /// <returns>
        /// The replaced patient identifier.
        /// </returns>
        /// <exception cref="AnonymizerException">
        /// Thrown if the rule cannot be applied.
        /// </exception>
        private async Task<string> ApplyPatientIdRuleAsync(Element element, DicomDataset dicomDataset, Encoding encoding, string originalPatientId)
        {
            try
            {
                string newPatientId = originalPatientId;
                // Without a configured element the value stays unchanged and the original is
                // returned.
                if (element != null)
                {
                    if (element.Rule == "GENERATEPATIENT")
                    {
                        using (_serviceScopeFactory.CreateScope())
                        {
                            // The provider receives the original ID and the element value, and
                            // returns the replacement.
                            newPatientId = await _patientAnonymizedStringProvider.GetAnonymizedPatientIdAsync(originalPatientId, element.Value);
                        }
                    }
                    else
                        newPatientId = element.Value;
                    dicomDataset.AddOrUpdate(DicomTag.PatientID, encoding, newPatientId);
                }
                return newPatientId;
            }
            catch (Exception exception)
            {
                throw new AnonymizerException($"An exception occurred replacing the value for element \"{element}\"", exception);
            }
        }

        /// <summary>
        /// Applies the patient name rule to the specified <see cref="DicomItem"/>.
        /// </summary>
        /// <param name="element">The anonymization element.</param>
        /// <param name="dicomDataset">The dicom dataset.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="originalPatientId">The original patient identifier.</param>
        /// <param name="anonymizedPatientId">The (new) anonymized patient identifier.</param>
        /// <param name="originalPatientName">The original patient name.</param>
        /// <returns>
        /// The replaced patient name.
        /// </returns>
        /// <exception cref="AnonymizerException">
        /// Thrown if the rule cannot be applied.
        /// </exception>
        private async Task<string> ApplyPatientNameRuleAsync(Element element, DicomDataset dicomDataset, Encoding encoding, string originalPatientId, string anonymizedPatientId, string originalPatientName)
        {
            try
            {
                string newPatientName = originalPatientName;
                if (element != null)
                {
                    if (element.Rule == "GENERATEPATIENT")
                    {
                        using (_serviceScopeFactory.CreateScope())
                        {
                            newPatientName = await _patientAnonymizedStringProvider.GetAnonymizedPatientNameAsync(originalPatientId, element.Value);
                        }
                    }
                    else if (element.Rule == "COPYPATIENTID")
                    {
                        // COPYPATIENTID needs Patient ID in the same dataset level as Patient
                        // Name.
                        if (anonymizedPatientId == null)
                            throw new AnonymizerException("Rule \"CopyPatientId\" is only valid when all datasets contain Patient ID (0010,0020).");
                        newPatientName = anonymizedPatientId;
                    }
                    else
                        newPatientName = element.Value;
                    dicomDataset.AddOrUpdate(DicomTag.PatientName, encoding, newPatientName);
                }
                return newPatientName;
            }
            catch (AnonymizerException)
            {
                // AnonymizerException is rethrown as is, so it is not wrapped a second time.
                throw;
            }
            catch (Exception exception)
            {
                throw new AnonymizerException($"An exception occurred replacing the value for element \"{element}\"", exception);
            }
        }

        /// <summary>
        /// Applies the shift rule to the specified <see cref="DicomItem"/>.
        /// </summary>
        /// <param name="element">The anonymization element.</param>
        /// <param name="dicomDataset">The dicom dataset.</param>
        /// <param name="item">The item.</param>
        /// <exception cref="AnonymizerException">
        /// Thrown if the rule cannot be applied.
        /// </exception>
        private void ApplyShiftRule(Element element, DicomDataset dicomDataset, DicomItem item)
        {
            if (item is DicomDate)
            {
                DicomDate dicomDate = dicomDataset.GetDicomItem<DicomDate>(item.Tag);
                // Empty values are left as they are. Only the first value of a multi-valued
                // element is shifted and kept.
                if (dicomDate != null && dicomDate.Length > 0)
                {
                    DateTime originalDateTime = dicomDate.Get<DateTime>(0);
                    // The sign is stored separately because the parsed TimeSpan is always
                    // non-negative.
                    DateTime newDateTime = _isGlobalDateTimeShiftPositive ? originalDateTime.Add(_globalDateTimeShift) : originalDateTime.Subtract(_globalDateTimeShift);
                    dicomDataset.AddOrUpdate(new DicomDate(item.Tag, newDateTime));
                }
            }
            else if (item is DicomTime)
            {
                DicomTime dicomTime = dicomDataset.GetDicomItem<DicomTime>(item.Tag);
                if (dicomTime != null && dicomTime.Length > 0)
                {
                    DateTime originalDateTime = dicomTime.Get<DateTime>(0);
                    // For a negative shift a day is added before subtracting. Only the time of day
                    // is formatted, so the clock wraps around midnight: 01:00:00 shifted by
                    // -02:30:00 becomes 22:30:00.
                    DateTime newDateTime = _isGlobalDateTimeShiftPositive ? originalDateTime.Add(_globalTimeShift) : originalDateTime.Add(_oneDay).Subtract(_globalTimeShift);
                    dicomDataset.AddOrUpdate(new DicomTime(item.Tag, newDateTime.ToString("HHmmss.ffffff")));
                }
            }
            else if (item is DicomDateTime)
            {
                DicomDateTime dicomDateTime = dicomDataset.GetDicomItem<DicomDateTime>(item.Tag);
                if (dicomDateTime != null && dicomDateTime.Length > 0)
                {
                    DateTime originalDateTime = dicomDateTime.Get<DateTime>(0);
                    DateTime newDateTime = _isGlobalDateTimeShiftPositive ? originalDateTime.Add(_globalDateTimeShift) : originalDateTime.Subtract(_globalDateTimeShift);
                    // Fractional seconds are written with six digits, so precision is kept to the
                    // microsecond.
                    dicomDataset.AddOrUpdate(new DicomDateTime(item.Tag, newDateTime.ToString("yyyyMMddHHmmss.ffffff")));
                }
            }
            else
            {
                // SHIFT applies only to DA, TM and DT values. Any other type fails the whole
                // anonymization.
                throw new AnonymizerException($"The \"Shift\" rule cannot be applied to the element \"{element}\" because it has type \"{item.GetType()}\".");
            }
        }

        /// <summary>
        /// Gets the item type's constructor that has the specified <paramref name="parameterTypes"/>.
        /// </summary>
        /// <param name="item">The DICOM item.</param>
        /// <param name="parameterTypes">The parameter types for the constructor</param>
        /// <returns>
        /// The constructor info of the item's type.
        /// </returns>
        private static ConstructorInfo GetConstructor(DicomItem item, params Type[] parameterTypes)
        {
            // Single throws unless the type declares exactly one constructor with these parameter
            // types.
            return item.GetType().GetTypeInfo().DeclaredConstructors.Single(ci => ci.GetParameters().Select(par => par.ParameterType).SequenceEqual(parameterTypes));
        }

        /// <summary>
        /// Logs the anonymization event.
        /// </summary>
        /// <param name="originalDataset">The original DICOM dataset.</param>
        /// <param name="anonymizedDataset">The anonymized DICOM dataset.</param>
        private void LogAnonymization(DicomDataset originalDataset, DicomDataset anonymizedDataset)
        {
            // The log line holds tab-separated fields in this order: modality, original ID, name
            // and SOP Instance UID, then the anonymized ID, name and SOP Instance UID.
            string modality = originalDataset.GetString(DicomTag.Modality);
            string originalPatientId = originalDataset.GetString(DicomTag.PatientID);
            string originalPatientName = originalDataset.GetString(DicomTag.PatientName);
            string originalSOPInstanceUID = originalDataset.GetString(DicomTag.SOPInstanceUID);
            string anonymizedPatientId = anonymizedDataset.GetString(DicomTag.PatientID);
            string anonymizedPatientName = anonymizedDataset.GetString(DicomTag.PatientName);
            string anonymizedSOPInstanceUID = anonymizedDataset.GetString(DicomTag.SOPInstanceUID);
            string message = modality + "\t" +
                originalPatientId + "\t" +
                originalPatientName + "\t" +
                originalSOPInstanceUID + "\t" +
                anonymizedPatientId + "\t" +
                anonymizedPatientName + "\t" +
                anonymizedSOPInstanceUID;
            // The line pairs original and anonymized identifiers, so the logger output contains
            // identifying values.
            _logger.LogInformation(message);
        }
    }
}
