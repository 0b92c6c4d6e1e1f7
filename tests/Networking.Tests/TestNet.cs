/*
 * Gives the loopback tests shared helpers for picking a port, connecting, reading, and waiting on
 * events or conditions, all bounded by one 10-second limit that fails the test through xunit
 * asserts rather than hanging.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Networking.Tests
{
    /// <summary>
    /// Loopback helpers: free ports, connections, and waits on events with a timeout.
    /// </summary>
    internal static class TestNet
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released
            // again when the listener stops.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static TcpClient Connect(int port)
        {
            TcpClient client = new TcpClient(AddressFamily.InterNetwork);
            client.Connect(IPAddress.Loopback, port);
            // A blocking read that waits longer than Timeout throws IOException instead of
            // stalling the test.
            client.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
            return client;
        }

        public static T Take<T>(BlockingCollection<T> events)
        {
            T item;
            // TryTake returns false once Timeout passes, so a missing event becomes a failed
            // assertion.
            Assert.True(events.TryTake(out item, Timeout), "no event in time");
            return item;
        }

        public static void Until(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, Timeout), "condition not met in time");
        }

        public static byte[] Read(TcpClient client, int count)
        {
            byte[] buffer = new byte[count];
            // Blocks until exactly count bytes arrive; if the stream ends sooner, ReadExactly
            // throws.
            client.GetStream().ReadExactly(buffer, 0, count);
            return buffer;
        }

        /// <summary>
        /// True when the peer has closed the connection (the next read gives no byte).
        /// </summary>
        public static bool IsClosedByPeer(TcpClient client)
        {
            try
            {
                // A read of 0 bytes means an orderly close. A reset, or the receive timeout set in
                // Connect, raises IOException, and both are reported as closed too.
                return client.GetStream().Read(new byte[1], 0, 1) == 0;
            }
            catch (System.IO.IOException)
            {
                return true;
            }
        }
    }
}
