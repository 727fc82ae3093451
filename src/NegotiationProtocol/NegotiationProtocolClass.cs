using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions; // Needed for regular expressions
using NorroRel.TRAMP.Transport;
using NorroRel.TRAMP.Logger;
using NorroRel.TRAMP.SIP;
using NorroRel.TRAMP.State;

namespace NorroRel.TRAMP.NegotiationProtocol
{
    /// <summary>
    /// Facade over the SIP sender and receiver that share one TCP connection. payloadState carries
    /// dialog and transaction context between calls, so the send and receive methods must follow
    /// the negotiation order.
    /// </summary>
    class NegotiationProtocolClass
    {
        private LoggerClass Log = null;

        private TCPConnection tcpConn;
        public SIPPayloadState payloadState;
        private Uri currentToURI, currentFromURI;
        private SIPReceiver sipReceiver;
        private SIPSender sipSender;

        public NegotiationProtocolClass(LoggerClass Log)
        {
            this.Log = Log;
            // The sender and receiver get this same connection, so releasing it here closes both
            // directions.
            this.tcpConn = new TCPConnection(Log);
            this.sipReceiver = new SIPReceiver(Log, tcpConn);
            this.sipSender = new SIPSender(Log, tcpConn);
            // The offer is sent as XML, so every message built by this sender carries this media
            // type.
            this.sipSender.mediaType = "text/xml"; // SIP standard uses application/sdp for SDP payload
        }

        public TCPConnection getTCPConnection
        {
            get
            {
                return tcpConn;
            }
        }

        private void Abort()
        {
            // Aborts the thread
            ReleaseResources();
            // Thread.Abort ends the calling thread, so a failed bind or connect never returns to
            // the caller; resources are released first because nothing after this line runs.
            Thread.CurrentThread.Abort();
        }

        public void ReleaseResources()
        {
            // Releasing allocated resources
            Log.WriteDebug("NorroRel.TRAMP.SIP.ReleaseResources(): Releasing resources on negotiation protocol layer.");
            tcpConn.ReleaseResources();
        }

        /// <summary>
        /// The sender keeps this payload for every later request or response until it is set again,
        /// so each send method resets it before sending.
        /// </summary>
        private void InitializePayload(byte[] payload, int payloadLength)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.InitializePayload(): Initializing SIP payload with a payload of length '" + payloadLength + "'.");
            this.sipSender.payloadLength = payloadLength;
            this.sipSender.payload = payload;
        }

