using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using NorroRel.TRAMP.State;
using System.Threading;

namespace NorroRel.TRAMP.SIP
{
    /// <summary>
    /// This class is the interface for the SIP module's send operation.
    /// </summary>
    class SIPSender
    {
        /// <summary>
        /// Shared logger; every header helper writes a debug line to it as it appends.
        /// </summary>
        private Logger.LoggerClass Log;//The logger.

        /// <summary>
        /// Every message is sent through this link, and a failed send releases its resources and
        /// ends the calling thread.
        /// </summary>
        private Transport.TCPConnection tcpConn;//The TCP transport layer.

        /// <summary>
        /// Holds the dialog (URIs, tags, Call-ID, sequence numbers) and the open transaction. The
        /// header builders both read and overwrite it, so the order of calls within a message
        /// matters.
        /// </summary>
        public SIPPayloadState sipPayloadState;//The current sip state of the peer.

        /// <summary>
        /// Raw media body appended after the header. When null, only the header is sent.
        /// </summary>
        private byte[] _payloadByteArray;

        /// <summary>
        /// This property is both a getter and setter for the SIP payload in a byte type.
        /// </summary>
        public byte[] payload {
            // The body is appended as is, with no length check against payloadLength.
            get
            {
                return _payloadByteArray;
            }
            set
            {
                _payloadByteArray = value;
            }
        }

        /// <summary>
        /// Written verbatim into Content-Length. It is not derived from payload, so callers must
        /// keep it equal to payload.Length in bytes, or 0 when there is no body.
        /// </summary>
        private int _payloadLength;
        /// <summary>
        /// This property is both a getter and setter for the SIP payload's length value in the SIP header.
        /// </summary>
        public int payloadLength {
            get
            {
                return _payloadLength;
            }
            // Setting this does not resize or check the payload.
            set
            {
                _payloadLength = value;
            }
        }

        /// <summary>
        /// Written verbatim into Content-Type for INVITE and for every response except the 200 to a
        /// BYE. A null value produces an empty header value.
        /// </summary>
        public string mediaType;

        /// <summary>
        /// Public construtor initilises the transport layer and the global logger.
        /// </summary>
        /// <param name="Log"></param>
        /// <param name="tcpConn"></param>
        public SIPSender(Logger.LoggerClass Log, Transport.TCPConnection tcpConn)
        {
            // Dialog and transaction are created here, so the first INVITE has a transaction to
            // record its method, Via line and branch in.
            this.Log             = Log;//The global Logger.
            this.tcpConn         = tcpConn;//The TCP transport layer.
            sipPayloadState      = new SIPPayloadState();//The current SIP state of the peer.
            sipPayloadState.dialog = new SIPDialog();//The current dialog.
            // Request builders and response builders both dereference this transaction, so it must
            // be non-null whenever a response is built.
            sipPayloadState.transaction = new SIPTransaction();//The current transction.
        }

        /// <summary>
        /// This function aborts the current negotiation.
        /// </summary>
        private void Abort()
        {
            // Releases the link before the thread is ended, because nothing after the abort call
            // runs on this thread.
            tcpConn.ReleaseResources();

            // Raises ThreadAbortException on the calling thread, so control never returns to
            // SIPSend or its caller.
            Thread.CurrentThread.Abort();
        }

        /// <summary>
        /// This function sends a SIP invite message through the tcp transport layer.
        /// </summary>
        /// <param name="currentToUri">The TO: URI which is the URI of the CALLER.</param>
        /// <param name="currentFromUri">The From: URI which is the URI of the caller itself.</param>
        public void SIPSendINVITESync(Uri currentToUri, Uri currentFromUri)
        {
            //Forward to the general function
            SIPSendRequestSync(SIPRequestType.INVITE, currentToUri, currentFromUri);
        }

        /// <summary>
        /// This function sends a SIP ack message through the tcp transport layer.
        /// </summary>
        public void SIPSendACKSync()
        {
            //Forward to the general function
            SIPSendRequestSync(SIPRequestType.ACK, null, null);
        }

        /// <summary>
        /// This function sends a SIP bye message through the tcp transport layer.
        /// </summary>
        /// <param name="currentToUri">The TO: URI.</param>
        /// <param name="currentFromUri">The From: URI</param>
        public void SIPSendBYESync(Uri currentToUri, Uri currentFromUri)
        {
            // Reuses the Call-ID, tags and local CSeq number recorded by the earlier INVITE, and
            // opens a fresh transaction with a new branch.
            SIPSendRequestSync(SIPRequestType.BYE, currentToUri, currentFromUri);
        }

