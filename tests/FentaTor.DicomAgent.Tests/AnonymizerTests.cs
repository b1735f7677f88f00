/*
 * Runs datasets through an Anonymizer built from a one-off rule file and checks the values each
 * rule gives. It also checks that rules reach into sequence items, that the output is marked as
 * de-identified, and that the input is left unchanged. The UID and patient pseudonym mappings go
 * through the fixture's services into its database. The fixture is shared by every test in the
 * class, so mappings stored by one test stay visible to the others. Some tests read those mappings
 * back directly, or build a second Anonymizer to show that a mapping outlives the instance that
 * created it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Dicom;
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientIdMappingAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Domain.AggregatesModel.UidMappingAggregate;
using FentaTor.DicomAgent.Domain.Anonymization.Configuration;
using FentaTor.DicomAgent.Domain.Anonymization.Tools;
using FentaTor.DicomAgent.Infrastructure.Anonymization;
using FentaTor.DicomAgent.Infrastructure.Common;
using FentaTor.DicomAgent.Infrastructure.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    /// <summary>
    /// The Anonymizer built as CStoreScpConfiguration builds it, from a rule file, with its UID and
    /// patient mappings in the fixture's SQLite database.
    /// </summary>
    public class AnonymizerTests : IClassFixture<AgentFixture>
    {
        /// <summary>
        /// From the cases below, "+00001023000" moves 20200101 010000 to 20200102 033000, one day
        /// and two and a half hours later. "+00001000000" moves a date by one day, and this value
        /// moves nothing.
        /// </summary>
        private const string NoShift = "+00000000000";
        private static readonly DicomTag InstitutionName = new DicomTag(0x0008, 0x0080);
        private static readonly DicomTag InstitutionAddress = new DicomTag(0x0008, 0x0081);
        private static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020);

        private readonly AgentFixture _agent;

        public AnonymizerTests(AgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// Builds one Element line that uses the tag as its Name as well. Value and PrivateCreator
        /// are left out when null.
        /// </summary>
        private static string Rule(string tag, string vr, string rule, string value = null, string creator = null)
        {
            return $"<Element Name=\"{tag}\" Tag=\"{tag}\" Vr=\"{vr}\" Rule=\"{rule}\""
                + (value == null ? "" : $" Value=\"{value}\"") + (creator == null ? "" : $" PrivateCreator=\"{creator}\"") + " />";
        }

        /// <summary>
        /// Each call writes its own GUID-named file into the fixture's AnonymizationConfiguration
        /// folder, so instances never share a rule file. All the other dependencies come from the
        /// fixture's provider, so every instance reads and writes the same mapping store.
        /// </summary>
        private Anonymizer NewAnonymizer(string shift, params string[] rules)
        {
            string path = Path.Combine(_agent.RootFolder("AnonymizationConfiguration"), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, $"<AnonymizationConfiguration><GlobalDateTimeShift>{shift}</GlobalDateTimeShift>{string.Concat(rules)}</AnonymizationConfiguration>");
            var configuration = new AnonymizationConfiguration();
            configuration.LoadXml(path);
            ServiceProvider services = _agent.Services;
            return new Anonymizer(services.GetRequiredService<IVersionProvider>(), services.GetRequiredService<IUidGenerator>(), services.GetRequiredService<IPatientAnonymizedStringProvider>(),
                configuration, services.GetRequiredService<IServiceScopeFactory>(), services.GetRequiredService<ILoggerFactory>());
        }

        /// <summary>
        /// The name is derived from the id, for example "P1" gives "Doe^P1". This lets the patient
        /// tests tell patients apart by id alone.
        /// </summary>
        private static DicomDataset Patient(string patientId)
        {
            return new DicomDataset().AddOrUpdate(DicomTag.PatientID, patientId).AddOrUpdate(DicomTag.PatientName, "Doe^" + patientId);
        }

        [Fact]
        public async Task Dataset_is_anonymized_by_the_rule_file_into_its_sequences_and_marked()
        {
            // The shift of "+00001000000" moves StudyDate from 20200101 to 20200102.
            var anonymizer = NewAnonymizer("+00001000000",
                Rule("(0008,0080)", "LO", "FIXED", "HOSPITAL"),
                Rule("(0008,0081)", "ST", "REMOVE"),
                Rule("(0008,0020)", "DA", "SHIFT"));
            // The sequence item carries the same InstitutionName, so the FIXED rule can be checked
            // inside sequence items as well as at the top level.
            var item = new DicomDataset().AddOrUpdate(DicomVR.LO, InstitutionName, "Clinic");
            var original = Patient("P0")
                .AddOrUpdate(DicomVR.LO, InstitutionName, "Clinic")
                .AddOrUpdate(DicomVR.ST, InstitutionAddress, "Main Street 1")
                .AddOrUpdate(new DicomDate(StudyDate, "20200101"), new DicomSequence(new DicomTag(0x0008, 0x1110), item));

            DicomDataset result = await anonymizer.AnonymizeAsync(original);

            // FIXED replaces the value, REMOVE drops the element, and SHIFT moves the date by one
            // day.
            Assert.Equal(("HOSPITAL", false, "20200102"), (result.GetString(InstitutionName), result.Contains(InstitutionAddress), result.GetString(StudyDate)));
            Assert.Equal("HOSPITAL", result.GetDicomItem<DicomSequence>(new DicomTag(0x0008, 0x1110)).Items.Single().GetString(InstitutionName));
            // Besides applying the rules, the anonymizer adds PatientIdentityRemoved and a
            // DeidentificationMethod naming the agent.
            Assert.Equal("YES", result.GetString(DicomTag.PatientIdentityRemoved));
            Assert.StartsWith("FentaTor DICOM Agent ", result.GetString(DicomTag.DeidentificationMethod));
            // Both the input dataset and its sequence item still hold "Clinic". This shows that
            // AnonymizeAsync writes its changes to a copy rather than to what it was given.
            Assert.Equal(("Clinic", "Clinic"), (original.GetString(InstitutionName), item.GetString(InstitutionName)));
        }

        /// <summary>
        /// CLEAR leaves an empty value, even on the US element (0028,0010). REMOVE is expected to
        /// give null instead. Shifted times come back with six fractional digits. The negative TM
        /// case wraps 010000 back to 223000, because a time has no date to carry into. The DT case
        /// crosses into 20191230 instead.
        /// </summary>
        [Theory]
        [InlineData("(0008,0080)", "LO", "KEEP", null, NoShift, "Clinic", "Clinic")]
        [InlineData("(0008,0080)", "LO", "REMOVE", null, NoShift, "Clinic", null)]
        [InlineData("(0008,0080)", "LO", "CLEAR", null, NoShift, "Clinic", "")]
        [InlineData("(0028,0010)", "US", "CLEAR", null, NoShift, "512", "")]
        [InlineData("(0008,0080)", "LO", "FIXED", "HOSPITAL", NoShift, "Clinic", "HOSPITAL")]
        [InlineData("(0008,0020)", "DA", "SHIFT", null, "+00001023000", "20200101", "20200102")]
        [InlineData("(0008,0020)", "DA", "SHIFT", null, "-00001023000", "20200101", "20191230")]
        [InlineData("(0008,0030)", "TM", "SHIFT", null, "+00001023000", "010000", "033000.000000")]
        [InlineData("(0008,0030)", "TM", "SHIFT", null, "-00001023000", "010000", "223000.000000")]
        [InlineData("(0008,002A)", "DT", "SHIFT", null, "+00001023000", "20200101010000", "20200102033000.000000")]
        [InlineData("(0008,002A)", "DT", "SHIFT", null, "-00001023000", "20200101010000", "20191230223000.000000")]
        public async Task Rule_gives_the_expected_value(string tag, string vr, string rule, string value, string shift, string original, string expected)
        {
            var anonymizer = NewAnonymizer(shift, Rule(tag, vr, rule, value));
            // The VR is looked up by reflection as the public static field of DicomVR with that
            // name, for example "US" gives DicomVR.US. Each vr string in the cases must therefore
            // match a field name exactly.
            var dataset = new DicomDataset().AddOrUpdate((DicomVR)typeof(DicomVR).GetField(vr).GetValue(null), DicomTag.Parse(tag), original);

            DicomDataset result = await anonymizer.AnonymizeAsync(dataset);

            Assert.Equal(expected, result.GetString(DicomTag.Parse(tag)));
        }

        [Fact]
        public async Task GenerateUid_gives_one_original_uid_one_new_uid_kept_in_sqlite()
        {
            // Both instances share the study UID "1.2.3" but differ in SOP instance UID. One
            // original study UID should map to one new UID, while each instance UID gets its own.
            string[] rules = { Rule("(0020,000D)", "UI", "GENERATEUID"), Rule("(0008,0018)", "UI", "GENERATEUID") };
            DicomDataset Instance(string sopInstanceUid) => new DicomDataset().AddOrUpdate(DicomTag.StudyInstanceUID, "1.2.3").AddOrUpdate(DicomTag.SOPInstanceUID, sopInstanceUid);
            var anonymizer = NewAnonymizer(NoShift, rules);

            DicomDataset first = await anonymizer.AnonymizeAsync(Instance("1.2.3.1"));
            DicomDataset second = await anonymizer.AnonymizeAsync(Instance("1.2.3.2"));
            // A second Anonymizer with the same rules gives back the same pair. This shows the
            // mapping is read from the database, not kept inside the first instance.
            DicomDataset again = await NewAnonymizer(NoShift, rules).AnonymizeAsync(Instance("1.2.3.1"));

            string study = first.GetString(DicomTag.StudyInstanceUID);
            Assert.StartsWith("2.25.", study);
            Assert.Equal(study, second.GetString(DicomTag.StudyInstanceUID));
            Assert.NotEqual(first.GetString(DicomTag.SOPInstanceUID), second.GetString(DicomTag.SOPInstanceUID));
            Assert.Equal((study, first.GetString(DicomTag.SOPInstanceUID)), (again.GetString(DicomTag.StudyInstanceUID), again.GetString(DicomTag.SOPInstanceUID)));
            using IServiceScope scope = _agent.Services.CreateScope();
            // Single also proves that anonymizing two instances of the same study stored only one
            // mapping row for "1.2.3".
            Assert.Equal(study, scope.ServiceProvider.GetRequiredService<IUidMappingRepository>().Where(m => m.OriginalUid == "1.2.3").Single().AnonymizedUid);
        }

        [Fact]
        public async Task GeneratePatient_numbers_on_from_stored_mappings_and_keeps_each_patient_s_pseudonym()
        {
            using (IServiceScope scope = _agent.Services.CreateScope())
            {
                var mappings = scope.ServiceProvider.GetRequiredService<IPatientIdMappingRepository>();
                // A stored mapping for another patient under the same pattern "GP[0000]X" already
                // holds number 41. Numbering for new patients therefore goes on from there, giving
                // GP0042X and then GP0043X. The name pattern "NAME^[00]" has no stored mapping, so
                // it starts at 00.
                mappings.Add(new PatientIdMapping("OTHER", "GP[0000]X", "GP0041X"));
                await mappings.UnitOfWork.SaveEntitiesAsync();
            }
            var anonymizer = NewAnonymizer(NoShift, Rule("(0010,0020)", "LO", "GENERATEPATIENT", "GP[0000]X"), Rule("(0010,0010)", "PN", "GENERATEPATIENT", "NAME^[00]"));

            DicomDataset first = await anonymizer.AnonymizeAsync(Patient("P1"));
            DicomDataset next = await anonymizer.AnonymizeAsync(Patient("P2"));
            // P1 seen again gets its stored pseudonym back and uses up no new number.
            DicomDataset again = await anonymizer.AnonymizeAsync(Patient("P1"));

            Assert.Equal(("GP0042X", "NAME^00"), (first.GetString(DicomTag.PatientID), first.GetString(DicomTag.PatientName)));
            Assert.Equal(("GP0043X", "NAME^01"), (next.GetString(DicomTag.PatientID), next.GetString(DicomTag.PatientName)));
            Assert.Equal(("GP0042X", "NAME^00"), (again.GetString(DicomTag.PatientID), again.GetString(DicomTag.PatientName)));
        }

        [Fact]
        public async Task Refused_patient_rule_values_leave_the_mapping_locks_free()
        {
            var provider = _agent.Services.GetRequiredService<IPatientAnonymizedStringProvider>();

            // "NO NUMBER" has no bracketed number part. The provider refuses it for both id and
            // name, and each refusal leaves through the code path that must release the mapping
            // lock.
            await Assert.ThrowsAsync<PatientIdMappingException>(() => provider.GetAnonymizedPatientIdAsync("P1", "NO NUMBER"));
            await Assert.ThrowsAsync<PatientNameMappingException>(() => provider.GetAnonymizedPatientNameAsync("P1", "NO NUMBER"));

            // A lock released without being held would let two callers in at once.
            foreach (string name in new[] { "_patientIdMappingLock", "_patientNameMappingLock" })
            {
                // The semaphores are private static fields, so one check covers every provider
                // instance. If either field is renamed, GetField returns null and this test fails.
                var mappingLock = (SemaphoreSlim)typeof(PatientAnonymizedStringProvider).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.InRange(mappingLock.CurrentCount, 0, 1);
            }
        }

        [Fact]
        public async Task CopyPatientId_names_the_patient_by_the_new_id_and_needs_a_patient_id()
        {
            // PatientID becomes "ANON" through FIXED. COPYPATIENTID then sets PatientName to that
            // anonymized id, not to the original "P1".
            var anonymizer = NewAnonymizer(NoShift, Rule("(0010,0020)", "LO", "FIXED", "ANON"), Rule("(0010,0010)", "PN", "COPYPATIENTID"));

            Assert.Equal("ANON", (await anonymizer.AnonymizeAsync(Patient("P1"))).GetString(DicomTag.PatientName));
            // Without a PatientID there is nothing to copy, so AnonymizeAsync throws
            // AnonymizerException.
            await Assert.ThrowsAsync<AnonymizerException>(() => anonymizer.AnonymizeAsync(new DicomDataset().AddOrUpdate(DicomTag.PatientName, "Doe^John")));
        }

        [Fact]
        public async Task Private_rule_applies_only_to_the_element_under_its_creator()
        {
            var anonymizer = NewAnonymizer(NoShift, Rule("(0029,1010)", "LO", "REMOVE", creator: "ACME"));
            // Builds a dataset of LO elements in the private group 0029, one element per (element
            // number, value) pair.
            DicomDataset Private(params (ushort Element, string Value)[] elements) =>
                elements.Aggregate(new DicomDataset(), (dataset, e) => dataset.AddOrUpdate(DicomVR.LO, new DicomTag(0x0029, e.Element), e.Value));

            // Two blocks in one group: (0029,10xx) belongs to ACME at (0029,0010), (0029,11xx) to OTHER at (0029,0011).
            DicomDataset twoCreators = await anonymizer.AnonymizeAsync(Private((0x0010, "ACME"), (0x0011, "OTHER"), (0x1010, "acme data"), (0x1110, "other data")));
            // Here (0029,1010) belongs to OTHER, whose creator sits at (0029,0010). The ACME rule
            // must therefore leave it alone, even though the tag is the same.
            DicomDataset otherOnly = await anonymizer.AnonymizeAsync(Private((0x0010, "OTHER"), (0x1010, "other data")));

            Assert.False(twoCreators.Contains(new DicomTag(0x0029, 0x1010)));
            Assert.Equal("other data", twoCreators.GetString(new DicomTag(0x0029, 0x1110)));
            Assert.Equal("other data", otherOnly.GetString(new DicomTag(0x0029, 0x1010)));
        }
    }
}
