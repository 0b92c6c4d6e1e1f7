using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using StriveEngine;

namespace StriveEngine.Tcp
{
    public class TCPProxy : Connections.IConnectionCounter
    {
        private TcpServer.TcpPassiveServer listener;
        private string strServerIP;
        private int intServerPort;
        private int intPort;

        private ObjectManager<IPEndPoint,ConnectionPair> cmConnectionPairs = new ObjectManager<IPEndPoint,ConnectionPair>();

        private Logging.ILogger logFile = new Logging.NullLogger();

        private int proxyBufferSize = 8192;
        private int clientBufferSize = 8192;
        private int writeTimeoutMS = -1;

        public TCPProxy()
        { }

        public TCPProxy(int _port, string _serverIP, int _serverPort)
        {
            Port = _port;
            ServerIP = _serverIP;
            ServerPort = _serverPort;
        }

        #region Events
        /// <summary>
        ///  this event is called when data is transfered between server and client.
        /// </summary>
        public event CbDelegate<ConnectionPair> DataTransfered;

        // this event is called when a connectionpair created
        public event CbDelegate<ConnectionPair> ConnectionPairCreated;

        // This event is called when client closed
        public event CbDelegate<IPEndPoint> ConnectionPairDisposed;
        #endregion

        #region Properties
        public string LogFilePath
        {
            set
            {
                if (value != null)
                {
                    this.logFile = new Logging.FileLogger(value);
                }
                else
                {
                    this.logFile = new Logging.NullLogger();
                }
            }
        }

        /// <summary>
        /// The eventbus server's IP
        /// </summary>
        public string ServerIP
        {
            get { return strServerIP; }
            set { strServerIP = value; }
        }

        /// <summary>
        /// The eventbus server's port number
        /// </summary>
        public int ServerPort
        {
            get { return intServerPort; }
            set { intServerPort = value; }
        }

        /// <summary>
        /// the proxy's listen port for incoming clients.
        /// </summary>
        public int Port
        {
            get { return intPort; }
            set { intPort = value; }
        }

        /// <summary>
        /// the size of proxy's buffer for each connection between proxy and server's.
        /// its unit is bytes.
        /// </summary>
        public int ProxyBufferSize
        {
            get { return proxyBufferSize; }
            set { proxyBufferSize = value; }
        }

        /// <summary>
        /// the size of proxy's buffer for each connection between proxy and client's.
        /// its unit is bytes.
        /// </summary>
        public int ClientBufferSize
        {
            get { return clientBufferSize; }
            set { clientBufferSize = value; }
        }

        // the timeout in milliseconds when send data to client socket, if exceeded the
        // timeout then trigger client's disconnect event
        public int WriteTimeoutInMSecs
        {
            get { return writeTimeoutMS; }
            set { writeTimeoutMS = value; }
        }

        public int ConnectionCount
        {
            get { return cmConnectionPairs.Count; }
        }

        int Connections.IConnectionCounter.GetConnectionCount()
        {
            return ConnectionCount;
        }
        #endregion

        /// <summary>
        /// Initialize proxy engine.
        /// </summary>
        public void Initialize()
        {
            listener = new TcpServer.TcpPassiveServer(Port, false);
            listener.SetConnectionCounter(this);
            listener.ConnectionAccepted += new CbDelegate<NetworkStream, EndPoint>(Listener_ConnectionAccepted);

            listener.Start();
        }