        /// <summary>
        /// This function sends the current SIP request message through the tcp transport layer in a SIP dialog and a SIP transaction.
        /// </summary>
        /// <param name="method">The type of SIP request message.</param>
        /// <param name="currentToUri">The To: URI of the request message</param>
        /// <param name="currentFromUri">The From: URI of the request message</param>
        private void SIPSendRequestSync(SIPRequestType method, Uri currentToUri, Uri currentFromUri)
        {
            //The buffer to collect header lines.
            StringBuilder header = new StringBuilder();
            // Each case builds the complete header ending in a blank line, then the shared send
            // below appends payload and transmits. An enum value without a case sends an empty
            // header.
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): entering function for method '" + Enum.GetName(typeof(SIPRequestType),method) + "' and creating header.");
            //The message generator
            switch (method)
            {
                // Starts a new dialog: new branch, Call-ID, From tag and CSeq number all replace
                // the stored values.
                case SIPRequestType.INVITE:
                        #region Header Generator of the INVITE                   
                        // The request line is added first so the transaction's method is INVITE
                        // before any response reads it.
                        AddRequestLine(SIPRequestType.INVITE, header, currentToUri);
                        // true creates a new branch and, since a transaction exists, stores the
                        // Via line and branch for later responses.
                        AddViaHeader(header,currentFromUri,true);
                        AddMaxForwards(header);
                        // AddToHeader records remoteUri and AddFromHeader records localUri. ACK
                        // and the responses later read both values back.
                        AddToHeader(header,currentToUri);
                        // A new dialog has no remote tag yet, so the stale value from an earlier
                        // dialog is cleared before the reply supplies one.
                        sipPayloadState.dialog.remoteTag = "";
                        AddFromHeader(header, currentFromUri);
                        AddCallIDHeader(header, true);
                        AddCSeqHeader(SIPRequestType.INVITE,header,true);
                        AddContactHeader(header, currentFromUri);
                        AddContentTypeHeader(header, mediaType);
                        // Content-Length is the stored value, not the size of the payload array.
                        AddContentLength(header, _payloadLength);

                        //The end of the message.
                        header.Append("\r\n");
                        #endregion
                    // The INVITE leaves the transaction open so the following ACK can reuse its
                    // branch.
                    break;
                // ACK takes everything from stored dialog state and ignores the URI arguments, so
                // an INVITE (or received state) must have filled the dialog first.
                case SIPRequestType.ACK:
                    #region Header Generator of the ACK
                    //Method
                    header.Append(Enum.GetName(typeof(SIPRequestType), method) + " " + sipPayloadState.dialog.remoteUri + " SIP/2.0");//Request Line
                    header.Append("\r\n");

                    // With a live transaction the ACK reuses its branch, and otherwise a new
                    // branch is drawn. With a null transaction the new branch is not stored.
                    if (sipPayloadState.transaction == null)
                    {
                        AddViaHeader(header, new Uri(sipPayloadState.dialog.localUri), true);
                    }
                    else
                    {
                        AddViaHeader(header, new Uri(sipPayloadState.dialog.localUri), false);
                    }

                    AddMaxForwards(header);

                    // remoteTag comes from the peer's reply. An empty tag still produces a
                    // trailing ";tag=".
                    header.Append("To: " + sipPayloadState.dialog.remoteUri + ";tag=" + sipPayloadState.dialog.remoteTag);
                    header.Append("\r\n");

                    header.Append("From: " + sipPayloadState.dialog.localUri + ";tag=" + sipPayloadState.dialog.localTag);
                    header.Append("\r\n");

                    // false keeps the dialog's Call-ID and its CSeq number, so the ACK matches the
                    // INVITE.
                    AddCallIDHeader(header,false);

                    AddCSeqHeader(SIPRequestType.ACK, header, false);

                    AddContentLength(header, _payloadLength);

                    // The transaction is dropped after this, so a response built afterwards needs
                    // a new transaction assigned first.
                    header.Append("\r\n");
                    
                    //Clear all changable variables related to transaction and clear it.
                    sipPayloadState.transaction = null; 
                    #endregion
                    break;
                // BYE builds its own Via line rather than calling AddViaHeader, so it can always
                // open a new transaction. After an ACK the transaction is null.
                case SIPRequestType.BYE:
                    #region Header Generator of the BYE
                    AddRequestLine(SIPRequestType.BYE, header, currentToUri);

                    StringBuilder viaLine = new StringBuilder();
                    // Keeps host and port: the text after the scheme and any user part, up to the
                    // first ';'. For example, "sip:bob@host:5070;transport=tcp" gives "host:5070".
                    viaLine.Append("Via: SIP/2.0/TCP " + currentFromUri.ToString().Substring(currentFromUri.Scheme.Length + 1).Split(';')[0].Split('@').Last() + ";");

                    AddBranchParameter(viaLine);
                    // The new transaction receives the Via line, branch and method so the 200 that
                    // answers this BYE can echo them.
                    sipPayloadState.transaction = new SIPTransaction();

                    //Store the transaction id and via line for generating the response
                    sipPayloadState.transaction.viaLine = viaLine.ToString();
                    // The Via line is "Via: SIP/2.0/TCP host;branch=z9hG4bKXXXXXXX". The segment
                    // after the first ';' is split on '=', which leaves "z9hG4bKXXXXXXX" as the
                    // ID.
                    sipPayloadState.transaction.transactionID = viaLine.ToString().Split(';')[1].Split('=')[1];
                    sipPayloadState.transaction.method = Enum.GetName(typeof(SIPRequestType), SIPRequestType.BYE);

                    header.Append(viaLine.ToString());
                    header.Append("\r\n");

                    AddMaxForwards(header);

                    // Parameters of the passed URI are stripped, and the stored remote tag is
                    // added instead.
                    header.Append("To: " + currentToUri.ToString().Split(';')[0] + ";tag=");
                    //add remote tag
                    header.Append(sipPayloadState.dialog.remoteTag);
                    header.Append("\r\n");

                    header.Append("From: " + currentFromUri.ToString().Split(';')[0] + ";tag=");
                    //add local tag
                    header.Append(sipPayloadState.dialog.localTag);
                    header.Append("\r\n");

                    //Use old tag and CSeq number
                    AddCallIDHeader(header, false);

                    // false reuses the INVITE's CSeq number with method BYE, so this number is not
                    // incremented.
                    AddCSeqHeader(SIPRequestType.BYE, header, false);

                    AddContentLength(header, _payloadLength);

                    header.Append("\r\n");
                    #endregion
                    break;
            }
            //Send the message here.
            SIPSend(header.ToString(), _payloadByteArray);
        }

