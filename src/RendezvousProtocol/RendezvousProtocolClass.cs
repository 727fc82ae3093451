using System;
using System.Linq;


using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using NorroRel.TRAMP.Logger;
using NorroRel.TRAMP.Transport;
using NorroRel.TRAMP.State;
using NorroRel.TRAMP.SIP;

namespace NorroRel.TRAMP.RendezvousProtocol
{
    /// <summary>
    /// Drives the session-setup exchange over one TCP connection. Each public method is a single
    /// blocking step, and payloadState carries the exchange state from one step to the next.
    /// </summary>
    class RendezvousProtocolClass
    {
        //local fields:
        LoggerClass Log;
        public TCPConnection tcpConn;
        SIPReceiver sipReceiver;
        SIPSender sipSender;
        /// <summary>
        /// Every receive step overwrites this with the receiver's result. The response senders hand
        /// it to the sender first and then take back the sender's copy.
        /// </summary>
        public SIPPayloadState payloadState;
        /// <summary>
        /// These are assigned only in SendRendezvousRequest. A BYE therefore reuses the addresses
        /// of the last INVITE this instance sent.
        /// </summary>
        private Uri currentToURI;
        private Uri currentFromURI;

        /**************************************************************
        * Constructor
        **************************************************************/
        public RendezvousProtocolClass(LoggerClass Log, TCPConnection tcpConn)
        {
            //initialize fields:
            this.Log = Log;
            this.tcpConn = tcpConn;
            //create the instance for the receiving and sending entity:
            sipReceiver = new SIPReceiver(Log, tcpConn);
            // Sender and receiver share the same tcpConn, so requests and responses travel over
            // one connection.
            sipSender = new SIPSender(Log, tcpConn);
            //set media type to application/sdp
            sipSender.mediaType = "application/sdp";
        }


        /**************************************************************
        * Method to clean up unused ressources
        * --> calles the TCP methods for returning the socket
        **************************************************************/
        public void ReleaseResources()
        {
            //write to log
            Log.WriteDebug("NorroRel.TRAMP.RendezvousProtocol.ReleaseResources(): Releasing resoures on the rendezvous protocol layer.");

            //release all handles, so that resources can be freed up
            if (tcpConn != null) tcpConn.ReleaseResources();
        }

        /// <summary>
        /// The length is stored as given and is not taken from the array, so the caller must keep
        /// the two consistent. A null payload with length 0 means no body.
        /// </summary>
        private void InitializePayload(byte[] payload, int payloadLength)
        {
            //write to debug
            Log.WriteDebug("NorroRel.TRAMP.RendezvousProtocol.InitializePayload(): Initializing SIP payload with a payload of length '" + payloadLength + "'.");

            //set payload and its length:
            sipSender.payloadLength = payloadLength;
            sipSender.payload = payload;
        }

        //method to send rendezvous request (SIP INVITE)
        public void SendRendezvousRequest(System.Net.IPAddress ipAddress, string selectedLocalIPAddress, byte[] payload, int payloadLength)
        {
            //write to log
            Log.WriteLog("NorroRel.TRAMP.RendezvousProtocol.SendRendezvousRequest(): Sending SIP INVITE to remote host.");

            //build request URI from function parameters
            currentToURI = new Uri("sip:" + ipAddress.ToString() + ";transport=tcp");
            currentFromURI = new Uri("sip:" + selectedLocalIPAddress + ";transport=tcp");
            
            //write to debug
            Log.WriteDebug("NorroRel.TRAMP.RendezvousProtocol.SendRendezvousRequest(): Setting the RequestURI/ToURI to: '" + currentToURI.ToString() + "'.");
            Log.WriteDebug("NorroRel.TRAMP.RendezvousProtocol.SendRendezvousRequest(): Setting the FromURI to: '" + currentFromURI.ToString() + "'.");

            //initialize payload:
            InitializePayload(payload, payloadLength);

            //call method to send SIP INVITE:
            sipSender.SIPSendINVITESync(currentToURI, currentFromURI);

            //set payloadState variable from state object retrieved from sip transaction layer
            payloadState = sipSender.sipPayloadState;
        }