        // We got a new client connection to the proxy, we should initialize a server connection
        // for this client, and associate this client connection with the server connection,
        // start work. if fail to connect server then we give up this client.
        private void Listener_ConnectionAccepted(NetworkStream clientStream, EndPoint clientEndPoint)
        {
            clientStream.WriteTimeout = writeTimeoutMS;

            NetworkStream serverStream = null;

            // we initialize a server connection for this client
            Connectivity.TcpClientConnector connector = null;

            try
            {
                connector = new Connectivity.TcpClientConnector(ServerIP, ServerPort);
                serverStream = connector.Connect();
            }
            catch (Exception ex)
            {
                clientStream.Close();
                clientStream.Dispose();

                logFile.Log(ex, TextHelper.DecodeBase64Text("VABDAFAAUAByAG8AeAB5AC4AYQBnAGkAbABlAFQAYwBwAEwAaQBzAHQAZQBuAGUAcgBfAFQAYwBwAEMAbwBuAG4AZQBjAHQAaQBvAG4ARQBzAHQAYQBiAGwAaQBzAGgAZQBkACAADk4fd55bDWehUmhW+l7LenQAYwBwAN6PpWP2ZQ=="), Diagnostics.LogCategory.Error);
                return;
            }

            // new we create both side connections successed, we should initialize this connection
            // pair and start works.
            ConnectionPair connPair = new ConnectionPair(clientStream, serverStream, (IPEndPoint)clientEndPoint, proxyBufferSize, clientBufferSize, connector.GetLocalPort());

            try
            {
                cmConnectionPairs.Add(connPair.ClientIPE, connPair);

                if (ConnectionPairCreated != null)
                    ConnectionPairCreated(connPair);

                connPair.ClientStream.BeginRead(
                    connPair.ClientBuffer,
                    0,
                    connPair.ClientBuffer.Length,
                    new AsyncCallback(ClientDataReceived),
                    connPair);

                connPair.ProxyStream.BeginRead(
                    connPair.ProxyBuffer,
                    0,
                    connPair.ProxyBuffer.Length,
                    new AsyncCallback(ServerDataReceived),
                    connPair);
            }
            catch (Exception ex)
            {
                DisposeConnectionPair(connPair);

                logFile.Log(ex, TextHelper.DecodeBase64Text(""), Diagnostics.LogCategory.Error);
            }
        }

        /// <summary>
        /// We got the data from client, need to tranfer it to eventbus's server immediately.
        /// and return server response data to client.
        /// </summary>
        private void ClientDataReceived(IAsyncResult ar)
        {
            // obtain the ConnectionPair
            ConnectionPair connPair = (ConnectionPair)ar.AsyncState;

            try
            {
                int bytesReceived = connPair.ClientStream.EndRead(ar);

                // If no data was recevied then the connection is probably dead
                if (bytesReceived == 0)
                {
                    DisposeConnectionPair(connPair);
                    return;
                }

                connPair.ProxyStream.Write(connPair.ClientBuffer, 0, bytesReceived);
                connPair.BytesFromClient += (uint)bytesReceived;

                if (DataTransfered != null)
                    DataTransfered(connPair);

                connPair.ClientStream.BeginRead(
                        connPair.ClientBuffer,
                        0,
                        connPair.ClientBuffer.Length,
                        new AsyncCallback(ClientDataReceived),
                        connPair);
            }
            catch (Exception)
            {
                DisposeConnectionPair(connPair);
            }
        }

        /// <summary>
        /// We got the data from eventbus's server, need to redirect it to client.
        /// </summary>
        private void ServerDataReceived(IAsyncResult ar)
        {
            // obtain the ConnectionPair
            ConnectionPair connPair = (ConnectionPair)ar.AsyncState;

            try
            {
                int bytesReceived = connPair.ProxyStream.EndRead(ar);

                // If no data was recevied then the connection is probably dead
                if (bytesReceived == 0)
                {
                    DisposeConnectionPair(connPair);
                    return;
                }

                connPair.ClientStream.Write(connPair.ProxyBuffer, 0, bytesReceived);
                connPair.BytesFromServer += (uint)bytesReceived;

                if (DataTransfered != null)
                    DataTransfered(connPair);

                connPair.ProxyStream.BeginRead(
                        connPair.ProxyBuffer,
                        0,
                        connPair.ProxyBuffer.Length,
                        new AsyncCallback(ServerDataReceived),
                        connPair);
            }
            catch (Exception ex)
            {
                // A read that ended because the pair was closed already is no error.
                if (DisposeConnectionPair(connPair))
                    logFile.Log(ex, TextHelper.DecodeBase64Text("VABDAFAAUAByAG8AeAB5AC4ATwBuAFIAZQBhAGwAUwBlAHIAdgBlAHIARABhAHQAYQA="), Diagnostics.LogCategory.Error);
            }
        }

