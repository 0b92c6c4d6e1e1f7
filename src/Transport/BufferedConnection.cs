/*
 * A client session that also holds a header buffer, sized by headerLength when it is built, and
 * hands the stream, endpoint and callback to the base session.
 */
using System;
using System.Net;
using System.Net.Sockets;
using StriveEngine;

namespace Transport
{    
    internal sealed class BufferedConnection : App.Transport.Sessions.ClientSession
    {
        byte[] headerBuffer;

        public BufferedConnection(NetworkStream net_Stream, IPEndPoint address, int headerLength, CbDelegate<Sessions.ClientChannel, Byte[]> pointer)
            : base(net_Stream, address, pointer)
        {
            headerBuffer = new byte[headerLength];
        }

        /// <summary>
        /// Returns the same array on every call, so writes through it are seen by later callers.
        /// </summary>
        public Byte[] GetHeaderBytes()
        {
            return headerBuffer;
        }
    }
}
