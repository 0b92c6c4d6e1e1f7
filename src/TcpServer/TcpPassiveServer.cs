/*
 * Accepts TCP connections by polling one or two listeners once per engine cycle, and raises
 * ConnectionAccepted with a NetworkStream and the remote endpoint for each. A passive server
 * accepts without limit. Otherwise, accepting requires updateChecker to be running and the
 * counter's connection count to be below the maximum, and the listeners are stopped while that
 * fails. Start opens the listeners before the cycle begins, and Stop ends the cycle before closing
 * them. Send and receive buffer sizes are applied to each accepted socket.
 */
namespace TcpServer
{
    using Events;
    using StriveEngine;
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using UpdateService;
    
    internal sealed class TcpPassiveServer : Cycling.CycleEngineBase, IDisposable
    {
        public TcpPassiveServer(int port, bool passiveServer) : this(port, passiveServer, null)
        {
        }
        
        public TcpPassiveServer(int port, bool passiveServer, string ip)
        {
            // Defaults are set first; the passive flag, connection limit and listeners are set
            // below from the arguments.
            this.updateChecker = new UpdateChecker();
            this.maxConnectionCount = 10;
            this.isPassiveServer = false;
            this.ipv4Listener = null;
            this.ipv6Listener = null;
            this.eventPublisher = new EventPublisher(new Logging.NullLogger(), TextHelper.DecodeBase64Text("RQBTAEYAcgBhAG0AZQB3AG8AcgBrAC4AQQBnAGkAbABlAFQAYwBwAEwAaQBzAHQAZQBuAGUAcgA="));
            this.isListening = false;
            this.useGenericDispatch = false;
            this.sendBufferSize = 8192;
            this.receiveBufferSize = 8192;
            this.defaultMaxConnections = 10;
            this.pollIntervalMs = 10;
            bool checkEnabled = true;
            string checkAddress = TextHelper.DecodeBase64Text("");
            if (((passiveServer == false) 
                        && (checkEnabled == true)))
            {
                // Only non-passive servers start the checker, whose IsRunning state DoDetect later
                // consults.
                this.updateChecker.BeginChecking(checkAddress);
            }
            // An empty handler keeps the event non-null when it is passed as a delegate to the
            // publisher.
            this.ConnectionAccepted += delegate { };
            this.isPassiveServer = passiveServer;
            // Passive servers get int.MaxValue; others get defaultMaxConnections, which is 10.
            this.maxConnectionCount = (passiveServer ? int.MaxValue : this.defaultMaxConnections);
            // A given IP yields a single listener on that address, of whatever family it parses
            // to. Otherwise IPv4 Any is used, plus IPv6 Any when the OS supports it, on the same
            // port.
            if (ip != null)
                this.ipv4Listener = new TcpListener(IPAddress.Parse(ip), port);
            else
            {
                this.ipv4Listener = new TcpListener(IPAddress.Any, port);
                if (Socket.OSSupportsIPv6)
                    this.ipv6Listener = new TcpListener(IPAddress.IPv6Any, port);
            }
            // Reuse-address is enabled only for passive servers.
            this.ipv4Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, passiveServer);
            if (this.ipv6Listener != null)
                this.ipv6Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, passiveServer);
        }
        
        public event StriveEngine.CbDelegate<NetworkStream, EndPoint> ConnectionAccepted;

        public bool GetIsListening()
        {
            return this.isListening;
        }

        public void SetConnectionCounter(Connections.IConnectionCounter counter)
        {
            this.connectionCounter = counter;
        }
        
        public bool GetUseGenericDispatch()
        {
            return this.useGenericDispatch;
        }

        public void SetUseGenericDispatch(bool value)
        {
            this.useGenericDispatch = value;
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
        
        public override void Start()
        {
            this.ipv4Listener.Start();
            if (this.ipv6Listener != null)
                this.ipv6Listener.Start();
            this.isListening = true;
            // DetectSpanInSecs is set to 0 before base.Start runs the cycle; DoDetect sleeps
            // pollIntervalMs itself when idle.
            this.DetectSpanInSecs = 0;
            base.Start();
        }
        
        public override void Stop()
        {
            base.Stop();
            this.ipv4Listener.Stop();
            if (this.ipv6Listener != null)
                this.ipv6Listener.Stop();
            this.isListening = false;
        }
        
        protected override bool DoDetect()
        {
            Socket socket = null;
            try
            {
                bool canAccept = true;
                // Non-passive mode needs SetConnectionCounter before the first cycle. Once
                // IsRunning is true, a null counter throws and the catch makes the cycle return
                // false.
                if ((this.isPassiveServer == false))
                    canAccept = (((this.updateChecker.IsRunning() == true) 
                                && (this.connectionCounter.GetConnectionCount() < this.maxConnectionCount)));
                // Example: with a limit of 10 and 10 connections counted, the listeners are
                // stopped and the cycle sleeps. They restart on the first cycle that sees 9 or
                // fewer while the checker runs.
                if ((canAccept == false))
                {
                    if (this.isListening == true)
                    {
                        this.ipv4Listener.Stop();
                        if (this.ipv6Listener != null)
                            this.ipv6Listener.Stop();
                        this.isListening = false;
                    }
                    Thread.Sleep(this.pollIntervalMs);
                    return true;
                }
                if (this.isListening == false)
                {
                    this.ipv4Listener.Start();
                    if (this.ipv6Listener != null)
                        this.ipv6Listener.Start();
                    this.isListening = true;
                }
                // Pending polls without blocking, and IPv4 is checked first, so at most one
                // connection is accepted per cycle.
                if (this.ipv4Listener.Pending())
                    socket = this.ipv4Listener.AcceptSocket();
                else if (this.ipv6Listener != null && this.ipv6Listener.Pending())
                    socket = this.ipv6Listener.AcceptSocket();
                else
                {
                    Thread.Sleep(this.pollIntervalMs);
                    return true;
                }
                // Keep-alive on, 20 s before the first probe, 2 s between probes.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 20);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 2);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, this.sendBufferSize);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, this.receiveBufferSize);
                // The stream owns the socket, so closing the stream closes the connection.
                NetworkStream stream = new NetworkStream(socket, true);
                // useGenericDispatch picks the publisher's RaiseAsync path; otherwise Raise runs
                // the handlers through InvokeHandlers.
                if (this.useGenericDispatch == true)
                {
                    this.eventPublisher.RaiseAsync<System.Net.Sockets.NetworkStream, System.Net.EndPoint>(TextHelper.DecodeBase64Text(""), this.ConnectionAccepted, stream, socket.RemoteEndPoint);
                }
                else
                {
                    this.eventPublisher.Raise<System.Net.Sockets.NetworkStream, System.Net.EndPoint>(TextHelper.DecodeBase64Text(""), this.ConnectionAccepted, stream, socket.RemoteEndPoint);
                }
                return true;
            }
            catch (Exception)
            {
                // An accepted socket that was not handed on is closed.
                if (socket != null)
                    socket.Close();
                // Any exception in the cycle, whether from polling, socket options or raising,
                // makes it return false.
                return false;
            }
        }
        
        /// <summary>
        /// Packs three 32-bit ints in platform byte order at offsets 0, 4 and 8 of a 12-byte array;
        /// for example, onOff 1 puts 1 in bytes 0 to 3.
        /// </summary>
        public static byte[] CreateKeepAliveOptions(int onOff, int keepAliveTime, int keepAliveInterval)
        {
            byte[] options = new byte[12];
            BitConverter.GetBytes(onOff).CopyTo(options, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(options, 4);
            BitConverter.GetBytes(keepAliveInterval).CopyTo(options, 8);
            return options;
        }
        
        /// <summary>
        /// Closes the listener sockets directly.
        /// </summary>
        public void Dispose()
        {
            this.ipv4Listener.Server.Close();
            if (this.ipv6Listener != null)
                this.ipv6Listener.Server.Close();
        }
        
        private UpdateChecker updateChecker;

        /// <summary>
        /// This limit is compared with the counter's count; passive servers skip that comparison.
        /// </summary>
        private int maxConnectionCount;

        private bool isPassiveServer;

        private System.Net.Sockets.TcpListener ipv4Listener;

        private System.Net.Sockets.TcpListener ipv6Listener;

        private EventPublisher eventPublisher;

        private bool isListening;

        private Connections.IConnectionCounter connectionCounter;

        private bool useGenericDispatch;

        private int sendBufferSize;

        private int receiveBufferSize;

        private int defaultMaxConnections;

        /// <summary>
        /// Milliseconds that DoDetect sleeps when it cannot accept or nothing is pending.
        /// </summary>
        private int pollIntervalMs;
    }
}
