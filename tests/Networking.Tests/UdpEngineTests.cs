/*
 * Tests the UDP engine built by NetworkEngineFactory: a round trip between two engines on
 * system-assigned ports, the MaxMessageSize check, and Initialize failing on a port held by an
 * IPv6 socket. Engine callbacks push into BlockingCollections, and TestNet.Take drains them, so
 * each assertion waits up to the shared timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StriveEngine;
using StriveEngine.Core;
using StriveEngine.Udp;
using Xunit;

namespace Networking.Tests
{
    public class UdpEngineTests
    {
        private static IUdpEngine CreateEngine(BlockingCollection<Tuple<IPEndPoint, string>> received)
        {
            IUdpEngine engine = NetworkEngineFactory.CreateUdpEngine();
            // Port 0 asks for a system-assigned port. The tests later address engines by Port, so
            // they rely on it holding the bound port after Initialize.
            engine.Port = 0;
            engine.MessageReceived += (from, message) => received.Add(Tuple.Create(from, Encoding.UTF8.GetString(message)));
            engine.Initialize();
            return engine;
        }

        [Fact]
        public void TwoEnginesExchangeDatagramsBothWays()
        {
            BlockingCollection<Tuple<IPEndPoint, string>> atFirst = new BlockingCollection<Tuple<IPEndPoint, string>>();
            BlockingCollection<Tuple<IPEndPoint, string>> atSecond = new BlockingCollection<Tuple<IPEndPoint, string>>();
            BlockingCollection<string> sent = new BlockingCollection<string>();
            IUdpEngine first = CreateEngine(atFirst);
            IUdpEngine second = CreateEngine(atSecond);
            first.MessageSent += (to, message) => sent.Add(Encoding.UTF8.GetString(message));

            first.SendMessage(new IPEndPoint(IPAddress.Loopback, second.Port), Encoding.UTF8.GetBytes("ping"));
            Assert.Equal("ping", TestNet.Take(sent));
            Tuple<IPEndPoint, string> request = TestNet.Take(atSecond);
            Assert.Equal("ping", request.Item2);
            // The sender's port must match, so replying to request.Item1 reaches the first engine.
            Assert.Equal(first.Port, request.Item1.Port);

            // The reply goes through PostMessage, so the round trip covers both send methods.
            second.PostMessage(request.Item1, Encoding.UTF8.GetBytes("pong"));
            Assert.Equal("pong", TestNet.Take(atFirst).Item2);

            BlockingCollection<INetworkEngine> disposed = new BlockingCollection<INetworkEngine>();
            // The handler is attached before DisposeAsyn so the event can't be missed, and Take
            // waits because disposal may finish on another thread.
            first.EngineDisposed += disposed.Add;
            first.DisposeAsyn();
            Assert.Same(first, TestNet.Take(disposed));
            Assert.True(first.Disposed);
            second.Dispose();
        }

        [Fact]
        public void MessageOverMaxMessageSizeThrows()
        {
            IUdpEngine engine = CreateEngine(new BlockingCollection<Tuple<IPEndPoint, string>>());
            // With a limit of 16, the 17-byte payload is one byte over, and both send methods must
            // reject it.
            engine.MaxMessageSize = 16;
            IPEndPoint target = new IPEndPoint(IPAddress.Loopback, engine.Port);
            Assert.ThrowsAny<Exception>(() => engine.SendMessage(target, new byte[17]));
            Assert.ThrowsAny<Exception>(() => engine.PostMessage(target, new byte[17]));
            engine.Dispose();
        }

        [Fact]
        public void PortTakenForIPv6FailsInitializeAndLeavesTheIPv4PortFree()
        {
            using (UdpClient ipv6 = new UdpClient(0, AddressFamily.InterNetworkV6))
            {
                int port = ((IPEndPoint)ipv6.Client.LocalEndPoint).Port;
                IUdpEngine engine = NetworkEngineFactory.CreateUdpEngine();
                engine.Port = port;
                Assert.Throws<SocketException>(() => engine.Initialize());
                // Binding IPv4 on the same port succeeds only if the failed Initialize released
                // any socket it had opened; otherwise this constructor throws and the test fails.
                new UdpClient(port, AddressFamily.InterNetwork).Close();
            }
        }
    }
}