        // Call this procedure when client closed; both reads of a pair end then, and only the
        // first call closes it and returns true.
        private bool DisposeConnectionPair(ConnectionPair connPair)
        {
            if (!cmConnectionPairs.Remove(connPair.ClientIPE))
                return false;
            connPair.Dispose();

            if (ConnectionPairDisposed != null)
            {
                ConnectionPairDisposed(connPair.ClientIPE);
            }
            return true;
        }

        //Retrieves the list of connected clients
        public List<IPEndPoint> GetClientList()
        {
            return cmConnectionPairs.GetKeyList();
        }

        public void CloseConnection(IPEndPoint clientIPE)
        {
            ConnectionPair conn = cmConnectionPairs.Get(clientIPE);

            if (conn != null)
                DisposeConnectionPair(conn);
        }

        public ConnectionPair GetConnectionPair(IPEndPoint clientIPE)
        {
            return cmConnectionPairs.Get(clientIPE);
        }
    }
}
namespace UdpEngines
{
    using StriveEngine.Core;
    using StriveEngine.Udp;

    /// <summary>
    /// Udp engine used by udp clients and servers.
    /// </summary>
    internal class UdpEngine : IDisposable, INetworkEngine, IUdpEngine
    {
        #region Constants
        // Important note: the max size of udp package is 65507 bytes!
        /// <summary>
        /// max size of package when sending message, this value should not be larger
        /// than 65507 which is max size of udp package.
        /// </summary>
        public const int MaxDatagramSize = 65507;
        #endregion

        #region Variables
        protected Transport.TransportBase channel;

        /// <summary>
        /// the ip address of local end-point.
        /// </summary>
        private string strIPAddress;

        private Logging.ILogger logFile = new Logging.NullLogger();

        private int engineId = 0;

        //Record when the agile engine is created
        private DateTime dtCreateTime = System.DateTime.Now;

        /// <summary>
        /// the local port, using zero for auto-alloc.
        /// </summary>
        protected int listenPort = 8000;
        private Events.EventPublisher eventPublisher = new Events.EventPublisher(new Logging.NullLogger(), TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBVAGQAcAAuAEIAYQBzAGUAVQBkAHAARQBuAGcAaQBuAGUA"));
        private int intSocketSendBuffSize = 8192;
        private int intSocketReceiveBuffSize = 8192;
        private int intMaxMessageSize = 1024;
        private bool boolDisposed = false;
        #endregion

        public int GetEngineId()
        {
            return engineId;
        }

        public void SetEngineId(int value)
        {
            engineId = value;
        }

        #region Properties
        /// <summary>
        /// the protocol type.
        /// </summary>
        public ProtocolType ProtocolType
        {
            get { return ProtocolType.UDP; }
        }

        public DateTime CreateTime
        {
            get { return dtCreateTime; }
        }

        /// <summary>
        /// the local port, using zero for auto-alloc, which means you can use
        /// random port.
        /// </summary>
        public int Port
        {
            get { return listenPort; }
            set { listenPort = value; }
        }

        /// <summary>
        /// the local ip address.
        /// </summary>
        public string IPAddress
        {
            get { return strIPAddress; }
            set { strIPAddress = value; }
        }

        /// <summary>
        /// Write log to file when engine error occured.
        /// </summary>
        public string LogFilePath
        {
            set
            {
                if (value != null)
                {
                    this.logFile = new Logging.FileLogger(value);
                    this.eventPublisher.SetLogger(logFile);
                }
                else
                {
                    this.logFile = new Logging.NullLogger();
                    this.eventPublisher.SetLogger(logFile);
                }
            }
        }

        /// <summary>
        /// Default is 8192 bytes.
        /// Set size of send buffer of socket, unit is bytes.
        /// </summary>
        public int SocketSendBuffSize
        {
            get { return intSocketSendBuffSize; }
            set { intSocketSendBuffSize = value; }
        }

        /// <summary>
        /// Default is 8192 bytes.
        /// Set size of receive buffer of socket, unit is bytes.
        /// </summary>
        public int SocketReceiveBuffSize
        {
            get { return intSocketReceiveBuffSize; }
            set { intSocketReceiveBuffSize = value; }
        }

        /// <summary>
        /// Default is 1024 bytes.
        /// Set maxsize of message that client and server are allow to send to peer.
        /// Client and server must use same value of this property, this value should
        /// less than MaxDatagramSize.
        /// </summary>
        public int MaxMessageSize
        {
            get { return intMaxMessageSize; }
            set { intMaxMessageSize = value; }
        }

        /// <summary>
        /// Whether this engine has been disposed.
        /// </summary>
        public bool Disposed
        {
            get { return boolDisposed; }
        }
        #endregion

        #region Events
        /// <summary>
        /// Message received from the remote end-point, include broadcast packes
        /// in the local network.
        /// </summary>
        public event CbDelegate<IPEndPoint, byte[]> MessageReceived;

        /// <summary>
        /// Sent message to the remote end-point, include broadcast packges in the
        /// local network.
        /// </summary>
        public event CbDelegate<IPEndPoint, byte[]> MessageSent;

        /// <summary>
        /// Triggered when engine disposed.
        /// </summary>
        public event CbDelegate<INetworkEngine> EngineDisposed;
        #endregion

        /// <summary>
        /// Initialize engine, create socket and bind with the local end-point.
        /// </summary>
        public void Initialize()
        {
            App.Transport.Udp.UdpTransport udpTransport = CreateUdpTransport();

            udpTransport.ErrorReceived += new CbDelegate<Exception>(UdpTransport_ErrorReceived);

            udpTransport.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, intSocketSendBuffSize);
            udpTransport.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, intSocketReceiveBuffSize);

