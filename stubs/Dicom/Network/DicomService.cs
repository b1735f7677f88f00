// Stand-in for fo-dicom 4: the base class that runs the upper layer (PS3.8) and DIMSE (PS3.7) for one association.
using System;
using System.Text;
using System.Threading.Tasks;
using Dicom.Log;

namespace Dicom.Network
{
    public abstract class DicomService : IDicomService
    {
        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Logger logger)
        {
            throw new NotImplementedException();
        }

        public object UserState { get; set; }

        protected Task SendAssociationAcceptAsync(DicomAssociation association) => throw new NotImplementedException();

        protected Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason) => throw new NotImplementedException();

        protected Task SendAssociationReleaseResponseAsync() => throw new NotImplementedException();
    }
}
