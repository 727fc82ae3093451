/*
 * Tests TCPConnection's synchronous connect and send against a TcpListener on loopback: a message
 * large enough to need several batches must arrive whole, and a connect to a port with no listener
 * must return false.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using NorroRel.TRAMP.Transport;
using Xunit;

namespace NorroRel.TRAMP.Tests
{
    public class TransportTests
    {
        [Fact]
        public void SendSyncDeliversAMessageOfSeveralBatchesWhole()
        {
            Harness.EnterFreshFolder();
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            TCPConnection connection = new TCPConnection(Harness.Logger("transport.log"));
            // 20000 random bytes from a fixed seed, enough to span several send batches.
            byte[] message = new byte[20000];
            new Random(2).NextBytes(message);

            Assert.True(connection.ConnectSync(IPAddress.Loopback, ((IPEndPoint)peer.LocalEndpoint).Port));
            using (TcpClient client = peer.AcceptTcpClient())
            {
                Assert.True(connection.SendSync(message));
                BinaryReader reader = new BinaryReader(client.GetStream());
                // ReadBytes returns fewer bytes only at the end of the stream, so a short delivery
                // fails the equality.
                Assert.Equal(message, reader.ReadBytes(message.Length));
            }
            peer.Stop();
        }

        [Fact]
        public void ConnectSyncToAClosedPortReturnsFalse()
        {
            Harness.EnterFreshFolder();
            TCPConnection connection = new TCPConnection(Harness.Logger("transport.log"));

            // Nobody listens on the port FreePort returns, so the connect is refused and
            // ConnectSync returns false instead of throwing.
            Assert.False(connection.ConnectSync(IPAddress.Loopback, Harness.FreePort()));
        }
    }
}
