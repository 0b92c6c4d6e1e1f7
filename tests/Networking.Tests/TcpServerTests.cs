/*
 * Tests server engines built by NetworkEngineFactory, with a plain TcpClient as the peer. Start
 * attaches MessageReceived, ClientConnected and ClientDisconnected to blocking collections before
 * Initialize. Each test then takes from those collections to wait for the server's reaction to
 * what the raw socket did. The cases cover text framing across split writes, SendMessageToClient
 * against PostMessageToClient, and MaxMessageSize on both framings. They also cover stream framing
 * with and without AsynMessageQueueEnabled, and the MaxClientCount limit, which stops the server
 * listening while ten clients are connected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StriveEngine;
using StriveEngine.Core;
using StriveEngine.Tcp.Server;
using Xunit;

namespace Networking.Tests
{
    public class TcpServerTests
    {
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();
        private readonly BlockingCollection<IPEndPoint> connected = new BlockingCollection<IPEndPoint>();
        private readonly BlockingCollection<IPEndPoint> disconnected = new BlockingCollection<IPEndPoint>();
        /// <summary>
        /// xUnit builds a new instance for every test, giving each test its own port.
        /// </summary>
        private int port = TestNet.FreePort();

        private ITcpServerEngine Start(ITcpServerEngine server)
        {
            server.MessageReceived += (client, message) => received.Add(Encoding.ASCII.GetString(message));
            server.ClientConnected += connected.Add;
            server.ClientDisconnected += disconnected.Add;
            server.Initialize();
            return server;
        }

        [Fact]
        public void TextServerCutsMessagesAtTheEndTokenAndReplies()
        {
            ITcpServerEngine server = Start(NetworkEngineFactory.CreateTextTcpServerEngine(port, new NewlineContract()));
            BlockingCollection<string> sent = new BlockingCollection<string>();
            server.MessageSent += (client, message) => sent.Add(Encoding.ASCII.GetString(message));
            using (TcpClient client = TestNet.Connect(port))
            {
                IPEndPoint clientEP = TestNet.Take(connected);
                Assert.True(server.IsClientOnline(clientEP));

                // "one\ntwo\nth" yields two messages. The trailing "th" is held until "ree\n"
                // completes "three\n", so partial data must survive between reads.
                client.GetStream().Write(Encoding.ASCII.GetBytes("one\ntwo\nth"));
                Assert.Equal("one\n", TestNet.Take(received));
                Assert.Equal("two\n", TestNet.Take(received));
                client.GetStream().Write(Encoding.ASCII.GetBytes("ree\n"));
                Assert.Equal("three\n", TestNet.Take(received));

                // MessageSent for the sent message is taken at once, while the posted one is
                // checked only after its bytes have arrived.
                server.SendMessageToClient(clientEP, Encoding.ASCII.GetBytes("sent\n"));
                Assert.Equal("sent\n", TestNet.Take(sent));
                server.PostMessageToClient(clientEP, Encoding.ASCII.GetBytes("posted\n"));
                // 12 bytes is "sent\n" (5) plus "posted\n" (7), and they must arrive in that
                // order.
                Assert.Equal("sent\nposted\n", Encoding.ASCII.GetString(TestNet.Read(client, 12)));
                Assert.Equal("posted\n", TestNet.Take(sent));

                // Closing from the server must report the same endpoint as disconnected, close the
                // peer socket and bring ClientCount to 0.
                server.CloseClient(clientEP);
                Assert.Equal(clientEP, TestNet.Take(disconnected));
                Assert.True(TestNet.IsClosedByPeer(client));
                Assert.Equal(0, server.ClientCount);
            }
            server.Dispose();
        }

        [Fact]
        public void TextMessageLongerThanMaxMessageSizeDisconnectsItsClient()
        {
            ITcpServerEngine server = NetworkEngineFactory.CreateTextTcpServerEngine(port, new NewlineContract());
            server.MaxMessageSize = 8;
            Start(server);
            using (TcpClient client = TestNet.Connect(port))
            {
                IPEndPoint clientEP = TestNet.Take(connected);
                // The limit also applies to outgoing messages: 9 bytes over a limit of 8 must
                // throw.
                Assert.ThrowsAny<Exception>(() => server.SendMessageToClient(clientEP, new byte[9]));
                // The eleven bytes up to and including the newline exceed the limit of 8, so the
                // client is disconnected and nothing is delivered.
                client.GetStream().Write(Encoding.ASCII.GetBytes("0123456789\n"));
                Assert.Equal(clientEP, TestNet.Take(disconnected));
                Assert.True(TestNet.IsClosedByPeer(client));
            }
            Assert.Empty(received);
            server.Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StreamServerReadsHeaderAndBodyMessages(bool asynMessageQueueEnabled)
        {
            ITcpServerEngine server = NetworkEngineFactory.CreateStreamTcpServerEngine(port, new LengthHeaderContract());
            // Both settings must deliver the same three messages in the same order.
            server.AsynMessageQueueEnabled = asynMessageQueueEnabled;
            Start(server);
            using (TcpClient client = TestNet.Connect(port))
            {
                TestNet.Take(connected);
                // Three frames go out in one write, 7 + 4 + 9 = 20 bytes, and the server must
                // split them by their headers. The empty body gives a message that is only a
                // header.
                List<byte> bytes = new List<byte>(LengthHeaderContract.Frame("abc"));
                bytes.AddRange(LengthHeaderContract.Frame(""));
                bytes.AddRange(LengthHeaderContract.Frame("hello"));
                client.GetStream().Write(bytes.ToArray());

                Assert.Equal("\x03\0\0\0abc", TestNet.Take(received));
                Assert.Equal("\0\0\0\0", TestNet.Take(received));
                Assert.Equal("\x05\0\0\0hello", TestNet.Take(received));
            }
            // Leaving the using block closes the client, which must be reported as a disconnect.
            TestNet.Take(disconnected);
            server.Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StreamServerDisconnectsAClientWhoseHeaderItCannotServe(bool parserFails)
        {
            // The header declares a body longer than MaxMessageSize, or the contract cannot parse it.
            IStreamContractHelper contract = parserFails ? new FailingHeaderContract() : new LengthHeaderContract();
            ITcpServerEngine server = NetworkEngineFactory.CreateStreamTcpServerEngine(port, contract);
            server.MaxMessageSize = 8;
            Start(server);
            using (TcpClient client = TestNet.Connect(port))
            {
                IPEndPoint clientEP = TestNet.Take(connected);
                // The header declares a 10-byte body, over the limit of 8. With
                // FailingHeaderContract the parser throws instead, and either case must disconnect
                // the client.
                client.GetStream().Write(LengthHeaderContract.Frame("0123456789"));
                Assert.Equal(clientEP, TestNet.Take(disconnected));
                Assert.True(TestNet.IsClosedByPeer(client));
            }
            Assert.Empty(received);
            server.Dispose();
        }

        [Fact]
        public void EleventhClientIsNotServedWhileTenAreConnected()
        {
            ITcpServerEngine server = Start(NetworkEngineFactory.CreateTextTcpServerEngine(port, new NewlineContract()));
            // The default limit is ten clients.
            Assert.Equal(10, server.MaxClientCount);
            List<TcpClient> clients = new List<TcpClient>();
            for (int i = 0; i < 10; i++)
            {
                clients.Add(TestNet.Connect(port));
                TestNet.Take(connected);
            }
            // Once the tenth client is connected the server stops listening; this is polled rather
            // than checked once.
            TestNet.Until(() => !server.IsListening);
            // With no listener, the eleventh connect is refused with a SocketException.
            Assert.Throws<SocketException>(() => TestNet.Connect(port));
            Assert.Equal(10, server.ClientCount);

            // Freeing one slot must make the server listen again and accept a new client.
            clients[0].Close();
            TestNet.Take(disconnected);
            TestNet.Until(() => server.IsListening);
            clients.Add(TestNet.Connect(port));
            TestNet.Take(connected);

            server.Dispose();
            foreach (TcpClient client in clients)
                client.Close();
        }
    }
}
