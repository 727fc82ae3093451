/*
 * Checks the SIP handling of the program's negotiation and rendezvous layers against a raw
 * TcpClient or TcpListener on loopback that writes and reads SIP text itself. Because the raw side
 * controls how messages are split across writes and which header values come back, the tests cover
 * a body arriving in a later read, a missing Content-Length, a response with a foreign branch, and
 * an ACK and BYE sent together.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using NorroRel.TRAMP.NegotiationProtocol;
using NorroRel.TRAMP.RendezvousProtocol;
using NorroRel.TRAMP.State;
using NorroRel.TRAMP.Transport;
using Xunit;

namespace NorroRel.TRAMP.Tests
{
    public class SipTests
    {
        /// <summary>
        /// The body is ASCII, so its Length of 21 is also its byte count, which is what
        /// Content-Length must state.
        /// </summary>
        const string c_body = "<resourceVariables />";

        /// <summary>
        /// The header ends with the blank line that separates it from the body; its branch
        /// z9hG4bKTEST is what a test later expects as the transaction ID.
        /// </summary>
        static string InviteHeader(bool withContentLength)
        {
            return "INVITE sip:127.0.0.1;transport=tcp SIP/2.0\r\n"
                + "Via: SIP/2.0/TCP 127.0.0.1;branch=z9hG4bKTEST\r\n"
                + "Max-Forwards: 70\r\n"
                + "To: sip:127.0.0.1\r\n"
                + "From: sip:127.0.0.1;tag=1234567890\r\n"
                + "Call-ID: TESTCALLID\r\n"
                + "CSeq: 123456 INVITE\r\n"
                + "Contact: <sip:127.0.0.1>\r\n"
                + "Content-Type: text/xml\r\n"
                + (withContentLength ? "Content-Length: " + c_body.Length + "\r\n" : "")
                + "\r\n";
        }

        /// <summary>
        /// A listener of the program's SIP layer receives a request that a raw socket writes in
        /// two parts, the body a while after the header.
        /// </summary>
        static Side ReceiveRequest(bool withContentLength, Action<SIPPayloadState> received)
        {
            Harness.EnterFreshFolder();
            int port = Harness.FreePort();
            NegotiationProtocolClass protocol = new NegotiationProtocolClass(Harness.Logger("listener.log"));
            Side listener = new Side(() =>
            {
                protocol.BindAndListenNegotiationProtocolSync(IPAddress.Loopback, port);
                protocol.ReceiveNegotiationRequest();
                received(protocol.payloadState);
            });
            // Waiting for the port keeps the raw client from connecting before the listener has
            // bound it.
            Harness.WaitUntilListening(port);
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                Harness.Write(client.GetStream(), InviteHeader(withContentLength));
                // The pause sends the body as a separate write, so the listener's first read can
                // hold the header alone.
                Thread.Sleep(300);
                Harness.Write(client.GetStream(), c_body);
                // The wait happens while the client is still open, so the listener does not end
                // because the connection was closed.
                listener.Finished();
            }
            return listener;
        }

        [Fact]
        public void RequestWhoseBodyArrivesInALaterReadIsParsedWhole()
        {
            SIPPayloadState state = null;
            Assert.True(ReceiveRequest(true, received => state = received).Finished());
            Assert.Equal(c_body, Encoding.UTF8.GetString(state.content));
            // The transaction ID is taken from the Via branch parameter.
            Assert.Equal("z9hG4bKTEST", state.transaction.transactionID);
        }

        [Fact]
        public void MessageWithoutContentLengthEndsTheReceivingThread()
        {
            // With no Content-Length, the receiving thread ends without reaching its end and logs
            // why.
            Assert.False(ReceiveRequest(false, received => { }).Finished());
            Assert.Contains("Unable to find 'Content-Length' header field", Harness.LogFile("listener.log"));
        }

        /// <summary>
        /// A raw socket answers the INVITE of the program's requester with a 200 whose branch is
        /// the INVITE's own or another.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ResponseIsTakenOnlyForTheOpenTransaction(bool sameBranch)
        {
            Harness.EnterFreshFolder();
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            int port = ((IPEndPoint)peer.LocalEndpoint).Port;
            NegotiationProtocolClass protocol = new NegotiationProtocolClass(Harness.Logger("requester.log"));
            Side requester = new Side(() =>
            {
                protocol.ConnectNegotiationProtocolSync(IPAddress.Loopback, port);
                byte[] payload = Encoding.UTF8.GetBytes(c_body);
                protocol.SendNegotiationRequest(IPAddress.Loopback, "127.0.0.1", payload, payload.Length);
                protocol.ReceiveResposeAfterNegotiationRequest();
            });

            using (TcpClient client = peer.AcceptTcpClient())
            {
                // Reading until the body appears yields the whole INVITE, whose Via, From and
                // Call-ID lines the response copies.
                string[] invite = Harness.ReadUntil(client.GetStream(), c_body).Split(new[] { "\r\n" }, StringSplitOptions.None);
                string via = invite.First(line => line.StartsWith("Via"));
                // The foreign branch keeps everything before the first '=' in the requester's Via
                // line, so it relies on that '=' belonging to the branch parameter.
                Harness.Write(client.GetStream(), "SIP/2.0 200 OK\r\n"
                    + (sameBranch ? via : via.Split('=')[0] + "=z9hG4bKOTHER") + "\r\n"
                    + "To: sip:127.0.0.1;tag=0987654321\r\n"
                    + invite.First(line => line.StartsWith("From")) + "\r\n"
                    + invite.First(line => line.StartsWith("Call-ID")) + "\r\n"
                    + "CSeq: 1 INVITE\r\n"
                    + "Content-Length: 0\r\n\r\n");
                // A 200 with a foreign branch leaves the requester waiting, so it does not finish.
                Assert.Equal(sameBranch, requester.Finished());
            }
            peer.Stop();
            // The response type is checked only when the branch matched, because otherwise no
            // response was taken.
            if (sameBranch)
                Assert.Equal(SIPPayloadState.receivedResponseType.OK, protocol.payloadState.rType);
        }

        /// <summary>
        /// A raw peer sets up a rendezvous with the program's receiving side, then writes the ACK
        /// and the BYE in one write.
        /// </summary>
        [Fact]
        public void AckAndByeInOneWriteAreBothTaken()
        {
            Harness.EnterFreshFolder();
            int port = Harness.FreePort();
            TCPConnection tcpConn = new TCPConnection(Harness.Logger("receiver.log"));
            // The rendezvous layer shares the TCPConnection and its log, so it reads and writes on
            // the socket the receiver binds.
            RendezvousProtocolClass rendezvous = new RendezvousProtocolClass(tcpConn.Log, tcpConn);
            // The receiver's steps follow the raw peer's messages in order: INVITE, a 200 carrying
            // c_body as its SDP, ACK, BYE, then the 200 to the BYE.
            Side receiver = new Side(() =>
            {
                tcpConn.BindAndListenSync(IPAddress.Loopback, port);
                rendezvous.ReceiveRendezvousRequest();
                byte[] sdp = Encoding.UTF8.GetBytes(c_body);
                rendezvous.SendPositiveRendezvousResponse(sdp, sdp.Length);
                rendezvous.ReceiveAckOnResponseToRendezvousRequest();
                rendezvous.ReceiveSessionCancelationRequest();
                rendezvous.SendResponseToSessionCancelationRequest();
            });
            Harness.WaitUntilListening(port);

            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                Harness.Write(client.GetStream(), InviteHeader(true) + c_body);
                // The 200 carries c_body as its body, so reading until c_body yields the whole
                // response.
                string[] ok = Harness.ReadUntil(client.GetStream(), c_body).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The Contact of a response is the responder's URI, scheme included.
                Assert.Contains("Contact: <sip:127.0.0.1>", ok);
                // The dialog lines reuse the To line from the 200, with its tag, and the From and
                // Call-ID of the INVITE.
                string dialog = ok.First(line => line.StartsWith("To")) + "\r\nFrom: sip:127.0.0.1;tag=1234567890\r\nCall-ID: TESTCALLID\r\n";
                // The ACK keeps the INVITE's CSeq number 123456 and the BYE takes 123457; their
                // branches differ, so the response to the BYE can be told apart by its Via.
                Harness.Write(client.GetStream(),
                    "ACK sip:127.0.0.1 SIP/2.0\r\nVia: SIP/2.0/TCP 127.0.0.1;branch=z9hG4bKACK\r\n" + dialog + "CSeq: 123456 ACK\r\nContent-Length: 0\r\n\r\n"
                    + "BYE sip:127.0.0.1 SIP/2.0\r\nVia: SIP/2.0/TCP 127.0.0.1;branch=z9hG4bKBYE\r\n" + dialog + "CSeq: 123457 BYE\r\nContent-Length: 0\r\n\r\n");

                Assert.True(receiver.Finished(10));
                // The response to the BYE must echo the BYE's own Via branch.
                Assert.StartsWith("SIP/2.0 200 OK\r\nVia: SIP/2.0/TCP 127.0.0.1;branch=z9hG4bKBYE", Harness.ReadUntil(client.GetStream(), "\r\n\r\n"));
            }
        }
    }
}
