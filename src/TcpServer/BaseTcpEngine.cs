/*
 * Holds the shared server-side state, client bookkeeping and sending logic. Initialize starts the
 * listener; each accepted connection becomes a session built by the subclass's CreateContextKey,
 * is registered in the ClientRegistry, announced by ClientConnected, and handed to
 * ReceiveFirstMessage. The subclass reads messages and passes them through MessageHandler, which
 * raises MessageReceived with the client's address. Sends look up the session by address and claim
 * it through AcquireChannel, which waits or gives up while the session is busy. DisconnectClient
 * ends a session at most once, and Dispose stops the listener before closing every client.
 */
namespace TcpServer
{
    using App.Transport.Sessions;
    using ConnectionRegistry;
    using Diagnostics;
    using Events;
    using Logging;
    using Sessions;
    using StriveEngine;
    using StriveEngine.Core;
    using StriveEngine.Tcp.Server;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// The tcp server engine that the text and stream contract servers share: it listens through
    /// TcpPassiveServer, keeps the clients in a ClientRegistry and sends to them; the contract
    /// servers read the messages.
    /// </summary>
    internal abstract class BaseTcpEngine : ITcpServerEngine, Connections.IConnectionCounter
    {
        /// <summary>
        /// A no-op logger until LogFilePath is set.
        /// </summary>
        protected ILogger logger = new NullLogger();
        /// <summary>
        /// Volatile and protected because subclass read paths and the send loops check it without a
        /// lock.
        /// </summary>
        protected volatile bool disposed = false;

        private TcpPassiveServer listener;
        private ClientRegistry clients = new ClientRegistry();
        private EventPublisher eventPublisher;
        private DateTime createTime = DateTime.Now;
        private int port = 8000;
        private string ipAddress;
        private int socketSendBuffSize = 8192;
        private int socketReceiveBuffSize = 8192;
        private int maxMessageSize = 1024;
        /// <summary>
        /// Applied to each stream when its connection is accepted, so a later change affects only
        /// clients that connect afterwards.
        /// </summary>
        private int writeTimeoutInMSecs = Timeout.Infinite;
        private bool asynMessageQueueEnabled = false;
        private int maxChannelCacheSize;

        protected BaseTcpEngine()
        {
            // The publisher starts with the initial logger; LogFilePath swaps it later through
            // SetLogger.
            this.eventPublisher = new EventPublisher(this.logger, this.GetType().FullName);
            // Every count change in the registry is forwarded to subscribers as
            // ClientCountChanged.
            this.clients.CountChanged += delegate (int count)
            {
                this.eventPublisher.Raise<int>(nameof(ClientCountChanged), this.ClientCountChanged, count);
            };
        }

        #region Events
        public event CbDelegate<INetworkEngine> EngineDisposed;
        public event CbDelegate<IPEndPoint, byte[]> MessageReceived;
        public event CbDelegate<IPEndPoint, byte[]> MessageSent;
        public event CbDelegate<IPEndPoint> ClientDisconnected;
        public event CbDelegate<IPEndPoint> ClientConnected;
        public event CbDelegate<int> ClientCountChanged;
        public event CbDelegate<bool> ListenerStateChanged;
        #endregion

        #region Properties
        public abstract ContractFormatStyle ContractFormatStyle { get; }

        public StriveEngine.Core.ProtocolType ProtocolType
        {
            get { return StriveEngine.Core.ProtocolType.TCP; }
        }

        public DateTime CreateTime
        {
            get { return this.createTime; }
        }

        public int Port
        {
            get { return this.port; }
            set { this.port = value; }
        }

        public string IPAddress
        {
            get { return this.ipAddress; }
            set { this.ipAddress = value; }
        }

        public string LogFilePath
        {
            set
            {
                if (value != null)
                    this.logger = new FileLogger(value);
                else
                    this.logger = new NullLogger();
                this.eventPublisher.SetLogger(this.logger);
            }
        }

        public int SocketSendBuffSize
        {
            get { return this.socketSendBuffSize; }
            set { this.socketSendBuffSize = value; }
        }

        public int SocketReceiveBuffSize
        {
            get { return this.socketReceiveBuffSize; }
            set { this.socketReceiveBuffSize = value; }
        }

        public int MaxMessageSize
        {
            get { return this.maxMessageSize; }
            set { this.maxMessageSize = value; }
        }

        public bool Disposed
        {
            get { return this.disposed; }
        }

        public int ClientCount
        {
            get { return this.clients.GetClientCount(); }
        }

        public int MaxClientCount
        {
            get { return Licensing.ServerLimits.currentLimit; }
        }

        public int WriteTimeoutInMSecs
        {
            get { return this.writeTimeoutInMSecs; }
            set { this.writeTimeoutInMSecs = value; }
        }

        public bool AsynMessageQueueEnabled
        {
            get { return this.asynMessageQueueEnabled; }
            set { this.asynMessageQueueEnabled = value; }
        }

        public int MaxChannelCacheSize
        {
            get { return this.maxChannelCacheSize; }
            set { this.maxChannelCacheSize = value; }
        }

