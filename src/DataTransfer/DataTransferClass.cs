/*
 * Runs one side of a transfer session. It first does a rendezvous exchange over an existing TCP
 * connection, carrying SDP text payloads, then moves the data over MSRP, then does a session
 * cancellation exchange. TransferData picks the role from source. The sender builds its payload,
 * sends the request, reads the peer's a=path into the remote MSRP URI, acks and sends the data,
 * timing both phases. The receiver starts a listening thread, parses the request, answers from
 * result, and waits for that thread's signal before receiving. Steps share state through fields,
 * and several failures end the calling thread through Abort.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Diagnostics;
using System.Net.Sockets;

namespace NorroRel.TRAMP.DataTransfer
{
    class DataTransferClass
    {
        /// <summary>
        /// Measure the rendezvous and data phases on the sending side only; their times are logged
        /// only when logging is otherwise off.
        /// </summary>
        Stopwatch rendezvousSw = new Stopwatch();
        Stopwatch dataTransferSw = new Stopwatch();

        Logger.LoggerClass Log;

        RendezvousProtocol.RendezvousProtocolClass rendezvousProtcol;
        /// <summary>
        /// Receiver-side parsing outcome. TransferData resets it to OK, and
        /// CreateRemotePartOfDataTransferSession sets NOTFOUND when no path is found. It then
        /// decides which response is sent and how the ack is handled.
        /// </summary>
        RendezvousProtocol.RandezvousProtocolParsingResult result;
        /// <summary>
        /// Payload of the last message received through rendezvousProtcol. It must be set by a
        /// receive step before CreateRemotePartOfDataTransferSession or
        /// AckResponseToRendezvousRequest read it.
        /// </summary>
        State.SIPPayloadState state;

        string selectedLocalIPAddress;
        bool source;
        MSRP.MSRPClass msrp;
        /// <summary>
        /// Set by Bind on the listening thread once msrp.BindAndListenMSRPSync returns; the
        /// receiving thread blocks on it before ReceiveData.
        /// </summary>
        ManualResetEvent syncNegotiationAndDataTransfer;

        TimeSpan rendezvousTimeSpan;
        TimeSpan dataTransferTimeSpan;

        /// <summary>
        /// UTF-8 bytes of the local SDP document, sent either in the request (sender) or in the
        /// response (receiver).
        /// </summary>
        byte[] payload;
        int payloadLength;
        
        public DataTransferClass(Logger.LoggerClass Log, string selectedLocalIPAddress, object gui)
        {
            this.Log = Log;
            // One MSRP object per instance, reused by every TransferData call on it.
            this.msrp = new MSRP.MSRPClass(Log, gui);
            this.selectedLocalIPAddress = selectedLocalIPAddress;
            this.syncNegotiationAndDataTransfer = new ManualResetEvent(false);

            return;
        }

        /// <summary>
        /// Resources are released before Thread.Abort because the abort ends the calling thread,
        /// and no code after an Abort call in the caller runs on that thread.
        /// </summary>
        void Abort()
        {
            ReleaseResources();
            Thread.CurrentThread.Abort();
        }

        /// <summary>
        /// ipAddress is used only by the sender. A new rendezvous protocol object is created on
        /// tcpConn for each call.
        /// </summary>
        public void TransferData(bool source, Transport.TCPConnection tcpConn, IPAddress ipAddress)
        {
            this.source = source;

            rendezvousProtcol = new RendezvousProtocol.RendezvousProtocolClass(Log, tcpConn);
            result = RendezvousProtocol.RandezvousProtocolParsingResult.OK;

            if (source)
            {
                // The local URI must exist before the payload is built, because the payload's
                // a=path line is taken from msrp.localMSRPUri.
                CreateLocalPartOfDataTransferSession(selectedLocalIPAddress);
                InitializeRandezvousPayload(selectedLocalIPAddress);

                // Starting the rendezvous stopwatch.
                rendezvousSw.Restart();

                SendRendezvousRequest(ipAddress, selectedLocalIPAddress);
                // Stores the response payload in state, which the next step parses for the peer's
                // path.
                ReceiveResposeAfterRendezvousRequest();

                // On the sender, a missing path aborts the thread instead of setting result.
                CreateRemotePartOfDataTransferSession();

                // The ack is sent before the response type is checked, so a NOTFOUND response is
                // still acknowledged before the abort.
                AckResponseToRendezvousRequest();

                // Stoping the rendezvous stopwatch.
                rendezvousSw.Stop();

                // Starting the data transfer stopwatch.
                dataTransferSw.Restart();

                SendData();

                // Stoping the data transfer stopwatch.
                dataTransferSw.Stop();

                // Logging the measured durations when logging is otherwise turned off.
                if (!Log.WriteToLog)
                {
                    // Logging is switched on only long enough to write the two durations, then
                    // switched back off. When logging is already on, the durations are not written
                    // here.
                    Log.WriteToLog = true;

                    Log.WriteLog("NorroRel.TRAMP.DataTransfer.TransferData(): Writing the rendezvous protocol duration to the log file.");
                    rendezvousTimeSpan = rendezvousSw.Elapsed;
                    Log.WriteLog("NorroRel.TRAMP.DataTransfer.TransferData(): The rendezvous protocol took '" + rendezvousTimeSpan.TotalMilliseconds + "' ms.");

                    Log.WriteLog("NorroRel.TRAMP.DataTransfer.TransferData(): Writing data transfer duration to the log file.");
                    dataTransferTimeSpan = dataTransferSw.Elapsed;
                    Log.WriteLog("NorroRel.TRAMP.DataTransfer.TransferData(): The data transfer took '" + dataTransferTimeSpan.TotalMilliseconds + "' ms.");

                    Log.WriteToLog = false;
                }

                // The sender starts the session cancellation only after the data has been sent.
                SendRendezvousSessionCancellationRequest();
                ReceiveResponseAfterRendezvousSessionCancellationRequest();
            }
            else
            {
                // The local URI is computed first because the payload built after parsing includes
                // it.
                CreateLocalPartOfDataTransferSession(selectedLocalIPAddress);
                // Cleared before the listening thread starts, so that only this transfer's
                // listening socket and connection can signal them.
                syncNegotiationAndDataTransfer.Reset();
                msrp.tcpConn.listening.Reset();
                // Starts a separate thread running Bind, which blocks until an MSRP connection
                // arrives.
                BindAndListenMSRP();

                ReceiveRendezvousRequest();
                // A missing path here only sets result to NOTFOUND, so the receiver can still
                // answer with a negative response.
                CreateRemotePartOfDataTransferSession();

                // Built after parsing because the same payload goes out in both positive and
                // negative responses.
                InitializeRandezvousPayload(selectedLocalIPAddress);

                // The sender connects as soon as it has the positive response, so the listening
                // thread must listen by then, unless it has aborted.
                while (!msrp.tcpConn.listening.WaitOne(10) && !msrp.aborted)
                {
                }

                // Chooses a positive or negative response from result.
                SendResponseToRendezvousRequest();
                ReceiveAckOnResponseToRendezvousRequest();

                // Checked first because WaitOne below has no timeout.
                if(!msrp.aborted)
                {
                    // Waiting for the listening thread to signal that the remote peer has connected.
                    Log.WriteDebug("NorroRel.TRAMP.DataTransfer.TransferData(): Waiting for the connection request from the remote peer in order to continue data transfer receive.");
                    // Blocks until Bind sets the event after the peer connects.
                    syncNegotiationAndDataTransfer.WaitOne();
                }
                else
                {
                    Log.WriteLogWarning("NorroRel.TRAMP.DataTransfer.TransferData(): The connection was aborted on the receiving thread. Unable to continue. Aborting the main thread.");
                    Abort();
                }

                Log.WriteDebug("NorroRel.TRAMP.DataTransfer.TransferData(): Connection to the remote host is established. Continuing to the data transfer.");

                ReceiveData();

                // The receiver waits for the sender's cancellation request and then answers it.
                ReceiveRendezvousSessionCancelationRequest();
                SendResponseToRendezvousSessionCancelationRequest();
            }

            return;
        }

        void SendRendezvousSessionCancellationRequest()
        {
            rendezvousProtcol.SendSessionCancellationRequest();
        }

        void ReceiveResponseAfterRendezvousSessionCancellationRequest()
        {
            rendezvousProtcol.ReceiveResponseAfterSessionCancellationRequest();
        }

        void PassiveSessionRelease()
        { 

        }

        void BindAndListenMSRP()
        {
            // A new thread is started for each call. Bind does not read the object passed to it.
            Thread thread = new Thread(Bind);
	        thread.Start(this);

	        return;
        }

        void SendData()
        {
	        msrp.TransferData();
	        
            return;
        }

        /// <summary>
        /// Runs on the listening thread. It blocks in BindAndListenMSRPSync until that call
        /// returns, then signals the waiting receiver thread.
        /// </summary>
        public void Bind(object state)
        {
	        msrp.BindAndListenMSRPSync();

            // Signalling the parent function that the connection is established and data transfer can continue.
            Log.WriteDebug("NorroRel.TRAMP.DataTransfer.Bind(): Signalling the main thread so that the data transfer can begin.");
            syncNegotiationAndDataTransfer.Set();

	        return;
        }

        /// <summary>
        /// Requires rendezvousProtcol, which is created in TransferData, so it is only usable after
        /// TransferData has started.
        /// </summary>
        public void ReleaseResources()
        {
            Log.WriteLog("NorroRel.TRAMP.DataTransfer.ReleaseResources(): Releasing network resources in the 'Data Transfer' layer.");
            rendezvousProtcol.ReleaseResources();
            msrp.ReleaseResources();

            return;
        }

        void ReceiveRendezvousSessionCancelationRequest()
        {
            rendezvousProtcol.ReceiveSessionCancelationRequest();

            return;
        }

        void SendResponseToRendezvousSessionCancelationRequest()
        {
            rendezvousProtcol.SendResponseToSessionCancelationRequest();

            return;
        }
        
        void ReceiveData()
        {
	        msrp.ReceiveTransferedData();

            return;
        }

        // This step creates a data structure which represents the local part of the
        // established data transfer session.
        void CreateLocalPartOfDataTransferSession(string selectedLocalIPAddress)
        {
            msrp.CalculateLocalMSRPUri(selectedLocalIPAddress);
            return;
        }

        // This step creates a data structure which represents the remote part of the
        // established data transfer session.
        void CreateRemotePartOfDataTransferSession()
        {
            // remotePath keeps its initial value if no path line is found.
            bool found = false;
            string remotePath = "";

            // Convert the byte array to a string.
            string sdpPayload = new UTF8Encoding().GetString(state.content);

            // Parse it into lines.
            string[] lines = sdpPayload.Split(new string[] { "\r\n" }, StringSplitOptions.None);

            // Parse lines.
            Log.WriteLog("NorroRel.TRAMP.DataTransfer.CreateRemotePartOfDataTransferSession(): Parsing received SDP document.");
            foreach (string line in lines)
            {
                // Look for the path attribute.
                if (line.StartsWith("a=path"))
                {
                    // Mark that we found it.
                    found = true;

                    // Get just the path atttribute value.
                    remotePath = line.Substring(7, line.Length-7) ;

                    Log.WriteLog("NorroRel.TRAMP.DataTransfer.CreateRemotePartOfDataTransferSession(): Found remote msrpURI in the received SDP document '" + remotePath + "'.");

                    // Break out of the loop is we found one path atttribute since in this case there should be only one.
                    break;
                }
            }

            // Check that we found the PATH attribute.
            if (!found)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.DataTransfer.CreateRemotePartOfDataTransferSession(): Unable to find path attribute in the received SDP document. Aborting.");
                
                // Only the sender aborts. The receiver records NOTFOUND and still passes the unset
                // remotePath on to UpdateRemoteMSRPUri.
                if(!source)
                    result = RendezvousProtocol.RandezvousProtocolParsingResult.NOTFOUND;
                else
                    Abort();
            }

            msrp.UpdateRemoteMSRPUri(remotePath);

            return;
        }

        void InitializeRandezvousPayload(string selectedLocalIPAddress)
        {
            // Lines are CRLF-terminated so the peer's parser, which splits on CRLF, sees each
            // attribute as one line.
            StringBuilder sdpDocument = new StringBuilder();
            sdpDocument.Append("v=0");
            sdpDocument.Append("\r\n");
            // The two session values come from msrp.GetRandomNumberString(10); the address is the
            // selected local IP.
            sdpDocument.Append("o=- " + msrp.GetRandomNumberString(10) + " " + msrp.GetRandomNumberString(10) + " IN IP4 " + selectedLocalIPAddress);
            sdpDocument.Append("\r\n");
            sdpDocument.Append("s=-");
            sdpDocument.Append("\r\n");
            sdpDocument.Append("c=IN IP4 " + selectedLocalIPAddress);
            sdpDocument.Append("\r\n");
            sdpDocument.Append("t=0 0");
            sdpDocument.Append("\r\n");
            sdpDocument.Append("m=message " + MSRP.MSRPClass.c_default_msrp_port + " TCP/MSRP *");
            sdpDocument.Append("\r\n");
            sdpDocument.Append("a=accept-types:application/octet-stream");
            sdpDocument.Append("\r\n");
            sdpDocument.Append("a=accept-wrapped-types:*");
            sdpDocument.Append("\r\n");
            // The peer reads this line to learn this side's MSRP URI.
            sdpDocument.Append("a=path:" + msrp.localMSRPUri.ToString());
            sdpDocument.Append("\r\n");

            Log.WriteDebug("NorroRel.TRAMP.DataTransfer.InitializeRandezvousPayload(): Constructed rendezvous payload is: \r\n\r\n" + sdpDocument.ToString());

            payload = new UTF8Encoding().GetBytes(sdpDocument.ToString());
            // The byte count, not the string length, is passed on when the payload is sent.
            payloadLength = payload.Length;

            return;
        }

        void SendRendezvousRequest(IPAddress ipAddress, string selectedLocalIPAddress)
        {
            Log.WriteLog("NorroRel.TRAMP.DataTransfer.SendRendezvousRequest(): Sending rendezvous request to the remote host.");
            
            rendezvousProtcol.SendRendezvousRequest(ipAddress, selectedLocalIPAddress, payload, payloadLength);
            
            Log.WriteDebug("NorroRel.TRAMP.Negotiation.SendNegotiationRequest(): Returned from SendRendezvousRequest function.");

            return;
        }

        void ReceiveResposeAfterRendezvousRequest()
        {
            Log.WriteLog("NorroRel.TRAMP.DataTransfer.ReceiveResposeAfterRendezvousRequest(): Receiving response after rendezvous request.");

            rendezvousProtcol.ReceiveResposeAfterRendezvousRequest();

            Log.WriteLogSuccess("NorroRel.TRAMP.DataTransfer.ReceiveResposeAfterRendezvousRequest(): Received response to rendezvous request.");

            // Read only after the response has arrived, so that state holds the response rather
            // than an earlier message.
            state = rendezvousProtcol.payloadState;

            return;
        }

        void AckResponseToRendezvousRequest()
        {
            Log.WriteLog("NorroRel.TRAMP.DataTransfer.AckResponseToRendezvousRequest(): Acknowledging response to negotiation request.");
            
            rendezvousProtcol.SendAckToRendezvousResponse();

            // Check the result of the negotiation process.
            switch (state.rType)
            {
                case State.SIPPayloadState.receivedResponseType.OK:

                    Log.WriteLogSuccess("NorroRel.TRAMP.DataTransfer.AckResponseToRendezvousRequest(): Renedzvous is finished. Moving on to the data transfer.");
                    break;

                case State.SIPPayloadState.receivedResponseType.NOTFOUND:

                    Log.WriteLogWarning("NorroRel.TRAMP.DataTransfer.AckResponseToRendezvousRequest(): Acknowledged negative rendezvous response due to non-existant resources. Aborting.");
                    Abort();
                    break;
            }

            return;
        }

        void ReceiveRendezvousRequest()
        {
            Log.WriteLog("NorroRel.TRAMP.DataTransfer.ReceiveRendezvousRequest(): Entering negotiation protocol layer to listen for negotiation request.");

            rendezvousProtcol.ReceiveRendezvousRequest();

            // Keeps the request payload so CreateRemotePartOfDataTransferSession can parse it.
            state = rendezvousProtcol.payloadState;

            Log.WriteDebug("NorroRel.TRAMP.DataTransfer.ReceiveRendezvousRequest(): Negotiation layer returned negotiation request. Running negotiation algorithm.");
            
            return;
        }

        void SendResponseToRendezvousRequest()
        {
	        // Both positive and negative responses carry the local payload. Any result other than
	        // OK or NOTFOUND aborts without sending a response.
	        switch(result)
	        {
		        case RendezvousProtocol.RandezvousProtocolParsingResult.OK:

                    Log.WriteLogSuccess("NorroRel.TRAMP.DataTransfer.SendResponseToRendezvousRequest(): Data transfer is possible. Returning positive response.");
			        rendezvousProtcol.SendPositiveRendezvousResponse(payload, payloadLength);
			        Log.WriteDebug("NorroRel.TRAMP.DataTransfer.SendResponseToRendezvousRequest(): Positive response sent.");
			        break;

		        case RendezvousProtocol.RandezvousProtocolParsingResult.NOTFOUND:

                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.SendResponseToRendezvousRequest(): Data transfer is not possible. Returning negative response.");
			        rendezvousProtcol.SendNegativeRendezvousResponse(payload, payloadLength);
			        Log.WriteDebug("NorroRel.TRAMP.DataTransfer.RunNegotiationAlgorithm(): Negative response sent.");
			        break;

                default:

                    Log.WriteLogWarning("NorroRel.TRAMP.DataTransfer.SendResponseToRendezvousRequest(): Unknown result from rendezvous payload parsing. Aborting.");
                    Abort();
			        break;
	        }

	        return;
        }

        public void ReceiveAckOnResponseToRendezvousRequest()
        {
            // The ack is received before result is checked, so on NOTFOUND the negative exchange
            // completes before the thread is aborted.
            rendezvousProtcol.ReceiveAckOnResponseToRendezvousRequest();

	        switch(result)
	        {
		        case RendezvousProtocol.RandezvousProtocolParsingResult.OK:

                    Log.WriteLogSuccess("NorroRel.TRAMP.DataTransfer.ReceiveAckOnResponseToRendezvousRequest(): Received ack on positive response to rendezvous request.");
			        break;

		        case RendezvousProtocol.RandezvousProtocolParsingResult.NOTFOUND:

                    Log.WriteLogWarning("NorroRel.TRAMP.DataTransfer.ReceiveAckOnResponseToRendezvousRequest(): Received ack on negative response. Stoping data transfer process.");
			        Abort();
			        break;

                default:

                    Log.WriteLogWarning("NorroRel.TRAMP.DataTransfer.ReceiveAckOnResponseToRendezvousRequest(): Unknown result from rendezvous payload parsing. Aborting.");
                    Abort();
			        break;
	        }

	        return;
        }
    }
}