        /// <summary>
        /// Response code 200. Its header depends on whether the open transaction is a BYE.
        /// </summary>
        public void SIPSend200Sync()
        {
            SIPSendResponseSync(SIPResponseType.TWOHUNDRED); //For synchronisation, otherwise detached.
            
        }

        public void SIPSend400Sync()
        {
            SIPSendResponseSync(SIPResponseType.FOURHUNDRED); //For synchronisation, otherwise detached.
            
        }

        public void SIPSend488Sync()
        {
            SIPSendResponseSync(SIPResponseType.FOURHUNDREDANDEIGHTYEIGHT); //For synchronisation, otherwise detached.
            
        }

        public void SIPSend404Sync()
        {
            SIPSendResponseSync(SIPResponseType.FOURHUNDREDANDFOUR); //For synchronisation, otherwise detached.
            
        }

        /// <summary>
        /// Every response copies the Via line and method from the current transaction, so the
        /// transaction and its method must be non-null. The error responses also assume dialog URIs
        /// that parse as absolute URIs.
        /// </summary>
        private void SIPSendResponseSync(SIPResponseType code)
        {
            //The buffer to collect header lines.
            StringBuilder header = new StringBuilder();

            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendResponseSync(): Entering function for response code '" + Enum.GetName(typeof(SIPResponseType), code) + "' and creating header fields.");
            switch (code)
            {
                #region Header Generator(sent by agent)
                // A 200 answering a BYE keeps the existing local tag and omits Contact and
                // Content-Type. A 200 answering anything else creates the local tag.
                case SIPResponseType.TWOHUNDRED:
                    AddResponseLine(SIPResponseType.TWOHUNDRED, header);

                    // Echoes the request's stored Via line unchanged so the peer can match this
                    // response to its transaction.
                    AddResponseViaLine(header);

                    //Add TO: header line. The remote part must be the same as the one in invitation. 
                    var localUriStamp = new Uri(sipPayloadState.dialog.localUri);
                    // In responses the local side is in To and the remote side is in From, the
                    // reverse of the requests this class sends.
                    header.Append("To: " + localUriStamp.ToString() + ";");

                    //add tag
                    if (sipPayloadState.transaction.method.ToUpper().Equals(Enum.GetName(typeof(SIPRequestType), SIPRequestType.BYE)))
                    {
                        //Use the last recorded tag when the previous SIP method is BYE
                        header.Append("tag=" + sipPayloadState.dialog.localTag);
                    }
                    else
                    {

                        //Generate and register the new tags.
                        //Do not overwrite if the BYEs's response.
                        var toTagValue = GetRandomNumberString(10);
                        // 10 random digits, stored as localTag so later requests in this dialog
                        // carry the same tag.
                        header.Append("tag=" + toTagValue);
                        sipPayloadState.dialog.localTag = toTagValue;

                    }
                    header.Append("\r\n");

                    //Add the stamp here. The localpart and the remote part must be the same as the one in request.
                    var remoteUriStamp = new Uri(sipPayloadState.dialog.remoteUri);
                    header.Append("From: " + remoteUriStamp.ToString() + ";");

                    //add the tag number.
                    header.Append("tag=" + sipPayloadState.dialog.remoteTag);
                    header.Append("\r\n");

                    //add the same Call-Id here
                    header.Append("Call-ID: " + sipPayloadState.dialog.callID);
                    header.Append("\r\n");

                    //Add CSeq: keeps same
                    //add the sequence number
                    header.Append("CSeq: " + sipPayloadState.dialog.remoteSeqNumber + " " + sipPayloadState.transaction.method);
                    header.Append("\r\n");

                    if (!sipPayloadState.transaction.method.ToUpper().Equals(Enum.GetName(typeof(SIPRequestType), SIPRequestType.BYE)))
                    {
                        //Add Contact: a URI for subsequent requests
                        //Do not have the transport addition.
                        header.Append("Contact: <" + sipPayloadState.dialog.localUri.Split(';')[0].Trim() + ">");
                        header.Append("\r\n");
                    }
                    if (!sipPayloadState.transaction.method.ToUpper().Equals(Enum.GetName(typeof(SIPRequestType), SIPRequestType.BYE)))
                    {
                        //Add media content
                        AddContentTypeHeader(header, mediaType);
                    }
                    // Every response adds Content-Length, so the 200 to a BYE sends the current
                    // payloadLength as well.
                    AddContentLength(header, _payloadLength);

                    header.Append("\r\n");
                    //Clear all changable variables related to transaction and clear it.
                    sipPayloadState.transaction = null; 
                    break;
                // The 400, 488 and 404 builders differ only in their status line. Each one draws a
                // new local tag and overwrites the stored one.
                case SIPResponseType.FOURHUNDRED:
                    AddResponseLine(SIPResponseType.FOURHUNDRED, header);

                    AddResponseViaLine(header);

                    //Add TO: header line. The remote part must be the same as the one in invitation. 
                    var localUriStampii = new Uri(sipPayloadState.dialog.localUri);
                    header.Append("To: " + localUriStampii.ToString() + ";");

                    var toTagValueii = GetRandomNumberString(10);
                    header.Append("tag=" + toTagValueii);
                    sipPayloadState.dialog.localTag = toTagValueii;
                    header.Append("\r\n");

                    //Add the stamp here. The localpart and the remote part must be the same as the one in request.
                    var remoteUriStampii = new Uri(sipPayloadState.dialog.remoteUri);
                    header.Append("From: " + remoteUriStampii.ToString() + ";");

                    //add the tag number.
                    header.Append("tag=" + sipPayloadState.dialog.remoteTag);
                    header.Append("\r\n");

                    //add the same Call-Id here
                    header.Append("Call-ID: " + sipPayloadState.dialog.callID);
                    header.Append("\r\n");

                    //Add CSeq: keeps same
                    //add the sequence number
                    header.Append("CSeq: " + sipPayloadState.dialog.remoteSeqNumber + " " + sipPayloadState.transaction.method);
                    header.Append("\r\n");

                    //Add Contact: a URI for subsequent requests
                    //Do not have the transport addition.
                    header.Append("Contact: <" + sipPayloadState.dialog.localUri.Split(';')[0].Trim() + ">");
                    header.Append("\r\n");

                    //Add media payload
                    AddContentTypeHeader(header, mediaType);
                    AddContentLength(header, _payloadLength);

                    header.Append("\r\n");
                    break;
                case SIPResponseType.FOURHUNDREDANDEIGHTYEIGHT:
                    AddResponseLine(SIPResponseType.FOURHUNDREDANDEIGHTYEIGHT, header);

                    AddResponseViaLine(header);

                    //Add TO: header line. The remote part must be the same as the one in invitation. 
                    var localUriStampiii = new Uri(sipPayloadState.dialog.localUri);
                    header.Append("To: " + localUriStampiii.ToString() + ";");

                    var toTagValueiii = GetRandomNumberString(10);
                    header.Append("tag=" + toTagValueiii);
                    sipPayloadState.dialog.localTag = toTagValueiii;
                    header.Append("\r\n");

                    //Add the stamp here. The localpart and the remote part must be the same as the one in request.
                    var remoteUriStampiii = new Uri(sipPayloadState.dialog.remoteUri);
                    header.Append("From: " + remoteUriStampiii.ToString() + ";");

                    //add the tag number.
                    header.Append("tag=" + sipPayloadState.dialog.remoteTag);
                    header.Append("\r\n");

                    //add the same Call-Id here
                    header.Append("Call-ID: " + sipPayloadState.dialog.callID);
                    header.Append("\r\n");

                    //Add CSeq: keeps same
                    //add the sequence number
                    header.Append("CSeq: " + sipPayloadState.dialog.remoteSeqNumber + " " + sipPayloadState.transaction.method);
                    header.Append("\r\n");

                    //Add Contact: a URI for subsequent requests
                    //Do not have the transport addition.
                    header.Append("Contact: <" + sipPayloadState.dialog.localUri.Split(';')[0].Trim() + ">");
                    header.Append("\r\n");

                    //Add media payload
                    AddContentTypeHeader(header, mediaType);
                    AddContentLength(header, _payloadLength);

                    header.Append("\r\n");
                    break;
                case SIPResponseType.FOURHUNDREDANDFOUR:
                    AddResponseLine(SIPResponseType.FOURHUNDREDANDFOUR, header);

                    AddResponseViaLine(header);

                    //Add TO: header line. The remote part must be the same as the one in invitation. 
                    var localUriStampiv = new Uri(sipPayloadState.dialog.localUri);
                    header.Append("To: " + localUriStampiv.ToString() + ";");

                    var toTagValueiv = GetRandomNumberString(10);
                    header.Append("tag=" + toTagValueiv);
                    sipPayloadState.dialog.localTag = toTagValueiv;
                    header.Append("\r\n");

                    //Add the stamp here. The localpart and the remote part must be the same as the one in request.
                    var remoteUriStampiv = new Uri(sipPayloadState.dialog.remoteUri);
                    header.Append("From: " + remoteUriStampiv.ToString() + ";");

                    //add the tag number.
                    header.Append("tag=" + sipPayloadState.dialog.remoteTag);
                    header.Append("\r\n");

                    //add the same Call-Id here
                    header.Append("Call-ID: " + sipPayloadState.dialog.callID);
                    header.Append("\r\n");

                    //Add CSeq: keeps same
                    //add the sequence number
                    header.Append("CSeq: " + sipPayloadState.dialog.remoteSeqNumber + " " + sipPayloadState.transaction.method);
                    header.Append("\r\n");

                    //Add Contact: a URI for subsequent requests
                    //Do not have the transport addition.
                    header.Append("Contact: <" + sipPayloadState.dialog.localUri.Split(';')[0].Trim() + ">");
                    header.Append("\r\n");

                    //Add media payload
                    AddContentTypeHeader(header, mediaType);
                    AddContentLength(header, _payloadLength);

                    header.Append("\r\n");
                    break;
                #endregion
            }

            // payload is appended to every response, including errors, whenever it is non-null.
            SIPSend(header.ToString(), _payloadByteArray);
        }


