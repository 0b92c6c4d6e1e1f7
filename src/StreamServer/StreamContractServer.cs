using System;
using System.IO;
using System.Net.Sockets;
using StriveEngine;
using StriveEngine.Core;

using TcpServer;
using Transport2;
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
            return new BufferedConnection(stream, remoteEP, contractHelper.MessageHeaderLength, MessageHandler);
        }

        internal override void ReceiveFirstMessage(ClientChannel channel)
        {
            try
            {
                BufferedConnection stmCtx = (BufferedConnection)channel;
                channel.NetStream.BeginRead(stmCtx.GetHeaderBytes(), 0, contractHelper.MessageHeaderLength, new AsyncCallback(ServeOverLap), channel);
            }
            catch (Exception ex)
            {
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
            BufferedConnection stmCtx = (BufferedConnection)ar.AsyncState;
            int headerLength = stmCtx.NetStream.EndRead(ar);
            if (headerLength == 0)
            {
                DisconnectClient(stmCtx);
                return null;
            }
            int blockSize = contractHelper.MessageHeaderLength;
            int remainBlockSize = blockSize - headerLength;
            NetworkHelper.ReadExactly(stmCtx.NetStream, stmCtx.GetHeaderBytes(), headerLength, remainBlockSize);
            int bodyLength = contractHelper.ParseMessageBodyLength(stmCtx.GetHeaderBytes());
            if (bodyLength > MaxMessageSize)
            {
                DisconnectClient(stmCtx);
                return null;
            }
            byte[] messageBuf = null;
            if (bodyLength <= 0)
            {
                messageBuf = (byte[])stmCtx.GetHeaderBytes().Clone();
            }
            else
            {
                messageBuf = new byte[stmCtx.GetHeaderBytes().Length + bodyLength];
                Buffer.BlockCopy(stmCtx.GetHeaderBytes(), 0, messageBuf, 0, stmCtx.GetHeaderBytes().Length);
                NetworkHelper.ReadExactly(stmCtx.NetStream, messageBuf, stmCtx.GetHeaderBytes().Length, bodyLength);
            }
            return messageBuf;
        }

        protected override void ServeOverLap(IAsyncResult ar)
        {
            BufferedConnection stmCtx = (BufferedConnection)ar.AsyncState;
            if (stmCtx.NetStreamDisposed)
                return;
            try
            {
                byte[] messageBuf = ReadMessage(ar);
                if (messageBuf == null)
                    return;
                if (AsynMessageQueueEnabled)
                {
                    stmCtx.AsynMessageExecutor.WaitOnFull();
                    // Queued before the next read starts: a read that completes at once runs its
                    // callback on this thread and would queue the next message first.
                    stmCtx.AsynMessageExecutor.Enqueue(messageBuf);
                    if (!disposed && !stmCtx.NetStreamDisposed)
                        stmCtx.NetStream.BeginRead(stmCtx.GetHeaderBytes(), 0, contractHelper.MessageHeaderLength, new AsyncCallback(ServeOverLap), stmCtx);
                }
                else
                {
                    RaiseMessageReceived(stmCtx, messageBuf);
                    if (!disposed && !stmCtx.NetStreamDisposed)
                        stmCtx.NetStream.BeginRead(stmCtx.GetHeaderBytes(), 0, contractHelper.MessageHeaderLength, new AsyncCallback(ServeOverLap), stmCtx);
                }
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    DisconnectClient(stmCtx);
                }
                else
                {
                    logger.Log(ex, TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AUwB0AHIAZQBhAG0AVABjAHAARQBuAGcAaQBuAGUALgBTAGUAcgB2AGUATwB2AGUAcgBMAGEAcAA="), LogCategory.Warning);
                    DisconnectClient(stmCtx);
                }
            }
        }
    }
}