            //不会触发错误
            // SIO_UDP_CONNRESET is a Windows-only control code.
            if (OperatingSystem.IsWindows())
            {
                uint IOC_IN = 0x80000000;
                uint IOC_VENDOR = 0x18000000;
                uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;
                udpTransport.IOControl((int)SIO_UDP_CONNRESET, new byte[] { Convert.ToByte(false) }, null);
            }


            //// read back local address by getsockname
            this.listenPort = udpTransport.GetLocalPort();
            this.strIPAddress = udpTransport.GetLocalAddress().ToString();
            this.channel = udpTransport;
            this.channel.DataReceived += new CbDelegate<IPEndPoint, byte[]>(OnDataReceived);
            udpTransport.BeginReceiveAll();
        }

        private void UdpTransport_ErrorReceived(Exception ex)
        {
            this.logFile.Log(ex, TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBVAGQAcAAuAEkAUAB2ADYAVQBkAHAAQwBsAGkAZQBuAHQALgBFAG4AZwBpAG4AZQBFAHgAYwBlAHAAdABpAG8AbgA="), Diagnostics.LogCategory.Info);
        }

        // Socket async receive
        private void OnDataReceived(IPEndPoint ipFrom, byte[] message)
        {
            /// handle the incoming message.
            this.eventPublisher.Raise<IPEndPoint, byte[]>(TextHelper.DecodeBase64Text(""), MessageReceived, ipFrom, message);
        }

        // Create the udp socket wrapper bound with the local end-point.
        private App.Transport.Udp.UdpTransport CreateUdpTransport()
        {
            if (listenPort <= 0 && IPAddress == null)
            {
                return new App.Transport.Udp.UdpTransport();
            }
            else if (listenPort <= 0 && IPAddress != null)
            {
                return new App.Transport.Udp.UdpTransport(this.IPAddress, 0);
            }
            else if (IPAddress == null && listenPort > 0)
            {
                return new App.Transport.Udp.UdpTransport(listenPort);
            }
            else
            {
                return new App.Transport.Udp.UdpTransport(IPAddress, listenPort);
            }
        }

        /// <summary>
        /// Syn method of sending message to remote end-point, after sent completed
        /// then return. you can send broadcast packets with this method, just assign
        /// remote point with address IPAddress.Broadcast.
        /// </summary>
        public void SendMessage(IPEndPoint remoteEP, byte[] message)
        {
            if (message == null || message.Length == 0 || boolDisposed)
                return;

            if (message.Length > intMaxMessageSize)
                throw new Exception(TextHelper.DecodeBase64Text("UwBpAHoAZQAgAG8AZgAgAG0AZQBzAHMAYQBnAGUAIAB0AG8AIABiAGUAIABzAGUAbgB0ACAAbwB2AGUAcgBmAGwAbwB3ACEA"));

            channel.Send(message, remoteEP);

            this.eventPublisher.Raise<IPEndPoint, byte[]>(TextHelper.DecodeBase64Text("TQBlAHMAcwBhAGcAZQBTAGUAbgB0AA=="), MessageSent, remoteEP, message);
        }

        /// <summary>
        /// Async method of sending message to remote end-point, after post completed
        /// then return. you can post broadcast packets with this method, just assign
        /// remote point with address IPAddress.Broadcast.
        /// </summary>
        public void PostMessage(IPEndPoint remoteEP, byte[] message)
        {
            if (message == null || message.Length == 0 || boolDisposed)
                return;

            if (message.Length > intMaxMessageSize)
                throw new Exception(TextHelper.DecodeBase64Text("UwBpAHoAZQAgAG8AZgAgAG0AZQBzAHMAYQBnAGUAIAB0AG8AIABiAGUAIABzAGUAbgB0ACAAbwB2AGUAcgBmAGwAbwB3ACEA"));

            channel.Post(message, remoteEP);

            this.eventPublisher.Raise<IPEndPoint, byte[]>(TextHelper.DecodeBase64Text("TQBlAHMAcwBhAGcAZQBTAGUAbgB0AA=="), MessageSent, remoteEP, message);
        }

        /// <summary>
        /// Dispose the engine.
        /// </summary>
        public void Dispose()
        {
            this.boolDisposed = true;

            // trigger socket dispose
            this.channel.Close();

            if (EngineDisposed != null)
                EngineDisposed(this);
        }

        /// <summary>
        /// Async method of dispose the engine.
        /// </summary>
        public void DisposeAsyn()
        {
            CbDelegate cb = new CbDelegate(Dispose);
            System.Threading.Thread disposer = new System.Threading.Thread(new System.Threading.ThreadStart(cb));
            disposer.IsBackground = true;
            disposer.Start();
        }
    }
}
namespace Connections
{
    using UdpEngines;

