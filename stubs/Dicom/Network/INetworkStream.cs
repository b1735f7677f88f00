// Stand-in for fo-dicom 4: the connection a DicomService talks over.
using System;
using System.IO;
using System.Net.Sockets;

namespace Dicom.Network
{
    /// <summary>
    /// fo-dicom's INetworkStream also exposes the local and remote host and port. This stub offers
    /// only the stream.
    /// </summary>
    public interface INetworkStream : IDisposable
    {
        Stream AsStream();
    }

    internal sealed class TcpNetworkStream : INetworkStream
    {
        private readonly TcpClient _client;

        public TcpNetworkStream(TcpClient client)
        {
            _client = client;
        }

        public Stream AsStream() => _client.GetStream();

        public void Dispose() => _client.Dispose();
    }
}
