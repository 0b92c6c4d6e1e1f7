/*
 * Receives messages that end with the contract helper's end token. A DelimitedMessageReader built
 * in StartReceive holds the bytes. Each asynchronous read appends to its free tail, every complete
 * message is handed on, and the next read is posted for whatever remains. End of stream and stream
 * errors end the session through HandleDisconnect.
 */
namespace TextProtocol
{
    using Diagnostics;
    using App.Networking;
    using StriveEngine;
    using StriveEngine.Core;
    using System;
    using System.Net.Sockets;
    
    internal class TextSessionHandler : PassiveEngines.PassiveEngineBase
    {
        public TextSessionHandler(AgileIPE server, ITextContractHelper helper)
        {
            this.ServerIPEndPoint = server;
            this.contractHelper = helper;
        }
        
        public override ContractFormatStyle ContractFormatStyle
        {
            get
            {
                return StriveEngine.Core.ContractFormatStyle.Text;
            }
        }
        
        protected override void StartReceive()
        {
            // The reader gets the stream, MaxMessageSize and the end token; the wrapper is created
            // with no callback.
            MessageReader reader = new MessageReader(this.networkStream, this.MaxMessageSize, this.contractHelper.EndToken);
            this.messageReader = new Messaging.DelimitedMessageReader(reader, this.ipEndPoint, null);
            this.networkStream.BeginRead(this.messageReader.GetBuffer(), this.messageReader.GetFilledLength(), this.messageReader.GetRemainingCapacity(), new AsyncCallback(this.ReceiveCallback), this.networkStream);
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
                // BeginRead already wrote the bytes at the old filled length, so only the count is
                // added.
                this.messageReader.AddFilledBytes(bytesRead);
                byte[] message = this.messageReader.NextMessage();
                // One read can carry several messages. Example with token \n: a read of a\nb\nc
                // hands on a\n and b\n and keeps c for the next read.
                while (message != null)
                {
                    this.HandleMessage(message);
                    message = this.messageReader.NextMessage();
                }
                stream.BeginRead(this.messageReader.GetBuffer(), this.messageReader.GetFilledLength(), this.messageReader.GetRemainingCapacity(), new AsyncCallback(this.ReceiveCallback), stream);
            }
            catch (Exception error)
            {
                // I/O and disposal errors disconnect without logging; other errors are logged
                // unless the handler is disposed, and then also disconnect.
                if ((error is System.IO.IOException) || (error is ObjectDisposedException))
                {
                    this.HandleDisconnect(stream, true);
                    return;
                }
                if (this.Disposed == false)
                    this.logger.Log(error, TextHelper.DecodeBase64Text("UwB0AHIAaQB2AGUARQBuAGcAaQBuAGUALgBUAGMAcAAuAFAAYQBzAHMAaQB2AGUALgBQAGEAcwBzAGkAdgBlAFQAZQB4AHQAVABjAHAARQBuAGcAaQBuAGUALgBSAGUAYwBlAGkAdgBlAEMAYQBsAGwAYgBhAGMAawA="), LogCategory.Standard);
                this.HandleDisconnect(stream, true);
            }
        }
        
        private ITextContractHelper contractHelper;


        public ITextContractHelper GetTextHelper()
        {
            return this.contractHelper;
        }

        public void SetTextHelper(ITextContractHelper helper)
        {
            this.contractHelper = helper;
        }
        /// <summary>
        /// Created anew in each StartReceive and shared by every read of the connection.
        /// </summary>
        private Messaging.DelimitedMessageReader messageReader;

    }
}