        /// <summary>
        /// This function sends the header and the payload to the peer agent.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="payload">The payload.</param>
        private void SIPSend(string header, byte[] payload)
        {
            //Encode the message to send.
            System.Text.Encoding encoder = new System.Text.UTF8Encoding();
            // The header bytes must come first, because the peer finds the body by reading to the
            // blank line and then counting Content-Length bytes.
            byte[] toSend = encoder.GetBytes(header);

            if (payload != null)
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSend(): Constructing a SIP message with payload to send.");
                //Cpy and append the payload.
                byte[] tempToSend = new byte[toSend.Length + payload.Length];

                //Cpy the header to the new buffer
                System.Array.Copy(toSend, tempToSend, toSend.Length);
                //Cpy the payload to the offset of header
                System.Array.Copy(payload, 0, tempToSend, toSend.Length, payload.Length);
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSend(): The current SIP message to send has the total of '" + tempToSend.Length + "' B.");

                // Logged before sending, so a message that fails to send still appears in the log.
                WriteOutGoingMessage(tempToSend);

                if (tcpConn.SendSync(tempToSend))//Send out the message to TCP transport layer.
                {
                    Log.WriteLogSuccess("NorroRel.TRAMP.SIP.SIPSend(): The transport layer sent the current message successfully.");

                }
                else
                {
                    // Does not return, because the current thread is aborted.
                    Abort();
                }
            }
            else
            {
                WriteOutGoingMessage(toSend);

                if (tcpConn.SendSync(toSend))//Send out the message to TCP transport layer.
                {
                    Log.WriteLogSuccess("NorroRel.TRAMP.SIP.SIPSend(): The transport layer sent the current message successfully.");

                }
                else
                {
                    Abort();
                }
            }

        }

        /// <summary>
        /// This private function is used to append the response line to the SIP header.
        /// </summary>
        /// <param name="sb">The global response message header for each response.</param>
        private void AddResponseViaLine(StringBuilder sb)
        {

            // Writes whatever Via line the last request stored. A null value appends nothing and
            // leaves an empty line before the other headers.
            sb.Append(sipPayloadState.transaction.viaLine);
            sb.Append("\r\n");

        }

        /// <summary>
        /// This private function is used to append the SIP header with the content length value.
        /// </summary>
        /// <param name="sb">The temp buffer to cache the SIP header in this class.</param>
        /// <param name="length">The length of the payload.</param>
        private void AddContentLength(StringBuilder sb, int length)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: Content-Length: " + length);
            sb.Append("Content-Length: " + length);
            sb.Append("\r\n");
        }

        /// <summary>
        /// This private function is used to append the SIP header with the call-id value.
        /// </summary>
        /// <param name="sb">The temp buffer to cache the SIP header in this class.</param>
        /// <param name="addNew">Determine whether or not to add a new Call-id value or keep the current one</param>
        private void AddCallIDHeader(StringBuilder sb, bool addNew)
        {
            // A new Call-ID is 17 letters from A to Z and replaces the dialog's stored value.
            // false reuses the stored value even when it is null.
            if (addNew)
            {
                var callIDValue = GetRandomString(17);
                sb.Append("Call-ID: " + callIDValue);
                sipPayloadState.dialog.callID = callIDValue;
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: Call-ID: " + callIDValue);
                sb.Append("\r\n");
            }
            else
            {
                sb.Append("Call-ID: " + sipPayloadState.dialog.callID);
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: Call-ID: " + sipPayloadState.dialog.callID);
                sb.Append("\r\n");
            }
        }

        /// <summary>
        /// This private function is used to append the SIP header with the content type value.
        /// </summary>
        /// <param name="sb">The temp buffer to cache the SIP header in this class.</param>
        /// <param name="type">The media type or media extension string. For instance: "audio/pcmu"</param>
        private void AddContentTypeHeader(StringBuilder sb, string type)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: Content-Type: " + type);
            sb.Append("Content-Type: " + type);
            sb.Append("\r\n");
        }


        /// <summary>
        /// This private function is used to append the SIP header with the contact info.
        /// </summary>
        /// <param name="sb">The temp buffer to cache the SIP header in this class.</param>
        /// <param name="currentToUri">
        /// The URI which is subject to register for later communications.
        /// It may vary from the 'To' value.
        /// </param>
        private void AddContactHeader(StringBuilder sb, Uri currentToUri)
        {
            // Only the part before the first ';' is used, so URI parameters are not advertised.
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: Contact: <" + currentToUri.ToString().Split(';')[0] + ">");
            sb.Append("Contact: <" + currentToUri.ToString().Split(';')[0] + ">");
            sb.Append("\r\n");
        }

        /// <summary>
        /// This private function is used to append the SIP header with the CSeq value and the same method as in request line.
        /// </summary>
        /// <param name="method">The SIP request type. This must be the same as the method in request line.</param>
        /// <param name="sb">The temp buffer to cache the SIP header in this class.</param>
        /// <param name="isNew">Determine whether to add the new Cseq or not.</param>
        private void AddCSeqHeader(SIPRequestType method, StringBuilder sb, bool isNew)
        {
            // A new CSeq is 6 random digits, possibly with leading zeros, such as "004217". It is
            // stored as localSeqNumber so ACK and BYE repeat it.
            if (isNew)
            {
                //add session number
                var seqNum = GetRandomNumberString(6);
                sipPayloadState.dialog.localSeqNumber = seqNum;

                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: CSeq: " + seqNum + " " + Enum.GetName(typeof(SIPRequestType), method));
                sb.Append("CSeq: " + seqNum + " " + Enum.GetName(typeof(SIPRequestType), method));
                sb.Append("\r\n");
            }
            else
            {
                // The stored number is reused unchanged. Nothing here ever increments it.
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: CSeq: " + sipPayloadState.dialog.localSeqNumber + " " + Enum.GetName(typeof(SIPRequestType), method));
                sb.Append("CSeq: " + sipPayloadState.dialog.localSeqNumber + " " + Enum.GetName(typeof(SIPRequestType), method));
                sb.Append("\r\n");
            }

        }

        /// <summary>
        /// This private function is used to append the SIP header with the from info.
        /// </summary>
        /// <param name="sb">The temp buffer to cache the SIP header in this class.</param>
        /// <param name="currentFromUri">The URI the peer used to represent itself.</param>
        private void AddFromHeader(StringBuilder sb, Uri currentFromUri)
        {
            // Records the URI without parameters as localUri. The ACK and all responses read it
            // back and parse it with new Uri.
            StringBuilder fromLine = new StringBuilder();
            fromLine.Append("From: " + currentFromUri.ToString().Split(';')[0] + ";");

            sipPayloadState.dialog.localUri = currentFromUri.ToString().Split(';')[0];

            // Draws a new 10-digit local tag and overwrites the stored one.
            AddTagParameter(fromLine);

            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: " + fromLine.ToString());
            sb.Append(fromLine.ToString());
            sb.Append("\r\n");
        }

        /// <summary>
        /// This private function is used to generate the SIP payload-state tag for from header
        /// </summary>
        /// <param name="sb">The temp buffer to cache the SIP header in this class.</param>
        private void AddTagParameter(StringBuilder sb)
        {
            //generate the tag and register it in the dialog for later access.
            var currentTag = GetRandomNumberString(10);
            sipPayloadState.dialog.localTag = currentTag;
            sb.Append("tag=" + currentTag);
        }

        /// <summary>
        /// This private function is used to append the the response line for the SIP 
        /// </summary>
        /// <param name="type">The type of response code.</param>
        /// <param name="sb">The buffer to cache the SIP header. However, this function only fills the value after the response line.</param>
        private void AddResponseLine(SIPResponseType type, StringBuilder sb)
        {
            // A type without a case appends no status line.
            switch (type)
            {
                case SIPResponseType.TWOHUNDRED:
                    {
                        Log.WriteDebug("NorroRel.TRAMP.SIP.AddResponseLine(): Adding response line: SIP/2.0 200 OK");
                        sb.Append("SIP/2.0 200 OK");
                        sb.Append("\r\n");
                        break;
                    }

                case SIPResponseType.FOURHUNDREDANDFOUR:
                    {
                        Log.WriteDebug("NorroRel.TRAMP.SIP.AddResponseLine(): Adding response line: SIP/2.0 404 NOT FOUND");
                        sb.Append("SIP/2.0 404 NOT FOUND");
                        sb.Append("\r\n");
                        break;
                    }
                case SIPResponseType.FOURHUNDREDANDEIGHTYEIGHT:
                    {
                        Log.WriteDebug("NorroRel.TRAMP.SIP.AddResponseLine(): Adding response line: SIP/2.0 488 NOT ACCEPTABLE HERE");
                        sb.Append("SIP/2.0 488 NOT ACCEPTABLE HERE");
                        sb.Append("\r\n");
                        break;
                    }
                case SIPResponseType.FOURHUNDRED:
                    {
                        Log.WriteDebug("NorroRel.TRAMP.SIP.AddResponseLine(): Adding response line: SIP/2.0 400 BAD REQUEST");
                        sb.Append("SIP/2.0 400 BAD REQUEST");
                        sb.Append("\r\n");
                        break;
                    }
            }

        }

        /// <summary>
        /// This private function is used to append the To value for the header
        /// </summary>
        /// <param name="sb">The buffer to cache the SIP header. However, this function only fills the value after the response line.</param>
        /// <param name="currentToUri">The URI that the peer try to communicate with for instance, if the UA A want ot talk to UA B, the URI is the URI of A.</param>
        private void AddToHeader(StringBuilder sb, Uri currentToUri)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: To: '" + currentToUri.ToString().Split(';')[0] + "'");
            sb.Append("To: " + currentToUri.ToString().Split(';')[0]);
            // Records remoteUri, which the ACK request line and the From of every response reuse.
            sipPayloadState.dialog.remoteUri = currentToUri.ToString().Split(';')[0];
            sb.Append("\r\n");
        }

        /// <summary>
        /// This private function is used to append the request line in SIP header with the request uri value.
        /// </summary>
        /// <param name="method">The SIP REQUEST type.</param>
        /// <param name="sb">The temp buffer to cache the SIP header in this class.</param>
        /// <param name="requestUri">The address for the next SIP hop.</param>
        private void AddRequestLine(SIPRequestType method, StringBuilder sb, Uri requestUri)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding 'Request Line' : " + Enum.GetName(typeof(SIPRequestType), method) + " " + requestUri.ToString() + " SIP/2.0");
            sb.Append(Enum.GetName(typeof(SIPRequestType), method) + " " + requestUri.ToString() + " SIP/2.0");
            // After an ACK the transaction is null, so the method is not recorded then.
            if(sipPayloadState.transaction != null)
                sipPayloadState.transaction.method = Enum.GetName(typeof(SIPRequestType), method);
            sb.Append("\r\n");
        }

        /// <summary>
        /// This private function is used to append the via value in SIP header. This must be the session initiator (the caller)
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="RequestUri"></param>
        private void AddViaHeader(StringBuilder sb, Uri RequestUri, bool newTransaction)
        {
            StringBuilder viaLine = new StringBuilder();
            // Host and port are taken as in the BYE Via. For example, "sip:alice@host:5070;x=y"
            // gives "host:5070".
            viaLine.Append("Via: SIP/2.0/TCP " + RequestUri.ToString().Substring(RequestUri.Scheme.Length + 1).Split(';')[0].Split('@').Last() + ";");

            // true draws a new branch and stores it only when a transaction exists. false copies
            // the stored branch, so it needs a non-null transaction with an ID.
            if (newTransaction)
            {
                AddBranchParameter(viaLine);
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: " + viaLine.ToString());

                //Store the transaction id and via line for generating the response
                if (sipPayloadState.transaction != null)
                {
                    sipPayloadState.transaction.viaLine = viaLine.ToString();
                    // Element [1] after splitting on ';' is "branch=z9hG4bK...", and the text
                    // after '=' is taken as the transaction ID.
                    sipPayloadState.transaction.transactionID = viaLine.ToString().Split(';')[1].Split('=')[1];
                }
            }
            else
            {           
                viaLine.Append("branch=" + sipPayloadState.transaction.transactionID);
            }

            sb.Append(viaLine.ToString());
            sb.Append("\r\n");

        }

        /// <summary>
        /// This private function is used to generate a unique branch value in SIP header.
        /// This makes sure the message is sent in distinct transaction each time.
        /// </summary>
        /// <param name="sb"></param>
        private void AddBranchParameter(StringBuilder sb)
        {
            //generate the random branch value here
            var hashValue = GetRandomString(7);


            // The z9hG4bK prefix marks the branch as RFC 3261 style. 7 random letters follow, such
            // as "z9hG4bKQWERTYU".
            sb.Append("branch=" + "z9hG4bK" + hashValue);
        }

        /// <summary>
        /// This private function is used to add the maximum forwards. This defines the maximumum amount of proxy can pass by.
        /// </summary>
        /// <param name="sb"></param>
        private void AddMaxForwards(StringBuilder sb)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPSendRequestSync(): Adding: Max-Forwards: 70");
            // 70 is the usual starting hop limit for SIP requests.
            sb.Append("Max-Forwards: 70");
            sb.Append("\r\n");
        }

        /// <summary>
        /// This is private function is used to generate the random alpadecimal array.
        /// It is used to generate the call-id value.
        /// </summary>
        /// <param name="size">The length of the array of the random alpahdecimal.</param>
        /// <returns></returns>
        private string GetRandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            char randomKey;
            using (RandomNumberGenerator rng = new RNGCryptoServiceProvider())
            {
                for (int i = 0; i < size; i++)
                {
                    // 65 + 0..25 gives the characters 'A' to 'Z', so the result is uppercase
                    // letters only.
                    randomKey = Convert.ToChar(65 + GetRandomIndex(rng, 26));
                    builder.Append(randomKey);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns a uniformly distributed value in the range [0, range).
        /// </summary>
        private static int GetRandomIndex(RandomNumberGenerator rng, int range)
        {
            byte[] buffer = new byte[4];
            // Draws are rejected above the largest multiple of range, so the modulo is unbiased.
            // For range 26, uint.MaxValue % 26 = 21, which gives limit 4294967274 and rejects the
            // top 22 values. For range 10, limit is 4294967290.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)range);
            uint value;
            do
            {
                rng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            // Because value < limit, which is a multiple of range, every result in [0, range) is
            // equally likely.
            return (int)(value % (uint)range);
        }

        /// <summary>
        /// This private function is used to generate a random numeric array.
        /// </summary>
        /// <param name="size">The size of the numeric array.</param>
        /// <returns></returns>
        private string GetRandomNumberString(int size)
        {
            //Generate a random numeric string.
            String NumericString = "0123456789";
            StringBuilder builder = new StringBuilder();
            char randomKey;
            // A new provider is created per call and disposed at the end.
            using (RandomNumberGenerator rng = new RNGCryptoServiceProvider())
            {
                for (int i = 0; i < size; i++)
                {
                    randomKey = NumericString[GetRandomIndex(rng, NumericString.Length)];
                    builder.Append(randomKey);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// This private function is used for debugging. It prints the current message in to the log object.
        /// </summary>
        /// <param name="message">The byte buffer of the current message.</param>
        private void WriteOutGoingMessage(byte[] message)
        {
            StringBuilder header = new StringBuilder();

            // The header decodes cleanly. A binary payload may log as replacement characters, but
            // the bytes sent are not affected.
            header.Append(new System.Text.UTF8Encoding().GetString(message));
            Log.WriteDebug("NorroRel.TRAMP.SIP.WriteOutGoingMessage(): Sent message: \r\n\r\n" + header.ToString());
        }


    }
}
