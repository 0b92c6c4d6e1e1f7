using System.Net;
using System.Net.Sockets;

namespace StriveEngine.Tcp
{
    /// <summary>
    /// One client connection of the proxy and the connection it opened to the server for it.
    /// </summary>
    public class ConnectionPair
    {
        private NetworkStream clientStream;
        private NetworkStream proxyStream;
        private IPEndPoint clientIPE;
        private byte[] clientBuffer;
        private byte[] proxyBuffer;
        private int localPort;
        private uint bytesFromClient = 0;
        private uint bytesFromServer = 0;
        private bool disposed = false;
        private object locker = new object();

        public ConnectionPair(NetworkStream _clientStream, NetworkStream _proxyStream, IPEndPoint _clientIPE, int proxyBufferSize, int clientBufferSize, int _localPort)
        {
            clientStream = _clientStream;
            proxyStream = _proxyStream;
            clientIPE = _clientIPE;
            proxyBuffer = new byte[proxyBufferSize];
            clientBuffer = new byte[clientBufferSize];
            localPort = _localPort;
        }

        /// <summary>
        /// The client's end point.
        /// </summary>
        public IPEndPoint ClientIPE
        {
            get { return clientIPE; }
        }

        /// <summary>
        /// The stream between the client and the proxy.
        /// </summary>
        public NetworkStream ClientStream
        {
            get { return clientStream; }
        }

        /// <summary>
        /// The stream between the proxy and the server.
        /// </summary>
        public NetworkStream ProxyStream
        {
            get { return proxyStream; }
        }

        public byte[] ClientBuffer
        {
            get { return clientBuffer; }
        }

        public byte[] ProxyBuffer
        {
            get { return proxyBuffer; }
        }

        /// <summary>
        /// Bytes relayed from the client to the server.
        /// </summary>
        public uint BytesFromClient
        {
            get { return bytesFromClient; }
            set { bytesFromClient = value; }
        }

        /// <summary>
        /// Bytes relayed from the server to the client.
        /// </summary>
        public uint BytesFromServer
        {
            get { return bytesFromServer; }
            set { bytesFromServer = value; }
        }

        /// <summary>
        /// Closes both streams; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (locker)
            {
                if (disposed)
                    return;

                disposed = true;
            }

            clientStream.Close();
            proxyStream.Close();
        }
    }
}
