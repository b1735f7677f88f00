// Stand-in for fo-dicom 4: the base class that runs the upper layer (PS3.8) and DIMSE (PS3.7) for one association.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dicom.IO;
using Dicom.Log;

namespace Dicom.Network
{
    public abstract class DicomService : IDicomService
    {
        // PDU types (PS3.8 9.3.1).
        private const byte AssociateRQ = 0x01, AssociateAC = 0x02, AssociateRJ = 0x03, PDataTF = 0x04, ReleaseRQ = 0x05, ReleaseRP = 0x06, Abort = 0x07;

        // Command fields (PS3.7 E.1).
        private const ushort CStoreRQ = 0x0001, CStoreRSP = 0x8001, CEchoRQ = 0x0030, CEchoRSP = 0x8030;

        private const ushort NoDataSet = 0x0101;

        private readonly INetworkStream _network;
        private readonly Stream _stream;
        private readonly Logger _logger;
        private DicomAssociation _association;
        private bool _done;

        // The command and dataset of the DIMSE message being received, put back together from PDV fragments.
        private readonly MemoryStream _commandBytes = new MemoryStream();
        private readonly MemoryStream _dataSetBytes = new MemoryStream();
        private DicomDataset _command;

        /// <summary>
        /// The fallback encoding is ignored here. In fo-dicom it decodes text in datasets that name
        /// no character set.
        /// </summary>
        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Logger logger)
        {
            _network = stream;
            _stream = stream.AsStream();
            _logger = logger;
        }

        public object UserState { get; set; }