        /// <summary>
        /// Blocks until a remote host connects; on failure the calling thread is aborted instead of
        /// returning false.
        /// </summary>
        public void BindAndListenNegotiationProtocolSync(IPAddress ipAddress, int localPort)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.BindAndListenNegotiationProtocolSync(): Entering listening operation on 'SIP core' layer.");
            // Transport layer will bind and listen. Wait for a remote connetion (SYNC)
            if (tcpConn.BindAndListenSync(ipAddress, localPort) == true)
            {
                // TCP connection is established with the remote host
                Log.WriteLog("NorroRel.TRAMP.SIP.BindAndListenNegotiationProtocolSync(): TCP connection with the remote host established.");
            }
            else
            {
                // An error occured on transport protocol
                Log.WriteLogWarning("NorroRel.TRAMP.SIP.BindAndListenNegotiationProtocolSync(): An error occured on transport protocol.");
                Abort();
            }

        }

        /// <summary>
        /// Blocks until the connection is made; on failure the calling thread is aborted instead of
        /// returning false.
        /// </summary>
        public void ConnectNegotiationProtocolSync(IPAddress ipAddress, int remotePort)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.ConnectNegotiationProtocolSync(): Entering connect operation on 'SIP core' layer.");
            // Transport layer will connect (SYNC)
            if (tcpConn.ConnectSync(ipAddress, remotePort) == true)
            {
                // TCP connection is established with the remote host
                Log.WriteLog("NorroRel.TRAMP.SIP.ConnectNegotiationProtocolSync(): TCP connection with the remote host is established.");
            }
            else
            {
                // An error occured on transport layer
                Log.WriteLogWarning("NorroRel.TRAMP.SIP.ConnectNegotiationProtocolSync(): An error occured on transport layer.");
                Abort();
            }
        }

        public void SendNegotiationRequest(IPAddress ipAddress, string selectedLocalIPAddress, byte[] payload, int payloadLength)
        {
            Log.WriteLog("NorroRel.TRAMP.SIP.SendNegotiationRequest(): Sending SIP INVITE to remote host.");

            // Setting request URI (To URI) header part
            currentToURI = new System.Uri("sip:" + ipAddress.ToString() + ";transport=tcp");

            // Setting from URI header part
            currentFromURI = new System.Uri("sip:" + selectedLocalIPAddress + ";transport=tcp");

            Log.WriteDebug("NorroRel.TRAMP.SIP.SendNegotiationRequest(): Setting the RequestURI/ToURI to: '" + currentToURI.ToString() + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SendNegotiationRequest(): Setting the FromURI to: '" + currentFromURI.ToString() + "'.");

            InitializePayload(payload, payloadLength); // Initializes it once for all next SIP requests

            // The sender builds the dialog and transaction state for this INVITE; it is copied out
            // below so the response receive can reuse it.
            sipSender.SIPSendINVITESync(currentToURI, currentFromURI);

            payloadState = sipSender.sipPayloadState; // Context is returned back to application layer
        }

        /// <summary>
        /// Must come after the response to the INVITE has been received, because the ACK relies on
        /// the state the sender already holds.
        /// </summary>
        public void SendAckToNegotiationResponse()
        {
            Log.WriteLog("NorroRel.TRAMP.SIP.SendAckToNegotiationResponse(): Sending SIP ACK request. No content is present.");
            sipSender.payloadLength = 0; // No content is present
            sipSender.payload = null; // No content is present
            // Clears the payload left over from the INVITE so the ACK goes out with no body.
            InitializePayload(null, 0); // No content is present
            sipSender.SIPSendACKSync();
        }

        /// <summary>
        /// Requires payloadState from a received INVITE; if no request was received first,
        /// payloadState is null and the next line throws.
        /// </summary>
        public void SendPositiveNegotiationResponse(byte[] payload, int payloadLength)
        {
            Log.WriteLog("NorroRel.TRAMP.SIP.SendPositiveNegotiationResponse(): Sending SIP 200 OK response on 'SIP transaction user' layer.");
            InitializePayload(payload, payloadLength);
            // The received offer is cleared so the outgoing state holds no inbound body; the
            // response body comes from the payload set above.
            payloadState.content = null; // No content is present
            payloadState.contentLength = 0; // No content is present from the response, but there is from the payload
            // The state goes down to the sender and back up so the dialog and transaction stay the
            // same across both layers.
            sipSender.sipPayloadState = payloadState; // Context is returned back to SIP protocol layer
            sipSender.SIPSend200Sync();
            payloadState = sipSender.sipPayloadState; // Context is returned back to application layer
        }

        /// <summary>
        /// Same order as the 200 response: payloadState must come from a received INVITE.
        /// </summary>
        public void SendNegativeNegotiationResponse(byte[] payload, int payloadLength)
        {
            Log.WriteLog("NorroRel.TRAMP.SIP.SendNegativeNegotiationResponse(): Sending SIP 488 NOT ACCEPTABLE HERE response on 'SIP transaction user' layer.");
            InitializePayload(payload, payloadLength);
            payloadState.content = null; // No content is present
            payloadState.contentLength = 0; // No content is present
            sipSender.sipPayloadState = payloadState; // Context is returned back to SIP protocol layer
            sipSender.SIPSend488Sync();
            payloadState = sipSender.sipPayloadState; // Context is returned back to application layer
        }

        public void SendNegativeNegotiationResponseNotFound(byte[] payload, int payloadLength)
        {
            Log.WriteLog("NorroRel.TRAMP.SIP.SendNegativeNegotiationResponse(): Sending SIP 404 NOT FOUND response on 'SIP transaction user' layer.");
            InitializePayload(payload, payloadLength);
            payloadState.content = null; // No content is present
            payloadState.contentLength = 0; // No content is present
            sipSender.sipPayloadState = payloadState; // Context is returned back to SIP protocol layer
            sipSender.SIPSend404Sync();
            payloadState = sipSender.sipPayloadState; // Context is returned back to application layer
        }

        public void SendNegativeNegotiationResponseBadRequest(byte[] payload, int payloadLength)
        {
            Log.WriteLog("NorroRel.TRAMP.SIP.SendNegativeNegotiationResponseBadRequest(): Sending SIP 400 BAD REQUEST response on 'SIP transaction user' layer.");
            InitializePayload(payload, payloadLength);
            payloadState.content = null; // No content is present
            payloadState.contentLength = 0; // No content is present
            sipSender.sipPayloadState = payloadState; // Context is returned back to SIP protocol layer
            sipSender.SIPSend400Sync();
            payloadState = sipSender.sipPayloadState; // Context is returned back to application layer
        }

        /// <summary>
        /// Replaces payloadState with what the receiver builds, dropping any earlier context.
        /// </summary>
        public void ReceiveNegotiationRequest()
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.ReceiveNegotiationRequest(): Receiving SIP INVITE request.");

            // Receives the SIP negotiation request
            sipReceiver.SIPReceiveSync(true);

            Log.WriteLog("NorroRel.TRAMP.SIP.ReceiveNegotiationRequest(): Received SIP INVITE request from 'SIP transaction' layer. Passing state object.");

            // Everything done. Returning to upper layer..
            payloadState = sipReceiver.sipPayloadState;
        }

        /// <summary>
        /// The state from the INVITE is handed to the receiver first so it can match the response
        /// to that transaction; rType then tells the caller which response arrived.
        /// </summary>
        public void ReceiveResposeAfterNegotiationRequest()
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.ReceiveResposeAfterNegotiationRequest(): Receiving SIP response after SIP INVITE to the peer.");

            sipReceiver.sipPayloadState = payloadState; // Context is given again to the SIP protocol layer
            sipReceiver.SIPReceiveSync(true);

            Log.WriteLog("NorroRel.TRAMP.SIP.ReceiveResposeAfterNegotiationRequest(): Received SIP response from 'SIP transaction' layer. Passing state object.");

            // Everything done. Returning to upper layer..
            payloadState = sipReceiver.sipPayloadState;
        }

        /// <summary>
        /// Called by the side that sent a response, to wait for the peer's ACK before the transfer
        /// goes on.
        /// </summary>
        public void ReceiveAckOnResponseToNegotiationRequest()
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.ReceiveAckOnResponseToNegotiationRequest(): Receiving SIP ACK request as answer to SIP response to the peer.");

            sipReceiver.SIPReceiveSync(true);

            Log.WriteLog("NorroRel.TRAMP.SIP.ReceiveAckOnResponseToNegotiationRequest(): Received SIP ACK request from 'SIP transaction' layer. Passing state object.");

            // Everything done. Returning to upper layer..
            payloadState = sipReceiver.sipPayloadState;
        }
    }
}
