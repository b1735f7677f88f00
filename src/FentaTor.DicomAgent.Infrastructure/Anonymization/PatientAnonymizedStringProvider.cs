/*
 * Maps each pair of original patient ID and generation rule value to a stored anonymized patient
 * ID or name. A stored mapping is reused when one exists; otherwise a new value is generated and
 * saved. Each rule value holds a numeric slot whose position and width come from a regex match. A
 * UniqueStringGenerator per rule value fills that slot with an incrementing, zero-padded number,
 * seeded on first use from the highest number already stored for that rule. The ID and name paths
 * are parallel, with separate locks, repositories and generator maps, and each call resolves its
 * repository from a fresh DI scope.
 */
using Microsoft.Extensions.DependencyInjection;

using FentaTor.DicomAgent.Domain.AggregatesModel.PatientIdMappingAggregate;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientNameMappingAggregate;
using FentaTor.DicomAgent.Domain.Anonymization.Configuration;
using FentaTor.DicomAgent.Domain.Exceptions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Infrastructure.Anonymization
{
    /// <summary>
    /// Provides anonymized strings for patient ID and name values.
    /// </summary>
    public class PatientAnonymizedStringProvider : IPatientAnonymizedStringProvider
    {
        /// <summary>
        /// Static, so one lock is shared by every instance. It serialises the lookup-then-insert
        /// for patient IDs, which keeps two concurrent calls for the same patient from both adding
        /// a mapping and keeps one generator number from being handed out twice.
        /// </summary>
        private static readonly SemaphoreSlim _patientIdMappingLock = new SemaphoreSlim(1);
        /// <summary>
        /// Plays the same role for patient names and is independent of the ID lock, so ID and name
        /// requests do not block each other.
        /// </summary>
        private static readonly SemaphoreSlim _patientNameMappingLock = new SemaphoreSlim(1);

        private readonly IServiceScopeFactory _serviceScopeFactory;
        /// <summary>
        /// Keyed by rule value. It is per instance and a plain Dictionary, and it is only read or
        /// written while the matching static lock is held.
        /// </summary>
        private readonly Dictionary<string, UniqueStringGenerator> _generatePatientIdRuleValueUniqueStringGeneratorMap;
        private readonly Dictionary<string, UniqueStringGenerator> _generatePatientNameRuleValueUniqueStringGeneratorMap;

        /// <summary>
        /// Creates a PatientAnonymizedStringProvider instance.
        /// </summary>
        /// <param name="serviceScopeFactory">Service provider scope for DI and clean up.</param>
        public PatientAnonymizedStringProvider(IServiceScopeFactory serviceScopeFactory)
        {
            this._serviceScopeFactory = serviceScopeFactory ?? throw new ArgumentNullException(nameof(serviceScopeFactory));
            this._generatePatientIdRuleValueUniqueStringGeneratorMap = new Dictionary<string, UniqueStringGenerator>();
            this._generatePatientNameRuleValueUniqueStringGeneratorMap = new Dictionary<string, UniqueStringGenerator>();
        }

        /// <inheritdoc/>
        public async Task<string> GetAnonymizedPatientIdAsync(string originalPatientId, string generatePatientIdRuleValue)
        {
            // Null arguments are thrown before the try block, so they surface as
            // ArgumentNullException rather than as the wrapped mapping exception.
            if (originalPatientId is null)
            {
                throw new ArgumentNullException(nameof(originalPatientId));
            }
            if (generatePatientIdRuleValue is null)
            {
                throw new ArgumentNullException(nameof(generatePatientIdRuleValue));
            }
            var isLockHeld = false;
            try
            {
                // A rule value that fails validation throws inside the try and is rethrown as a
                // PatientIdMappingException.
                ValidateGeneratePatientIdRuleValue(generatePatientIdRuleValue);

                // The scope owns the repository and its unit of work for this call and is disposed
                // when the method exits.
                using var scope = _serviceScopeFactory.CreateScope();
                // The catch block releases the lock only while it is held, since validation or the
                // scope can fail before WaitAsync.
                await _patientIdMappingLock.WaitAsync();
                isLockHeld = true;
                var patientIdMappingRepository = scope.ServiceProvider.GetService<IPatientIdMappingRepository>();
                var patientIdMappings = patientIdMappingRepository
                    .Where(x => x.OriginalPatientId == originalPatientId && x.GeneratePatientIdRuleValue == generatePatientIdRuleValue);
                // A mapping already stored for this exact patient and rule value is returned, so
                // repeat calls give the same anonymized ID and no new number is used.
                if (patientIdMappings.Any())
                {
                    // The lock is released here and the flag cleared, so the catch block cannot
                    // release it a second time if the return path throws.
                    _patientIdMappingLock.Release();
                    isLockHeld = false;
                    return patientIdMappings.First().AnonymizedPatientId;
                }

                // Generation runs under the lock, so the generator map is initialised and advanced
                // by only one caller at a time.
                var anonymizedPatientId = GenerateUniquePatientId(patientIdMappingRepository, generatePatientIdRuleValue);
                var patientIdMapping = new PatientIdMapping(originalPatientId, generatePatientIdRuleValue, anonymizedPatientId);
                patientIdMappingRepository.Add(patientIdMapping);
                // The lock stays held until the save completes, so the next caller's lookup
                // already sees this mapping.
                await patientIdMappingRepository.UnitOfWork.SaveEntitiesAsync();
                _patientIdMappingLock.Release();
                return anonymizedPatientId;
            }
            catch (Exception ex)
            {
                if (isLockHeld)
                {
                    _patientIdMappingLock.Release();
                }
                // Failures from validation, the repository or the save are all wrapped with
                // UnknownError, and the original exception is kept as the inner exception.
                throw new PatientIdMappingException(PatientIdMappingExceptionCode.UnknownError, $"An exception occurred getting or adding a patient ID mapping for patient ID \"{originalPatientId}\" and rule value \"{generatePatientIdRuleValue}\".", ex);
            }
        }

        /// <inheritdoc/>
        public async Task<string> GetAnonymizedPatientNameAsync(string originalPatientId, string generatePatientNameRuleValue)
        {
            if (originalPatientId is null)
            {
                throw new ArgumentNullException(nameof(originalPatientId));
            }
            if (generatePatientNameRuleValue is null)
            {
                throw new ArgumentNullException(nameof(generatePatientNameRuleValue));
            }
            var isLockHeld = false;
            try
            {
                ValidateGeneratePatientNameRuleValue(generatePatientNameRuleValue);

                using var scope = _serviceScopeFactory.CreateScope();
                await _patientNameMappingLock.WaitAsync();
                isLockHeld = true;
                var patientNameMappingRepository = scope.ServiceProvider.GetService<IPatientNameMappingRepository>();
                var patientNameMappings = patientNameMappingRepository
                    .Where(x => x.OriginalPatientId == originalPatientId && x.GeneratePatientNameRuleValue == generatePatientNameRuleValue);
                // Uses the same reuse rule as for patient IDs: a name already stored for this
                // patient and rule value is returned unchanged.
                if (patientNameMappings.Any())
                {
                    _patientNameMappingLock.Release();
                    isLockHeld = false;
                    return patientNameMappings.First().AnonymizedPatientName;
                }

                var anonymizedPatientName = GenerateUniquePatientName(patientNameMappingRepository, generatePatientNameRuleValue);
                var patientNameMapping = new PatientNameMapping(originalPatientId, generatePatientNameRuleValue, anonymizedPatientName);
                patientNameMappingRepository.Add(patientNameMapping);
                await patientNameMappingRepository.UnitOfWork.SaveEntitiesAsync();
                _patientNameMappingLock.Release();
                return anonymizedPatientName;
            }
            catch (Exception ex)
            {
                if (isLockHeld)
                {
                    _patientNameMappingLock.Release();
                }
                throw new PatientNameMappingException(PatientNameMappingExceptionCode.UnknownError, $"An exception occurred getting or adding a patient name mapping for patient ID \"{originalPatientId}\" and rule value \"{generatePatientNameRuleValue}\".", ex);
            }
        }

        private void ValidateGeneratePatientIdRuleValue(string ruleValue)
        {
            // Checks the rule value as a GENERATEPATIENT rule on the Patient ID tag with VR LO;
            // what counts as valid is decided by Element.ValidateData.
            var ruleElement = new Element(
                "Patient ID",
                "(0010,0020)",
                "LO",
                "GENERATEPATIENT",
                ruleValue,
                null
                );
            ruleElement.ValidateData();
        }

        private void ValidateGeneratePatientNameRuleValue(string ruleValue)
        {
            // Runs the same check against the Patient's Name tag with VR PN.
            var ruleElement = new Element(
                "Patient's Name",
                "(0010,0010)",
                "PN",
                "GENERATEPATIENT",
                ruleValue,
                null
                );
            ruleElement.ValidateData();
        }

        private string GenerateUniquePatientId(IPatientIdMappingRepository patientIdMappingRepository, string ruleValue)
        {
            // Creates the generator for this rule value on first use; each call then takes the
            // next number from it.
            InitializeGeneratePatientIdRuleUniqueStringGeneratorMap(patientIdMappingRepository, ruleValue);
            return _generatePatientIdRuleValueUniqueStringGeneratorMap[ruleValue].GetUniqueString();
        }

        private string GenerateUniquePatientName(IPatientNameMappingRepository patientNameMappingRepository, string ruleValue)
        {
            InitializeGeneratePatientNameRuleUniqueStringGeneratorMap(patientNameMappingRepository, ruleValue);
            return _generatePatientNameRuleValueUniqueStringGeneratorMap[ruleValue].GetUniqueString();
        }

        private void InitializeGeneratePatientIdRuleUniqueStringGeneratorMap(IPatientIdMappingRepository patientIdMappingRepository, string ruleValue)
        {
            // Runs only once per rule value per instance. Later calls rely on the generator's
            // in-memory counter instead of rereading the repository.
            if (!_generatePatientIdRuleValueUniqueStringGeneratorMap.ContainsKey(ruleValue))
            {
                // start is 1-based, so Convert.ToUInt16(start - 1) below gives the generator its
                // zero-based slot index.
                var (start, length) = GetNumberStartAndLengthFromRuleValue(ruleValue);
                var template = GetTemplateFromRuleValue(ruleValue, start, length);
                var patientIdMappings = patientIdMappingRepository.Where(x => x.GeneratePatientIdRuleValue == ruleValue);
                // Seeds the counter past every number already stored for this rule, so a new
                // instance does not reissue existing anonymized IDs.
                var nextUniqueNumber = GetPatientIdNextUniqueNumber(patientIdMappings, start, length);
                var generator = new UniqueStringGenerator(template, Convert.ToUInt16(start - 1), length, nextUniqueNumber);
                _generatePatientIdRuleValueUniqueStringGeneratorMap.Add(ruleValue, generator);
            }
        }

        private void InitializeGeneratePatientNameRuleUniqueStringGeneratorMap(IPatientNameMappingRepository patientNameMappingRepository, string ruleValue)
        {
            if (!_generatePatientNameRuleValueUniqueStringGeneratorMap.ContainsKey(ruleValue))
            {
                var (start, length) = GetNumberStartAndLengthFromRuleValue(ruleValue);
                var template = GetTemplateFromRuleValue(ruleValue, start, length);
                var patientNameMappings = patientNameMappingRepository.Where(x => x.GeneratePatientNameRuleValue == ruleValue);
                var nextUniqueNumber = GetPatientNameNextUniqueNumber(patientNameMappings, start, length);
                var generator = new UniqueStringGenerator(template, Convert.ToUInt16(start - 1), length, nextUniqueNumber);
                _generatePatientNameRuleValueUniqueStringGeneratorMap.Add(ruleValue, generator);
            }
        }

        private ulong GetPatientIdNextUniqueNumber(IQueryable<PatientIdMapping> patientIdMappings, ushort start, ushort length)
        {
            if (patientIdMappings.Any())
            {
                var maxPreviousAnonymizedNumberUsed = (ulong)0;
                foreach (var patientIdMapping in patientIdMappings)
                {
                    // Reads the number from each stored ID at the slot the template uses: with
                    // start 3 and length 4, "AB0007X" yields 7. The result is the maximum plus
                    // one, so stored numbers 3 and 7 give 8. With no stored mappings, numbering
                    // starts at 0.
                    var anonymizedNumberUsed = ulong.Parse(patientIdMapping.AnonymizedPatientId.Substring(start - 1, length));
                    maxPreviousAnonymizedNumberUsed = Math.Max(maxPreviousAnonymizedNumberUsed, anonymizedNumberUsed);
                }

                return maxPreviousAnonymizedNumberUsed + 1;
            }

            return 0;
        }

        private ulong GetPatientNameNextUniqueNumber(IQueryable<PatientNameMapping> patientNameMappings, ushort start, ushort length)
        {
            if (patientNameMappings.Any())
            {
                var maxPreviousAnonymizedNumberUsed = (ulong)0;
                foreach (var patientNameMapping in patientNameMappings)
                {
                    // Parses names the same way as IDs, so stored names must carry the digits at
                    // the slot this rule value defines.
                    var anonymizedNumberUsed = ulong.Parse(patientNameMapping.AnonymizedPatientName.Substring(start - 1, length));
                    maxPreviousAnonymizedNumberUsed = Math.Max(maxPreviousAnonymizedNumberUsed, anonymizedNumberUsed);
                }

                return maxPreviousAnonymizedNumberUsed + 1;
            }

            return 0;
        }

        private Tuple<ushort, ushort> GetNumberStartAndLengthFromRuleValue(string ruleValue)
        {
            var matches = Element.GeneratePatientValueRegEx.Matches(ruleValue);
            // Only the first regex match is used. A match at zero-based index 2 with length 6
            // gives start 3 and length 4; the length leaves out the match's first and last
            // characters.
            return new Tuple<ushort, ushort>(Convert.ToUInt16(matches[0].Index + 1), Convert.ToUInt16(matches[0].Length - 2));
        }

        private string GetTemplateFromRuleValue(string ruleValue, ushort start, ushort length)
        {
            var templateBuilder = new StringBuilder();
            // Trace for that match in a 10-character rule value: this appends characters 0–1, then
            // the four characters inside the match (Substring(3, 4)), then characters from index 8
            // on. The result is an 8-character template with the slot at zero-based index 2.
            if (start > 1)
            {
                templateBuilder.Append(ruleValue.Substring(0, start - 1));
            }
            templateBuilder.Append(ruleValue.Substring(start, length));
            // When the match ends the rule value, nothing follows it and this branch is skipped.
            if (start + length + 1 < ruleValue.Length)
            {
                templateBuilder.Append(ruleValue.Substring(start + length + 1));
            }
            return templateBuilder.ToString();
        }
    }
}
