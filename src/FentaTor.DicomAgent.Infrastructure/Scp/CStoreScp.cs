/*
 * Acts as a DICOM listener that accepts associations addressed to its configured AE title, answers
 * C-ECHO, and hands each received C-STORE instance to a per-association CStoreScpAssociation. The
 * configuration arrives through UserState, which must be a CStoreScpConfiguration when an
 * association request is handled. Accepting an association creates the CStoreScpAssociation and
 * records the caller's AE title as a log prefix. Each C-STORE then calls InitiateStore on that
 * object, and a release request calls CompleteAsync on it, so stores and releases rely on an
 * association having been accepted first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading.Tasks;
using Dicom;
using Dicom.Log;
using Dicom.Network;

namespace FentaTor.DicomAgent.Infrastructure.Scp;

[ExcludeFromCodeCoverage]
public class CStoreScp : DicomService, ICStoreScp, IDicomServiceProvider, IDicomService, IAsyncDicomCStoreProvider, IAsyncDicomCEchoProvider {
    /// <summary>
    /// Transfer syntaxes offered for Verification (C-ECHO) contexts; all three are uncompressed.
    /// </summary>
    private static readonly DicomTransferSyntax[] AcceptedVerificationTransferSyntaxes = new[]
    {
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian
        };
    /// <summary>
    /// Storage contexts also accept deflated and the GE private big-endian syntax; no compressed
    /// pixel syntax is listed, so a context proposing only compressed syntaxes finds no match here.
    /// </summary>
    private static readonly DicomTransferSyntax[] AcceptedStorageTransferSyntaxes = new[]
    {
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.DeflatedExplicitVRLittleEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian,
            DicomTransferSyntax.GEPrivateImplicitVRBigEndian
        };

    private readonly IDicomLogger _logger;
    private string _dicomSource;
    private CStoreScpAssociation _cStoreScpAssociation;

    public CStoreScp(INetworkStream stream, Encoding fallbackEncoding, Logger logger) : base(stream, fallbackEncoding, logger) {
        _logger = logger as DicomLogger;
    }

    public async Task OnReceiveAssociationRequestAsync(DicomAssociation association) {
        if (association is null) {
            throw new ArgumentNullException(nameof(association));
        }

        if (UserState is not CStoreScpConfiguration scpConfiguration) {
            throw new ArgumentNullException("The UserState must be a valid SCP configuration.");
        }

        // An AE title mismatch rejects permanently and returns before any presentation context is
        // accepted or the association object is created.
        if (association.CalledAE != scpConfiguration.AeTitle) {
            await SendAssociationRejectAsync(
                DicomRejectResult.Permanent,
                DicomRejectSource.ServiceUser,
                DicomRejectReason.CalledAENotRecognized);
            return;
        }

        // Contexts that are neither Verification nor a storage SOP class are left untouched by
        // this loop.
        foreach (var pc in association.PresentationContexts) {
            if (pc.AbstractSyntax == DicomUID.Verification) {
                pc.AcceptTransferSyntaxes(AcceptedVerificationTransferSyntaxes);
            } else if (pc.AbstractSyntax.StorageCategory != DicomStorageCategory.None) {
                pc.AcceptTransferSyntaxes(AcceptedStorageTransferSyntaxes);
            }
        }

        _dicomSource = "From: " + association.CallingAE;
        _cStoreScpAssociation = await CStoreScpAssociation.CreateAsync(scpConfiguration, _logger, _dicomSource);
        _logger.Log(LogLevel.Info, $"[{_dicomSource}] Association accepted.", DicomLogger.FENTATOR_DICOM_AGENT_TAG);
        await SendAssociationAcceptAsync(association);
    }

    public async Task OnReceiveAssociationReleaseRequestAsync() {
        await SendAssociationReleaseResponseAsync();
        _logger.Log(LogLevel.Info, $"[{_dicomSource}] Association released.", DicomLogger.FENTATOR_DICOM_AGENT_TAG);
        await _cStoreScpAssociation.CompleteAsync();
    }

    public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason) {
        _logger.Log(LogLevel.Error, $"[{_dicomSource}]\u00A0The\u00A0receiving\u00A0was\u00A0aborted.");
    }

    public void OnConnectionClosed(Exception exception) {
        if (exception != null) {
            _logger.Log(LogLevel.Error, $"[{_dicomSource}] The connection was closed: {exception.Message}");
        }
    }

    public Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request) {
        if (request == null) {
            throw new ArgumentNullException(nameof(request));
        }

        // A request without a dataset is answered with ClassInstanceConflict and nothing is
        // stored.
        if (!request.HasDataset) {
            return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.ClassInstanceConflict));
        }

        // Any exception from reading the dataset or from InitiateStore becomes a ProcessingFailure
        // response instead of propagating. Success is sent as soon as InitiateStore returns.
        try {
            var cStoreRequestInfo = new CStoreRequestInfo(request);
            _cStoreScpAssociation.InitiateStore(cStoreRequestInfo);
            return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.Success));
        } catch (Exception) {
            return Task.FromResult(new DicomCStoreResponse(request, new DicomStatus(DicomStatus.ProcessingFailure, "Application exception")));
        }
    }

    public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e) {
        return Task.CompletedTask;
    }

    public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request) {
        return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
    }
}
