// Stand-in for fo-dicom 4: a TCP listener that serves one association per connection with a DicomService.
using System;
using Dicom.Log;

namespace Dicom.Network
{
    public interface IDicomServer : IDisposable
    {
        /// <summary>Set when listening could not start.</summary>
        Exception Exception { get; }

        void Stop();
    }

    public static class DicomServer
    {
        public static IDicomServer Create<T>(string ipAddress, int port, Logger logger = null, object userState = null)
            where T : DicomService, IDicomServiceProvider
        {
            throw new NotImplementedException();
        }
    }
}
