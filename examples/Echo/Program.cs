/*
 * Runs a loopback echo round trip over the newline text contract. It finds a free port, starts a
 * server that sends each received message back to its sender, then connects a client whose
 * received messages go into a blocking queue. Main sends each argument in turn and waits for its
 * echo before sending the next. The exit code is 1 as soon as one echo fails to arrive, else 0.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StriveEngine;
using StriveEngine.Core;
using StriveEngine.Tcp.Server;

namespace Echo
{
    /// <summary>
    /// Starts a text-contract echo server on loopback, connects a text-contract client to it,
    /// sends each argument as one message and prints what comes back.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Server and client share this contract, so a '\n' byte ends each message in both
        /// directions.
        /// </summary>
        private class NewlineContract : ITextContractHelper
        {
            public byte[] EndToken
            {
                get { return new byte[] { (byte)'\n' }; }
            }
        }

        private static int Main(string[] args)
        {
            // A free port: the server's IPv4 and IPv6 listeners take the same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            ITcpServerEngine server = NetworkEngineFactory.CreateTextTcpServerEngine(port, new NewlineContract());
            // Echo handler: it writes the received bytes back to the same client end point.
            server.MessageReceived += (client, message) => server.SendMessageToClient(client, message);
            server.Initialize();

            // Passes replies from the client's receive callback to the loop in Main, which blocks
            // on TryTake.
            BlockingCollection<string> replies = new BlockingCollection<string>();
            IPassiveEngine client = NetworkEngineFactory.CreateTextTcpPassiveEngine("127.0.0.1", port, new NewlineContract());
            client.MessageReceived += (from, message) => replies.Add(Encoding.UTF8.GetString(message).TrimEnd('\n'));
            client.Initialize();

            int exitCode = 0;
            foreach (string arg in args)
            {
                // The appended '\n' is the end token that lets the server find the message
                // boundary. Continue makes the send wait while a write is still in flight rather
                // than drop the message.
                client.SendMessageToServer(Encoding.UTF8.GetBytes(arg + "\n"), ActionTypeOnChannelIsBusy.Continue);
                string reply;
                // Waits up to 10 seconds; on timeout the remaining arguments are not sent and the
                // exit code becomes 1.
                if (!replies.TryTake(out reply, TimeSpan.FromSeconds(10)))
                {
                    Console.Error.WriteLine("no echo for: " + arg);
                    exitCode = 1;
                    break;
                }
                Console.WriteLine("echo: " + reply);
            }

            client.Dispose();
            server.Dispose();
            return exitCode;
        }
    }
}