        protected Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            _association = association;
            return SendPduAsync(AssociateAC, association.WriteAccept());
        }

        protected Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            _done = true;
            return SendPduAsync(AssociateRJ, new byte[] { 0x00, (byte)result, (byte)source, (byte)reason });
        }

        protected Task SendAssociationReleaseResponseAsync()
        {
            _done = true;
            return SendPduAsync(ReleaseRP, new byte[4]);
        }

        /// <summary>Serves the connection until the association is released, rejected or aborted, or the peer closes it.</summary>
        internal async Task RunAsync()
        {
            var provider = (IDicomServiceProvider)this;
            Exception exception = null;
            try
            {
                var header = new byte[6];
                while (!_done && await _stream.ReadAtLeastAsync(header, 6, throwOnEndOfStream: false) == 6)
                {
                    var pdu = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2))];
                    await _stream.ReadExactlyAsync(pdu);
                    switch (header[0])
                    {
                        case AssociateRQ when _association == null:
                            await provider.OnReceiveAssociationRequestAsync(DicomAssociation.ReadRequest(pdu));
                            break;
                        case PDataTF when _association != null:
                            await ReceivePDataAsync(pdu);
                            break;
                        case ReleaseRQ when _association != null:
                            await provider.OnReceiveAssociationReleaseRequestAsync();
                            _done = true;
                            break;
                        case Abort:
                            provider.OnReceiveAbort((DicomAbortSource)pdu[2], (DicomAbortReason)pdu[3]);
                            _done = true;
                            break;
                        default:
                            await SendAbortAsync(header[0] >= AssociateRQ && header[0] <= Abort ? DicomAbortReason.UnexpectedPDU : DicomAbortReason.UnrecognizedPDU);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                exception = e;
                try
                {
                    await SendAbortAsync(DicomAbortReason.NotSpecified);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                _network.Dispose();
            }
            provider.OnConnectionClosed(exception);
        }

        /// <summary>Reads the PDV items of a P-DATA-TF; a message is handled once its last command or dataset fragment is in.</summary>
        private async Task ReceivePDataAsync(byte[] pdu)
        {
            for (int offset = 0; offset < pdu.Length;)
            {
                int length = (int)BinaryPrimitives.ReadUInt32BigEndian(pdu.AsSpan(offset));
                byte contextID = pdu[offset + 4], header = pdu[offset + 5];
                bool isCommand = (header & 1) != 0, isLast = (header & 2) != 0;
                (isCommand ? _commandBytes : _dataSetBytes).Write(pdu, offset + 6, length - 2);
                offset += 4 + length;
                if (!isLast)
                    continue;
                var pc = _association.PresentationContexts.First(p => p.ID == contextID && p.Result == DicomPresentationContext.Acceptance);
                if (isCommand)
                {
                    _commandBytes.Position = 0;
                    _command = DicomDatasetReader.Read(_commandBytes, DicomTransferSyntax.ImplicitVRLittleEndian);
                    _commandBytes.SetLength(0);
                    if (_command.GetSingleValueOrDefault(DicomTag.CommandDataSetType, NoDataSet) != NoDataSet)
                        continue;
                }
                await HandleMessageAsync(pc, isCommand ? null : _dataSetBytes);
                _dataSetBytes.SetLength(0);
            }
        }

        private async Task HandleMessageAsync(DicomPresentationContext pc, MemoryStream dataSet)
        {
            ushort messageID = _command.GetSingleValueOrDefault(DicomTag.MessageID, (ushort)0);
            string sopClassUID = _command.GetString(DicomTag.AffectedSOPClassUID);
            switch (_command.GetSingleValueOrDefault(DicomTag.CommandField, (ushort)0))
            {
                case CEchoRQ:
                    var echoResponse = await ((IAsyncDicomCEchoProvider)this).OnCEchoRequestAsync(new DicomCEchoRequest());
                    await SendResponseAsync(pc, CEchoRSP, messageID, sopClassUID, null, echoResponse.Status);
                    break;
                case CStoreRQ:
                    var storeProvider = (IAsyncDicomCStoreProvider)this;
                    string sopInstanceUID = _command.GetString(DicomTag.AffectedSOPInstanceUID);
                    DicomFile file = null;
                    if (dataSet != null)
                    {
                        var temporaryFile = new TemporaryFile();
                        try
                        {
                            dataSet.Position = 0;
                            new DicomFile(DicomDatasetReader.Read(dataSet, pc.AcceptedTransferSyntax)).Save(temporaryFile.Name);
                            file = DicomFile.Open(temporaryFile);
                        }
                        catch (Exception e)
                        {
                            _logger?.Log(LogLevel.Error, "The dataset of C-STORE request {0} could not be read: {1}", messageID, e.Message);
                            await storeProvider.OnCStoreRequestExceptionAsync(temporaryFile.Name, e);
                            TemporaryFileRemover.Delete(temporaryFile);
                            await SendResponseAsync(pc, CStoreRSP, messageID, sopClassUID, sopInstanceUID, DicomStatus.ProcessingFailure);
                            break;
                        }
                    }
                    var request = new DicomCStoreRequest(DicomUID.Parse(sopClassUID), DicomUID.Parse(sopInstanceUID), file);
                    var storeResponse = await storeProvider.OnCStoreRequestAsync(request);
                    await SendResponseAsync(pc, CStoreRSP, messageID, sopClassUID, sopInstanceUID, storeResponse.Status);
                    break;
                default:
                    // fo-dicom's DicomService also serves C-FIND, C-GET, C-MOVE and the N-
                    // commands through their provider interfaces. In this stub, any command other
                    // than C-ECHO and C-STORE throws, and RunAsync then aborts the association.
                    throw new NotSupportedException($"DIMSE command field 0x{_command.GetSingleValueOrDefault(DicomTag.CommandField, (ushort)0):X4} is not supported.");
            }
        }

        /// <summary>Sends a response command set (Implicit VR Little Endian, group length first) in as many PDVs as the peer's maximum PDU length needs.</summary>
        private async Task SendResponseAsync(DicomPresentationContext pc, ushort commandField, ushort messageID, string sopClassUID, string sopInstanceUID, DicomStatus status)
        {
            var command = new DicomDataset();
            command.AddOrUpdate(DicomTag.AffectedSOPClassUID, sopClassUID);
            command.AddOrUpdate(DicomTag.CommandField, commandField);
            command.AddOrUpdate(DicomTag.MessageIDBeingRespondedTo, messageID);
            command.AddOrUpdate(DicomTag.CommandDataSetType, NoDataSet);
            command.AddOrUpdate(DicomTag.Status, status.Code);
            if (status.ErrorComment != null)
                command.AddOrUpdate(DicomTag.ErrorComment, status.ErrorComment);
            if (sopInstanceUID != null)
                command.AddOrUpdate(DicomTag.AffectedSOPInstanceUID, sopInstanceUID);
            var elements = new MemoryStream();
            DicomDatasetWriter.Write(elements, command, DicomTransferSyntax.ImplicitVRLittleEndian);
            var bytes = new byte[12 + elements.Length];
            bytes[4] = 4;
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), (uint)elements.Length);
            elements.ToArray().CopyTo(bytes, 12);

            int fragment = _association.MaximumPDULength == 0 ? bytes.Length : (int)Math.Min(_association.MaximumPDULength - 6, (uint)bytes.Length);
            for (int offset = 0; offset < bytes.Length; offset += fragment)
            {
                int length = Math.Min(fragment, bytes.Length - offset);
                var pdv = new byte[6 + length];
                BinaryPrimitives.WriteUInt32BigEndian(pdv, (uint)length + 2);
                pdv[4] = pc.ID;
                pdv[5] = (byte)(offset + length == bytes.Length ? 3 : 1);
                Array.Copy(bytes, offset, pdv, 6, length);
                await SendPduAsync(PDataTF, pdv);
            }
        }

        private Task SendAbortAsync(DicomAbortReason reason)
        {
            _done = true;
            return SendPduAsync(Abort, new byte[] { 0x00, 0x00, (byte)DicomAbortSource.ServiceProvider, (byte)reason });
        }

        private async Task SendPduAsync(byte type, byte[] body)
        {
            var pdu = new byte[6 + body.Length];
            pdu[0] = type;
            BinaryPrimitives.WriteUInt32BigEndian(pdu.AsSpan(2), (uint)body.Length);
            body.CopyTo(pdu, 6);
            await _stream.WriteAsync(pdu);
            await _stream.FlushAsync();
        }
    }
}
