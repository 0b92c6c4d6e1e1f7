namespace HostInfo
{
    using System.Collections.Generic;
    using System.Net.NetworkInformation;

    internal static class HostDetails
    {
        /// <summary>
        /// The IP addresses of the network adapters, read through System.Net.NetworkInformation
        /// since WMI is Windows-only.
        /// </summary>
        public static IList<string> GetWmiIpAddresses()
        {
            List<string> addresses = new List<string>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation info in adapter.GetIPProperties().UnicastAddresses)
                {
                    addresses.Add(info.Address.ToString());
                }
            }
            return addresses;
        }
    }
}
