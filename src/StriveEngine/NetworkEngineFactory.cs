using StriveEngine.Core;
using StriveEngine.Tcp.Server;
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

        /// <summary>
        /// A new tcp server of the text contract (message + end token) on the port.
        /// </summary>
        public static ITcpServerEngine CreateTextTcpServerEngine(int port, ITextContractHelper helper)
        {
            return new App.Transport.Text.TextTcpServer(port, helper);
        }

        /// <summary>
        /// A new tcp server of the stream contract (header + body) on the port.
        /// </summary>
        public static ITcpServerEngine CreateStreamTcpServerEngine(int port, IStreamContractHelper helper)
        {
            return new StreamServer.StreamContractServer(port, helper);
        }

        /// <summary>
        /// A new tcp client of the text contract (message + end token) for the server.
        /// </summary>
        public static IPassiveEngine CreateTextTcpPassiveEngine(string serverIP, int serverPort, ITextContractHelper helper)
        {
            return new TextProtocol.TextSessionHandler(new AgileIPE(serverIP, serverPort), helper);
        }

        /// <summary>
        /// A new tcp client of the stream contract (header + body) for the server.
        /// </summary>
        public static IPassiveEngine CreateStreamTcpPassiveEngine(string serverIP, int serverPort, IStreamContractHelper helper)
        {
            return new StreamProtocol.HeaderedStreamClient(new AgileIPE(serverIP, serverPort), helper);
        }
    }
}
