using System.Net;

namespace Petabridge.Cmd.Util
{
    /// <summary>
    /// Parses <c>host:port</c> strings.
    /// </summary>
    public static class EndpointParser
    {
        /// <summary>
        /// An <see cref="IPEndPoint"/> for an IPv4 or IPv6 literal (brackets optional), else a
        /// <see cref="DnsEndPoint"/> for a host name. The port follows the last colon.
        /// </summary>
        public static EndPoint Parse(string hostAndPort)
        {
            var colon = hostAndPort.LastIndexOf(':');
            var host = hostAndPort.Substring(0, colon).Trim('[', ']');
            var port = int.Parse(hostAndPort.Substring(colon + 1));
            return IPAddress.TryParse(host, out var address)
                ? new IPEndPoint(address, port)
                : new DnsEndPoint(host, port);
        }
    }
}