    internal interface IConnectionCounter
    {
        /// <summary>
        /// Retrieved the total connection count.
        /// </summary>
        /// <returns>
        /// Remark: not return the port count.
        /// </returns>
        int GetConnectionCount();
    }
}
namespace Logging
{
    internal interface ILogger
    {
        void LogWithTime(string msg);
        void Log(string exInfo, string exSourceInfo, string exOfInfo, Diagnostics.LogCategory exType);

        // the exOfInfo is the dynamic information
        void Log(Exception ex, string exOfInfo, Diagnostics.LogCategory exType);

        // the exOfInfo is the static information
        void LogSimple(Exception ex, string exOfInfo, Diagnostics.LogCategory exType);
        bool Enabled { set; }

    }
}
namespace Transport
{
    using UdpEngines;

    internal interface TransportBase
    {
        event CbDelegate<IPEndPoint, byte[]> DataReceived;
        void Send(byte[] message, IPEndPoint remoteEP);
        void Post(byte[] message, IPEndPoint remoteEP);
        void Close();
    }
}
namespace Sockets
{
    internal enum SocketMode
    {
        Blocking = 0,

        NonBlocking = 1
    }
}
namespace Diagnostics
{
    internal enum LogCategory
    {
        Info = 0,
        Warning = 1,
        Error = 2,
        Fatal = 3,
        Standard = 4
    }
}
namespace StriveEngine
{
    public enum ActionTypeOnChannelIsBusy
    {
        /// <summary>
        /// Continue to send message in the thread of app, wait until channel
        /// is avalible.
        /// </summary>
        Continue,

