/*
 * Bundles a network stream, an end-token byte array and a buffer size, each exposed through a
 * get/set pair that stores or returns the value unchecked.
 */
using System.Net.Sockets;

namespace App.Networking
{
    sealed class MessageReader
    {
        private NetworkStream stream;
        private byte[] tokenEnd;
        private int bufferSize;
 
        /// <summary>
        /// Leaves the stream and end token null and the buffer size zero until the setters assign
        /// them.
        /// </summary>
        public MessageReader()
        {
  
        }
        public MessageReader(NetworkStream stream, int buffSize, byte[] token_end)
        {
            this.stream = stream;
            this.bufferSize = buffSize;
            // Keeps the caller's array reference, so later edits to that array show through
            // GetTokenEnd.
            this.tokenEnd = token_end;
        }
        public NetworkStream GetStream()
        { 
            return this.stream; 
        } 
        public void SetStream(NetworkStream value) 
        { 
            this.stream = value; 
        } 
        public byte[] GetTokenEnd() 
        { 
            return this.tokenEnd; 
        } 
        public void SetTokenEnd(byte[] value) 
        {
            this.tokenEnd = value; 
        } 
        public int GetBufferSize() 
        {
            return this.bufferSize;
        } 
        public void SetBufferSize(int value) 
        { 
            this.bufferSize = value;
        } 
    }
}