        public bool IsListening
        {
            // False before Initialize, since there is no listener yet.
            get { return this.listener != null && this.listener.GetIsListening(); }
        }

        /// <summary>
        /// Handed to the sessions: their ordered executors call it with each message.
        /// </summary>
        protected CbDelegate<ClientChannel, byte[]> MessageHandler
        {
            // Each read of this property gives a new delegate bound to RaiseMessageReceived.
            get { return this.RaiseMessageReceived; }
        }
        #endregion

        #region Contract
        /// <summary>
        /// Creates the session of a new connection.
        /// </summary>
        internal abstract ClientChannel CreateContextKey(NetworkStream stream, IPEndPoint address);

        /// <summary>
        /// Starts reading the first message of a new session.
        /// </summary>
        internal abstract void ReceiveFirstMessage(ClientChannel channel);

        /// <summary>
        /// The callback of each read.
        /// </summary>
        protected abstract void ServeOverLap(IAsyncResult ar);
        #endregion

        public void Initialize()
        {
            // Port, IPAddress and the buffer sizes must be set before this call; they are read
            // only here.
            this.listener = new TcpPassiveServer(this.port, false, this.ipAddress);
            this.listener.SetSendBufferSize(this.socketSendBuffSize);
            this.listener.SetReceiveBufferSize(this.socketReceiveBuffSize);
            // Lets the listener ask this engine for its client count through the explicit
            // GetConnectionCount below.
            this.listener.SetConnectionCounter(this);
            // Subscribed before Start, so the first accepted connection is not missed.
            this.listener.ConnectionAccepted += new CbDelegate<NetworkStream, EndPoint>(this.OnConnectionAccepted);
            this.listener.Start();
        }

        /// <summary>
        /// Counts the sessions in the registry.
        /// </summary>
        int Connections.IConnectionCounter.GetConnectionCount()
        {
            return this.ClientCount;
        }

        private void OnConnectionAccepted(NetworkStream stream, EndPoint address)
        {
            // Set before the session is built, so every write on this stream uses the timeout.
            stream.WriteTimeout = this.writeTimeoutInMSecs;
            ClientChannel channel = this.CreateContextKey(stream, (IPEndPoint)address);
            // Registered before ClientConnected is raised, so a handler can already send to the
            // new client. The first read starts only after that.
            this.clients.AddClient(channel);
            this.eventPublisher.Raise<IPEndPoint>(nameof(ClientConnected), this.ClientConnected, channel.UserAddress);
            this.ReceiveFirstMessage(channel);
        }

        /// <summary>
        /// Closes the session once, unregisters it and raises ClientDisconnected.
        /// </summary>
        protected void DisconnectClient(ClientChannel channel)
        {
            // Locks the same session object as AcquireChannel. A read failure, a send failure and
            // CloseClient can race here; the flag lets only the first one close, unregister and
            // raise the event.
            lock (channel)
            {
                if (channel.NetStreamDisposed)
                    return;
                channel.NetStreamDisposed = true;
            }
            channel.NetStream.Close();
            this.clients.RemoveClient(channel.UserAddress);
            this.eventPublisher.Raise<IPEndPoint>(nameof(ClientDisconnected), this.ClientDisconnected, channel.UserAddress);
        }

        protected void RaiseMessageReceived(ClientChannel channel, byte[] message)
        {
            this.eventPublisher.Raise<IPEndPoint, byte[]>(nameof(MessageReceived), this.MessageReceived, channel.UserAddress, message);
        }

        #region Clients
        public void CloseClient(IPEndPoint client)
        {
            // An address with no session is ignored.
            ClientChannel channel = this.clients.GetClient(client);
            if (channel != null)
                this.DisconnectClient(channel);
        }

        /// <summary>
        /// Closes every client stream; each pending read then ends its session.
        /// </summary>
        public void CloseAllClient()
        {
            this.clients.DisconnectAll();
        }

        public List<IPEndPoint> GetClientList()
        {
            return this.clients.GetClientAddresses();
        }

        public bool IsClientOnline(IPEndPoint client)
        {
            return this.clients.HasClient(client);
        }

        public void ChangeListenerState(bool enabled)
        {
            // Does nothing before Initialize or when the listener is already in the asked state,
            // so the event fires only on a real change.
            if (this.listener == null || enabled == this.IsListening)
                return;

            if (enabled)
                this.listener.Start();
            else
                this.listener.Stop();
            this.eventPublisher.Raise<bool>(nameof(ListenerStateChanged), this.ListenerStateChanged, enabled);
        }
        #endregion

        #region Sending
        public bool ChannelIsBusy(IPEndPoint client)
        {
            ClientChannel channel = this.clients.GetClient(client);
            // An unknown client counts as not busy.
            return channel != null && channel.ChannelIsBusy;
        }

