/*
 * Runs a TCP server for a text protocol, where each message ends with the end token supplied by
 * the contract helper. For each new connection it builds a DelimitedMessageReader over a
 * MessageReader, capped at MaxMessageSize and set to that token. ReceiveFirstMessage posts the
 * first asynchronous read. ServeOverLap then finishes each read, passes on every complete message,
 * and posts the next read into the rest of the buffer. The connection is dropped when the peer
 * closes, when an I/O or dispose error occurs, or when the buffer fills without holding a complete
 * message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using StriveEngine.Core;
using TcpServer;
using Messaging;
using Sessions;
using Diagnostics;
using App.Networking;

namespace App.Transport.Text
{
    /// <summary>
    /// 文本协议的Tcp服务端, 按结束标记分割消息
    /// </summary>
    class TextTcpServer : BaseTcpEngine
    {
        /// <summary>
        /// Its EndToken is read only when a connection is created. Replacing the helper therefore
        /// affects only connections accepted afterward.
        /// </summary>
        private ITextContractHelper contractHelper;      //文本协议帮助器

        /// <summary>
        /// 构造函数, 指定绑定端口和文本协议帮助器
        /// </summary>
        public TextTcpServer(int bindPort, ITextContractHelper helper)
        {
            Port = bindPort;
            contractHelper = helper;
        }

        /// <summary>
        /// 获得文本协议帮助器
        /// </summary>
        public ITextContractHelper GetContractHelper()
        {
            return contractHelper;
        }
        /// <summary>
        /// 设置文本协议帮助器
        /// </summary>
        public void SetContractHelper(ITextContractHelper helper)
        {
            contractHelper = helper;
        }

        /// <summary>
        /// 协议格式: 文本
        /// </summary>
        public override ContractFormatStyle ContractFormatStyle
        {
            get { return ContractFormatStyle.Text; }
        }

        /// <summary>
        /// 为新连接创建上下文
        /// </summary>
        internal override ClientChannel CreateContextKey(NetworkStream stream, IPEndPoint address)
        {
            // The reader is limited to MaxMessageSize bytes. That limit is what makes the
            // buffer-full check in ServeOverLap detect an oversized message.
            MessageReader reader = new MessageReader(stream, MaxMessageSize, contractHelper.EndToken);
            // Both ReceiveFirstMessage and ServeOverLap cast the channel to this type. The context
            // must stay a DelimitedMessageReader, or those casts will throw.
            return new DelimitedMessageReader(reader, address, MessageHandler);
        }

        /// <summary>
        /// 开始接收第一条消息
        /// </summary>
        internal override void ReceiveFirstMessage(ClientChannel channel)
        {
            try
            {
                DelimitedMessageReader session = (DelimitedMessageReader)channel;
                // The read fills the buffer from the current fill length up to the remaining
                // capacity, so bytes from an incomplete message are kept. The session is passed as
                // the state that ServeOverLap gets back.
                session.NetStream.BeginRead(session.GetBuffer(), session.GetFilledLength(), session.GetRemainingCapacity(), new AsyncCallback(ServeOverLap), session);
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    DisconnectClient(channel);
                }
                else
                {
                    logger.Log(ex, TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AVABlAHgAdABUAGMAcABFAG4AZwBpAG4AZQAuAFIAZQBjAGUAaQB2AGUARgBpAHIAcwB0AE0AZQBzAHMAYQBnAGUA"), LogCategory.Error);
                }
            }
        }

        /// <summary>
        /// 异步读取的回调函数, 分割出完整消息并继续读取
        /// </summary>
        protected override void ServeOverLap(IAsyncResult ar)
        {
            DelimitedMessageReader session = (DelimitedMessageReader)ar.AsyncState;
            // If the stream was already marked disposed, the callback returns without calling
            // EndRead or posting another read.
            if (session.NetStreamDisposed)
            {
                return;
            }

            try
            {
                int readCount = session.NetStream.EndRead(ar);
                // A read that returns zero bytes means the peer closed its side, so the session is
                // disconnected.
                if (readCount == 0)
                {
                    DisconnectClient(session);
                    return;
                }

                // The new bytes must be counted before NextMessage runs. Otherwise the data just
                // read would not be searched for the end token.
                session.AddFilledBytes(readCount);
                byte[] message = session.NextMessage();
                // A single read can finish more than one message. For example, if the read
                // completes two messages, both are raised before the next read is posted. The loop
                // ends when NextMessage returns null.
                while (message != null)
                {
                    RaiseMessageReceived(session, message);
                    message = session.NextMessage();
                }

                // Both flags are checked again here, because a message handler or a disconnect may
                // have disposed the server or the stream during the loop.
                if (!disposed && !session.NetStreamDisposed)
                {
                    //缓冲区已满仍未得到完整消息, 说明消息超长
                    if (session.IsBufferFull())
                    {
                        // The method returns right after disconnecting and logging, so no further
                        // read is posted on this session.
                        DisconnectClient(session);
                        logger.Log(TextHelper.DecodeBase64Text("RQByAHIAbwByAE0AZQBzAHMAYQBnAGUA"), string.Format(TextHelper.DecodeBase64Text("TQBlAHMAcwBhAGcAZQAgAFMAaQB6AGUAIABvAHYAZQByAGYAbABvAHcALAAgAFMAbwB1AHIAYwBlACAAQQBkAGQAcgBlAHMAcwA6AHsAMAB9ACAA"), session.UserAddress), TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AVABlAHgAdABUAGMAcABFAG4AZwBpAG4AZQAuAFMAZQByAHYAZQBPAHYAZQByAEwAYQBwAA=="), LogCategory.Warning);
                        return;
                    }
                    // The next read is posted only after the buffer has been drained and checked.
                    // This way it starts at the updated fill length.
                    session.NetStream.BeginRead(session.GetBuffer(), session.GetFilledLength(), session.GetRemainingCapacity(), new AsyncCallback(ServeOverLap), session);
                }
            }
            catch (Exception ex)
            {
                // IO and dispose errors mean the connection is gone; other errors are logged, and
                // the session, which no longer reads, is closed.
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    DisconnectClient(session);
                }
                else
                {
                    logger.Log(ex, TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AVABlAHgAdABUAGMAcABFAG4AZwBpAG4AZQAuAFMAZQByAHYAZQBPAHYAZQByAEwAYQBwAA=="), LogCategory.Error);
                    DisconnectClient(session);
                }
            }
        }
    }
}
