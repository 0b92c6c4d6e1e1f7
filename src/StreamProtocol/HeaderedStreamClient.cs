/*
 * Receives length-prefixed messages: each read takes a fixed-size header, the contract helper
 * parses the body length from it, and header plus body are handed on as one array. Reading is a
 * chain of asynchronous header reads, while the rest of the header and the body are read
 * synchronously inside the callback. End of stream, I/O errors and oversized bodies all end the
 * session through HandleDisconnect.
 */
namespace StreamProtocol
{
    using Diagnostics;
    using Network;
    using StriveEngine;
    using StriveEngine.Core;
    using System;
    using System.Net.Sockets;
    
    internal class HeaderedStreamClient : PassiveEngines.PassiveEngineBase
    {
        public HeaderedStreamClient(AgileIPE server, IStreamContractHelper helper)
        {
            this.ServerIPEndPoint = server;
            this.contractHelper = helper;
        }
        
        public override ContractFormatStyle ContractFormatStyle
        {
            get
            {
                return StriveEngine.Core.ContractFormatStyle.Stream;
            }
        }
        
        protected override void StartReceive()
        {
            // One header buffer serves every read of this connection; each message is copied out
            // of it before the next read is posted.
            this.headerBuffer = new byte[this.contractHelper.MessageHeaderLength];
            this.networkStream.BeginRead(this.headerBuffer, 0, this.headerBuffer.Length, new AsyncCallback(this.ReceiveCallback), this.networkStream);
        }

        private void ReceiveCallback(IAsyncResult result)
        {
            NetworkStream stream = (NetworkStream)result.AsyncState;
            try
            {
                int bytesRead = stream.EndRead(result);
                if (bytesRead == 0)
                {
                    this.HandleDisconnect(stream, true);
                    return;
                }
                int headerLength = this.contractHelper.MessageHeaderLength;
                // The first read may return only part of the header, so this fills the rest from
                // offset bytesRead. Example: a 6-byte header arriving as 2 bytes leads to reading
                // 4 more at offset 2.
                NetworkHelper.ReadExactly(stream, this.headerBuffer, bytesRead, (headerLength - bytesRead));
                int bodyLength = this.contractHelper.ParseMessageBodyLength(this.headerBuffer);
                // A body longer than MaxMessageSize drops the connection instead of being read.
                if (bodyLength > this.MaxMessageSize)
                {
                    this.HandleDisconnect(stream, true);
                    return;
                }
                byte[] message = null;
                // A zero or negative length yields the header alone, cloned because headerBuffer
                // is overwritten by the next read.
                if (bodyLength <= 0)
                    message = (byte[])this.headerBuffer.Clone();
                else
                {
                    message = new byte[(this.headerBuffer.Length + bodyLength)];
                    Buffer.BlockCopy(this.headerBuffer, 0, message, 0, this.headerBuffer.Length);
                    NetworkHelper.ReadExactly(stream, message, this.headerBuffer.Length, bodyLength);
                }
                // Handled before the next read starts: a read that completes at once runs its
                // callback on this thread and would hand on the next message first.
                this.HandleMessage(message);
                stream.BeginRead(this.headerBuffer, 0, this.headerBuffer.Length, new AsyncCallback(this.ReceiveCallback), stream);
            }
            catch (Exception error)
            {
                // Stream failures and a disposed stream count as a normal disconnect and are not
                // logged. Any other error is logged unless the engine is disposed, and it also
                // disconnects.
                if ((error is System.IO.IOException) || (error is ObjectDisposedException))
                {
                    this.HandleDisconnect(stream, true);
                    return;
                }
                if (this.Disposed == false)
                    this.logger.Log(error, TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBUAGMAcAAuAFAAYQBzAHMAaQB2AGUALgBQAGEAcwBzAGkAdgBlAFMAdAByAGUAYQBtAFQAYwBwAEUAbgBnAGkAbgBlAC4AUgBlAGMAZQBpAHYAZQBDAGEAbABsAGIAYQBjAGsA"), LogCategory.Standard);
                this.HandleDisconnect(stream, true);
            }
        }
        
        private byte[] headerBuffer;

        private IStreamContractHelper contractHelper;
        public IStreamContractHelper GetStreamHelper()
        {
            return this.contractHelper;
        }

        public void SetStreamHelper(IStreamContractHelper helper)
        {
            this.contractHelper = helper;
        }
    }
}
