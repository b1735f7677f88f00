// Stand-in for fo-dicom 4: DicomFile, a DICOM Part 10 file (preamble, file meta group, dataset).
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Dicom.IO;

namespace Dicom
{
    public class DicomFile
    {
        private const string ImplementationClassUID = "2.25.262512298457184003468385717325651240107";

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset ?? throw new ArgumentNullException(nameof(dataset));
        }

        public DicomDataset Dataset { get; }

        /// <summary>The file read from, or null for a file built from a dataset.</summary>
        public IFileReference File { get; private set; }

        public static DicomFile Open(string fileName) => Open(new FileReference(fileName));

        /// <summary>
        /// Reads a Part 10 file. Values over 64 KiB stay in the file (FileByteBuffer), so the file must
        /// stay until the dataset is no longer used.
        /// </summary>
        public static DicomFile Open(IFileReference file)
        {
            using (var stream = new FileStream(file.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var preamble = new byte[132];
                if (stream.ReadAtLeast(preamble, preamble.Length, false) < preamble.Length || Encoding.ASCII.GetString(preamble, 128, 4) != "DICM")
                    throw new DicomDataException($"\"{file.Name}\" is not a DICOM Part 10 file: \"DICM\" is missing after the preamble.");
                var reader = new DicomReader(stream, file);
                DicomDataset meta = reader.ReadDataset(true, DicomDatasetReader.UndefinedLength, DicomEncoding.Default, true);
                string uid = meta.GetString(DicomTag.TransferSyntaxUID);
                if (string.IsNullOrEmpty(uid))
                    throw new DicomDataException($"\"{file.Name}\" has no Transfer Syntax UID in its file meta information.");
                DicomTransferSyntax syntax = DicomTransferSyntax.Parse(uid);
                syntax.ThrowIfNotSupported();
                DicomDataset dataset = reader.ReadDataset(syntax.IsExplicitVR, DicomDatasetReader.UndefinedLength, DicomEncoding.Default, false);
                dataset.InternalTransferSyntax = syntax;
                return new DicomFile(dataset) { File = file };
            }
        }

        /// <summary>
        /// Writes the file in the transfer syntax the dataset was read in (Explicit VR Little Endian
        /// for a dataset built in memory), with new file meta information.
        /// </summary>
        public void Save(Stream stream)
        {
            DicomTransferSyntax syntax = Dataset.InternalTransferSyntax ?? DicomTransferSyntax.ExplicitVRLittleEndian;
            syntax.ThrowIfNotSupported();
            var meta = new DicomDataset();
            meta.AddOrUpdate(DicomTag.FileMetaInformationVersion, (byte)0, (byte)1);
            if (Dataset.TryGetSingleValue(DicomTag.SOPClassUID, out string sopClassUid))
                meta.AddOrUpdate(DicomTag.MediaStorageSOPClassUID, sopClassUid);
            if (Dataset.TryGetSingleValue(DicomTag.SOPInstanceUID, out string sopInstanceUid))
                meta.AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, sopInstanceUid);
            meta.AddOrUpdate(DicomTag.TransferSyntaxUID, syntax.UID.UID);
            meta.AddOrUpdate(DicomTag.ImplementationClassUID, ImplementationClassUID);
            meta.AddOrUpdate(DicomTag.ImplementationVersionName, "FENTATOR_DICOM");
            var metaStream = new MemoryStream();
            DicomDatasetWriter.Write(metaStream, meta, DicomTransferSyntax.ExplicitVRLittleEndian);
            meta.AddOrUpdate(DicomTag.FileMetaInformationGroupLength, (uint)metaStream.Length);
            stream.Write(new byte[128]);
            stream.Write(Encoding.ASCII.GetBytes("DICM"));
            DicomDatasetWriter.Write(stream, new DicomDataset().AddOrUpdate(meta.GetDicomItem<DicomElement>(DicomTag.FileMetaInformationGroupLength)), DicomTransferSyntax.ExplicitVRLittleEndian);
            metaStream.WriteTo(stream);
            DicomDatasetWriter.Write(stream, Dataset, syntax);
        }

        public void Save(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                Save(stream);
        }

        public Task SaveAsync(string fileName) => Task.Run(() => Save(fileName));
    }
}
