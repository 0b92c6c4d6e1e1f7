/*
 * Holds the shared client-side engine state and the sending logic. Initialize connects to
 * ServerIPEndPoint using the buffer sizes and local address set beforehand, reads back the real
 * local port and ip, then calls the subclass's StartReceive. The subclass reads the stream and
 * passes each whole message to HandleMessage, which raises MessageReceived with the server end
 * point. Sends first claim the single write slot guarded by writeLock, so at most one write is in
 * flight. A failed write, or a disconnect reported by the subclass, can end the engine through
 * Dispose.
 */
namespace PassiveEngines
{
    using Events;
    using Logging;
    using StriveEngine;
    using StriveEngine.Core;
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// The tcp client engine that the text and stream contract clients share: it connects through
    /// TcpClientConnector and sends to the server; the contract clients read the messages.
    /// </summary>
    internal abstract class PassiveEngineBase : IPassiveEngine
    {
        /// <summary>
        /// Opened by Initialize; the subclass reads from it and the send methods write to it.
        /// </summary>
        protected NetworkStream networkStream;
        protected IPEndPoint ipEndPoint;
        /// <summary>
        /// A no-op logger until LogFilePath is set.
        /// </summary>
        protected ILogger logger = new NullLogger();

        private Connectivity.TcpClientConnector connector;
        private EventPublisher eventPublisher;
        private AgileIPE serverIPEndPoint;
        private DateTime createTime = DateTime.Now;
        private int port = 0;
        private string ipAddress;
        private int socketSendBuffSize = 8192;
        private int socketReceiveBuffSize = 8192;
        private int maxMessageSize = 1024;
        /// <summary>
        /// Volatile because the waiting loop in AcquireChannel reads it without the lock.
        /// </summary>
        private volatile bool disposed = false;
        /// <summary>
        /// True while one write is in flight; read and changed only under writeLock, except by the
        /// unlocked ChannelIsBusy getter.
        /// </summary>
        private bool writing = false;
        private object writeLock = new object();

        protected PassiveEngineBase()
        {
            // The publisher starts with the initial logger; LogFilePath later swaps it in through
            // SetLogger so failing handlers are logged to the new target.
            this.eventPublisher = new EventPublisher(this.logger, this.GetType().FullName);
        }

        #region Events
        public event CbDelegate<INetworkEngine> EngineDisposed;
        public event CbDelegate<IPEndPoint, byte[]> MessageReceived;
        public event CbDelegate<IPEndPoint, byte[]> MessageSent;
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

        public AgileIPE ServerIPEndPoint
        {
            get { return this.serverIPEndPoint; }
            set { this.serverIPEndPoint = value; }
        }

        /// <summary>
        /// The local port, 0 for any; read back after Initialize.
        /// </summary>
        public int Port
        {
            get { return this.port; }
            set { this.port = value; }
        }

        /// <summary>
        /// The local ip address, null for any; read back after Initialize.
        /// </summary>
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

        public bool ChannelIsBusy
        {
            get { return this.writing; }
        }
        #endregion

        /// <summary>
        /// Starts reading the messages of the server.
        /// </summary>
        protected abstract void StartReceive();

        public void Initialize()
        {
            // ServerIPEndPoint must be set before this call. Buffer sizes are applied before
            // Connect so they hold for the new socket.
            this.connector = new Connectivity.TcpClientConnector(this.serverIPEndPoint.IPAddress, this.serverIPEndPoint.Port, this.port, this.ipAddress);
            this.connector.SetSendBufferSize(this.socketSendBuffSize);
            this.connector.SetReceiveBufferSize(this.socketReceiveBuffSize);
            this.networkStream = this.connector.Connect();
            // Replaces a requested 0 port or null ip with the values the socket actually got.
            this.port = this.connector.GetLocalPort();
            this.ipAddress = this.connector.GetLocalIp();
            this.ipEndPoint = this.serverIPEndPoint.IPEndPoint;
            // Called last, so the first received message already reports the server end point.
            this.StartReceive();
        }

        protected void HandleMessage(byte[] message)
        {
            this.eventPublisher.Raise<IPEndPoint, byte[]>(nameof(MessageReceived), this.MessageReceived, this.ipEndPoint, message);
        }

        /// <summary>
        /// The connection is gone: it is closed once, and with disposeEngine the engine ends.
        /// </summary>
        protected void HandleDisconnect(NetworkStream stream, bool disposeEngine)
        {
            // Only the stream is closed when disposeEngine is false; the engine and its events
            // stay alive.
            stream.Close();
            if (disposeEngine)
                this.Dispose();
        }

        #region Sending
        public void SendMessageToServer(byte[] msg)
        {
            // This overload drops the message when a write is already in flight.
            this.SendMessageToServer(msg, ActionTypeOnChannelIsBusy.Discard);
        }

