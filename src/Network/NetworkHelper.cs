namespace Network
{
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    internal static class NetworkHelper
    {
        /// <summary>
        /// Reads until count bytes are in the buffer; throws EndOfStreamException when the peer
        /// closes first.
        /// </summary>
        public static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            stream.ReadExactly(buffer, offset, count);
        }

        /// <summary>
        /// This host's addresses of the family, as strings.
        /// </summary>
        public static List<string> GetLocalIpAddressesByFamily(AddressFamily family)
        {
            List<string> addresses = new List<string>();
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.AddressFamily == family)
                    addresses.Add(address.ToString());
            }
            return addresses;
        }

        /// <summary>
        /// This host's first IPv4 address, or null when it has none.
        /// </summary>
        public static string GetPrimaryIpAddress()
        {
            List<string> addresses = GetLocalIpAddressesByFamily(AddressFamily.InterNetwork);
            return addresses.Count > 0 ? addresses[0] : null;
        }
    }
}
