/*
 * Exercises the client-side engines built by NetworkEngineFactory against server engines from the
 * same factory. The fields collect what the events report: the server's ClientConnected fills
 * connected, the client's MessageReceived fills atClient as ASCII text, and its EngineDisposed
 * fills clientDisposed. Each test takes from these to wait for the matching step. Text engines
 * split messages at the newline of NewlineContract. Stream engines read the 4-byte length header
 * of LengthHeaderContract, and each delivered stream message still starts with that header.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;
using StriveEngine;
using StriveEngine.Core;
using StriveEngine.Tcp.Server;
using Xunit;

namespace Networking.Tests
{
    public class TcpClientTests
    {
        private readonly BlockingCollection<string> atClient = new BlockingCollection<string>();
        private readonly BlockingCollection<IPEndPoint> connected = new BlockingCollection<IPEndPoint>();
        private readonly BlockingCollection<INetworkEngine> clientDisposed = new BlockingCollection<INetworkEngine>();
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own port.
        /// </summary>
        private int port = TestNet.FreePort();

        /// <summary>
        /// Handlers are attached before Initialize, so a connection made as soon as the engine
        /// starts is still reported.
        /// </summary>
        private ITcpServerEngine StartServer(ITcpServerEngine server)
        {
            server.ClientConnected += connected.Add;
            server.Initialize();
            return server;
        }

        private IPassiveEngine StartClient(IPassiveEngine client)
        {
            client.MessageReceived += (from, message) => atClient.Add(Encoding.ASCII.GetString(message));
            client.EngineDisposed += clientDisposed.Add;
            client.Initialize();
            return client;
        }

        [Fact]
        public void TextClientAndServerExchangeMessagesBothWays()
        {
            ITcpServerEngine server = StartServer(NetworkEngineFactory.CreateTextTcpServerEngine(port, new NewlineContract()));
            BlockingCollection<string> atServer = new BlockingCollection<string>();
            // The server replies from inside its receive handler, prefixing "echo " to whatever
            // arrived, so the client gets one reply for each message it sent.
            server.MessageReceived += (from, message) =>
            {
                atServer.Add(Encoding.ASCII.GetString(message));
                server.SendMessageToClient(from, Encoding.ASCII.GetBytes("echo " + Encoding.ASCII.GetString(message)));
            };
            IPassiveEngine client = StartClient(NetworkEngineFactory.CreateTextTcpPassiveEngine("127.0.0.1", port, new NewlineContract()));
            BlockingCollection<string> sent = new BlockingCollection<string>();
            client.MessageSent += (to, message) => sent.Add(Encoding.ASCII.GetString(message));
            // The port of the endpoint the server reports must equal the client's own local port,
            // which ties the two ends together.
            Assert.Equal(client.Port, TestNet.Take(connected).Port);
            // The HashSet makes the check go through AgileIPE's Equals and GetHashCode rather than
            // reference equality.
            Assert.Contains(new AgileIPE("127.0.0.1", port), new HashSet<AgileIPE> { client.ServerIPEndPoint });

            client.SendMessageToServer(Encoding.ASCII.GetBytes("one\n"));
            Assert.Equal("one\n", TestNet.Take(sent));
            // Messages posted with ActionTypeOnChannelIsBusy.Continue must still reach the server
            // after the sent one and in posting order.
            client.PostMessageToServer(Encoding.ASCII.GetBytes("two\n"), ActionTypeOnChannelIsBusy.Continue);
            client.PostMessageToServer(Encoding.ASCII.GetBytes("three\n"), ActionTypeOnChannelIsBusy.Continue);

            Assert.Equal("one\n", TestNet.Take(atServer));
            Assert.Equal("two\n", TestNet.Take(atServer));
            Assert.Equal("three\n", TestNet.Take(atServer));
            Assert.Equal("echo one\n", TestNet.Take(atClient));
            Assert.Equal("echo two\n", TestNet.Take(atClient));
            Assert.Equal("echo three\n", TestNet.Take(atClient));

            client.Dispose();
            Assert.Same(client, TestNet.Take(clientDisposed));
            server.Dispose();
        }

        [Fact]
        public void StreamClientReadsHeaderAndBodyMessagesAndSeesTheServerClose()
        {
            ITcpServerEngine server = StartServer(NetworkEngineFactory.CreateStreamTcpServerEngine(port, new LengthHeaderContract()));
            IPassiveEngine client = StartClient(NetworkEngineFactory.CreateStreamTcpPassiveEngine("127.0.0.1", port, new LengthHeaderContract()));
            IPEndPoint clientEP = TestNet.Take(connected);

            server.SendMessageToClient(clientEP, LengthHeaderContract.Frame("abc"));
            server.SendMessageToClient(clientEP, LengthHeaderContract.Frame(""));
            server.SendMessageToClient(clientEP, LengthHeaderContract.Frame("hello"));
            // Frame("abc") is the length 3 written by BitConverter as an Int32, which is the bytes
            // 03 00 00 00 on a little-endian machine, followed by "abc". The empty body yields a
            // header alone.
            Assert.Equal("\x03\0\0\0abc", TestNet.Take(atClient));
            Assert.Equal("\0\0\0\0", TestNet.Take(atClient));
            Assert.Equal("\x05\0\0\0hello", TestNet.Take(atClient));

            // A close from the server side must make the client engine dispose itself and set
            // Disposed.
            server.CloseClient(clientEP);
            Assert.Same(client, TestNet.Take(clientDisposed));
            Assert.True(client.Disposed);
            server.Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HeaderItCannotServeEndsTheStreamClient(bool parserFails)
        {
            // The header declares a body longer than MaxMessageSize, or the contract cannot parse it.
            IStreamContractHelper contract = parserFails ? new FailingHeaderContract() : new LengthHeaderContract();
            ITcpServerEngine server = StartServer(NetworkEngineFactory.CreateStreamTcpServerEngine(port, new LengthHeaderContract()));
            IPassiveEngine client = NetworkEngineFactory.CreateStreamTcpPassiveEngine("127.0.0.1", port, contract);
            // The limit is set before StartClient calls Initialize, and a 5-byte send over this
            // 4-byte limit must throw.
            client.MaxMessageSize = 4;
            StartClient(client);
            IPEndPoint clientEP = TestNet.Take(connected);
            Assert.ThrowsAny<Exception>(() => client.SendMessageToServer(new byte[5]));

            // The server's frame declares a 5-byte body, over the client's limit of 4, or the
            // failing contract cannot read the header. Either way the client disposes itself
            // without delivering any message.
            server.SendMessageToClient(clientEP, LengthHeaderContract.Frame("hello"));
            Assert.Same(client, TestNet.Take(clientDisposed));
            Assert.Empty(atClient);
            server.Dispose();
        }
    }
}