        /// <summary>
        /// Writes at once; ChannelIsBusy is true until the write ends.
        /// </summary>
        public void SendMessageToServer(byte[] msg, ActionTypeOnChannelIsBusy action)
        {
            // Null or empty messages, a disposed engine, or a busy channel under Discard all
            // return here without writing or raising MessageSent.
            if (!this.AcquireChannel(msg, action))
                return;

            try
            {
                this.networkStream.Write(msg, 0, msg.Length);
            }
            catch (Exception ex)
            {
                // A broken or closed stream disposes the whole engine. The exception is rethrown
                // either way, and the finally releases the slot first.
                if (ex is IOException || ex is ObjectDisposedException)
                    this.HandleDisconnect(this.networkStream, true);
                throw;
            }
            finally
            {
                this.ReleaseChannel();
            }
            // Raised only after a write that completed without an exception.
            this.eventPublisher.Raise<IPEndPoint, byte[]>(nameof(MessageSent), this.MessageSent, this.ipEndPoint, msg);
        }

        public void PostMessageToServer(byte[] msg)
        {
            this.PostMessageToServer(msg, ActionTypeOnChannelIsBusy.Discard);
        }

        /// <summary>
        /// Starts the write and returns; ChannelIsBusy is true until the write ends.
        /// </summary>
        public void PostMessageToServer(byte[] msg, ActionTypeOnChannelIsBusy action)
        {
            if (!this.AcquireChannel(msg, action))
                return;

            try
            {
                // The slot stays claimed until this callback runs. It is released before
                // MessageSent is raised, so a handler can send again at once.
                this.networkStream.BeginWrite(msg, 0, msg.Length, delegate (IAsyncResult ar)
                {
                    try
                    {
                        this.networkStream.EndWrite(ar);
                        this.ReleaseChannel();
                        this.eventPublisher.Raise<IPEndPoint, byte[]>(nameof(MessageSent), this.MessageSent, this.ipEndPoint, msg);
                    }
                    catch (Exception ex)
                    {
                        // No caller is waiting for this write, so any failure is logged as a
                        // warning instead of thrown, after the engine is disposed.
                        this.ReleaseChannel();
                        this.HandleDisconnect(this.networkStream, true);
                        this.logger.Log(ex, this.GetType().FullName + ".PostMessageToServer", Diagnostics.LogCategory.Warning);
                    }
                }, null);
            }
            catch (Exception)
            {
                // BeginWrite itself failed: release the slot, end the engine and let the caller
                // see the exception.
                this.ReleaseChannel();
                this.HandleDisconnect(this.networkStream, true);
                throw;
            }
        }

        /// <summary>
        /// Marks a write in flight once the channel is free: Continue waits for a busy channel,
        /// Discard gives false. A message over MaxMessageSize throws.
        /// </summary>
        private bool AcquireChannel(byte[] msg, ActionTypeOnChannelIsBusy action)
        {
            if (msg == null || msg.Length == 0 || this.disposed)
                return false;

            // Checked before waiting. With the default 1024, a 1024-byte message passes and a
            // 1025-byte one throws.
            if (msg.Length > this.maxMessageSize)
                throw new Exception(TextHelper.DecodeBase64Text("UwBpAHoAZQAgAG8AZgAgAG0AZQBzAHMAYQBnAGUAIAB0AG8AIABiAGUAIABzAGUAbgB0ACAAbwB2AGUAcgBmAGwAbwB3ACEA"));

            // Polls every millisecond while the channel is busy. Dispose ends the wait, and the
            // method then returns false.
            while (!this.disposed)
            {
                // Test and set happen under one lock, so two senders can never both claim the
                // slot.
                lock (this.writeLock)
                {
                    if (!this.writing)
                    {
                        this.writing = true;
                        return true;
                    }
                }
                if (action == ActionTypeOnChannelIsBusy.Discard)
                    return false;
                Thread.Sleep(1);
            }
            return false;
        }

        private void ReleaseChannel()
        {
            lock (this.writeLock)
            {
                this.writing = false;
            }
        }
        #endregion

        /// <summary>
        /// Closes the connection and raises EngineDisposed; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            // Setting the flag under writeLock lets only the first caller go on to close and raise
            // the event.
            lock (this.writeLock)
            {
                if (this.disposed)
                    return;
                this.disposed = true;
            }
            if (this.networkStream != null)
                this.networkStream.Close();
            if (this.connector != null)
                this.connector.Dispose();
            // Subscribers are told after the stream and connector are closed.
            this.eventPublisher.Raise<INetworkEngine>(nameof(EngineDisposed), this.EngineDisposed, this);
        }

        public void DisposeAsyn()
        {
            // Returns at once; the close and the EngineDisposed event happen on a background
            // thread.
            Thread disposer = new Thread(new ThreadStart(this.Dispose));
            disposer.IsBackground = true;
            disposer.Start();
        }
    }
}
