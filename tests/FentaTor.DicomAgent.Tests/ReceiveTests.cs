/*
 * Tests receiving from end to end through the agent fixture. Services are created and started with
 * command handlers, then fed either by dcmtk's echoscu and storescu over the network or by files
 * dropped into a watched folder. One helper writes minimal DICOM files for a given patient ID and
 * SOP instance UID, and another polls a condition until it holds or times out. The network test
 * checks called AE title matching, original and anonymized local storage, and uploads to the
 * server's workspace folder. The folder tests check deletion after storage, replacement of a
 * stored instance, watcher stop and start, and a start that succeeds after an earlier failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dicom;
using FentaTor.DicomAgent.Application.Scps.Commands;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.FileSystem;
using FentaTor.DicomAgent.Infrastructure.Scp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace FentaTor.DicomAgent.Tests
{
    /// <summary>
    /// Jobs 14 and 15: services created and started through the handlers receive from Debian's
    /// dcmtk over the network and from their watched folder.
    /// </summary>
    public class ReceiveTests : IClassFixture<AgentFixture>
    {
        /// <summary>
        /// The institution element is built from raw group and element numbers; the anonymization
        /// rules below replace it, and the tests read it back.
        /// </summary>
        private static readonly DicomTag InstitutionName = new DicomTag(0x0008, 0x0080);

        private readonly AgentFixture _agent;

        public ReceiveTests(AgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// Writes a one-instance dataset to folder/&lt;uid&gt;.dcm and returns the path. The study
        /// and series UIDs are fixed, so files for one patient share a study folder in local
        /// storage. The institution argument lets a test tell two versions of the same instance
        /// apart.
        /// </summary>
        private static string WriteDicomFile(string folder, string patientId, string sopInstanceUid, string institution = "Clinic")
        {
            var dataset = new DicomDataset();
            dataset.AddOrUpdate(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.7");
            dataset.AddOrUpdate(DicomTag.SOPInstanceUID, sopInstanceUid);
            dataset.AddOrUpdate(DicomTag.StudyInstanceUID, "1.2.826.0.1.3680043.2.1125.1");
            dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, "1.2.826.0.1.3680043.2.1125.2");
            dataset.AddOrUpdate(DicomTag.Modality, "OT");
            dataset.AddOrUpdate(DicomTag.PatientID, patientId);
            dataset.AddOrUpdate(DicomTag.PatientName, "Doe^John");
            dataset.AddOrUpdate(DicomVR.LO, InstitutionName, institution);
            string path = Path.Combine(folder, sopInstanceUid + ".dcm");
            new DicomFile(dataset).Save(path);
            return path;
        }

        /// <summary>
        /// Starts an external program with its output redirected, waits for it to exit, and returns
        /// the exit code; the tests compare that code with zero.
        /// </summary>
        private static int Run(string program, string arguments)
        {
            using Process process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            process.WaitForExit();
            return process.ExitCode;
        }

        private static async Task WaitUntilAsync(Func<bool> condition)
        {
            // Checks up to 200 times at 100 ms intervals (about 20 seconds), then asserts once
            // more so that a timeout fails the test.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(condition());
        }

        private async Task<ScpServiceDto> StartAsync(ScpServiceDto dto)
        {
            // Creation returns the stored DTO with its id; the start command must then return no
            // error, or the test stops here.
            var created = (ScpServiceDto)(await _agent.SendAsync(new CreateScpCommand { ScpServiceDto = dto })).Dto;
            Assert.Null((await _agent.SendAsync(new StartScpCommand { Id = Guid.Parse(created.Id) })).Error);
            return created;
        }

        /// <summary>
        /// Each call makes a uniquely named subfolder of the given fixture root, so tests that
        /// share the fixture never share a folder.
        /// </summary>
        private string NewFolder(string root) => Directory.CreateDirectory(Path.Combine(_agent.RootFolder(root), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Searches subfolders too, because local storage nests files under patient and study
        /// folders.
        /// </summary>
        private static string[] DicomFilesUnder(string folder) => Directory.GetFiles(folder, "*.dcm", SearchOption.AllDirectories);

        [Fact]
        public async Task Network_service_echoes_stores_anonymizes_and_uploads_and_rejects_another_called_AE_title()
        {
            // The rules generate a patient ID from the NET[000] pattern, copy that ID into the
            // patient name, set a fixed institution name and use a zero date shift. The assertions
            // below therefore expect NET000 in both patient fields.
            string rules = Path.Combine(_agent.RootFolder("AnonymizationConfiguration"), "network.xml");
            File.WriteAllText(rules, "<AnonymizationConfiguration><GlobalDateTimeShift>+00000000000</GlobalDateTimeShift>"
                + "<Element Name=\"Patient ID\" Tag=\"(0010,0020)\" Vr=\"LO\" Rule=\"GENERATEPATIENT\" Value=\"NET[000]\" />"
                + "<Element Name=\"Patient's Name\" Tag=\"(0010,0010)\" Vr=\"PN\" Rule=\"COPYPATIENTID\" />"
                + "<Element Name=\"Institution Name\" Tag=\"(0008,0080)\" Vr=\"LO\" Rule=\"FIXED\" Value=\"ANONYMOUS\" /></AnonymizationConfiguration>");
            ScpServiceDto dto = _agent.NewServiceDto("network");
            dto.EnableAnonymization = true;
            dto.AnonymizationConfigurationPath = rules;
            dto.EnableLocalStorageOriginal = true;
            dto.LocalStoragePathOriginal = NewFolder("OriginalDicomLocalStorage");
            dto.EnableLocalStorageAnonymized = true;
            dto.LocalStoragePathAnonymized = NewFolder("AnonymizedDicomLocalStorage");
            await StartAsync(dto);
            // The files are written to a separate folder, so storescu is the only thing that
            // delivers them.
            string sent = Directory.CreateDirectory(Path.Combine(_agent.Root, "sent")).FullName;
            string first = WriteDicomFile(sent, "P1", "1.2.826.0.1.3680043.2.1125.11");
            string second = WriteDicomFile(sent, "P1", "1.2.826.0.1.3680043.2.1125.12");

            // Echo succeeds only with the service's own called AE title; the OTHER title must be
            // rejected.
            Assert.Equal(0, Run("echoscu", $"-aec {dto.AeTitle} 127.0.0.1 {dto.Port}"));
            Assert.NotEqual(0, Run("echoscu", $"-aec OTHER 127.0.0.1 {dto.Port}"));
            // The first goes in Implicit VR Little Endian, whose VRs come from the data dictionary.
            Assert.Equal(0, Run("storescu", $"-xi -aec {dto.AeTitle} 127.0.0.1 {dto.Port} {first}"));
            // The second file uses storescu's default transfer syntax proposal, so the two sends
            // cover different transfer syntaxes.
            Assert.Equal(0, Run("storescu", $"-aec {dto.AeTitle} 127.0.0.1 {dto.Port} {second}"));

            // Uploads are expected as files in a folder named after the workspace id, under the
            // server fixture's storage folder.
            string uploads = Path.Combine(_agent.FentaTor.StorageFolder, _agent.FentaTor.WorkspaceId);
            await WaitUntilAsync(() => Directory.Exists(uploads) && Directory.GetFiles(uploads).Length == 2 && DicomFilesUnder(dto.LocalStoragePathAnonymized).Length == 2);
            // Originals are filed as PatientID_PatientName / StudyInstanceUID /
            // Modality.SOPInstanceUID.dcm, so P1, Doe^John and OT give
            // P1_Doe^John/<study>/OT.<sop>.dcm.
            Assert.True(File.Exists(Path.Combine(dto.LocalStoragePathOriginal, "P1_Doe^John", "1.2.826.0.1.3680043.2.1125.1", "OT.1.2.826.0.1.3680043.2.1125.11.dcm")));
            Assert.Equal(2, DicomFilesUnder(dto.LocalStoragePathOriginal).Length);
            // Every anonymized and uploaded copy must carry the rule outputs, plus Patient
            // Identity Removed set to YES.
            foreach (string file in DicomFilesUnder(dto.LocalStoragePathAnonymized).Concat(Directory.GetFiles(uploads)))
            {
                DicomDataset anonymized = DicomFile.Open(file).Dataset;
                Assert.Equal("NET000", anonymized.GetString(DicomTag.PatientID));
                Assert.Equal("NET000", anonymized.GetString(DicomTag.PatientName));
                Assert.Equal("YES", anonymized.GetString(DicomTag.PatientIdentityRemoved));
                Assert.Equal("ANONYMOUS", anonymized.GetString(InstitutionName));
            }
        }

        [Fact]
        public async Task Watched_folder_files_are_stored_then_deleted_and_other_files_stay()
        {
            ScpServiceDto dto = _agent.NewServiceDto("watcher");
            // Network input and cloud upload are off, so the watched folder is the only source and
            // local original storage is the only output.
            dto.EnableTcpIp = false;
            dto.EnableCloudStorage = false;
            dto.EnableFolderWatching = true;
            dto.WatchedFolderPath = NewFolder("Watched");
            dto.EnableLocalStorageOriginal = true;
            dto.LocalStoragePathOriginal = NewFolder("OriginalDicomLocalStorage");
            await StartAsync(dto);

            string staging = Directory.CreateDirectory(Path.Combine(_agent.Root, "staging")).FullName;
            // A non-DICOM file placed in the folder must be left where it is.
            string notDicom = Path.Combine(dto.WatchedFolderPath, "notes.txt");
            File.WriteAllText(notDicom, "not DICOM");
            string copied = WriteDicomFile(staging, "P2", "1.2.826.0.1.3680043.2.1125.21");
            string moved = WriteDicomFile(staging, "P2", "1.2.826.0.1.3680043.2.1125.22");
            // One file arrives by copy and the other by move, which covers both ways a file can
            // appear in the folder.
            File.Copy(copied, Path.Combine(dto.WatchedFolderPath, Path.GetFileName(copied)));
            File.Move(moved, Path.Combine(dto.WatchedFolderPath, Path.GetFileName(moved)));

            // No .dcm files left in the folder shows both were picked up and removed.
            await WaitUntilAsync(() => DicomFilesUnder(dto.WatchedFolderPath).Length == 0);
            Assert.Equal(2, DicomFilesUnder(dto.LocalStoragePathOriginal).Length);
            Assert.True(File.Exists(notDicom));

            // The same instance again, shorter: its stored copy is replaced, not overwritten in part.
            string stored = Path.Combine(dto.LocalStoragePathOriginal, "P2_Doe^John", "1.2.826.0.1.3680043.2.1125.1", "OT.1.2.826.0.1.3680043.2.1125.21.dcm");
            long storedLength = new FileInfo(stored).Length;
            // This file has the same SOP instance UID, but its institution is C instead of Clinic,
            // which makes it shorter. It is moved in under another name, yet storage names the
            // copy from its tags, so it lands on the same stored path.
            File.Move(WriteDicomFile(staging, "P2", "1.2.826.0.1.3680043.2.1125.21", "C"), Path.Combine(dto.WatchedFolderPath, "again.dcm"));
            await WaitUntilAsync(() => DicomFilesUnder(dto.WatchedFolderPath).Length == 0);
            Assert.Equal("C", DicomFile.Open(stored).Dataset.GetString(InstitutionName));
            Assert.True(new FileInfo(stored).Length < storedLength);
        }

        [Fact]
        public async Task Stopped_watcher_dispatches_nothing_until_started_again()
        {
            string folder = NewFolder("Watched");
            // The watcher is built directly rather than through a service, so its queue and batch
            // event can be driven by hand.
            using var watcher = new AgentFileSystemWatcher(folder, _agent.Configuration, _agent.Services.GetRequiredService<ILoggerFactory>());
            int batches = 0;
            // The handler may run on another thread, so the counter is incremented atomically.
            watcher.BatchReady += (sender, e) => Interlocked.Increment(ref batches);
            watcher.Start();
            // Starting and then stopping at once means the item queued next meets a stopped
            // watcher.
            watcher.Stop();
            string file = Path.Combine(folder, "queued.dcm");
            File.WriteAllText(file, "queued");
            // The item is put straight onto the incoming queue, without going through file system
            // events.
            watcher.IncomingQueue.Enqueue(new AgentFileSystemWatcher.QueueItem(file));

            // After 1.5 seconds with the watcher stopped, no batch may have been raised.
            await Task.Delay(1500);
            Assert.Equal(0, batches);
            watcher.Start();
            // The count is checked right after Start with no wait, so Start itself is expected to
            // dispatch the queued item.
            Assert.Equal(1, batches);
        }

        [Fact]
        public async Task Service_whose_start_failed_starts_and_stops_on_retry()
        {
            ScpServiceDto dto = _agent.NewServiceDto("retried");
            dto.EnableFolderWatching = true;
            dto.WatchedFolderPath = NewFolder("Watched");
            Guid id = Guid.Parse(((ScpServiceDto)(await _agent.SendAsync(new CreateScpCommand { ScpServiceDto = dto })).Dto).Id);
            // Deleting the watched folder after creation makes a direct start through the manager
            // throw ScpServiceException.
            Directory.Delete(dto.WatchedFolderPath);
            using (IServiceScope scope = _agent.Services.CreateScope())
            {
                ScpService service = await scope.ServiceProvider.GetRequiredService<IScpServiceRepository>().GetAsync(id);
                // The manager is called directly instead of through the start command, so only its
                // own failure is checked here.
                await Assert.ThrowsAsync<ScpServiceException>(() => _agent.Services.GetRequiredService<ICStoreScpMgr>().StartScpServiceAsync(service));
            }
            // With the folder back, the start command must succeed and the port must answer, and
            // stopping must close the port again.
            Directory.CreateDirectory(dto.WatchedFolderPath);

            Assert.Null((await _agent.SendAsync(new StartScpCommand { Id = id })).Error);
            Assert.True(AgentFixture.PortAnswers(dto.Port));
            Assert.Null((await _agent.SendAsync(new StopScpCommand { Id = id })).Error);
            Assert.False(AgentFixture.PortAnswers(dto.Port));
        }
    }
}