        /// <summary>
        /// Discard message when channel is busy.
        /// </summary>
        Discard
    }

    public enum VersionType
    {
        Free,
        Professional,
        Extended,
        Enterprise
    }
}
namespace StriveEngine.Core
{
    /// <summary>
    /// Message reading format for tcp message processing.
    /// </summary>
    public enum ContractFormatStyle
    {
        /// <summary>
        /// Message data is sent/post with following formats: head + body.
        /// </summary>
        Stream,
        /// <summary>
        /// Message data is sent/post with following formats: body + token.
        /// </summary>
        Text
    }

    /// <summary>
    /// Interface method collections of all engine types.
    /// </summary>
    public interface INetworkEngine : IDisposable
    {
        /// <summary>
        /// Read only. Get the networking protocol type, such as tcp, udp ect.
        /// </summary>
        ProtocolType ProtocolType { get; }

        /// <summary>
        /// Read only. Retrieve when the engine is created.
        /// </summary>
        DateTime CreateTime { get; }

        /// <summary>
        /// Local port.
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Local ip address.
        /// </summary>
        string IPAddress { get; set; }

        /// <summary>
        /// Write log message when exception happened.
        /// </summary>
        string LogFilePath { set; }

        /// <summary>
        /// Set size of send buffer of socket, unit is K bytes. The default value
        /// is 8192 K bytes.
        /// </summary>
        int SocketSendBuffSize { get; set; }

        /// <summary>
        /// Set size of receive buffer of socket, unit is K bytes. The default value
        /// is 8192 K bytes.
        /// </summary>
        int SocketReceiveBuffSize { get; set; }

        /// <summary>
        /// Message size limit. If the size of the incoming message exceed this limit,
        /// network layer will refused it. And sending a large size message over
        /// this limit will lead to a exception.
        /// </summary>
        int MaxMessageSize { get; set; }

        /// <summary>
        /// Whether this engine has been disposed.
        /// </summary>
        bool Disposed { get; }

        /// <summary>
        /// Initialize the engine.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Dispose engine in async way.
        /// </summary>
        void DisposeAsyn();

        /// <summary>
        /// Triggered when engine disposed.
        /// </summary>
        event CbDelegate<INetworkEngine> EngineDisposed;

        /// <summary>
        /// The event that clients received message from server.
        /// </summary>
        event CbDelegate<IPEndPoint, byte[]> MessageReceived;

        /// <summary>
        /// When local end point successfully sent a packet to the network.
        /// </summary>
        event CbDelegate<IPEndPoint, byte[]> MessageSent;
    }

    /// <summary>
    /// Represent the client engine's operation details.
    /// </summary>
    public interface IPassiveEngine : IDisposable, INetworkEngine
    {
        /// <summary>
        /// Read and write. This property see to it what is the destination remote server's
        /// ip. For p2p, this is the listen server's ip/port, p2p engine will automatic detect
        /// which port it open on client and which port it connected to remote server peer.
        /// </summary>
        AgileIPE ServerIPEndPoint { get; set; }

        /// <summary>
        /// Detect whether the channel is busy when send message and post message.
        /// </summary>
        bool ChannelIsBusy { get; }

        /// <summary>
        /// Sync-Method. Send message to remote end-point, then blocked in queue
        /// until message packed had sent successfully.
        /// </summary>
        /// <param name="action">
        /// Decide what is action should to do if channel is busy untill timeout.
        /// </param>        
        void SendMessageToServer(byte[] msg, ActionTypeOnChannelIsBusy action);

        /// <summary>
        /// Sync-Method. Send message to remote end-point, then blocked in queue
        /// until message packed had sent successfully. This method will use Discard
        /// behavior to handle busy channel.
        /// </summary>
        void SendMessageToServer(byte[] msg);

        /// <summary>
        /// Async-method. Add message to client engine's sending queue then return.
        /// </summary>
        /// <param name="action">
        /// Decide what is action should to do if channel is busy untill timeout.
        /// </param>        
        void PostMessageToServer(byte[] msg, ActionTypeOnChannelIsBusy action);

