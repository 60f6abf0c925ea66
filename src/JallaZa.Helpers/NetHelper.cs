using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace JallaZa.Helpers
{
    public static class NetHelper
    {
        /// <summary>
        /// The addresses of this machine's network interfaces; IPv6 ones only when asked for.
        /// </summary>
        public static List<string> GetLocalIpList(bool includeIPv6)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(p => p.GetIPProperties().UnicastAddresses)
                .Select(p => p.Address)
                .Where(p => p.AddressFamily == AddressFamily.InterNetwork || (includeIPv6 && p.AddressFamily == AddressFamily.InterNetworkV6))
                .Select(p => p.ToString())
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Whether a TCP listener (or, with tcp false, a UDP listener) holds the port.
        /// </summary>
        public static bool IsPortOccupied(int port, bool tcp)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var listeners = tcp ? properties.GetActiveTcpListeners() : properties.GetActiveUdpListeners();
            return listeners.Any(p => p.Port == port);
        }
    }
}
