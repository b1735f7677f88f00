// Stand-in for fo-dicom 4: a TCP listener that serves one association per connection with a DicomService.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dicom.Log;

namespace Dicom.Network
{
    /// <summary>
    /// fo-dicom's IDicomServer also reports its address, its port and whether it is listening. This
    /// stub offers only Exception and Stop.
    /// </summary>
    public interface IDicomServer : IDisposable
    {
        /// <summary>Set when listening could not start.</summary>
        Exception Exception { get; }

        void Stop();
    }

    public static class DicomServer
    {
        /// <summary>Listens on ipAddress (all interfaces when it is a name such as "localhost", not an IP address) and port; each connection gets a new T with UserState set.</summary>
        public static IDicomServer Create<T>(string ipAddress, int port, Logger logger = null, object userState = null)
            where T : DicomService, IDicomServiceProvider
        {
            return new Server<T>(ipAddress, port, logger, userState);
        }

        private sealed class Server<T> : IDicomServer
            where T : DicomService, IDicomServiceProvider
        {
            private readonly TcpListener _listener;
            private readonly CancellationTokenSource _stop = new CancellationTokenSource();
            private readonly Logger _logger;
            private readonly object _userState;

            public Server(string ipAddress, int port, Logger logger, object userState)
            {
                _logger = logger;
                _userState = userState;
                try
                {
                    _listener = new TcpListener(IPAddress.TryParse(ipAddress, out IPAddress address) ? address : IPAddress.Any, port);
                    _listener.Start();
                    _ = AcceptAsync();
                }
                catch (Exception e)
                {
                    Exception = e;
                }
            }

            public Exception Exception { get; }

            public void Stop()
            {
                _stop.Cancel();
                _listener?.Stop();
            }

            public void Dispose() => Stop();

            private async Task AcceptAsync()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await _listener.AcceptTcpClientAsync(_stop.Token);
                    }
                    catch (Exception e)
                    {
                        if (!_stop.IsCancellationRequested)
                            _logger?.Log(LogLevel.Error, "The DICOM server stopped accepting connections: {0}", e.Message);
                        return;
                    }
                    _ = Task.Run(() => ServeAsync(client));
                }
            }

            private async Task ServeAsync(TcpClient client)
            {
                try
                {
                    var service = (T)Activator.CreateInstance(typeof(T), new TcpNetworkStream(client), DicomEncoding.Default, _logger);
                    service.UserState = _userState;
                    await service.RunAsync();
                }
                catch (Exception e)
                {
                    _logger?.Log(LogLevel.Error, "The DICOM connection could not be served: {0}", e.Message);
                    client.Dispose();
                }
            }
        }
    }
}