        //method to wait for SIP transactional layer to receive the response from remote
        public void ReceiveResposeAfterRendezvousRequest()
        {
            //write to debug
            Log.WriteDebug("NorroRel.TRAMP.RendezvousProtocol.ReceiveResposeAfterRendezvousRequest(): Receiving SIP response after SIP INVITE to the peer.");

            //set state object
            sipReceiver.sipPayloadState = payloadState;

            //call sip transactinonal layer
            sipReceiver.SIPReceiveSync(true);
            
            //write to log
            Log.WriteLog("NorroRel.TRAMP.RendezvousProtocol.ReceiveResposeAfterRendezvousRequest(): Received SIP response from 'SIP transaction' layer. Passing state object.");

            //set payload state to retrieved state:
            payloadState = sipReceiver.sipPayloadState;
        }

        /// <summary>
        /// payloadState must already be set by an earlier receive step, because its fields are
        /// written below.
        /// </summary>
        public void SendResponseToSessionCancelationRequest()
        {
            //write to log
            Log.WriteLog("NorroRel.TRAMP.RendezvousProtocol.SendResponseToSessionCancelationRequest(): Sending SIP 200 OK response to 'SIP transaction user' layer.");

            //build the state to transfer from:
            InitializePayload(null, 0);
            // The content fields are cleared before the state is handed to the sender. This reply
            // carries no body.
            payloadState.content = null;
            payloadState.contentLength = 0;

            //set state for further transfer
            sipSender.sipPayloadState = payloadState;

            //call sip transaction layer:
            sipSender.SIPSend200Sync();

            //set state after recetion
            payloadState = sipSender.sipPayloadState;
        }

        /// <summary>
        /// Waits for the reply to a BYE in the same way as after an INVITE. The current state is
        /// handed to the receiver first, so it continues from this exchange.
        /// </summary>
        public void ReceiveResponseAfterSessionCancellationRequest()
        {
            //write to debug
            Log.WriteDebug("NorroRel.TRAMP.RendezvousProtocol.ReceiveResponseAfterSessionCancellationRequest(): Receiving SIP response after SIP BYE to the peer.");

            //set state object
            sipReceiver.sipPayloadState = payloadState;

            //call sip transactinonal layer
            sipReceiver.SIPReceiveSync(true);

            //write to log
            Log.WriteLog("NorroRel.TRAMP.RendezvousProtocol.ReceiveResponseAfterSessionCancellationRequest(): Received SIP response from 'SIP transaction' layer. Passing state object.");

            //set payload state to retrieved state:
            payloadState = sipReceiver.sipPayloadState;
        }
        //method to send ACK to rendezvous response
        public void SendAckToRendezvousResponse()
        {
            //write to log
            Log.WriteLog("NorroRel.TRAMP.RendezvousProtocol.SendAckToRendezvousResponse(): Sending SIP ACK request. No content is present.");

            //intialize payload to null (no content is sent)
            InitializePayload(null, 0);

            //call method to send SIP ACK:
            sipSender.SIPSendACKSync();
        }

        //method to send session cancellation request (SIP BYE)
        public void SendSessionCancellationRequest()
        {
            //write to log
            Log.WriteLog("NorroRel.TRAMP.RendezvousProtocol.SendSessionCancellationRequest(): Sending SIP BYE request. No content is present.");

            //intialize payload to null (no content is sent)
            InitializePayload(null, 0);

            //call sip transaction method to terminate current session
            sipSender.SIPSendBYESync(currentToURI, currentFromURI);
        }

