// Stand-in for fo-dicom 4: an association as proposed in an A-ASSOCIATE-RQ and answered in the A-ASSOCIATE-AC (PS3.8 9.3.2, 9.3.3).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dicom.Network
{
    public class DicomAssociation
    {
        private const string ApplicationContextName = "1.2.840.10008.3.1.1.1";
        private const string ImplementationClassUID = "2.25.203987244428929757521373334020215356346";

        /// <summary>The largest P-DATA-TF this side announces it receives.</summary>
        internal const uint LocalMaximumPDULength = 262144;

        public string CallingAE { get; private set; }

        public string CalledAE { get; private set; }

        public IList<DicomPresentationContext> PresentationContexts { get; } = new List<DicomPresentationContext>();

        /// <summary>The largest P-DATA-TF the peer receives (0: no limit).</summary>
        internal uint MaximumPDULength { get; private set; }

        /// <summary>Reads the variable part of an A-ASSOCIATE-RQ (the PDU after its 6-byte header).</summary>
        internal static DicomAssociation ReadRequest(byte[] pdu)
        {
            var association = new DicomAssociation
            {
                CalledAE = Encoding.ASCII.GetString(pdu, 4, 16).Trim(),
                CallingAE = Encoding.ASCII.GetString(pdu, 20, 16).Trim()
            };
            foreach (var (type, start, length) in Items(pdu, 68, pdu.Length))
            {
                if (type == 0x20)
                {
                    DicomPresentationContext pc = null;
                    foreach (var (subType, subStart, subLength) in Items(pdu, start + 4, start + length))
                    {
                        if (subType == 0x30)
                            pc = new DicomPresentationContext(pdu[start], DicomUID.Parse(Uid(pdu, subStart, subLength)));
                        else if (subType == 0x40)
                            pc.ProposedTransferSyntaxes.Add(DicomTransferSyntax.Parse(Uid(pdu, subStart, subLength)));
                    }
                    association.PresentationContexts.Add(pc);
                }
                else if (type == 0x50)
                {
                    // Only the maximum length sub-item is read; fo-dicom also reads the
                    // implementation class UID and version name, the asynchronous operations
                    // window, role selection and extended negotiation sub-items.
                    foreach (var (subType, subStart, _) in Items(pdu, start, start + length))
                    {
                        if (subType == 0x51)
                            association.MaximumPDULength = BinaryPrimitives.ReadUInt32BigEndian(pdu.AsSpan(subStart));
                    }
                }
            }
            return association;
        }

        /// <summary>Writes the variable part of the A-ASSOCIATE-AC answering this request.</summary>
        internal byte[] WriteAccept()
        {
            var pdu = new MemoryStream();
            pdu.Write(new byte[] { 0x00, 0x01, 0x00, 0x00 });
            pdu.Write(Encoding.ASCII.GetBytes(CalledAE.PadRight(16)));
            pdu.Write(Encoding.ASCII.GetBytes(CallingAE.PadRight(16)));
            pdu.Write(new byte[32]);
            WriteItem(pdu, 0x10, Encoding.ASCII.GetBytes(ApplicationContextName));
            foreach (var pc in PresentationContexts)
            {
                var item = new MemoryStream();
                item.Write(new byte[] { pc.ID, 0x00, pc.Result, 0x00 });
                // The transfer syntax of a context that is not accepted is not significant (PS3.8 9.3.3.2).
                WriteItem(item, 0x40, Encoding.ASCII.GetBytes((pc.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian).UID.UID));
                WriteItem(pdu, 0x21, item.ToArray());
            }
            // The answer carries only the maximum length and implementation class UID sub-items,
            // where fo-dicom also sends its implementation version name and any negotiated
            // asynchronous operations window and role selection.
            var userInformation = new MemoryStream();
            var maximumLength = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(maximumLength, LocalMaximumPDULength);
            WriteItem(userInformation, 0x51, maximumLength);
            WriteItem(userInformation, 0x52, Encoding.ASCII.GetBytes(ImplementationClassUID));
            WriteItem(pdu, 0x50, userInformation.ToArray());
            return pdu.ToArray();
        }

        /// <summary>The items (type, value start, value length) between two offsets: type, reserved, 2-byte length, value.</summary>
        private static IEnumerable<(byte Type, int Start, int Length)> Items(byte[] pdu, int offset, int end)
        {
            while (offset + 4 <= end)
            {
                int length = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(offset + 2));
                yield return (pdu[offset], offset + 4, length);
                offset += 4 + length;
            }
        }

        private static string Uid(byte[] pdu, int start, int length) => Encoding.ASCII.GetString(pdu, start, length).TrimEnd('\0', ' ');

        private static void WriteItem(Stream stream, byte type, byte[] value)
        {
            stream.Write(new byte[] { type, 0x00, (byte)(value.Length >> 8), (byte)value.Length });
            stream.Write(value);
        }
    }

    public class DicomPresentationContext
    {
        // Presentation context results of PS3.8 9.3.3.2.
        internal const byte Acceptance = 0, AbstractSyntaxNotSupported = 3, TransferSyntaxesNotSupported = 4;

        internal DicomPresentationContext(byte id, DicomUID abstractSyntax)
        {
            ID = id;
            AbstractSyntax = abstractSyntax;
        }

        internal byte ID { get; }

        public DicomUID AbstractSyntax { get; }

        internal List<DicomTransferSyntax> ProposedTransferSyntaxes { get; } = new List<DicomTransferSyntax>();

        internal DicomTransferSyntax AcceptedTransferSyntax { get; private set; }

        internal byte Result { get; private set; } = AbstractSyntaxNotSupported;

        /// <summary>Accepts the first of the given transfer syntaxes that the peer proposed and that can be read.</summary>
        public void AcceptTransferSyntaxes(params DicomTransferSyntax[] acceptedTransferSyntaxes)
        {
            // Picks by the order of the given list, skips syntaxes this stub cannot read and
            // returns nothing; fo-dicom's method returns whether one was accepted and, unless told
            // to prefer the acceptor's order, follows the peer's order of proposal.
            AcceptedTransferSyntax = Array.Find(acceptedTransferSyntaxes, s => s.IsSupported && ProposedTransferSyntaxes.Contains(s));
            Result = AcceptedTransferSyntax != null ? Acceptance : TransferSyntaxesNotSupported;
        }
    }
}
