/*
 * Negotiates whether an application can migrate between two hosts. The hosts exchange XML
 * documents over a blocking protocol connection, and each document lists resource variables with
 * their resources. The listening side (ActionType.BIND) binds and receives a request, then
 * compares the received entries with a stored local file. It sends a positive or negative answer
 * and waits for an acknowledgement. The connecting side validates and sends its local resource
 * file, then waits for the answer, acknowledges it and times the round trip. The steps share the
 * payload, payloadLength, migrationType and negotiationAlgorithmResult fields, and every failure
 * path ends in Abort, which releases the network resources and aborts the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using NorroRel.TRAMP.Logger;
using NorroRel.TRAMP.Transport;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;
using System.Xml;
using NorroRel.TRAMP.NegotiationProtocol;
using System.Security.Cryptography;
using NorroRel.TRAMP.State;
using NorroRel.TRAMP.negotiation_and_data_transfer_module;
using System.Diagnostics;

namespace NorroRel.TRAMP.Negotiation
{
    /// <summary>
    /// Holds the state of one negotiation. Negotiate runs the whole exchange for the role given to
    /// the constructor and blocks the caller's thread until it returns or aborts.
    /// </summary>
    class NegotiationClass
    {
        // Negotiation constant declarations.
        private const string c_rvns_namespace = "http://www.norrorel.no/XMLSchema/TRAMP/resourceVariables";
        /// <summary>
        /// Local application description that the constructor loads into appList. Its appName is
        /// what a PULL request is matched against. All three input files are read from fixed paths
        /// on the local disk.
        /// </summary>
        private const string c_application_resource_file_path = @"c:\temp\application_resource_needs.xml";
        /// <summary>
        /// Schema used for every validation in this class, both for local files and for payloads
        /// received from the peer.
        /// </summary>
        private const string c_payload_schema_file_path = @"c:\temp\schema.xsd";        
        /// <summary>
        /// Local resource description. The connecting side sends it as the request payload, and the
        /// listening side compares a PUSH request's needs against it.
        /// </summary>
        private const string c_local_resources_file_path = @"c:\temp\local_resources.xml";

        // Public variables
        public TCPConnection tcpConn;
        /// <summary>
        /// Local address given by the caller. The connecting side logs it and passes it to the
        /// protocol layer together with the request.
        /// </summary>
        public string selectedLocalIPAddress;
        /// <summary>
        /// On the connecting side this is the remote listener's address; on the listening side it
        /// is the local address to bind. The same field serves both roles.
        /// </summary>
        public IPAddress ipAddress;
        /// <summary>
        /// On the listening side, RunNegotiationAlgorithm sets this from the received direction
        /// element; the connecting side sets it to PULL itself. Negotiate derives its return value
        /// from it.
        /// </summary>
        public MigrationType migrationType;

        // Private variables
        private LoggerClass Log;                
        /// <summary>
        /// Chooses the branch in Negotiate: BIND listens for a request, and any other value
        /// connects to the remote host.
        /// </summary>
        private ActionType aType;
        /// <summary>
        /// Byte count of payload, passed explicitly to every protocol call. SendNegotiationRequest
        /// refuses to send when it is 0.
        /// </summary>
        private int payloadLength = 0;
        /// <summary>
        /// Bytes of the current outgoing message. On the connecting side they are the raw local
        /// resource file. On the listening side RunNegotiationAlgorithm sets them to the built
        /// answer or to the echoed request.
        /// </summary>
        private byte[] payload;
        /// <summary>
        /// Copy of the protocol layer's payloadState reference, taken at the start of
        /// RunNegotiationAlgorithm. Its content and contentLength hold the received request.
        /// </summary>
        private SIPPayloadState state;
        /// <summary>
        /// Result of the matching. Each run starts at OK; any unmatched or failed required resource
        /// moves it to NOTACCEPTABLEHERE, and nothing later in that run sets it back to OK, so a
        /// single failure decides the answer.
        /// </summary>
        private NegotiationAlgorithmResult negotiationAlgorithmResult;
        /// <summary>
        /// Elapsed time copied from sipSw, used only for the timing log line in Negotiate.
        /// </summary>
        private TimeSpan sipTimeSpan;
        /// <summary>
        /// Times the connecting side's exchange: it starts just before the request is sent and
        /// stops after the ack has been sent.
        /// </summary>
        private Stopwatch sipSw = new Stopwatch();

        // Privte parameters comming from the GUI or other classses
        private int port;

        // Other
        private NegotiationProtocolClass negotiationProtocol;

        /// <summary>
        /// Maps each loaded document back to the path it came from, so IsAppMigrateble can return
        /// the file path of a match. XmlDocument does not override Equals, so keys match by
        /// reference: only the exact instances stored by the constructor find their path.
        /// </summary>
        private Dictionary<XmlDocument, String> filePathToXMLDocMap = new Dictionary<XmlDocument, string>();
        /// <summary>
        /// Documents loaded by the constructor, in the order of local_applications_file_path.
        /// IsAppMigrateble searches them in that order.
        /// </summary>
        private List<XmlDocument> appList = new List<XmlDocument>();

        
        // Temporary local folder where the applications are stored.
        private string[] local_applications_file_path = new[]
        {
            c_application_resource_file_path
        };

        /// <summary>
        /// Stores the role and endpoint, creates the protocol object and loads each listed local
        /// application file into both appList and filePathToXMLDocMap. If a listed file is missing,
        /// the thread aborts during construction. If a file exists but is not well-formed XML, Load
        /// throws an XmlException out of the constructor.
        /// </summary>
        public NegotiationClass(LoggerClass Log, string selectedLocalIPAddress, ActionType aType, IPAddress ipAddress, int port)
        {
            this.Log = Log;
            this.selectedLocalIPAddress = selectedLocalIPAddress;
            this.aType = aType;            
            this.port = port;
            this.ipAddress = ipAddress;
            // A fresh instance reports OK until RunNegotiationAlgorithm decides otherwise. Only
            // the listening side ever changes this value.
            this.negotiationAlgorithmResult = NegotiationAlgorithmResult.OK;
            // Create a protocol object.
            this.negotiationProtocol = new NegotiationProtocolClass(Log);
            
            // Assign the interface to the proxy object.
            tcpConn = negotiationProtocol.getTCPConnection;

            // Open and prepare the stored APP file for negotiation.
            foreach (String filePath in local_applications_file_path)
            {
                /* 
                 * Extract payload and parse it if the file exists.
                 * If the file was not found just abort the method.
                 */
                XmlDocument localAppXMLFile = new XmlDocument();
                // The existence check turns a missing file into a logged warning and an Abort,
                // instead of a FileNotFoundException thrown from Load.
                if (File.Exists(filePath))
                {
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.NegotiationClass(): Adding file '" + filePath + "' to the collection of local applications.");
                    localAppXMLFile.Load(filePath);
                    // The same instance goes into the list and the map, because IsAppMigrateble
                    // looks up the path by that reference.
                    this.appList.Add(localAppXMLFile);
                    filePathToXMLDocMap.Add(localAppXMLFile, filePath);
                }
                else
                {
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.NegotiationClass(): Unable to find application file '" + filePath + "' on the local FS. Aborting.");
                    // negotiationProtocol is already created above, so the ReleaseResources call
                    // made inside Abort has an object to release.
                    Abort();
                }
            }
        }

        /// <summary>
        /// Common exit for every failure. It first releases the protocol's network resources while
        /// the thread is still running, then calls Thread.Abort on the current thread. On .NET
        /// Framework that raises ThreadAbortException, which unwinds the caller; a catch block may
        /// see it, but the runtime re-raises it at the end of that catch, so statements after an
        /// Abort call normally do not run. On .NET Core and later, Thread.Abort throws
        /// PlatformNotSupportedException instead.
        /// </summary>
        private void Abort()
        {
            ReleaseResources();
            Thread.CurrentThread.Abort();
        }

        /*
         * This is the public method which starts the negotiation process.
         */ 
        public Boolean Negotiate()
        {
            // Evaluate if this is a listener -> "BIND" or a requestor -> "CONNECT".
            if (aType == ActionType.BIND)
            {
                // Listening side, in strict order: bind and block for a peer, block for the
                // request, compute the answer into payload and payloadLength, send it, then block
                // for the peer's ack. A negative result aborts inside the last step, so reaching
                // the return means the result was OK.
                NegotiateBind();

                // Sync receive.
                ReceiveNegotiationRequest();

                // Initiate the negotiation algorithm.
                RunNegotiationAlgorithm(out payload, out payloadLength);

                // After negotiation sync send.                
                SendResponseToNegotiationRequest();

                // Receive ack on response to negotiation.
                ReceiveAckOnResponseToNegotiationRequest();

                // The listener returns true for PULL and false for PUSH, as read from the
                // request's direction element.
                return (migrationType == MigrationType.PUSH) ? false : true;
            }
            else
            {
                // Connecting side: connect, set the migration type, validate the local resource
                // file and load it as the request, send it, block for the answer and acknowledge
                // it. AckResponseToNegotiationRequest aborts on a negative answer.
                NegotiateConnect();

                // The migration type is now consequently PULL.
                migrationType = MigrationType.PULL;

                // Prepare answer XML file.
                ValidateResourceVaraiblePresentationSystemInstanceFromFile(c_local_resources_file_path, c_payload_schema_file_path);
                
                // Extract payload message to send to remote host.
                payload = ExtractPayloadFromXML(c_local_resources_file_path);
                // ExtractPayloadFromXML aborts when the file is missing, so on return payload
                // normally holds the whole file. The length is cached for the check in
                // SendNegotiationRequest, which rejects an empty file.
                payloadLength = payload.Length;

                // Measure the time from the moment the request is sent until the ack is sent back.
                sipSw.Start();

                // Send negotiation request to the remote host.
                SendNegotiationRequest(ipAddress, selectedLocalIPAddress);

                // Sync receive the negotiation response.
                ReceiveResposeAfterNegotiationRequest();

                // Acknowledge the response from the remote host.
                AckResponseToNegotiationRequest();

                // Stop the time measurement.
                sipSw.Stop();

                // The duration is logged only when logging is switched off: the flag is turned on
                // for these two lines and back off afterwards, so the timing is recorded even in
                // quiet runs. When logging is already on, this block is skipped and the duration
                // is not written here.
                if (Log.WriteToLog == false)
                {
                    Log.WriteToLog = true;
                    Log.WriteLog("NorroRel.TRAMP.Negotiation.Negotiate(): Writing the sip duration to the log file.");
                    // Elapsed covers sending the request, waiting for the answer and sending the
                    // ack. It does not include connecting or reading the file.
                    sipTimeSpan = sipSw.Elapsed;
                    Log.WriteLog("NorroRel.TRAMP.Negotiation.Negotiate(): The sip protocol took '" + sipTimeSpan.TotalMilliseconds + "' ms.");
                    Log.WriteToLog = false;
                }

                // The connector returns true only when migrationType is PUSH, which is the
                // opposite test to the listener's return above.
                return (migrationType == MigrationType.PUSH) ? true : false;
            }
        }

        /*
         * --------------------------------------------------------
         *  Implementations of all wrapper methods FOLLOW.
         * --------------------------------------------------------
         */         
        public void ReleaseResources(){
            // Abort calls this on every failure path, and callers can call it after a successful
            // run. It releases only what the protocol layer holds; the loaded XML documents stay
            // in memory.
            Log.WriteLog("NorroRel.TRAMP.Negotiation.ReleaseResources(): Releasing network resources in the 'Negotiation' layer.");
            negotiationProtocol.ReleaseResources();
        }
        /// <summary>
        /// Listening entry point. The bind uses the ipAddress and port given to the constructor, so
        /// on this side ipAddress must be a local address.
        /// </summary>
        private void NegotiateBind()
        {
            Log.WriteLog("NorroRel.TRAMP.Negotiation.NegotiateBind(): Starting negotiation by awaiting negotiation request.");            
            // The server is "bound" to the local network endpoint when it is "waiting" for connect.
            BindAndListenNegotiationProtocolSync(ipAddress,port);
        }

        /// <summary>
        /// Connecting entry point. Here ipAddress and port name the remote listener.
        /// </summary>
        private void NegotiateConnect()
        {
            Log.WriteLog("NorroRel.TRAMP.Negotiation.NegotiateConnect(): Starting negotiation by connecting to remote host.");
            // Connect synchronously to the remote host.
            ConnectNegotiationProtocolSync(ipAddress, port, selectedLocalIPAddress);
        }
        
        /*
         * --------------------------------------------------------
         *  SERVER: Negotiation protocol interface methods -> SYNC.
         * --------------------------------------------------------
         */
        private void BindAndListenNegotiationProtocolSync(IPAddress ipAddress, int localPort)
        {
            Log.WriteDebug("NorroRel.TRAMP.Negotiation.BindAndListenNegotiationProtocolSync(): Binding to local endpoint '" + ipAddress.ToString() + ":" + localPort.ToString() + "' and waiting for negotiation request.");
            // Negotiate does not move on to ReceiveNegotiationRequest until this blocking call
            // returns.
            negotiationProtocol.BindAndListenNegotiationProtocolSync(ipAddress,localPort);
        }              

        private void ReceiveNegotiationRequest()
        {
            Log.WriteLog("NorroRel.TRAMP.Negotiation.ReceiveNegotiationRequest(): Entering negotiation protocol layer to listen for negotiation request.");            
            // RunNegotiationAlgorithm reads the received request from
            // negotiationProtocol.payloadState right after this call, so that state must be filled
            // when this returns.
            negotiationProtocol.ReceiveNegotiationRequest();            
            Log.WriteDebug("NorroRel.TRAMP.Negotiation.ReceiveNegotiationRequest(): Negotiation layer returned negotiation request. Running negotiation algorithm.");
        }
        
        /*
         * --------------------------------------------------------
         *  CLIENT: Negotiation protocol interface methods -> SYNC.
         * --------------------------------------------------------
         */
        private void ConnectNegotiationProtocolSync(IPAddress ipAddress, int remotePort, string selectedLocalIPAddress)
        {
            Log.WriteDebug("NorroRel.TRAMP.Negotiation.ConnectNegotiationProtocolSync(): Starting connect from 'Negotiation' layer.");
            Log.WriteDebug("NorroRel.TRAMP.Negotiation.ConnectNegotiationProtocolSync(): Selected local address is '" + selectedLocalIPAddress + "'.");
            // Only the remote endpoint is passed to the protocol layer here. The local address is
            // logged above and is handed over later together with the request.
            negotiationProtocol.ConnectNegotiationProtocolSync(ipAddress, remotePort);
            Log.WriteDebug("NorroRel.TRAMP.Negotiation.ConnectNegotiationProtocolSync(): Negotiation connection established.");
        }
        /// <summary>
        /// Sends the request only when there is something to send; a zero payloadLength aborts, so
        /// the peer never receives an empty request from this path.
        /// </summary>
        private void SendNegotiationRequest(IPAddress ipAddress, string selectedIPAddress)
        {
            if (payloadLength > 0)
            {
                Log.WriteLog("NorroRel.TRAMP.Negotiation.SendNegotiationRequest(): Sending negotiation request to the remote host.");
                // Blocks until the protocol layer has sent the request. The answer is read
                // afterwards by ReceiveResposeAfterNegotiationRequest.
                negotiationProtocol.SendNegotiationRequest(ipAddress, selectedLocalIPAddress, payload, payloadLength);
                Log.WriteDebug("NorroRel.TRAMP.Negotiation.SendNegotiationRequest(): Returned from SendNegotiationRequest function.");
            }
            else
            {
                Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.SendNegotiationRequest(): An error occured while trying to send negotiation request. payload length is 0. Aborting");
                Abort();
            }
        }
        /*
         * --------------------------------------------------------
         *  Implementations of all wrapper methods END HERE.
         * --------------------------------------------------------
         */

        private void ValidateResourceVaraiblePresentationSystemInstanceFromFile(string file, string schemaFile)
        {
            // Validates a local XML file against a schema file by reading it to the end. A schema
            // violation, or any other failure such as a missing instance or schema file or
            // malformed XML, logs a warning and aborts. A normal return therefore means the file
            // passed validation.
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            XmlReader validatingReader;
            try
            {
                readerSettings.ValidationType = ValidationType.Schema;
                // A null target namespace makes the schema use the namespace declared in the
                // schema file itself.
                readerSettings.Schemas.Add(null, schemaFile);
                readerSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
                Log.WriteLog("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromFile(): Validating resource variable instance from file.");
                // Creating the reader with a path opens the file. A missing file raises an
                // exception here, which the general catch below handles.
                validatingReader = XmlReader.Create(file, readerSettings);
                using (validatingReader)
                {
                    // Schema errors surface only while the document is read.
                    while (validatingReader.Read())
                    {
                    }
                }
            }
            catch (System.Xml.Schema.XmlSchemaValidationException validationException)
            {
                // The instance file broke a schema rule. The exception text, logged next, names
                // the rule and the position.
                Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromFile(): An error occured while validating resource variable instance file.");
                Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromFile(): " + validationException.ToString());
                Abort();
            }
            catch (Exception exc)
            {
                // Any other failure ends here, for example a missing or unreadable schema or
                // instance file, or text that is not well-formed XML (XmlException).
                Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromFile(): An error occured while loadig XML schema file. " + exc.ToString());
                Abort();
            }

            // Reached only when reading finished without an exception, because each catch above
            // ends in Abort.
            Log.WriteLogSuccess("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromFile(): Resource variable instance from file successfully validated.");
            readerSettings = null;
            validatingReader = null;
        }
        private Boolean ValidateResourceVaraiblePresentationSystemInstanceFromStream(Stream xmlStream, string schemaFile)
        {
            // Same validation as the file version, but for a received payload. Failure returns
            // false instead of aborting, so RunNegotiationAlgorithm can answer with BADREQUEST.
            // The caller must position the stream at its start.
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            XmlReader validatingReader;
            try
            {
                readerSettings.Schemas.Add(null, schemaFile);
                readerSettings.ValidationType = ValidationType.Schema;
                readerSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
                // A payload with a DTD fails the validation, so no entity it declares is expanded.
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                Log.WriteLog("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromStream(): Validating resource variable instance from stream.");

                // Reads from the stream's current position; RunNegotiationAlgorithm rewinds the
                // stream to 0 before calling.
                validatingReader = XmlReader.Create(xmlStream, readerSettings, "");
                using (validatingReader)
                {
                    while (validatingReader.Read())
                    {
                    }
                }
            }
            catch (System.Xml.Schema.XmlSchemaValidationException validationException)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromStream(): An error occured while validating resource variable instance file.");
                Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromStream(): " + validationException.ToString());
                // A schema violation reaches the caller only as false; the details go to the log.
                return false;
            }
            catch (Exception exc)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromStream(): " + exc.ToString());
                // Any other failure also gives false. This includes malformed XML and, because
                // DtdProcessing is Prohibit, any payload that contains a DTD, which raises
                // XmlException.
                return false; 
            }

            Log.WriteLogSuccess("NorroRel.TRAMP.Negotiation.ValidateResourceVaraiblePresentationSystemInstanceFromStream(): Resource variable instance from stream successfully validated.");
            readerSettings = null;
            validatingReader = null;

            // True only when the whole stream was read without any exception.
            return true;
        }

        /*
         * Client recieves response based on it's initiatin negoitaitino request.
         */
        private void ReceiveResposeAfterNegotiationRequest()
        {
            // Blocks for the listener's answer. AckResponseToNegotiationRequest then reads the
            // answer type from the protocol layer's payloadState.
            Log.WriteLog("NorroRel.TRAMP.Negotiation.ReceiveResposeAfterNegotiationRequest(): Receiving response after negotiation request.");
            // Entering negotiation layer.
            negotiationProtocol.ReceiveResposeAfterNegotiationRequest();
            Log.WriteLogSuccess("NorroRel.TRAMP.Negotiation.ReceiveResposeAfterNegotiationRequest(): Received response to negotiation request.");
        }

        private void AckResponseToNegotiationRequest()
        {
            // Send response to negotiation request.
            Log.WriteLog("NorroRel.TRAMP.Negotiation.AckResponseToNegotiationRequest(): Acknowledging response to negotiation request.");
            // The ack is sent before the answer type is examined. The listener blocks for this ack
            // in ReceiveAckOnResponseToNegotiationRequest, so it gets the ack even when the answer
            // is negative.
            negotiationProtocol.SendAckToNegotiationResponse();

            // Evaluate what do on negotiation acknlowledge response.
            switch (negotiationProtocol.payloadState.rType)
            {
                // OK only logs, and Negotiate goes on to stop the stopwatch and return.
                case SIPPayloadState.receivedResponseType.OK:                    
                    Log.WriteLogSuccess("NorroRel.TRAMP.Negotiation.AckResponseToNegotiationRequest(): Negotiation is finished. Moving on to the data transfer.");
                    break;
                case SIPPayloadState.receivedResponseType.NOTFOUND:
                    // Each negative type aborts after the ack has gone out. An answer type not
                    // listed in this switch falls through with no action, and Negotiate carries
                    // on.
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.AckResponseToNegotiationRequest(): Acknowledged negative negotiation response due to non-existant resources. Aborting.");
                    Abort();
                    break;
                case SIPPayloadState.receivedResponseType.NOTACCEPTABLEHERE:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.AckResponseToNegotiationRequest(): Acknowledged negative negotiation response due to insufficient resources. Aborting.");
                    Abort();
                    break;
                case SIPPayloadState.receivedResponseType.BADREQUEST:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.AckResponseToNegotiationRequest(): Acknowledged negative negotiation response due to bad request. Aborting.");
                    Abort();
                    break;
            }
        }

        /*
         * Server send response to negotiation request.
         */
        private void SendResponseToNegotiationRequest()
        {
            // Evaluate the result of the negotiation.
            switch (negotiationAlgorithmResult)
            {
                // OK sends the answer document built by RunNegotiationAlgorithm as a positive
                // response.
                case NegotiationAlgorithmResult.OK:
                    Log.WriteLogSuccess("NorroRel.TRAMP.Negotiation.SendResponseToNegotiationRequest(): Negotiation is possible. Returning positive response.");
                    negotiationProtocol.SendPositiveNegotiationResponse(payload, payloadLength);
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.SendResponseToNegotiationRequest(): Positive response sent.");
                    break;
                // NOTACCEPTABLEHERE still sends the built answer document, so the peer receives
                // the resource nodes chosen for each matched variable, including the ones that
                // failed.
                case NegotiationAlgorithmResult.NOTACCEPTABLEHERE:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.SendResponseToNegotiationRequest(): Negotiation is not possible due to insufficient resources. Returning negative response.");
                    negotiationProtocol.SendNegativeNegotiationResponse(payload, payloadLength);
                    Log.WriteDebug("NorroRel.TRAMP.negotiation.SendResponseToNegotiationRequest(): Negative response sent.");
                    break;
                // For BADREQUEST and NOTFOUND, payload holds the received request echoed back,
                // because the algorithm stopped before building an answer.
                case NegotiationAlgorithmResult.BADREQUEST:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.SendResponseToNegotiationRequest(): Negotiation is not possible due to malformed request. Returning negative response.");
                    negotiationProtocol.SendNegativeNegotiationResponseBadRequest(payload, payloadLength);
                    Log.WriteDebug("NorroRel.TRAMP.negotiation.SendResponseToNegotiationRequest(): Negative response sent.");
                    break;
                case NegotiationAlgorithmResult.NOTFOUND:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.SendResponseToNegotiationRequest(): Negotiation is not possible since wanted application is not found. Returning negative response.");
                    negotiationProtocol.SendNegativeNegotiationResponseNotFound(payload, payloadLength);
                    Log.WriteDebug("NorroRel.TRAMP.negotiation.SendResponseToNegotiationRequest(): Negative response sent.");
                    break;
                // Any other result value aborts without sending anything, so the peer receives no
                // answer.
                default:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.SendResponseToNegotiationRequest(): Unknown result from negotiation algorthm. Aborting.");
                    Abort();
                    break;
            }
        }

        /// <summary>
        /// Decides the listener's answer from the request in the protocol layer's payloadState and
        /// returns the bytes to send through the out parameters, which Negotiate maps onto the
        /// payload fields. An invalid request gives BADREQUEST, and a PULL for an unknown
        /// application gives NOTFOUND; both echo the request. Otherwise two lists of
        /// resourceVariable nodes are paired by name, and their resource children are paired by pn
        /// and compared with ResourceMatch. The outcome is stored in negotiationAlgorithmResult for
        /// the send and ack steps.
        /// </summary>
        private void RunNegotiationAlgorithm(out byte[] payload, out int payloadLength)
        {
            XmlDocument rcvXMLDoc = new XmlDocument();
            // With a null XmlResolver, loading the received text resolves no external DTD or
            // entity references.
            rcvXMLDoc.XmlResolver = null;
            XmlDocument locResXmlDoc = new XmlDocument();
            XmlNodeList resourceVariableRcvNodeList, resourceVariableLocNodeList;

            /* 
             * Construct the resource variable instance XML file to be included in the 
             * response.
             */ 
            XmlDocument responseXMLDoc = new XmlDocument();
            // Root of the answer. The direction element, the appName element and one
            // resourceVariable per matched name are appended to it in that order.
            XmlElement rootElement = responseXMLDoc.CreateElement("resourceVariables");
            responseXMLDoc.AppendChild(rootElement);

            // Update the state about current negotiation.
            this.negotiationAlgorithmResult = NegotiationAlgorithmResult.OK;            

            Log.WriteLog("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Running negotiation algorithm.");
            // Construct the payload from the received stream.
            state = negotiationProtocol.payloadState;
            // Only contentLength bytes of content are copied into the stream, so validation sees
            // exactly the received length.
            byte[] bytePayload = state.content;
            int contentLength = state.contentLength;

            MemoryStream payloadStream = new MemoryStream();
            payloadStream.Write(bytePayload, 0, contentLength);
            // Rewound so the validating reader starts at the first byte. At the end of the written
            // data it would otherwise read an empty stream.
            payloadStream.Position = 0;

            // An invalid request is not parsed any further: the answer is the request itself, sent
            // back with BADREQUEST.
            if (ValidateResourceVaraiblePresentationSystemInstanceFromStream(payloadStream, c_payload_schema_file_path) == false)
            {
                this.negotiationAlgorithmResult = NegotiationAlgorithmResult.BADREQUEST;
                payload = bytePayload;
                payloadLength = contentLength;
            }
            else
            {
                // Load the XML from the byte array payload contents.
                rcvXMLDoc.LoadXml(System.Text.Encoding.UTF8.GetString(bytePayload));
                Log.WriteLogInformational(System.Text.Encoding.UTF8.GetString(bytePayload));

                // Find the wanted migration type.
                XmlNode migrationDirection = rcvXMLDoc.SelectSingleNode(@"//direction");

                // Select only resource variable subtree.
                XmlNode appNameNode = rcvXMLDoc.SelectSingleNode(@"//appName");
                // direction and appName are selected with //, so the first element with that name
                // anywhere in the request is used.
                Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Read application name '" + appNameNode.InnerText + "'.");

                Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Reading migration type.");
                // Compared case-insensitively, so 'push', 'Push' and 'PUSH' all select PUSH. Any
                // other text, including empty text, is treated as PULL.
                if (migrationDirection.InnerText.Equals("push", StringComparison.OrdinalIgnoreCase))
                {
                    Log.WriteLog("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Setting migration type to '" + Enum.GetName(typeof(MigrationType), MigrationType.PUSH) + "'.");
                    this.migrationType = MigrationType.PUSH;
                    
                    // For PUSH, the request's needs are checked against this host's resource file,
                    // which must first pass the schema or the thread aborts.
                    ValidateResourceVaraiblePresentationSystemInstanceFromFile(c_local_resources_file_path, c_payload_schema_file_path);
                    locResXmlDoc.Load(c_local_resources_file_path);
                    // The received entries form the outer list, so each need the peer sends is
                    // looked up among the local resources, and in ResourceMatch the received value
                    // is lhs.
                    resourceVariableRcvNodeList = rcvXMLDoc.SelectNodes(@"//resourceVariable");
                    resourceVariableLocNodeList = locResXmlDoc.SelectNodes(@"//resourceVariable");
                }
                else {
                    Log.WriteLog("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Setting migration type to '" + Enum.GetName(typeof(MigrationType), MigrationType.PULL) + "'.");
                    this.migrationType = MigrationType.PULL;

                    // Look for the wanted application on this host.
                    Log.WriteLog("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Checking whether wanted application exists on the local host.");
                    string locAppFilePath;
                    // A PULL needs the named application to exist locally. IsAppMigrateble
                    // supplies the path of its file.
                    if (IsAppMigrateble(rcvXMLDoc, out locAppFilePath) == true)
                    {
                        Log.WriteLogSuccess("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Found wanted aplication on the local host.");

                        // Validate against XML schema.
                        ValidateResourceVaraiblePresentationSystemInstanceFromFile(locAppFilePath, c_payload_schema_file_path);

                        // Load local resource documact.
                        locResXmlDoc.Load(locAppFilePath);

                        // The application's needs are compared against the received resources.
                        resourceVariableRcvNodeList = locResXmlDoc.SelectNodes(@"//resourceVariable");
                        // The lists swap roles here: the outer list is the local application's
                        // needs and the inner list is the peer's resources. In ResourceMatch the
                        // local value is therefore lhs and the received value rhs.
                        resourceVariableLocNodeList = rcvXMLDoc.SelectNodes(@"//resourceVariable");
                    }
                    else {                        
                        // If the wanted application is not found, we cannot proceed with the negotiation.
                        Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Unable to find wanted application on local host. Sending 'NOT FOUND' response.");
                        // Returns before any answer element is built and echoes the request, just
                        // like the BADREQUEST path.
                        this.negotiationAlgorithmResult = NegotiationAlgorithmResult.NOTFOUND;
                        payload = bytePayload;
                        payloadLength = contentLength;
                        
                        return;                        
                    }                    
                }

                // Add migration direction.
                XmlElement migrationDirectionElement = responseXMLDoc.CreateElement("direction");
                // The answer repeats the request's direction text exactly as received, not the
                // parsed MigrationType.
                migrationDirectionElement.InnerText = migrationDirection.InnerText;

                XmlElement appNameElement = responseXMLDoc.CreateElement("appName");
                // The application name is likewise copied from the request as received.
                appNameElement.InnerText = appNameNode.InnerText;

                // Add app name element to the answer file.
                rootElement.AppendChild(migrationDirectionElement);
                rootElement.AppendChild(appNameElement);

                // Do the comparison.
                Boolean resourceVariableOuterMatch = false;
                // These flags record whether the inner loops found a name match for the current
                // outer entry. Each is reset at the top of its own loop iteration.
                Boolean resourceOuterMatch = false;
                
                // Looping over all the variable resources in the RCV-XML document.
                Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Found total of '" + resourceVariableRcvNodeList.Count + "' resource variable nodes in received XML file.");
                Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Found total of '" + resourceVariableLocNodeList.Count + "' resource variable nodes in local XML file.");
                // Every outer resourceVariable needs a name match in the inner list. An unmatched
                // one adds nothing to the answer and makes the result NOTACCEPTABLEHERE. With an
                // empty outer list the result stays OK, and the answer holds only direction and
                // appName.
                foreach (XmlNode resourceVariableRcvNode in resourceVariableRcvNodeList)
                {                    
                    resourceVariableOuterMatch = false;
                    // Extracting the current variable resource name.
                    string rcvResVarName = resourceVariableRcvNode.SelectSingleNode("name").InnerText;

                    // Looping over all the variable resource in the LOC-XML document.
                    foreach (XmlNode resourceVariableLocNode in resourceVariableLocNodeList)
                    {                                                                        
                        // Extracting the current variable resoruce name.
                        string locResVarName = resourceVariableLocNode.SelectSingleNode("name").InnerText;
                        Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Comparing (RCV) '" + rcvResVarName + "' <-> (LOC)'" + locResVarName + "' resource variables.");
                        // Names are compared case-insensitively. The break at the end of this
                        // block ends the search at the first inner match, so later inner entries
                        // with the same name are never used.
                        if (rcvResVarName.Equals(locResVarName, StringComparison.OrdinalIgnoreCase))
                        {           
                            Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Found a resource variable (name) match.");
                            resourceVariableOuterMatch = true;

                            // Add resourceVariable element to the resource variable answer XML file.
                            XmlElement resourceVariableAnswerElement = responseXMLDoc.CreateElement("resourceVariable");
                            // Each matched variable gets a new answer element that carries the
                            // outer entry's spelling of the name.
                            XmlElement resourceVariableNameElement = responseXMLDoc.CreateElement("name");
                            resourceVariableNameElement.InnerText = rcvResVarName;
                            resourceVariableAnswerElement.AppendChild(resourceVariableNameElement);

                            // List of rcv resources and loc form tag 'resourceVariable'.
                            XmlNodeList rcvResourceNodeList = resourceVariableRcvNode.SelectNodes("resource");
                            // Resources are paired only inside the matched variables: the outer
                            // variable's resource children against the inner variable's resource
                            // children.
                            XmlNodeList locResourceNodeList = resourceVariableLocNode.SelectNodes("resource");
                            Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Found total of '" + rcvResourceNodeList.Count + "' resource variable property nodes in received XML file.");
                            Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Found total of '" + locResourceNodeList.Count + "' resource variable property nodes in local XML file.");


                            // Looping over all the resources in the 'resourceVariable' tag.
                            foreach (XmlNode rcvResourceNode in rcvResourceNodeList)
                            {                                                                
                                resourceOuterMatch = false;
                                // pn is the key of a resource within its variable and is compared
                                // case-insensitively below.
                                string rcvResourceName = rcvResourceNode.SelectSingleNode(@"pn").InnerText;

                                // Looping over all resource variables in the LOC-XML document.
                                foreach (XmlNode locResourceNode in locResourceNodeList)
                                {                                    
                                    string locResourceName = locResourceNode.SelectSingleNode(@"pn").InnerText;
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Comparing (appResourceName) '" + rcvResourceName + "' <-> (locResourceName)'" + locResourceName + "' resource variable.");
                                    if (rcvResourceName.Equals(locResourceName, StringComparison.OrdinalIgnoreCase))
                                    {   
                                        Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Found a resource match.");
                                        resourceOuterMatch = true;
                                        // ResourceMatch decides which side's node goes into the
                                        // answer. Example: the outer node needs 'ge' 512 MB and
                                        // the inner node offers 1024 MB. Then 1024 >= 512 gives
                                        // MATCH, and the outer node is copied. If the inner node
                                        // offered 256 MB with required 'true', NOMATCH would copy
                                        // the inner node and mark the result NOTACCEPTABLEHERE.
                                        switch (ResourceMatch(rcvResourceNode, locResourceNode))
                                        {
                                            case ResourceMatchType.MATCH:
                                                // ImportNode with deep set to true copies the node
                                                // and its children into the answer document. A node
                                                // owned by another document cannot be appended there
                                                // directly.
                                                XmlNode rcvResNode = resourceVariableAnswerElement.OwnerDocument.ImportNode(rcvResourceNode, true);
                                                resourceVariableAnswerElement.AppendChild(rcvResNode);
                                                break;
                                            case ResourceMatchType.NOMATCH:
                                                XmlNode locResNode = resourceVariableAnswerElement.OwnerDocument.ImportNode(locResourceNode, true);
                                                resourceVariableAnswerElement.AppendChild(locResNode);
                                                this.negotiationAlgorithmResult = NegotiationAlgorithmResult.NOTACCEPTABLEHERE;
                                                break;
                                            // SUPPORTED means an optional resource failed its
                                            // test: the inner node is reported, but the result is
                                            // left unchanged.
                                            case ResourceMatchType.SUPPORTED:
                                                XmlNode locResNodeSup = resourceVariableAnswerElement.OwnerDocument.ImportNode(locResourceNode, true);
                                                resourceVariableAnswerElement.AppendChild(locResNodeSup);
                                                break;
                                        }
                                        
                                        // Stops at the first pn match, so one inner resource
                                        // answers each outer resource.
                                        break;
                                    }
                                }
                                // An outer resource with no pn match is left out of the answer. It
                                // makes the whole result NOTACCEPTABLEHERE regardless of its
                                // required value, since required is read only inside
                                // ResourceMatch.
                                if (resourceOuterMatch == false)
                                {
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): No matching resource was found for '" + rcvResourceName + "' for the resource variable '" + rcvResVarName + "'.");
                                    this.negotiationAlgorithmResult = NegotiationAlgorithmResult.NOTACCEPTABLEHERE;
                                                                        
                                }
                            }
                            // Modify the answer XML file to contain the resultingresourceVariable.                            
                            rootElement.AppendChild(resourceVariableAnswerElement);                            
                            break;
                        }
                    }
                    if (resourceVariableOuterMatch == false)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): No match was found for '" + rcvResVarName + "' resource variable.");
                        // One unmatched variable is enough for a negative answer, even when every
                        // other variable matched.
                        this.negotiationAlgorithmResult = NegotiationAlgorithmResult.NOTACCEPTABLEHERE;
                    }
                }
                Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): The calculated result is: '" + Enum.GetName(typeof(NegotiationAlgorithmResult), this.negotiationAlgorithmResult) + "'.");
                Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): The constructed answer file is: \r\n\r\n" + rootElement.OuterXml);

                // The answer is serialized from the root element as UTF-8, with no XML
                // declaration. payloadLength is the byte count, which is larger than the character
                // count when the text contains non-ASCII characters.
                payload = System.Text.Encoding.UTF8.GetBytes(rootElement.OuterXml);
                payloadLength = payload.Length;
                Log.WriteDebug("NorroRel.TRAMP.Negotiation.RunNegotiationAlgorithm(): Constructed response payload of '" + payloadLength + "' B in length.");
            }
        }

        /// <summary>
        /// Compares one resource node from the outer list (rcvApp) with one from the inner list
        /// (locApp). Both must have required, value, unit and co children; if one is missing,
        /// SelectSingleNode returns null, the InnerText access throws, and the catch returns
        /// NOMATCH. minimum and maximum are optional and default to empty text. rcvApp's co chooses
        /// the comparison. Values are parsed as int, and a value that does not parse, or an unknown
        /// operator, aborts the thread.
        /// </summary>
        private ResourceMatchType ResourceMatch(XmlNode rcvApp, XmlNode locApp)
        {            
            // Extracting variables from the 'rcvApp' XML node.
            string rcvreq, rcvvalue, rcvunit, rcvco, rcvmin="", rcvmax="";                                            
            string locreq, locvalue, locunit, locco, locmin = "", locmax = "";
            try
            {
                rcvreq = rcvApp.SelectSingleNode("required").InnerText;
                rcvvalue = rcvApp.SelectSingleNode("value").InnerText;
                rcvunit = rcvApp.SelectSingleNode("unit").InnerText;
                rcvco = rcvApp.SelectSingleNode("co").InnerText;
                if (rcvApp.SelectSingleNode("minimum") != null)
                    rcvmin = rcvApp.SelectSingleNode("minimum").InnerText;
                if (rcvApp.SelectSingleNode("maximum") != null)
                    rcvmax = rcvApp.SelectSingleNode("maximum").InnerText;

                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking received resources: "
                                                            + "(req) " + rcvreq + ", "
                                                            + "(value) " + rcvvalue + ", "
                                                            + "(unit) " + rcvunit + ", "
                                                            + "(co) " + rcvco);
                if (rcvco == "range")
                {
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking received resources: "
                                                            + "(minumun) " + rcvmin + ", "
                                                            + "(maximum) " + rcvmax);
                }
                // Extracting variables from the locApp XML node.
                locreq = locApp.SelectSingleNode("required").InnerText;
                locvalue = locApp.SelectSingleNode("value").InnerText;
                locunit = locApp.SelectSingleNode("unit").InnerText;
                locco = locApp.SelectSingleNode("co").InnerText;
                if (locApp.SelectSingleNode("minimum") != null)
                    locmin = locApp.SelectSingleNode("minimum").InnerText;
                if (locApp.SelectSingleNode("maximum") != null)
                    locmax = locApp.SelectSingleNode("maximum").InnerText;

                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking local resources: "
                                                            + "(req) " + locreq + ", "
                                                            + "(value) " + locvalue + ", "
                                                            + "(unit) " + locunit + ", "
                                                            + "(co) " + locco);
                if (locco == "range")
                {
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking local resources: "
                                                            + "(minumun) " + locmin + ", "
                                                            + "(maximum) " + locmax);
                }
            }
            catch (Exception exception)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources " + exception.ToString());
                // A malformed node counts as a failed test without regard to required, so the
                // caller treats it like a required resource that failed.
                return ResourceMatchType.NOMATCH;
            }
            
            // Perform comparison based on the 'comparison operator'
            switch (rcvco)
            {
                // In every operator, lhs is rcvApp's value and rhs is locApp's value, and a pass
                // also needs the units to be equal ignoring case: 'MB' equals 'mb', but 'MB' never
                // equals 'GB', whatever the numbers. A failed test returns NOMATCH only when
                // rcvApp's required text is exactly 'true'. That check is case-sensitive, so
                // 'True' or 'yes' give SUPPORTED.
                case "eq":
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking resources for operator 'eq'.");
                    // Declared in the eq section, but the scope is the whole switch block, which
                    // is why the later sections reuse lhs and rhs without declaring them. Each
                    // section assigns both through TryParse before reading them.
                    int lhs, rhs;
                    if (int.TryParse(rcvvalue, out lhs))
                    {
                        if (int.TryParse(locvalue, out rhs))
                        {
                            // Example: a received 4 and a local 4 in the same unit give MATCH; a
                            // received 4 and a local 8 fall to the else below.
                            if (lhs == rhs)
                            {
                                if (((rcvunit.Equals(locunit,StringComparison.OrdinalIgnoreCase)) == true))
                                {
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and units match for 'eq' operator. Returning 'MATCH' resourcematchType.");
                                    return ResourceMatchType.MATCH;
                                }
                                else
                                {
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and/or units don't match for 'eq' operator. Returning 'NOMATCH' resourcematchType.");
                                    if (rcvreq == "true")
                                        return ResourceMatchType.NOMATCH;
                                    else
                                    {
                                        Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Required element is sat to 'false'. Returning 'SUPPORTED' resourcematchType.");
                                        return ResourceMatchType.SUPPORTED;
                                    }
                                }
                            }
                            else
                            {                                
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and/or units don't match for 'eq' operator. Returning 'NOMATCH' resourcematchType.");
                                if (rcvreq == "true")
                                    return ResourceMatchType.NOMATCH;
                                else
                                {
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Required element is sat to 'false'. Returning 'SUPPORTED' resourcematchType.");
                                    return ResourceMatchType.SUPPORTED;
                                }
                            }
                        }
                        else
                        {
                            Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                            // A value that is not a whole number ends the negotiation through
                            // Abort rather than giving NOMATCH. The return after this if/else is
                            // reached only if Abort does not stop the thread.
                            Abort();
                        }
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                        Abort();
                    }

                    return ResourceMatchType.NOMATCH;
                case "ne":
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking resources for operator 'ne'.");
                    if (int.TryParse(rcvvalue, out lhs))
                    {
                        if (int.TryParse(locvalue, out rhs))
                        {
                            // ne passes when the values differ and the units agree: a received 3
                            // and a local 5 match, while 5 and 5 do not.
                            if (lhs != rhs && ((rcvunit.Equals(locunit, StringComparison.OrdinalIgnoreCase))==true))
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and units match for 'ne' operator. Returning 'MATCH' resourcematchType.");
                                return ResourceMatchType.MATCH;
                            }
                            else
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and/or units don't match for 'ne' operator. Returning 'NOMATCH' resourcematchType.");
                                if (rcvreq == "true")
                                    return ResourceMatchType.NOMATCH;
                                else
                                {
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Required element is sat to 'false'. Returning 'SUPPORTED' resourcematchType.");
                                    return ResourceMatchType.SUPPORTED;
                                }
                            }
                        }
                        else
                        {
                            Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                            Abort();
                        }
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                        Abort();
                    }

                    return ResourceMatchType.NOMATCH;
                case "gt":
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking resources for operator 'gt'.");
                    if (int.TryParse(rcvvalue, out lhs))
                    {
                        if (int.TryParse(locvalue, out rhs))
                        {
                            // gt is tested as rhs > lhs, so the local node's value must exceed the
                            // received node's: a received 512 and a local 1024 match, and equal
                            // values fail.
                            if (rhs > lhs && ((rcvunit.Equals(locunit, StringComparison.OrdinalIgnoreCase))==true))
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and units match for 'gt' operator. Returning 'MATCH' resourcematchType.");
                                return ResourceMatchType.MATCH;
                            }
                            else
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and/or units don't match for 'gt' operator. Returning 'NOMATCH' resourcematchType.");
                                if (rcvreq == "true")
                                    return ResourceMatchType.NOMATCH;
                                else
                                {
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Required element is sat to 'false'. Returning 'SUPPORTED' resourcematchType.");
                                    return ResourceMatchType.SUPPORTED;
                                }
                            }
                        }
                        else
                        {
                            Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                            Abort();
                        }                        
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                        Abort();
                    }
                    return ResourceMatchType.NOMATCH;
                case "lt":
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking resources for operator 'lt'.");
                    if (int.TryParse(rcvvalue, out lhs))
                    {
                        if (int.TryParse(locvalue, out rhs))
                        {
                            // lt requires the local value to be below the received one: a received
                            // 100 and a local 80 match; a received 80 and a local 100 do not.
                            if (rhs < lhs && ((rcvunit.Equals(locunit, StringComparison.OrdinalIgnoreCase))==true))
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and units match for 'lt' operator. Returning 'MATCH' resourcematchType.");
                                return ResourceMatchType.MATCH;
                            }
                            else
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and/or units don't match for 'lt' operator. Returning 'NOMATCH' resourcematchType.");
                                if (rcvreq == "true")
                                    return ResourceMatchType.NOMATCH;
                                else
                                {
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Required element is sat to 'false'. Returning 'SUPPORTED' resourcematchType.");
                                    return ResourceMatchType.SUPPORTED;
                                }
                            }
                        }
                        else
                        {
                            Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                            Abort();
                        }
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                        Abort();
                    }

                    return ResourceMatchType.NOMATCH;
                case "le":
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking resources for operator 'le'.");
                    if (int.TryParse(rcvvalue, out lhs))
                    {
                        if (int.TryParse(locvalue, out rhs))
                        {
                            // le also accepts equality: with a received 100, a local 100 or 90
                            // matches and a local 110 fails.
                            if (rhs <= lhs && ((rcvunit.Equals(locunit, StringComparison.OrdinalIgnoreCase))==true))
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and units match for 'le' operator. Returning 'MATCH' resourcematchType.");
                                return ResourceMatchType.MATCH;
                            }
                            else
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and/or units don't match for 'le' operator. Returning 'NOMATCH' resourcematchType.");
                                if (rcvreq == "true")
                                    return ResourceMatchType.NOMATCH;
                                else
                                {
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Required element is sat to 'false'. Returning 'SUPPORTED' resourcematchType.");
                                    return ResourceMatchType.SUPPORTED;
                                }
                            }
                        }
                        else
                        {
                            Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                            Abort();
                        }
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                        Abort();
                    }

                    return ResourceMatchType.NOMATCH;
                case "ge":
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking resources for operator 'ge'.");
                    if (int.TryParse(rcvvalue, out lhs))
                    {
                        if (int.TryParse(locvalue, out rhs))
                        {
                            // ge requires the local value to be at least the received one: with a
                            // received 2048, a local 2048 or 4096 matches and a local 1024 fails.
                            if (rhs >= lhs && ((rcvunit.Equals(locunit, StringComparison.OrdinalIgnoreCase))==true))
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and units match for 'ge' operator. Returning 'MATCH' resourcematchType.");
                                return ResourceMatchType.MATCH;
                            }
                            else
                            {
                                Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and/or units don't match for 'ge' operator. Returning 'NOMATCH' resourcematchType.");
                                if (rcvreq == "true")
                                    return ResourceMatchType.NOMATCH;
                                else
                                {
                                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Required element is sat to 'false'. Returning 'SUPPORTED' resourcematchType.");
                                    return ResourceMatchType.SUPPORTED;
                                }
                            }
                        }
                        else
                        {
                            Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                            Abort();
                        }
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                        Abort();
                    }

                    return ResourceMatchType.NOMATCH;
                case "range":
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Checking resources for operator 'range'.");
                    // The received value must still parse as int. The test then checks that the
                    // local value lies between the received minimum and maximum, both bounds
                    // included.
                    if (int.TryParse(rcvvalue, out lhs))
                    {
                        if (int.TryParse(locvalue, out rhs))
                        {
                            int rcvnMinimum;
                            // An absent minimum or maximum leaves empty text, which TryParse
                            // rejects, so a range node without both bounds aborts.
                            if (int.TryParse(rcvmin, out rcvnMinimum))
                            {
                                int rcvnMaximum;
                                if (int.TryParse(rcvmax, out rcvnMaximum))
                                {
                                    // Example with minimum 2 and maximum 8: a local value of 2, 5
                                    // or 8 matches, and 1 or 9 does not; the units must also
                                    // agree.
                                    if (rcvnMinimum <= rhs && rhs <= rcvnMaximum && ((rcvunit.Equals(locunit, StringComparison.OrdinalIgnoreCase))==true))
                                    {
                                        Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and units match for 'range' operator. Returning 'MATCH' resourcematchType.");
                                        return ResourceMatchType.MATCH;
                                    }
                                    else
                                    {
                                        Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Values and/or units don't match for 'range' operator. Returning 'NOMATCH' resourcematchType.");
                                        if (rcvreq == "true")
                                            return ResourceMatchType.NOMATCH;
                                        else
                                        {
                                            Log.WriteDebug("NorroRel.TRAMP.Negotiation.ResourceMatch(): Required element is sat to 'false'. Returning 'SUPPORTED' resourcematchType.");
                                            return ResourceMatchType.SUPPORTED;
                                        }
                                    }
                                }
                                else 
                                {
                                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                                    Abort();
                                }
                            }
                            else {
                                Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                                Abort();
                            }
                        }
                        else
                        {
                            Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                            Abort();
                        }
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): An error occured while parsing resources");
                        Abort();
                    }


                    return ResourceMatchType.NOMATCH;
                // The switch compares operator names case-sensitively, so 'EQ' or 'Range' also
                // land here and abort.
                default:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ResourceMatch(): Unsupported comparison operator '" + rcvco + "'. Aborting.");
                    Abort();
                    return ResourceMatchType.NOMATCH;
            }
        }

        /*
        * Look for the wanted application among the local applications.
        */
        private Boolean IsAppMigrateble(XmlDocument xmlDoc, out string localAppFilePath)
        {
            // Returns the first loaded application whose appName equals the request's appName
            // ignoring case, together with its path from filePathToXMLDocMap. With no match, or
            // with an empty appList, it returns false and an empty path. Only the first appName
            // element in each document is compared.
            XmlNode wantedAppNameNode = xmlDoc.SelectSingleNode("//appName");

            Log.WriteDebug("NorroRel.TRAMP.Negotiation.IsAppMigrateble(): Searching for '" + wantedAppNameNode.InnerText + "' application on local host.");
            Log.WriteDebug("NorroRel.TRAMP.Negotiation.IsAppMigrateble(): Searching a list with total of '" + appList.Count + "' local applications.");
            // Search the list of already opened applications for the wanted application.
            foreach (XmlDocument appInMemoryDoc in this.appList)
            {
                XmlNode localAppNameNode = appInMemoryDoc.SelectSingleNode("//appName");
                Log.WriteDebug("NorroRel.TRAMP.Negotiation.IsAppMigrateble(): Inspecting '" + localAppNameNode.InnerText + "' application on local host.");
                if (wantedAppNameNode.InnerText.Equals(localAppNameNode.InnerText, StringComparison.OrdinalIgnoreCase))
                {       
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.IsAppMigrateble(): Found a match on local host: '" + 
                        wantedAppNameNode.InnerText + "<->" + localAppNameNode.InnerText+"'.");
                    // appInMemoryDoc is the same instance the constructor stored in both
                    // collections, so the reference-keyed lookup finds it.
                    localAppFilePath = filePathToXMLDocMap[appInMemoryDoc];
                    return true;
                }
            }

            // C# requires the out parameter to be assigned on every path. RunNegotiationAlgorithm
            // reads the path only when the method returns true.
            localAppFilePath = "";
            return false;
        }

        /// <summary>
        /// The listener's last step: it blocks for the peer's ack to the answer just sent, then
        /// acts on the result this side computed, not on anything in the ack. Only OK lets
        /// Negotiate return; every negative or unknown result aborts once the ack has arrived.
        /// </summary>
        public void ReceiveAckOnResponseToNegotiationRequest()
        {
            negotiationProtocol.ReceiveAckOnResponseToNegotiationRequest();
            
            switch(this.negotiationAlgorithmResult)
            {
                case NegotiationAlgorithmResult.OK:
                    Log.WriteLogSuccess("NorroRel.TRAMP.Negotiation.ReceiveAckOnResponseToNegotiationRequest(): Received ack on positive response to negotiation request.");                    
                    break;
                case NegotiationAlgorithmResult.NOTFOUND:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ReceiveAckOnResponseToNegotiationRequest(): Received ack on negative response because wanted application is not found. Stopping negotiation process.");
                    Abort();
                    break;
                case NegotiationAlgorithmResult.BADREQUEST:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ReceiveAckOnResponseToNegotiationRequest(): Received ack on negative response due to malformed request. Stopping negotiation process.");
                    Abort();
                    break;
                case NegotiationAlgorithmResult.NOTACCEPTABLEHERE:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ReceiveAckOnResponseToNegotiationRequest(): Received ack on negative response due to insufficient resources. Stopping negotiation.");
                    Abort();
                    break;
                default:
                    Log.WriteLogWarning("NorroRel.TRAMP.Negotiation.ReceiveAckOnResponseToNegotiationRequest(): Unknown result from negotiation algorthm. Aborting.");
                    Abort();
                    break;
            }
        }

        /* 
         * Extract the payload from the given path.
         * 
         * On Error: Abort 
         */ 
        private byte[] ExtractPayloadFromXML(string pathToXML)
        {
            // Reads the whole file at the given path into a byte array sized by the file length
            // and returns the bytes unchanged, so the request keeps the file's own encoding and
            // any byte-order mark.
            Log.WriteLog("NorroRel.TRAMP.Negotiation.ExtractPayloadFromXML(): Extracting negotiation payload.");
            try
            {
                if (File.Exists(pathToXML))
                {
                    Log.WriteDebug("NorroRel.TRAMP.Negotiation.ExtractPayloadFromXML(): Found negotiation payload instance file: '" + pathToXML + "'.");
                    using (FileStream fs = new System.IO.FileStream(pathToXML, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {                        
                        // The array is sized from the stream length, and the single Read below
                        // asks for the whole length at once.
                        Int32 ByteSize = (int)fs.Length;
                        byte[] ByteData = new byte[ByteSize];
                        Log.WriteDebug("NorroRel.TRAMP.Negotiation.ExtractPayloadFromXML(): Payload length is: '" + ByteSize + "'.");

                        // Read the whole file.
                        int read = fs.Read(ByteData, 0, ByteSize);
                        Log.WriteDebug("NorroRel.TRAMP.Negotiation.ExtractPayloadFromXML(): Extracted '" + ByteSize + "' B from file '" + pathToXML + "'.");

                        // Disposing the stream at the end of the using block closes the file
                        // before the bytes reach the caller.
                        return ByteData;

                    }
                }
                else
                {
                    Log.WriteDebug("NorroRel.TRAMP.negotiation.ExtractPayloadFromXML(): Unable to find file: '" + pathToXML + "'. Aborting.");
                    // This call is inside the try, so the abort raised here also passes through
                    // the catch below, which logs it and calls Abort again before the abort
                    // propagates.
                    Abort();
                }
            }
            catch (Exception exception)
            {
                Log.WriteDebug("NorroRel.TRAMP.negotiation.ExtractPayloadFromXML(): An error occured while extracting answer file. " + exception.ToString());
                // Any I/O failure, such as a file that cannot be opened for reading, ends the
                // negotiation rather than returning an empty payload.
                Abort();
            }

            // Reached only if no branch above returned and Abort did not end the thread.
            return new byte[1];
        }
    }
}
