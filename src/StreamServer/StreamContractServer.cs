/*
 * Serves TCP clients whose messages are a fixed-length header followed by a body whose length the
 * contract helper reads from that header. ReceiveFirstMessage starts a header read, and
 * ServeOverLap completes it through ReadMessage and then starts the next one, so each client has
 * one read in flight at a time. Each complete message is either queued on the connection's
 * executor or raised as MessageReceived on the callback thread. IO and dispose errors disconnect
 * the client.
 */
using System;
using System.IO;
using System.Net.Sockets;
using StriveEngine;
using StriveEngine.Core;

using TcpServer;
using Transport;
using Network;
using Diagnostics;
using Sessions;

namespace StreamServer
{
    internal class StreamContractServer : BaseTcpEngine
    {
        IStreamContractHelper contractHelper;

        public StreamContractServer(int bindPort, IStreamContractHelper helper)
        {
            Port = bindPort;
            contractHelper = helper;
        }

        public override ContractFormatStyle ContractFormatStyle
        {
            get { return ContractFormatStyle.Stream; }
        }

        public void SetContractHelper(IStreamContractHelper helper)
        {
            contractHelper = helper;
        }

        public IStreamContractHelper GetContractHelper()
        {
            return contractHelper;
        }

        internal override ClientChannel CreateContextKey(NetworkStream stream, System.Net.IPEndPoint remoteEP)
        {
            // The helper's header length is passed in; later reads fill GetHeaderBytes with
            // exactly that many bytes.
            return new BufferedConnection(stream, remoteEP, contractHelper.MessageHeaderLength, MessageHandler);
        }

        internal override void ReceiveFirstMessage(ClientChannel channel)
        {
            try
            {
                BufferedConnection connection = (BufferedConnection)channel;
                // This read may return fewer bytes than a full header; ReadMessage reads the rest
                // synchronously.
                channel.NetStream.BeginRead(connection.GetHeaderBytes(), 0, contractHelper.MessageHeaderLength, new AsyncCallback(ServeOverLap), channel);
            }
            catch (Exception ex)
            {
                // In this method only IO and dispose errors disconnect; other errors are logged
                // and the client is left connected.
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    DisconnectClient(channel);
                }
                else
                {
                    logger.Log(ex, TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AUwB0AHIAZQBhAG0AVABjAHAARQBuAGcAaQBuAGUALgBSAGUAYwBlAGkAdgBlAEYAaQByAHMAdABNAGUAcwBzAGEAZwBlAA=="), LogCategory.Warning);
                }
            }
        }

        private byte[] ReadMessage(IAsyncResult ar)
        {
            BufferedConnection connection = (BufferedConnection)ar.AsyncState;
            int headerLength = connection.NetStream.EndRead(ar);
            // Zero bytes from EndRead means the remote side closed the connection.
            if (headerLength == 0)
            {
                DisconnectClient(connection);
                return null;
            }
            int blockSize = contractHelper.MessageHeaderLength;
            // Example: with an 8-byte header and 3 bytes from the first read, ReadExactly fills
            // offsets 3 to 7 with the remaining 5.
            int remainBlockSize = blockSize - headerLength;
            NetworkHelper.ReadExactly(connection.NetStream, connection.GetHeaderBytes(), headerLength, remainBlockSize);
            int bodyLength = contractHelper.ParseMessageBodyLength(connection.GetHeaderBytes());
            // An oversized length disconnects the client before any body buffer is allocated.
            if (bodyLength > MaxMessageSize)
            {
                DisconnectClient(connection);
                return null;
            }
            byte[] messageBuf = null;
            if (bodyLength <= 0)
            {
                // Cloned because the header buffer is reused by the next BeginRead and would be
                // overwritten while the message is still in use.
                messageBuf = (byte[])connection.GetHeaderBytes().Clone();
            }
            else
            {
                // Example: an 8-byte header and a 100-byte body give a 108-byte buffer; the header
                // is copied in and the body is read at offset 8.
                messageBuf = new byte[connection.GetHeaderBytes().Length + bodyLength];
                Buffer.BlockCopy(connection.GetHeaderBytes(), 0, messageBuf, 0, connection.GetHeaderBytes().Length);
                NetworkHelper.ReadExactly(connection.NetStream, messageBuf, connection.GetHeaderBytes().Length, bodyLength);
            }
            return messageBuf;
        }

        protected override void ServeOverLap(IAsyncResult ar)
        {
            BufferedConnection connection = (BufferedConnection)ar.AsyncState;
            // A callback can still arrive after the stream was disposed; it returns without
            // calling EndRead.
            if (connection.NetStreamDisposed)
                return;
            try
            {
                byte[] messageBuf = ReadMessage(ar);
                if (messageBuf == null)
                    return;
                if (AsynMessageQueueEnabled)
                {
                    // Called before Enqueue, so any waiting happens before this message is added
                    // and before the next read is started.
                    connection.AsynMessageExecutor.WaitOnFull();
                    // Queued before the next read starts: a read that completes at once runs its
                    // callback on this thread and would queue the next message first.
                    connection.AsynMessageExecutor.Enqueue(messageBuf);
                    // No new read is started once the engine or the stream has been disposed,
                    // which ends the read chain.
                    if (!disposed && !connection.NetStreamDisposed)
                        connection.NetStream.BeginRead(connection.GetHeaderBytes(), 0, contractHelper.MessageHeaderLength, new AsyncCallback(ServeOverLap), connection);
                }
                else
                {
                    // The handler runs on this callback thread before the next read starts, so a
                    // slow handler delays reading from this client.
                    RaiseMessageReceived(connection, messageBuf);
                    if (!disposed && !connection.NetStreamDisposed)
                        connection.NetStream.BeginRead(connection.GetHeaderBytes(), 0, contractHelper.MessageHeaderLength, new AsyncCallback(ServeOverLap), connection);
                }
            }
            catch (Exception ex)
            {
                // Unlike ReceiveFirstMessage, other errors also disconnect here after logging,
                // because a partly read message leaves the stream out of step with the next
                // header.
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    DisconnectClient(connection);
                }
                else
                {
                    logger.Log(ex, TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AUwB0AHIAZQBhAG0AVABjAHAARQBuAGcAaQBuAGUALgBTAGUAcgB2AGUATwB2AGUAcgBMAGEAcAA="), LogCategory.Warning);
                    DisconnectClient(connection);
                }
            }
        }
    }
}