        public void SendMessageToClient(IPEndPoint client, byte[] msg)
        {
            // Unlike the client engine's one-argument send, this overload waits while the session
            // is busy.
            this.SendMessageToClient(client, msg, ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// Writes at once; the session's busy counter marks the write in flight.
        /// </summary>
        public void SendMessageToClient(IPEndPoint client, byte[] msg, ActionTypeOnChannelIsBusy action)
        {
            // false asks AcquireChannel to mark the write on the busy counter, which the finally
            // below undoes.
            ClientSession session = this.AcquireChannel(client, msg, action, false);
            if (session == null)
                return;

            try
            {
                session.NetStream.Write(msg, 0, msg.Length);
            }
            catch (Exception ex)
            {
                // A broken or closed stream ends this client's session. The exception is still
                // rethrown, and the finally undoes the mark first.
                if (ex is IOException || ex is ObjectDisposedException)
                    this.DisconnectClient(session);
                throw;
            }
            finally
            {
                session.DecrementBusy();
            }
            // Raised only after a write that completed without an exception.
            this.eventPublisher.Raise<IPEndPoint, byte[]>(nameof(MessageSent), this.MessageSent, client, msg);
        }

        public void PostMessageToClient(IPEndPoint client, byte[] msg)
        {
            this.PostMessageToClient(client, msg, ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// Starts the write and returns; the session's operation counter marks it until it ends.
        /// </summary>
        public void PostMessageToClient(IPEndPoint client, byte[] msg, ActionTypeOnChannelIsBusy action)
        {
            // true asks AcquireChannel to mark the write on the operation counter, which the write
            // callback undoes.
            ClientSession session = this.AcquireChannel(client, msg, action, true);
            if (session == null)
                return;

            try
            {
                session.NetStream.BeginWrite(msg, 0, msg.Length, delegate (IAsyncResult ar)
                {
                    try
                    {
                        // Completes the write. The mark is undone before MessageSent is raised.
                        session.NetStream.EndWrite(ar);
                        session.DecrementOperations();
                        this.eventPublisher.Raise<IPEndPoint, byte[]>(nameof(MessageSent), this.MessageSent, client, msg);
                    }
                    catch (Exception ex)
                    {
                        // No caller is waiting, so the failure ends the session and is logged as a
                        // warning instead of thrown.
                        session.DecrementOperations();
                        this.DisconnectClient(session);
                        this.logger.Log(ex, this.GetType().FullName + ".PostMessageToClient", LogCategory.Warning);
                    }
                }, null);
            }
            catch (Exception)
            {
                // BeginWrite itself failed: undo the mark, end the session and rethrow to the
                // caller.
                session.DecrementOperations();
                this.DisconnectClient(session);
                throw;
            }
        }

        /// <summary>
        /// Finds the client's session and marks a write on it once it is free: Continue waits for a
        /// busy channel, Discard gives null. An unknown client gives null; a message over
        /// MaxMessageSize throws.
        /// </summary>
        private ClientSession AcquireChannel(IPEndPoint client, byte[] msg, ActionTypeOnChannelIsBusy action, bool asynchronous)
        {
            if (msg == null || msg.Length == 0 || this.disposed)
                return null;

            // Checked before looking up the client. With the default 1024, a 1025-byte message
            // throws even when the client is unknown.
            if (msg.Length > this.maxMessageSize)
                throw new Exception(TextHelper.DecodeBase64Text("UwBpAHoAZQAgAG8AZgAgAG0AZQBzAHMAYQBnAGUAIAB0AG8AIABiAGUAIABzAGUAbgB0ACAAbwB2AGUAcgBmAGwAbwB3ACEA"));

            // The cast requires CreateContextKey to create ClientSession instances; any other
            // ClientChannel fails here.
            ClientSession session = (ClientSession)this.clients.GetClient(client);
            // The session is looked up once. If it is disconnected during the wait, the loop ends
            // and the method returns null.
            while (session != null && !session.NetStreamDisposed)
            {
                // Same lock as DisconnectClient, so the busy check and the mark cannot interleave
                // with another sender's.
                lock (session)
                {
                    if (!session.ChannelIsBusy)
                    {
                        if (asynchronous)
                            session.IncrementOperations();
                        else
                            session.IncrementBusy();
                        return session;
                    }
                }
                if (action == ActionTypeOnChannelIsBusy.Discard)
                    return null;
                // Polls every millisecond until the session is free, closed or unknown.
                Thread.Sleep(1);
            }
            return null;
        }
        #endregion

        public void Dispose()
        {
            // A second call returns here without raising EngineDisposed again.
            if (this.disposed)
                return;

            this.disposed = true;
            if (this.listener != null)
            {
                // The listener is stopped first so no new clients arrive while the existing ones
                // are being closed.
                this.listener.Stop();
                this.listener.Dispose();
            }
            this.CloseAllClient();
            // Subscribers are told after the listener and every client stream are closed.
            this.eventPublisher.Raise<INetworkEngine>(nameof(EngineDisposed), this.EngineDisposed, this);
        }

        public void DisposeAsyn()
        {
            // Returns at once; the shutdown and its events run on a background thread.
            Thread disposer = new Thread(new ThreadStart(this.Dispose));
            disposer.IsBackground = true;
            disposer.Start();
        }
    }
}