        /// <summary>
        /// Async-method. Send message to remote end-point, return directly.
        /// This method will use Discard behavior to handle busy channel.
        /// </summary>
        void PostMessageToServer(byte[] msg);
    }

    /// <summary>
    /// Represent the server engine's operation details.
    /// </summary>
    public interface IServerEngine : IDisposable, INetworkEngine
    {        
        /// <summary>
        /// Detect whether the send channel of client is busy.
        /// </summary>
        bool ChannelIsBusy(IPEndPoint client);

        /// <summary>
        /// Sync method. After sent completed then return.
        /// </summary>
        void SendMessageToClient(IPEndPoint client, byte[] msg);

        /// <summary>
        /// Sync method. After sent completed then return.
        /// </summary>
        /// <param name="action">
        /// Decide what is action should to do if channel is busy untill timeout.
        /// </param>        
        void SendMessageToClient(IPEndPoint client, byte[] msg, ActionTypeOnChannelIsBusy action);

        /// <summary>
        /// Async method. After post message to queue completed then return.
        /// </summary>
        void PostMessageToClient(IPEndPoint client, byte[] msg);

        /// <summary>
        /// Async method. After post message to queue completed then return.
        /// </summary>
        /// <param name="action">
        /// Decide what is action should to do if channel is busy untill timeout.
        /// </param>        
        void PostMessageToClient(IPEndPoint client, byte[] msg, ActionTypeOnChannelIsBusy action);
    }

    /// <summary>
    /// Helper of the stream contract (head + body).
    /// </summary>
    public interface IStreamContractHelper
    {
        /// <summary>
        /// Parse excuted body length from head data.
        /// </summary>
        int ParseMessageBodyLength(byte[] head);

        /// <summary>
        /// Length of the message head.
        /// </summary>
        int MessageHeaderLength { get; }
    }

    /// <summary>
    /// Helper of the text contract (body + token).
    /// </summary>
    public interface ITextContractHelper
    {
        /// <summary>
        /// Message srperator character sequence.
        /// </summary>
        byte[] EndToken { get; }
    }

    /// <summary>
    /// We only support TCP and UDP network access now, all engines are inherits from
    /// INetworkEngine.
    /// </summary>
    public enum ProtocolType
    {
        /// <summary>
        /// TCP
        /// </summary>
        TCP,

        /// <summary>
        /// UDP
        /// </summary>
        UDP
    }
}
namespace StriveEngine.Tcp.Server
{
    using System;
    using System.Collections.Generic;
    using StriveEngine.Core;

    /// <summary>
    /// This interface has some very important method to handle about connected client collection.
    /// When connection had been established this engine will hold a reference about both server-side
    /// and client-side connected-mark object, in this mode all functions are used to manage this collection.
    /// For a real project, there some functions have very practical significance to real project development.
    /// for examples: close a client or close all clients.
    /// </summary>
    public interface ITcpServerEngine : IDisposable, INetworkEngine, IServerEngine
    {
        /// <summary>
        /// Read only. Tell the client send message to server with which contract.
        /// </summary>
        StriveEngine.Core.ContractFormatStyle ContractFormatStyle { get; }

        /// <summary>
        /// Retrieves the connection count.
        /// </summary>
        int ClientCount { get; }

        /// <summary>
        /// Retrieves the setted maximum count of client number.
        /// </summary>
        int MaxClientCount { get; }

        /// <summary>
        /// the timeout in milliseconds when send data to client socket, if exceeded the
        /// timeout then trigger client's disconnect event
        /// </summary>
        int WriteTimeoutInMSecs { get; set; }

        /// <summary>
        /// The asynchronous method to send message in the background thread. This mode is not suitable in 
        /// the situation of message order is necessary, this is because there are several thread all sending 
        /// message to client at the same time, the sequence of message cannot be arranged. About the sending
        /// message need following certain sequence you should write your code in another way that packet the 
        /// two messages to be one message.
        /// </summary>
        bool AsynMessageQueueEnabled { get; set; }

        /// <summary>
        /// Set the max cache size of send channel and receive channel.
        /// Unit is M.
        /// </summary>
        int MaxChannelCacheSize { get; set; }

