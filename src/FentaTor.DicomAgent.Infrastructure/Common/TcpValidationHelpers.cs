/*
 * Reports whether any active TCP listener on this machine, on any local address, already uses the
 * given port; established connections are not checked.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace FentaTor.DicomAgent.Infrastructure.Common
{
    public static class TcpValidationHelpers
    {
        public static bool PortInUse(int port)
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] tcpListenerEndpoints = ipGlobalProperties.GetActiveTcpListeners();

            return tcpListenerEndpoints.Any(ep => ep.Port == port);
        }
    }
}
