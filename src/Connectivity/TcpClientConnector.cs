/*
 * Opens an outbound TCP connection from stored settings and returns its NetworkStream. Connect
 * parses the server address and rejects a family the OS lacks. It then either leaves the socket
 * unbound or binds it to a local endpoint first, and applies the buffer sizes before connecting.
 * After a successful connect, the local IP and port actually used are written back into the
 * fields, so the getters report them and a later Connect binds the same endpoint again. Dispose
 * closes the last client created.
 */
namespace Connectivity
{
    using Network;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    
    internal sealed class TcpClientConnector : IDisposable
    {
        public string GetServerIp()
        {
            return this.serverIp;
        }

        public void SetServerIp(string ip)
        {
            this.serverIp = ip;
        }

        public int GetServerPort()
        {
            return this.serverPort;
        }

        public void SetServerPort(int port)
        {
            this.serverPort = port;
        }

        public int GetLocalPort()
        {
            return this.localPort;
        }

        public void SetLocalPort(int port)
        {
            this.localPort = port;
        }

        public string GetLocalIp()
        {
            return this.localIp;
        }

        public void SetLocalIp(string ip)
        {
            this.localIp = ip;
        }

        public int GetSendBufferSize()
        {
            return this.sendBufferSize;
        }

        public void SetSendBufferSize(int size)
        {
            this.sendBufferSize = size;
        }

        public int GetReceiveBufferSize()
        {
            return this.receiveBufferSize;
        }

        public void SetReceiveBufferSize(int size)
        {
            this.receiveBufferSize = size;
        }

        public TcpClientConnector() { }

        public TcpClientConnector(string _serverIp, int _serverPort) : this(_serverIp, _serverPort, 0, null) { }

        public TcpClientConnector(string _serverIp, int _serverPort, int iniLocalPort) : this(_serverIp, _serverPort, iniLocalPort, null) { }

        public TcpClientConnector(string _serverIp, int _serverPort, int iniLocalPort, string localIP)
        {
            this.serverIp = _serverIp;
            this.serverPort = _serverPort;
            this.localPort = iniLocalPort;
            this.localIp = localIP;
        }

        /// <summary>
        /// Failures from parsing, binding or connecting are rethrown after the client, if one
        /// exists, is closed. An unparsable or empty serverIp throws before any new socket is made.
        /// </summary>
        public NetworkStream Connect()
        {
            try
            {
                IPAddress serverAddress = IPAddress.Parse(this.serverIp);
                if (serverAddress.AddressFamily == AddressFamily.InterNetworkV6 && Socket.OSSupportsIPv6 == false)
                    throw new NotSupportedException(TextHelper.DecodeBase64Text("VABoAGUAIABJAFAAQQBkAGQAcgBlAHMAcwAgAFMAZQByAHYAZQByACAAbABpAHMAdABlAG4AZQBkACAAaQBzACAASQBQAHYANgAgACwAYgB1AHQAIABjAHUAcgByAGUAbgB0ACAATwBTACAAZABvAGUAcwBuACcAdAAgAFMAdQBwAHAAbwByAHQAIABJAFAAdgA2ACAAIQA="));
                if (serverAddress.AddressFamily == AddressFamily.InterNetwork && Socket.SupportsIPv4 == false)
                    throw new NotSupportedException(TextHelper.DecodeBase64Text("VABoAGUAIABJAFAAQQBkAGQAcgBlAHMAcwAgAFMAZQByAHYAZQByACAAbABpAHMAdABlAG4AZQBkACAAaQBzACAASQBQAHYANAAgACwAYgB1AHQAIABjAHUAcgByAGUAbgB0ACAATwBTACAAZABvAGUAcwBuACcAdAAgAFMAdQBwAHAAbwByAHQAIABJAFAAdgA0ACAAIQA="));
                // Binding is skipped only when the local port is not above zero and no local IP
                // was given. Any other mix binds, and port 0 lets the OS pick the port.
                if (this.localPort <= 0 && this.localIp == null)
                {
                    this.tcpClient = new TcpClient(serverAddress.AddressFamily);
                }
                else
                {
                    if (this.localIp == null)
                    {
                        // With a port but no IP, the first local address of the server's family is
                        // used; an empty list makes the index throw into the catch below.
                        List<string> localAddresses = NetworkHelper.GetLocalIpAddressesByFamily(serverAddress.AddressFamily);
                        this.localIp = localAddresses[0];
                    }
                    // Reuse-address is set before the bind, so that a local port left in TIME_WAIT
                    // can be bound again.
                    IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Parse(this.localIp), this.localPort);
                    this.tcpClient = new TcpClient(localEndPoint.AddressFamily);
                    this.tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    this.tcpClient.Client.Bind(localEndPoint);
                }
                // This is set on both paths; for an unbound client it is the only place
                // reuse-address is enabled.
                this.tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Both sizes are 8192 bytes unless the setters ran before Connect.
                this.tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, this.sendBufferSize);
                this.tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, this.receiveBufferSize);
                this.tcpClient.Connect(this.serverIp, this.serverPort);
                // Example: localPort 0 with a local IP set binds port 0; if the OS assigns 50123,
                // that value is stored and the next Connect binds 50123 again.
                this.localPort = ((IPEndPoint)tcpClient.Client.LocalEndPoint).Port;
                this.localIp = ((IPEndPoint)tcpClient.Client.LocalEndPoint).Address.ToString();
                return this.tcpClient.GetStream();
            }
            catch (Exception error)
            {
                if (this.tcpClient != null)
                    this.tcpClient.Close();
                throw error;
            }
        }

        /// <summary>
        /// Closes only the client made by the latest Connect; closing it also ends the stream that
        /// Connect returned.
        /// </summary>
        public void Dispose()
        {
            if (this.tcpClient != null)
                this.tcpClient.Close();
        }

        private System.Net.Sockets.TcpClient tcpClient = null;

        private string serverIp = "";

        private int serverPort = 0;

        private int localPort = 0;

        private string localIp = null;

        private int sendBufferSize = 8192;

        private int receiveBufferSize = 8192;
    }
}