        //methods to receive rendezvous/session cancellation requests
        public void ReceiveRendezvousRequest()
        {
            //write to debug
            Log.WriteDebug("NorroRel.TRAMP.RendezvousProtocol.ReceiveRendezvousRequest(): Receiving SIP INVITE request.");

            //call sip transactinonal layer
            sipReceiver.SIPReceiveSync(true);

            //write to log
            Log.WriteLog("NorroRel.TRAMP.RendezvousProtocol.ReceiveRendezvousRequest(): Received SIP INVITE request from 'SIP transaction' layer. Passing state object.");

            //retrieve and store state from sip transactinoal layer
            payloadState = sipReceiver.sipPayloadState;
        }

        /// <summary>
        /// Unlike the response receives, this does not pass payloadState in. The receiver starts
        /// from the state it kept from its own last call.
        /// </summary>
        public void ReceiveSessionCancelationRequest()
        {
            //write to debug
            Log.WriteDebug("NorroRel.TRAMP.RendezvousProtocol.ReceiveSessionCancelationRequest(): Receiving SIP BYE request.");

            //call sip transactinonal layer
            sipReceiver.SIPReceiveSync(true);

            //write to debug
            Log.WriteDebug("NorroRel.TRAMP.RendezvousProtocol.ReceiveSessionCancelationRequest(): Received SIP BYE request from 'SIP transaction' layer. Passing state object.");

            //retrieve and store state from sip transactinoal layer
            payloadState = sipReceiver.sipPayloadState;
        }

        /// <summary>
        /// payloadState must be non-null here, so an INVITE has to be received first. The body
        /// travels in sipSender.payload, while the state's content fields are cleared.
        /// </summary>
        public void SendPositiveRendezvousResponse(byte[] payload, int payloadLength)
        {
            //write to log
            Log.WriteLog("NorroRel.TRAMP.RendezvousProtocol.SendPositiveRendezvousResponse(): Sending SIP 200 OK response on 'SIP transaction user' layer.");

            //prepare state for transactional layer and transfer
            InitializePayload(payload, payloadLength);
            // The state's content fields are cleared before the state goes to the sender, so they
            // do not hold the payload set just above.
            payloadState.content = null;
            payloadState.contentLength = 0;
            sipSender.sipPayloadState = payloadState;

            //call sip transaction layer
            sipSender.SIPSend200Sync();

            //prepare state for reception
            payloadState = sipSender.sipPayloadState;
        }

        /// <summary>
        /// This follows the same sequence as the positive response, but the sender is asked for a
        /// 488 reply.
        /// </summary>
        public void SendNegativeRendezvousResponse(byte[] payload, int payloadLength)
        {
            //write to log
            Log.WriteLog("NorroRel.TRAMP.RendezvousProtocol.SendNegativeRendezvousResponse(): Sending SIP 400 Bad Request response on 'SIP transaction user' layer.");

            //prepare state for transactional layer and transfer
            InitializePayload(payload, payloadLength);
            payloadState.content = null;
            payloadState.contentLength = 0;
            sipSender.sipPayloadState = payloadState;

            //call sip transaction layer
            sipSender.SIPSend488Sync();

            //prepare state for reception
            payloadState = sipSender.sipPayloadState;
        }
        //method to receive acknoledgement of negative confirmation/confirmation
        public void ReceiveAckOnResponseToRendezvousRequest()
        {
            //write to debug
            Log.WriteDebug("NorroRel.TRAMP.DataTransfer.ReceiveAckOnResponseToRendezvousRequest(): Receiving SIP ACK request as answer to SIP response to the peer.");

            //call sip transactinonal layer
            sipReceiver.SIPReceiveSync(true);

            //write to log
            Log.WriteLog("NorroRel.TRAMP.DataTransfer.ReceiveAckOnResponseToRendezvousRequest(): Received SIP ACK request from 'SIP transaction' layer. Passing state object.");

            //retrieve and store state from sip transactinoal layer
            payloadState = sipReceiver.sipPayloadState;
        }
    }
}
