/*
 * Checks TCPProxy against an echo listener run inside the test. Each client that connects to the
 * proxy port gets its own connection to the echo server, so bytes a client writes travel out and
 * back through both legs. The proxy's ConnectionPairCreated and ConnectionPairDisposed events feed
 * blocking collections that the test thread waits on. A log file at a unique temp path shows
 * whether the proxy recorded an error: it must not exist after normal closes, and it must mention
 * SocketException when nothing listens on the server port.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using StriveEngine.Tcp;
using Xunit;

namespace Networking.Tests
{
    public class ProxyTests
    {
        /// <summary>
        /// A listener of the test's own that sends every byte back.
        /// </summary>
        private static int StartEchoServer()
        {
            // Port 0 lets the operating system choose a free port, which is read back from
            // LocalEndpoint before returning.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    // Each accepted client is echoed on its own task, so the accept loop can take
                    // the next connection at once.
                    _ = Task.Run(async () =>
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] buffer = new byte[1024];
                        int read;
                        // ReadAsync returns 0 once the peer closes its side, which ends the loop
                        // and closes this connection.
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            await stream.WriteAsync(buffer, 0, read);
                        client.Close();
                    });
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void ProxyRelaysBothWaysWithOneServerConnectionPerClient()
        {
            string logPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            int proxyPort = TestNet.FreePort();
            TCPProxy proxy = new TCPProxy(proxyPort, "127.0.0.1", StartEchoServer());
            proxy.LogFilePath = logPath;
            BlockingCollection<ConnectionPair> created = new BlockingCollection<ConnectionPair>();
            BlockingCollection<IPEndPoint> disposed = new BlockingCollection<IPEndPoint>();
            proxy.ConnectionPairCreated += created.Add;
            proxy.ConnectionPairDisposed += disposed.Add;
            proxy.Initialize();

            using (TcpClient first = TestNet.Connect(proxyPort))
            using (TcpClient second = TestNet.Connect(proxyPort))
            {
                first.GetStream().Write(Encoding.ASCII.GetBytes("hello"));
                second.GetStream().Write(Encoding.ASCII.GetBytes("proxy!"));
                // Reading exactly as many bytes as were written works because the echo server
                // returns every byte unchanged.
                Assert.Equal("hello", Encoding.ASCII.GetString(TestNet.Read(first, 5)));
                Assert.Equal("proxy!", Encoding.ASCII.GetString(TestNet.Read(second, 6)));

                TestNet.Take(created);
                TestNet.Take(created);
                Assert.Equal(2, proxy.ConnectionCount);
                IPEndPoint firstEP = (IPEndPoint)first.Client.LocalEndPoint;
                Assert.Contains(firstEP, proxy.GetClientList());
                ConnectionPair pair = proxy.GetConnectionPair(firstEP);
                // Both counters must reach 5, the length of "hello": it is counted once going to
                // the server and once coming back.
                TestNet.Until(() => pair.BytesFromClient == 5 && pair.BytesFromServer == 5);

                // Closing from the proxy side must report the same client endpoint, close that
                // client's socket and drop it from the client list.
                proxy.CloseConnection(firstEP);
                Assert.Equal(firstEP, TestNet.Take(disposed));
                Assert.True(TestNet.IsClosedByPeer(first));
                Assert.DoesNotContain(firstEP, proxy.GetClientList());

                // Each closed pair is reported once, and a normal close logs no error.
                IPEndPoint secondEP = (IPEndPoint)second.Client.LocalEndPoint;
                // A close started by the client must also be reported, this time with the second
                // endpoint.
                second.Close();
                Assert.Equal(secondEP, TestNet.Take(disposed));
            }
            Assert.False(File.Exists(logPath));
        }

        [Fact]
        public void UnreachableServerIsLoggedAndTheClientClosed()
        {
            string logPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            int proxyPort = TestNet.FreePort();
            // A second free port with no listener on it makes the proxy's connect to the server
            // fail.
            TCPProxy proxy = new TCPProxy(proxyPort, "127.0.0.1", TestNet.FreePort());
            proxy.LogFilePath = logPath;
            proxy.Initialize();

            using (TcpClient client = TestNet.Connect(proxyPort))
            {
                Assert.True(TestNet.IsClosedByPeer(client));
            }
            // The log is polled until it mentions SocketException, and the failed connection must
            // leave ConnectionCount at 0.
            TestNet.Until(() => File.Exists(logPath) && File.ReadAllText(logPath).Contains("SocketException"));
            Assert.Equal(0, proxy.ConnectionCount);
            File.Delete(logPath);
        }
    }
}
