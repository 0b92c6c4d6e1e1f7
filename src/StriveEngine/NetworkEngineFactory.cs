using StriveEngine.Udp;

namespace StriveEngine
{
    /// <summary>
    /// Creates the engines behind the public interfaces.
    /// </summary>
    public static class NetworkEngineFactory
    {
        /// <summary>
        /// A new udp engine; set Port (0 for any) and IPAddress, then call Initialize.
        /// </summary>
        public static IUdpEngine CreateUdpEngine()
        {
            return new UdpEngines.UdpEngine();
        }
    }
}