        /// <summary>
        /// Detect whether the listerner has been opened.
        /// </summary>
        bool IsListening { get; }

        /// <summary>
        /// Shutdown connection.
        /// </summary>
        /// <param name="client">
        /// End-point object of client.
        /// </param>
        void CloseClient(IPEndPoint client);

        /// <summary>
        /// Shutdown all connections.
        /// </summary>
        void CloseAllClient();

        /// <summary>
        /// Disable/enable the listerner to accept incoming new client connection
        /// and new message from exist client.
        /// </summary>
        void ChangeListenerState(bool enabled);

        /// <summary>
        /// Retrieves the list of connected client IPackEndpoint, usually with ip/port pair
        /// specified.
        /// </summary>
        List<IPEndPoint> GetClientList();

        /// <summary>
        /// Tell you whether the specified client is online.
        /// </summary>
        bool IsClientOnline(IPEndPoint client);

        /// <summary>
        /// Triggered when a client detect it had been disconnected. For this kind of 
        /// engine you can use this event to receive the signal of disconnection.
        /// </summary>
        event CbDelegate<IPEndPoint> ClientDisconnected;

        /// <summary>
        /// When a client had been accepted then trigger this event.
        /// </summary>
        event CbDelegate<IPEndPoint> ClientConnected;

        /// <summary>
        /// Client number changed event.
        /// </summary>
        event CbDelegate<int> ClientCountChanged;

        /// <summary>
        /// Listement listen status changed, opened or closed.
        /// </summary>
        event CbDelegate<bool> ListenerStateChanged;
    }
}
namespace StriveEngine.Udp
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using StriveEngine.Core;

    /// <summary>
    /// This interface represent a basic udp client engine. This engine
    /// has two usage ways, one is send or post message to a remote end-point,
    /// such as server engine of udp; another is broadcast message in local
    /// network, all connected client can accept the message.
    /// </summary>
    public interface IUdpEngine : IDisposable, INetworkEngine
    {
        /// <summary>
        /// Syn method of sending message to remote end-point, after sent completed
        /// then return. you can send broadcast packets with this method, just assign
        /// remote point with address IPAddress.Broadcast.
        /// </summary>
        void SendMessage(IPEndPoint address, byte[] message);

        /// <summary>
        /// Async method of post message to remote end-point, after post completed
        /// then return. you can post broadcast packets with this method, just assign
        /// remote point with address IPAddress.Broadcast.
        /// </summary>
        void PostMessage(IPEndPoint address, byte[] message);
    }
}
namespace Checks
{
    internal interface IAliveChecker
    {
        bool IsAlive();
    }
}
namespace Sessions
{
    internal interface ClientChannel
    {
        System.DateTime CreateTime { get; }
        bool NetStreamDisposed { get; set; }

        /// <summary>
        /// Detect whether the channel is busy. If the upper application's speed of
        /// receiving message is faster than the speed of send engine, therefore
        /// we should detect whether the channel is busy before we send the message.
        /// </summary>
        bool ChannelIsBusy { get; }

        /// <summary>
        /// Retrieve client's network stream wrapper object.
        /// </summary>
        System.Net.Sockets.NetworkStream NetStream { get; }

        /// <summary>
        /// Remote end-point in global internet network.
        /// </summary>
        System.Net.IPEndPoint UserAddress { get; }

        /// <summary>
        /// Read only object. You should only read property ProcessType of this object
        /// to set processtype.
        /// </summary>
        Execution.ByteOrderedExecutor AsynMessageExecutor { get; }
    }
}
namespace Services
{
    internal interface IServiceRunner
    {
        void Start();
        void Stop();

        /// <summary>
        /// Detect whether the monitor thread is running.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Second, default is 3 seconds. If you need a more precise value you can set
        /// fewer, otherwise you can set a larger value.
        /// </summary>
        int DetectSpanInSecs { get; set; }

        /// <summary>
        /// Triggered when monitor stopped.
        /// </summary>
        event CbDelegate<Exception> EngineStopped;
    }
}
