/*
 * Accumulates received bytes in a fixed buffer and cuts off messages that end with the reader's
 * end token. Callers write into the free tail, report the count with AddFilledBytes, then call
 * NextMessage until it returns null.
 */
namespace Messaging
{
    using App.Transport.Sessions;
    using Sessions;
    using App.Networking;
    using StriveEngine;
    using StriveEngine.Tcp.Server;
    using System;
    using System.Net;
    
    internal sealed class DelimitedMessageReader : ClientSession
    {
        public DelimitedMessageReader(MessageReader reader, IPEndPoint address, CbDelegate<ClientChannel, byte[]> pointer) : base(reader.GetStream(), address, pointer)
        {
            this.reader = reader;
            this.buffer = new byte[this.reader.GetBufferSize()];
            // The KMP table for the end token is built once and reused by every search.
            this.kmpNext = GenericKMP.Next<byte>(reader.GetTokenEnd());
        }
        
        public byte[] GetBuffer()
        {
            return this.buffer;
        }

        public int GetFilledLength()
        {
            return this.filledLength;
        }

        public int GetRemainingCapacity()
        {
            return (this.reader.GetBufferSize() - this.filledLength);
        }

        public void AddFilledBytes(int count)
        {
            this.filledLength = (this.filledLength + count);
        }
        
        /// <summary>
        /// Searches the filled region from offset 0; on a hit the message includes the token and
        /// the remaining bytes move to the front. Example: with token \r\n, filled bytes ab\r\ncd
        /// give index 2 and a 4-byte message, leaving cd with filledLength 2.
        /// </summary>
        public byte[] NextMessage()
        {
            int tokenIndex = GenericKMP.ExecuteKMP<byte>(this.buffer, 0, this.filledLength, this.reader.GetTokenEnd(), this.kmpNext);
            if (tokenIndex < 0)
                return null;
            byte[] message = new byte[(tokenIndex + this.reader.GetTokenEnd().Length)];
            Buffer.BlockCopy(this.buffer, 0, message, 0, message.Length);
            if (this.filledLength != message.Length)
                Buffer.BlockCopy(this.buffer, message.Length, this.buffer, 0, (this.filledLength - message.Length));
            this.filledLength = (this.filledLength - message.Length);
            return message;
        }
        
        public bool IsBufferFull()
        {
            return (this.reader.GetBufferSize() == this.filledLength);
        }

        /// <summary>
        /// Discards all buffered bytes, including a partial message.
        /// </summary>
        public void ResetBuffer()
        {
            this.filledLength = 0;
        }
        
        private MessageReader reader;

        private byte[] buffer;

        private int[] kmpNext;

        private int filledLength = 0;
    }
}
