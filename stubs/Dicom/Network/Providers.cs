// Stand-in for fo-dicom 4: the interfaces a DicomService subclass implements to handle an association.
using System;
using System.Threading.Tasks;

namespace Dicom.Network
{
    public interface IDicomService
    {
        object UserState { get; set; }
    }

    public interface IDicomServiceProvider
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);

        Task OnReceiveAssociationReleaseRequestAsync();

        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);

        void OnConnectionClosed(Exception exception);
    }

    public interface IAsyncDicomCEchoProvider
    {
        Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request);
    }

    public interface IAsyncDicomCStoreProvider
    {
        Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request);

        Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e);
    }
}
