/*
 * Reads SIP messages from a TCP connection, splits each into header lines and body, and records
 * what it finds in a shared SIPPayloadState. SIPReceiveSync appends transport reads to one buffer
 * until SIPPreParser finds the blank line that ends the header. SIPParse then decodes the header
 * and passes it to a response or request handler, chosen by the first line. Those handlers read
 * Content-Length and call SIPReceiveSync(false) until the whole body is buffered, then dispatch by
 * status code or method to check or fill the transaction and dialog and copy the body. SIPParse
 * finally drops the handled message from the buffer and keeps any bytes that followed it for the
 * next call. Missing headers, unknown methods or status codes, and IDs that differ from the stored
 * state lead to Abort.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NorroRel.TRAMP.State;
using NorroRel.TRAMP.Transport;

namespace NorroRel.TRAMP.SIP
{
    /// <summary>
    /// One instance serves one connection: the buffer, messageEnd and sipPayloadState persist
    /// across calls, so later responses and ACKs are checked against what earlier messages stored.
    /// This class writes dialog values only when it parses an INVITE, so for a response the stored
    /// Call-ID, local tag and transaction ID must already be present in the public sipPayloadState.
    /// </summary>
    class SIPReceiver
    {
        NorroRel.TRAMP.Logger.LoggerClass Log;
        /// <summary>
        /// Source of raw bytes for SIPReceiveSync; Abort releases its resources before ending the
        /// thread.
        /// </summary>
        TCPConnection tcpConn;
        /// <summary>
        /// Public result of each parse: rType, content, contentLength, the transaction and the
        /// dialog. The response handlers compare the incoming transaction ID, Call-ID and local tag
        /// with the values held here.
        /// </summary>
        public SIPPayloadState sipPayloadState;
        /// <summary>
        /// Accumulates raw transport bytes across reads. Writes go to the current position, so
        /// appending relies on the position sitting at the end of the data: SIPPreParser, the
        /// header read in SIPParse and writeStream all put it back where they found it, and the
        /// trim in SIPParse leaves it at the end of the kept bytes.
        /// </summary>
        MemoryStream currentmStream;
        /// <summary>
        /// Set by SIPParseResponse or SIPParseRequest to payloadPosition plus Content-Length, and
        /// read by SIPParse when it trims the buffer after dispatch.
        /// </summary>
        int messageEnd; //where the message being parsed ends in currentmStream
        /// <summary>
        /// Starts with an empty buffer and a payload state that holds a fresh dialog and
        /// transaction, so an INVITE can fill the transaction's fields without creating the object
        /// first.
        /// </summary>
        public SIPReceiver(NorroRel.TRAMP.Logger.LoggerClass Log, TCPConnection tcpConn)
        {
            this.Log = Log;
            this.tcpConn = tcpConn;
            currentmStream = new MemoryStream();
            sipPayloadState = new SIPPayloadState();
            sipPayloadState.dialog = new SIPDialog();
            sipPayloadState.transaction = new SIPTransaction();
        }

        /// <summary>
        /// Releases all acquired transport resources, aborts the thread
        /// </summary>
        void Abort()
        {
            // The connection is released before the abort because nothing in this method runs
            // after Thread.Abort.
            tcpConn.ReleaseResources();
            // Thread.Abort raises an exception on this thread, so the statements after an Abort
            // call in the parsing methods do not run unless something on the stack catches it.
            System.Threading.Thread.CurrentThread.Abort();
        }

        /// <summary>
        /// Synchronously calls the socket layer to receive data until the "transaction begins" marker is found.
        /// </summary>
        public void SIPReceiveSync(Boolean doPreparse)
        {
            // -1 means no header end has been found yet and keeps the loop below running; with
            // doPreparse false the loop returns after the first read that is copied without an
            // exception.
            int firstByteposition = -1;

            //what followed the last message in the same read may hold this one whole already
            if (doPreparse && currentmStream.Length > 0)
                firstByteposition = SIPPreParser(currentmStream);

            // Each pass appends one transport read and rescans the buffer; a header split across
            // two reads yields -1 after the first read and the body offset after the second.
            while (firstByteposition < 0) //if -1 then the double NewLine has not been found
            {

                // A fresh stream for each read keeps the transport's output apart from the
                // accumulated buffer until it is copied in.
                MemoryStream receivedMStream = new MemoryStream();
                Log.WriteLog("NorroRel.TRAMP.SIP.SIPReceiveSync(): Calling 'Transport' layer to receive data.");
                // A false return is treated as a transport failure, and the method aborts instead
                // of retrying.
                if (tcpConn.ReceiveSync(receivedMStream))
                { 
                    Log.WriteDebug("NorroRel.TRAMP.SIP.SIPReceiveSync(): Transport layer returned '" + receivedMStream.Length + "' B.");
                    try
                    {
                        //copy received bytes to current stream
                        byte[] bytesRead = new byte[receivedMStream.Length];
                        // Rewinding makes the copy start at the first received byte, whatever
                        // position the transport left the stream at.
                        receivedMStream.Seek(0, SeekOrigin.Begin);
                        int result = receivedMStream.Read(bytesRead, 0, bytesRead.Length);

                        // Appends at currentmStream's current position, which the other methods
                        // keep at the end of the buffered data.
                        currentmStream.Write(bytesRead, 0, bytesRead.Length);
                        bytesRead = null;

                        receivedMStream.Dispose();

                        // In this class, false comes from SIPParseResponse and SIPParseRequest
                        // while they wait for body bytes; they test the buffer length themselves,
                        // so one read is enough and SIPParse must not run again from here.
                        if (doPreparse) //check if there is more data on the socket, don't if all SIP payload has been received
                        { 
                            Log.WriteLog("NorroRel.TRAMP.SIP.SIPReceiveSync(): Starting SIPpreparser() function.");
                            firstByteposition = SIPPreParser(currentmStream);
                            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPReceiveSync(): Calculated firstByteposition is '" + firstByteposition + "'.");
                        }
                        else
                            return; //return directly, do not process remaining data on the socket                        
                    }
                    catch (Exception e)
                    {
                        // An exception while copying or scanning is only logged; firstByteposition
                        // is left as it was, so the loop attempts another read.
                        Log.WriteLogWarning(e.ToString());
                    }

                }
                else
                {
                    // A transport failure ends the whole receive: resources are released and the
                    // thread is aborted.
                    Log.WriteLogWarning("NorroRel.TRAMP.SIP.SIPReceiveSync(): An error occured on transport layer while receiving data. Aborting.");
                    Abort();
                }

            }
            // Reached only with firstByteposition at 4 or more, the offset just past a blank line,
            // which SIPParse and the handlers use as the body start.
            SIPParse(currentmStream, firstByteposition);
        }



        /// <summary>
        /// Reads the input data from a mamory stream searching for the "double NewLine" signaling the beginning of the SIP payload.
        /// </summary>
        /// <returns>
        /// The start of the SIP packet payload or -1 if end of packet is not found.
        /// </returns>
        int SIPPreParser(MemoryStream currentmStream)
        {
            // state counts how much of CR LF CR LF has matched so far, 0 to 3; on success it is
            // reused to hold the returned offset.
            int state = 0;
            int originalPosition = 0;
            // An empty buffer, for example after a first read that returned zero bytes, is treated
            // as fatal.
            if (currentmStream.Length == 0)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.SIP.SIPPreParser(): Found no data in the receive buffer. Aborting.");
                Abort();
            } 
            else
            {
                // The caller's position is saved so it can be restored after the scan from offset
                // 0.
                originalPosition = (int)currentmStream.Position;
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPPreparser(): Current stream position is '" + originalPosition + "'.");
            }

            // The scan restarts at offset 0 on every call, so bytes from earlier reads are
            // rescanned and a terminator split across two reads is still found.
            currentmStream.Seek(0, SeekOrigin.Begin);

            while (HasMoreData(currentmStream)) // check if there is more data on the mStream to be read
            {
                // Each byte is taken as one character; this is exact for CR and LF in UTF-8 text,
                // because bytes of multi-byte characters are never 13 or 10.
                char c = Convert.ToChar(currentmStream.ReadByte());
                // In state 0 any byte other than CR is skipped without a reset, so every pass
                // through state 0 moves the stream forward and the loop ends.
                switch (state)
                {
                    case 0:
                        if(c == '\r')
                            state++;
                        break;
                    // In states 1 to 3 a wrong byte calls ResetData, which steps back so that byte
                    // is tested again in state 0. For CR CR LF CR LF, the second CR breaks state
                    // 1, is read again, and starts the match that succeeds.
                    case 1:
                        if (c == '\n')
                            state++;
                        else
                            ResetData(currentmStream, ref state);                        
                        break;
                    case 2:
                        if (c == '\r')
                            state++;
                        else
                            ResetData(currentmStream, ref state);                                                
                        break;
                    // A fourth matching byte completes the blank line that ends the header.
                    case 3:
                        if (c == '\n')
                        {
                            // The position is now just past the final LF, the first body byte: for
                            // the bytes A, CR, LF, CR, LF, B it is 5, the offset of B.
                            state = (int)currentmStream.Position;
                            // Restoring the caller's position keeps later transport writes
                            // appending at the end of the buffer.
                            currentmStream.Position = originalPosition;
                            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPPreparser(): Found double 'new line' in the input stream. The payload begins at position '" + state + "' in the stream.");
                            return state; // return the byte position where "double new line is found"
                        }
                        else
                            ResetData(currentmStream, ref state);
                        break;
                }
            }
            // No terminator yet: the position is restored and -1 tells SIPReceiveSync to read
            // more.
            currentmStream.Position = originalPosition;
            return -1;
        }
        /// <summary>
        /// Cheks whether there is more data on the Memory Stream to be read
        /// </summary>
        /// <param name="mStream"></param>
        /// <returns></returns>
        bool HasMoreData(MemoryStream mStream)
        {
            // True while at least one unread byte remains; reaching the end of the buffer ends the
            // SIPPreParser scan.
            return ((mStream.Length - mStream.Position) > 0);
        }
        /// <summary>
        /// Resets the parser state and steps the stream back by one byte, used in SIPPreParser()
        /// </summary>
        /// <param name="mStream"></param>
        /// <param name="postition"></param>
        void ResetData(MemoryStream mStream, ref int postition)
        {
            // postition receives SIPPreParser's state counter by reference; setting it to zero
            // restarts the CR LF CR LF match.
            postition = 0;
            // Stepping back one byte makes the byte that broke the match be read again in state 0,
            // where a CR can start a new match; at offset 0 there is nothing to step back over.
            int position = (int)mStream.Position;
            if (position != 0)
                mStream.Position = position - 1; //start reading again from the byte that broke the sequence
        }
        /// <summary>
        /// Reads the input stream and parses the SIP header; results the response or request state payload that flags the payload content.
        /// </summary>
        /// <param name="payloadPosition"></param>
        void SIPParse(MemoryStream currentmStream, int payloadPosition)
        {

            // For header lines X and Y, the bytes X CR LF Y CR LF CR LF give payloadPosition 8, so
            // headerEndPosition is 5 and bytes 0 to 4 are decoded.
            int headerEndPosition = payloadPosition - 3; //at endPosition we have 'new line' char (\n) so we exclude is using an empyy destionary line, 3 is count of \r and first \n
            // Saved and restored so that the buffer's write position stays at its end while the
            // header is read from the start.
            int originalPosition = (int)currentmStream.Position;
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse(): extracting SIP header from the input stream. The last header byte is found at position '" + headerEndPosition + "'.");
            currentmStream.Seek(0, SeekOrigin.Begin);
            // The array is sized to the header part only, so body bytes never reach the string
            // decoding below.
            byte[] bytesRead = new byte[headerEndPosition];

            StringBuilder sb = new StringBuilder();
            int result = currentmStream.Read(bytesRead, 0, bytesRead.Length); // here we have a buffer with header data only

            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse(): Read '" + result + "' B from memory stream and into the StringBuilder.");
            // Header bytes are decoded as UTF-8 before being split into lines.
            sb.Append(new UTF8Encoding().GetString(bytesRead));
            string header = sb.ToString();
            // Splitting on CR LF gives one entry per header line; headerFields[0] is the start
            // line that decides between the response and request paths.
            string[] headerFields = header.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            currentmStream.Position = originalPosition;

            // Responses start with the protocol version, as in 'SIP/2.0 200 OK'; any other start
            // line, such as 'INVITE sip:...', goes to the request path.
            if (headerFields[0].StartsWith("SIP"))
            {
                Log.WriteLogInformational("NorroRel.TRAMP.SIP.SIPParse(): Received SIP response.");
                SIPParseResponse(currentmStream, payloadPosition, headerFields);
            }
            else
            {
                Log.WriteLogInformational("NorroRel.TRAMP.SIP.SIPParse(): Received SIP request.");
                SIPParseRequest(currentmStream, payloadPosition, headerFields);                    
            }

            //discard the parsed message, keeping what followed it in the same read
            byte[] rest = new byte[currentmStream.Length - messageEnd];
            // By now a handler has set messageEnd, and bytes from there to the end belong to a
            // following message that arrived in the same read; for a 120-byte buffer and
            // messageEnd 100, 20 bytes are kept.
            currentmStream.Seek(messageEnd, SeekOrigin.Begin);
            currentmStream.Read(rest, 0, rest.Length);
            // Emptying and rewriting moves the kept bytes to offset 0 and leaves the position at
            // their end, ready for the next append and for the pre-parse at the start of
            // SIPReceiveSync.
            currentmStream.SetLength(0);
            currentmStream.Write(rest, 0, rest.Length);
        }



        /// <summary>
        /// Finds the body length, waits until the whole body is buffered, sets messageEnd, and
        /// dispatches on the status code.
        /// </summary>
        void SIPParseResponse(MemoryStream currentmStream, int payloadPosition, string[] headerFields)
        {            
            int contentLength = 0;
            // foundContentLength tells a missing header, which aborts, apart from a header whose
            // value is 0.
            bool foundContentLength = false;

            // Every Content-Length line is examined and the last one parsed decides contentLength.
            foreach (string line in headerFields)
                if (line.StartsWith("Content-Length"))
                {
                    Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseResponse(): Found Content-Length header field with value of '" + contentLength + "' B.");
                    foundContentLength = true;
                    // The value is the text after the first colon, so 'Content-Length: 42' gives
                    // 42; a negative or non-numeric value aborts.
                    if (int.TryParse(line.Split(':')[1].Trim(), out contentLength) && contentLength >= 0)
                        Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseResponse(): Extracted content length form header field is '" + contentLength + "'.");
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.SIP.SIPParseResponse(): Unable to find 'Content-Length' header field in the input string. Aborting.");
                        Abort();
                    }
                }
            // A response without Content-Length aborts, so the body length always comes from the
            // header.
            if (!foundContentLength)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.SIP.SIPParseResponse(): Unable to find 'Content-Length' header field in input stream. Aborting.");
                Abort();
            }

            //now we can calculate how much more data is to be expected on the socket
            if (contentLength > 0)
            {
                // Example: payloadPosition 200 and Content-Length 150 need a 350-byte buffer; with
                // 260 bytes buffered, reads repeat until at least 90 more bytes have arrived.
                if (currentmStream.Length < payloadPosition + contentLength) // if we received everything, continue with the Switch statement below
                {
                    //do until we get all the data
                    while ((currentmStream.Length - payloadPosition) < contentLength)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseResponse(): Calculated length is: " + (currentmStream.Length - payloadPosition));
                        Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseResponse(): Length from Content-Length header field is: " + contentLength);
                        Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseResponse(): Not all payload data has been received. Returning to socket for more data.");
                        // With false, SIPReceiveSync appends a single read and returns without
                        // parsing, so this loop re-checks the length after each read.
                        SIPReceiveSync(false);
                    }
                }
                else
                    Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseResponse(): current stream contains entire message. Exiting receive loop.");
            } else
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseResponse(): Content-Length is 0, no need to check for more data on the connection.");

            //now we have an entire SIP response and Content-length value
            messageEnd = payloadPosition + contentLength;
            
            // Status codes other than 200, 400, 404 and 488 abort; the start line is matched by
            // prefix, so the text after the code is not checked.
            if(headerFields[0].StartsWith("SIP/2.0 200"))
                SIPParse200Response(currentmStream, payloadPosition, headerFields, contentLength);
            else if (headerFields[0].StartsWith("SIP/2.0 400"))
                SIPParse400Response(currentmStream, payloadPosition, headerFields, contentLength);
            else if (headerFields[0].StartsWith("SIP/2.0 404"))
                SIPParse404Response(currentmStream, payloadPosition, headerFields, contentLength);
            else if (headerFields[0].StartsWith("SIP/2.0 488"))
                SIPParse488Response(currentmStream, payloadPosition, headerFields, contentLength);
            else
            {
                Log.WriteLogWarning("NorroRel.TRAMP.SIP.SIPParseResponse(): Received an unrecognized method '" + headerFields[0].Split(' ')[0] + "'. Aborting.");
                Abort();
            }       


            // Logs the whole buffer, which may also hold bytes of a following message, before
            // SIPParse trims it.
            writeStream(currentmStream);
        }



        /// <summary>
        /// Applies the same Content-Length and body-wait steps as SIPParseResponse, then dispatches
        /// on the request method; INVITE is the only handler given the body length.
        /// </summary>
        void SIPParseRequest(MemoryStream currentmStream, int payloadPosition, string[] headerFields)
        {
            //need Content-Length now
            int contentLength = 0;
            bool foundContentLength = false;

            foreach (string line in headerFields)
                if (line.StartsWith("Content-Length"))
                {
                    foundContentLength = true;                    
                    // As in SIPParseResponse, the value after the first colon must be a
                    // non-negative integer, or the call aborts.
                    if (int.TryParse(line.Split(':')[1].Trim(), out contentLength) && contentLength >= 0)
                        Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequest(): Found Content-Lengt header field with value of '" + contentLength + "' B.");
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.SIP.SIPParseRequest(): Unable to extract value from Content-Length header field. Aborting.");
                        Abort();
                    }
                }
            if (!foundContentLength)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.SIP.SIPParseRequest(): Unable to find 'Content-Length' header field in the input string. Aborting.");
                Abort();
            }

            //now we can calculate how much more data is to be expected on the socket

                if (contentLength > 0)
                {
                    // A request whose body is already fully buffered skips the socket; otherwise
                    // each SIPReceiveSync(false) appends one read until the buffer length minus
                    // payloadPosition reaches contentLength.
                    if (currentmStream.Length < payloadPosition + contentLength) // if we received everything, continue with the Switch statement below
                    {
                        //do until we get all the data
                        while ((currentmStream.Length - payloadPosition) < contentLength)
                        {
                            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequest(): Calculated length is: '" + (currentmStream.Length - payloadPosition) + "' B.");
                            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequest(): Length from Content-Length header field is: " + contentLength + "' B.");
                            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequest(): Not all payload data has been received. Returning to socket for more data.");
                            SIPReceiveSync(false);
                        }
                    }
                    else
                        Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequest(): Current stream contains entire message. No need to check for more data on the transport layer.");
                }
                else
                    Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequest(): Received request without the payload (Content-Length = 0). No need to check for more data on the transport layer.");

                //now we have an entire SIP request and Content-length value
                messageEnd = payloadPosition + contentLength;



                // Methods are matched by prefix of the start line; any other method, such as a
                // REGISTER request, aborts.
                if (headerFields[0].StartsWith("INVITE"))
                    SIPParseRequestInvite(currentmStream, payloadPosition, headerFields, contentLength);
                else if (headerFields[0].StartsWith("ACK"))
                    SIPParseRequestAck(currentmStream, payloadPosition, headerFields);
                else if (headerFields[0].StartsWith("BYE"))
                    SIPParseRequestBye(currentmStream, payloadPosition, headerFields);
                else
                {
                    Log.WriteLogWarning("NorroRel.TRAMP.SIP.SIPParseRequest(): Received an unrecognized method '" + headerFields[0].Split(' ')[0] + "'. Aborting.");
                    Abort();
                }

            writeStream(currentmStream);

        }
        /// <summary>
        /// Checks that a 488 answers the stored transaction and dialog, records rType, completes
        /// the dialog with the peer's tag, and copies the body into sipPayloadState.
        /// </summary>
        void SIPParse488Response(MemoryStream curentStream, int payloadPosition, string[] headerFields, int contentLength)
        {            
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Received '488 Not Acceptable Here' response.");
            string viaLine = getViaLine(headerFields);
            // The transaction ID is the value of the first parameter after the first semicolon on
            // the Via line, so 'Via: SIP/2.0/TCP host;branch=abc' gives 'abc'; a Via line without
            // a semicolon or an equals sign there throws IndexOutOfRangeException instead of
            // aborting.
            string transactionID = viaLine.Split(';')[1].Split('=')[1];
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Extracted '" + transactionID + "' from the '488 Not Acceptable Here' response.");
            // The comparison is ordinal, so any difference in case counts as a mismatch and
            // aborts.
            if (transactionID.Equals(sipPayloadState.transaction.transactionID, StringComparison.Ordinal))
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Received transactionID matches the current transactionID: '" + transactionID + " == " + sipPayloadState.transaction.transactionID + "'.");
                sipPayloadState.rType = SIPPayloadState.receivedResponseType.NOTACCEPTABLEHERE;
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Marked the received response as '488 Not Acceptable Here'.");
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Received transactionID does not match the current transactionID: '" + transactionID + " != " + sipPayloadState.transaction.transactionID + "'.");
                Abort();
            }




            //check if the response is for the current pre-dialog
            string callID, localTag, remoteTag;
            string callIDLine = getCallIDLine(headerFields);
            // Call-ID is the text between the first and second colons of its line, trimmed.
            callID = callIDLine.Split(':')[1].Trim();
            string fromLine = getFromLine(headerFields);
            // For a response to this side's request, the From tag is this side's own, so it is
            // compared with localTag, while the To tag belongs to the peer.
            localTag = fromLine.Split(';')[1].Split('=')[1];
            string toLine = getToLine(headerFields);
            // Taken from the To line's first parameter; a To line without a parameter throws
            // rather than aborting.
            remoteTag = toLine.Split(';')[1].Split('=')[1];

            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Retrieved Call-ID from '488 Not Acceptable Here' is: '" + callID + "'. Exiting Call-ID is: '" + sipPayloadState.dialog.callID + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Retrieved Local-Tag from '488 Not Acceptable Here' is: '" + localTag + "'. Existing local-Tag is: '" + sipPayloadState.dialog.localTag + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Retrieved Remote-Tag from '488 Not Acceptable Here' is: '" + remoteTag + "'. Existing remote-Tag is: '" + sipPayloadState.dialog.remoteTag + "'.");

            // Only Call-ID and local tag are compared; the remote tag is not compared but taken
            // from this response and stored.
            if (callID.Equals(sipPayloadState.dialog.callID, StringComparison.Ordinal) && localTag.Equals(sipPayloadState.dialog.localTag, StringComparison.Ordinal))
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Received response matches the current pre-dialog.");
                // Stored only after both checks pass, so a response for another dialog never
                // reaches this assignment.
                sipPayloadState.dialog.remoteTag = remoteTag; //update the remote tag
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Completing the existing dialog with remote-Tag '" + remoteTag + "'.");
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): Received request does not match the current pre-dialog. Aborting.");
                Abort();
            }


            //extract payload
            byte[] bytesRead = new byte[contentLength];
            // The body is the contentLength bytes starting at payloadPosition; with Content-Length
            // 0, content becomes an empty array.
            curentStream.Seek(payloadPosition, SeekOrigin.Begin);
            curentStream.Read(bytesRead, 0, contentLength);
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse488Response(): ConntentLength: " + contentLength);
            // content and contentLength hold the body of the last parsed message for any code
            // reading sipPayloadState.
            sipPayloadState.content = bytesRead;
            sipPayloadState.contentLength = contentLength;
        }

        /// <summary>
        /// Same transaction check, dialog check and body copy as for 488, marking rType as
        /// BADREQUEST.
        /// </summary>
        void SIPParse400Response(MemoryStream curentStream, int payloadPosition, string[] headerFields, int contentLength)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Received '400 Bad Request' response.");
            string viaLine = getViaLine(headerFields);
            string transactionID = viaLine.Split(';')[1].Split('=')[1];
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Extracted '" + transactionID + "' from the '400 Bad Request' response.");
            if (transactionID.Equals(sipPayloadState.transaction.transactionID, StringComparison.Ordinal))
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Received transactionID matches the current transactionID: '" + transactionID + " == " + sipPayloadState.transaction.transactionID + "'.");
                sipPayloadState.rType = SIPPayloadState.receivedResponseType.BADREQUEST;
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Marked the received response as '400 Bad Request'.");
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Received transactionID does not match the current transactionID: '" + transactionID + " != " + sipPayloadState.transaction.transactionID + "'.");
                Abort();
            }
            



                //check if the response is for the current pre-dialog
                string callID, localTag, remoteTag;
                string callIDLine = getCallIDLine(headerFields);
                callID = callIDLine.Split(':')[1].Trim();
                string fromLine = getFromLine(headerFields);
                localTag = fromLine.Split(';')[1].Split('=')[1];
                string toLine = getToLine(headerFields);
                remoteTag = toLine.Split(';')[1].Split('=')[1];

            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Retrieved Call-ID from '400 Bad Request' is: '" + callID + "'. Exiting Call-ID is: '" + sipPayloadState.dialog.callID + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Retrieved Local-Tag from '400 Bad Request' is: '" + localTag + "'. Existing local-Tag is: '" + sipPayloadState.dialog.localTag + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Retrieved Remote-Tag from '400 Bad Request' is: '" + remoteTag + "'. Existing remote-Tag is: '" + sipPayloadState.dialog.remoteTag + "'.");

            if (callID.Equals(sipPayloadState.dialog.callID, StringComparison.Ordinal) && localTag.Equals(sipPayloadState.dialog.localTag, StringComparison.Ordinal))
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Received response matches the current pre-dialog.");
                sipPayloadState.dialog.remoteTag = remoteTag; //update the remote tag
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Completing the existing dialog with remote-Tag '" + remoteTag + "'.");
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): Received request does not match the current pre-dialog. Aborting.");
                Abort();
            }


                //extract payload
                byte[] bytesRead = new byte[contentLength];
                curentStream.Seek(payloadPosition, SeekOrigin.Begin);
                curentStream.Read(bytesRead, 0, contentLength);
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse400Response(): ConntentLength: " + contentLength);
            sipPayloadState.content = bytesRead;
            sipPayloadState.contentLength = contentLength;
        }

        /// <summary>
        /// Same transaction check, dialog check and body copy as for 488, marking rType as
        /// NOTFOUND.
        /// </summary>
        void SIPParse404Response(MemoryStream curentStream, int payloadPosition, string[] headerFields, int contentLength)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Received '404 Not Found' response.");
            string viaLine = getViaLine(headerFields);
            string transactionID = viaLine.Split(';')[1].Split('=')[1];
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Extracted '" + transactionID + "' from the '404 Not Found' response.");
            if (transactionID.Equals(sipPayloadState.transaction.transactionID, StringComparison.Ordinal))
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Received transactionID matches the current transactionID: '" + transactionID + " == " + sipPayloadState.transaction.transactionID + "'.");
                sipPayloadState.rType = SIPPayloadState.receivedResponseType.NOTFOUND;
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Marked the received response as '404 Not Found'.");
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Received transactionID does not match the current transactionID: '" + transactionID + " != " + sipPayloadState.transaction.transactionID + "'.");
                Abort();
            }




            //check if the response is for the current pre-dialog
            string callID, localTag, remoteTag;
            string callIDLine = getCallIDLine(headerFields);
            callID = callIDLine.Split(':')[1].Trim();
            string fromLine = getFromLine(headerFields);
            localTag = fromLine.Split(';')[1].Split('=')[1];
            string toLine = getToLine(headerFields);
            remoteTag = toLine.Split(';')[1].Split('=')[1];

            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Retrieved Call-ID from '404 Not Found' is: '" + callID + "'. Exiting Call-ID is: '" + sipPayloadState.dialog.callID + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Retrieved Local-Tag from '404 Not Found' is: '" + localTag + "'. Existing local-Tag is: '" + sipPayloadState.dialog.localTag + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Retrieved Remote-Tag from '404 Not Found' is: '" + remoteTag + "'. Existing remote-Tag is: '" + sipPayloadState.dialog.remoteTag + "'.");

            if (callID.Equals(sipPayloadState.dialog.callID, StringComparison.Ordinal) && localTag.Equals(sipPayloadState.dialog.localTag, StringComparison.Ordinal))
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Received response matches the current pre-dialog.");
                sipPayloadState.dialog.remoteTag = remoteTag; //update the remote tag
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Completing the existing dialog with remote-Tag '" + remoteTag + "'.");
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): Received request does not match the current pre-dialog. Aborting.");
                Abort();
            }





            //extract payload
            byte[] bytesRead = new byte[contentLength];
            curentStream.Seek(payloadPosition, SeekOrigin.Begin);
            curentStream.Read(bytesRead, 0, contentLength);
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse404Response(): ConntentLength: " + contentLength);
            sipPayloadState.content = bytesRead;
            sipPayloadState.contentLength = contentLength;
        }

        /// <summary>
        /// Checks a 200 against the stored transaction and dialog as the 488 handler does, stores
        /// the peer's To tag and the body, and marks rType as OK.
        /// </summary>
        void SIPParse200Response(MemoryStream curentStream, int payloadPosition, string[] headerFields, int contentLength)
        {
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Received '200 OK' response.");
            string viaLine = getViaLine(headerFields);
            string transactionID = viaLine.Split(';')[1].Split('=')[1];
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Extracted '" + transactionID + "' from the '200 OK' response.");
            if (transactionID.Equals(sipPayloadState.transaction.transactionID, StringComparison.Ordinal))
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Received transactionID matches the current transactionID: '" + transactionID + " == " + sipPayloadState.transaction.transactionID + "'.");
                // Setting transaction to null marks it finished; a later ACK that finds no
                // transaction is accepted without a branch check.
                sipPayloadState.transaction = null;
                sipPayloadState.rType = SIPPayloadState.receivedResponseType.OK;
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Marked the received response as '200 OK'.");
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Received transactionID does not match the current transactionID: '" + transactionID + " != " + sipPayloadState.transaction.transactionID + "'.");
                Abort();
            }




                //check if the response is for the current pre-dialog
                string callID, localTag, remoteTag;
                string callIDLine = getCallIDLine(headerFields);
                callID = callIDLine.Split(':')[1].Trim();
                string fromLine = getFromLine(headerFields);
                localTag = fromLine.Split(';')[1].Split('=')[1];
                string toLine = getToLine(headerFields);
                remoteTag = toLine.Split(';')[1].Split('=')[1];

            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Retrieved Call-ID from '200 OK' is: '" + callID + "'. Exiting Call-ID is: '" + sipPayloadState.dialog.callID + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Retrieved Local-Tag from '200 OK' is: '" + localTag + "'. Existing local-Tag is: '" + sipPayloadState.dialog.localTag + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Retrieved Remote-Tag from '200 OK' is: '" + remoteTag + "'. Existing remote-Tag is: '" + sipPayloadState.dialog.remoteTag + "'.");

            if (callID.Equals(sipPayloadState.dialog.callID, StringComparison.Ordinal) && localTag.Equals(sipPayloadState.dialog.localTag,StringComparison.Ordinal))
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Received response matches the current pre-dialog.");
                sipPayloadState.dialog.remoteTag = remoteTag; //update the remote tag
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Completing the existing dialog with remote-Tag '" + remoteTag + "'.");
            } else
            {
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): Received request does not match the current pre-dialog. Aborting.");
                Abort();
            }

            //extract payload
            byte[] bytesRead = new byte[contentLength];
            curentStream.Seek(payloadPosition, SeekOrigin.Begin);
            curentStream.Read(bytesRead, 0, contentLength);
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParse200Response(): ConntentLength: " + contentLength);
            sipPayloadState.content = bytesRead;
            sipPayloadState.contentLength = contentLength;
        }

        /// <summary>
        /// Accepts an ACK only when Call-ID and both tags match the stored dialog; when a
        /// transaction is still stored, the ACK's Via branch must match it too, and the transaction
        /// is then cleared.
        /// </summary>
        void SIPParseRequestAck(MemoryStream currentmStream, int payloadPosition, string[] headerFields)
        {
            Log.WriteLogInformational("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Received ACK request.");
            try
            {
                string callID, localTag, remoteTag, transactionID;

                string callIDLine = getCallIDLine(headerFields);
                callID = callIDLine.Split(':')[1].Trim();

                string toLine = getToLine(headerFields);
                // In a request from the peer the roles swap relative to responses: the To tag is
                // this side's local tag and the From tag is the peer's remote tag.
                localTag = toLine.Split(';')[1].Split('=')[1];


                string fromLine = getFromLine(headerFields);
                remoteTag = fromLine.Split(';')[1].Split('=')[1];

                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Retrieved Call-ID from ACK: '" + callID + "'. Exiting Call-ID is: '" + sipPayloadState.dialog.callID + "'.");
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Retrieved local-Tag from ACK: '" + localTag + "'. Existing local-Tag is: '" + sipPayloadState.dialog.localTag + "'.");
                Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Retrieved remote-Tag from ACK: '" + remoteTag + "'. Existing remote-Tag is: '" + sipPayloadState.dialog.remoteTag + "'.");

                // All three identifiers must match exactly, by ordinal comparison; any difference
                // aborts.
                if (callID.Equals(sipPayloadState.dialog.callID, StringComparison.Ordinal) && localTag.Equals(sipPayloadState.dialog.localTag, StringComparison.Ordinal) && remoteTag.Equals(sipPayloadState.dialog.remoteTag, StringComparison.Ordinal))
                {
                    Log.WriteLogInformational("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Received ACK request matches the current dialog.");

                    //check if this response is an ACK to no-200OK SIP response from the invited party
                    if (sipPayloadState.transaction != null)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Ack is response to a non-200 OK SIP response from the peer. Checking for transactionID match.");
                        //parse out the branch parameter from the SIP request
                        string viaLine = getViaLine(headerFields);
                        // Same Via parsing as in the response handlers, with whitespace also
                        // trimmed from the branch value.
                        transactionID = viaLine.Split(';')[1].Split('=')[1].Trim();
                        Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Retrieved branch parameter from ACK: '" + transactionID + "'. Existing branch parameter is: '" + sipPayloadState.transaction.transactionID + "'.");
                        if (transactionID.Equals(sipPayloadState.transaction.transactionID, StringComparison.Ordinal))
                        {
                            Log.WriteLogInformational("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Received ACK Request matchs a current transaction with transactionID ='" + sipPayloadState.transaction.transactionID + "'.");
                            sipPayloadState.transaction = null; //this transaction has been completed, mark the payload state as such
                        }
                        else
                        {
                            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Received ACK request to a non-200 response does not match the current transaction. Aborting.");
                            Abort();
                        }

                    }
                    else
                    {
                        // With no stored transaction, for instance after a 200 cleared it, the ACK
                        // is accepted on the dialog match alone.
                        Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Ack is response to a non-200 OK SIP response from the peer. It represents a transacion in its own.");
                    }


                }
                else
                {
                    Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestAck(): Received ACK request does not match the current pre-dialog. Aborting.");
                    Abort();
                }

            }   
            catch (Exception e)
            {
                // An exception such as IndexOutOfRangeException from a header line without a tag
                // is logged and the method returns, so SIPParse still trims the message from the
                // buffer.
                Log.WriteLogWarning(e.ToString());
            }
        }

        /// <summary>
        /// Starts a server-side dialog from an INVITE: it stores the Via branch and the method in
        /// the transaction already held, fills the dialog from the Call-ID, From, To, CSeq and
        /// Contact lines, and copies the body.
        /// </summary>
        void SIPParseRequestInvite(MemoryStream currentmStream, int payloadPosition, string[] headerFields, int contentLength)
        {
            Log.WriteLogInformational("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): Received INVITE request.");



            string viaLine = getViaLine(headerFields);
            // Writes into the transaction object already in sipPayloadState; the Via parsing is
            // the same as in the response handlers.
            sipPayloadState.transaction.transactionID = viaLine.Split(';')[1].Split('=')[1];
            sipPayloadState.transaction.viaLine = viaLine;
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): 'Via' header field: '" + viaLine + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): Extracted transactionID: '" + sipPayloadState.transaction.transactionID + "'.");

            // All five headers must be present, because getLine aborts when one is missing.
            string fromLine = getFromLine(headerFields);
            string toLine = getToLine(headerFields);
            string cSeqLine = getCSeqLine(headerFields);
            string contactLine = getContactLine(headerFields);
            string callIDLine = getCallIDLine(headerFields);




            sipPayloadState.dialog.callID = callIDLine.Split(':')[1].Trim();
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): Call-ID: '" + sipPayloadState.dialog.callID + "'.");
            // The peer sent the INVITE, so its From tag becomes remoteTag.
            sipPayloadState.dialog.remoteTag = fromLine.Split(';')[1].Split('=')[1];
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): Remote-Tag: '" + sipPayloadState.dialog.remoteTag + "'.");
            sipPayloadState.dialog.localTag = ""; //local tag is always empty for an UAS. An existing InDialog object tag will be overwritten with this empty string.
            // localUri is the second space-separated token of the To line, so 'To:
            // <sip:user@host>' gives '<sip:user@host>' with the brackets kept.
            sipPayloadState.dialog.localUri = toLine.Split(' ')[1].Trim(); 
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): Local-Uri: '" + sipPayloadState.dialog.localUri + "'.");
            // remoteUri drops the From parameters first, then takes the second space-separated
            // token, so 'From: <sip:a@host>;tag=1' gives '<sip:a@host>'.
            sipPayloadState.dialog.remoteUri = fromLine.Split(';')[0].Split(' ')[1].Trim(); //remote-Uri
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): Remote-Uri: '" + sipPayloadState.dialog.remoteUri + "'.");
            // From 'CSeq: 1 INVITE' the text after the colon is trimmed to '1 INVITE'; the first
            // word is stored as the remote sequence number, and the second becomes the transaction
            // method below.
            sipPayloadState.dialog.remoteSeqNumber = cSeqLine.Split(':')[1].Trim().Split(' ')[0];
            sipPayloadState.dialog.localSeqNumber = ""; //local seq-number is always empty for an UAC. An existing InDialog object tag will be overwritten with this empty string.
            sipPayloadState.transaction.method = cSeqLine.Split(':')[1].Trim().Split(' ')[1];
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): Remote-Seq-Number: '" + sipPayloadState.dialog.remoteSeqNumber + "'.");
            // remoteTarget drops the first and last characters of the Contact line's second token,
            // so 'Contact: <sip:a@host>' gives 'sip:a@host'.
            sipPayloadState.dialog.remoteTarget = contactLine.Split(' ')[1].Substring(1, contactLine.Split(' ')[1].Length - 2); 
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): Remote-Target '" + sipPayloadState.dialog.remoteTarget + "'.");



            //extract payload
            byte[] bytesRead = new byte[contentLength];
            // Reads the body at payloadPosition; SIPParseRequest has already waited until
            // contentLength bytes are buffered there.
            currentmStream.Seek(payloadPosition, SeekOrigin.Begin);
            currentmStream.Read(bytesRead, 0, contentLength);
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestInvite(): Entire payload length is: '" + contentLength + "' B.");
            sipPayloadState.content = bytesRead;
            sipPayloadState.contentLength = contentLength;
        }

        /// <summary>
        /// Each get...Line helper passes one header name to getLine and returns the full matching
        /// line, name included.
        /// </summary>
        private string getContactLine(string[] headerFields)
        {
            return getLine(headerFields, "Contact");
        }

        private string getToLine(string[] headerFields)
        {
            return getLine(headerFields, "To");
        }

        private string getCSeqLine(string[] headerFields)
        {
            return getLine(headerFields, "CSeq");
        }

        private string getCallIDLine(string[] headerFields)
        {
            return getLine(headerFields, "Call-ID");
        }

        private string getFromLine(string[] headerFields)
        {
            return getLine(headerFields, "From");
        }

        private string getViaLine(string[] headerFields)
        {
            return getLine(headerFields, "Via");
        }

        /// <summary>
        /// Returns the last header line that starts with the given text, by case-sensitive prefix
        /// test, so any line beginning with those letters counts; if none matches it aborts, and
        /// the empty string is returned only if execution continues past Abort.
        /// </summary>
        private string getLine(string[] headerFields, string Line)
        {
            string retLine = "";
            bool foundLine = false;


            // The loop does not stop at the first match, so a repeated header yields its last
            // occurrence.
            foreach (string line in headerFields)
                if (line.StartsWith(Line))
                {
                    Log.WriteLog("NorroRel.TRAMP.SIP.getLine(): Found header field '" + line + "' in message header.");
                    foundLine = true;
                    retLine = line;
                }
            if (!foundLine)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.SIP.getLine(): Unable to find '" + Line + "' header field. Aborting.");
                Abort();
                return "";
            }
            else
                return retLine;
        }

        /// <summary>
        /// Records a BYE as a new transaction holding its Via branch and CSeq method and clears the
        /// stored body; the dialog is neither compared nor changed.
        /// </summary>
        void SIPParseRequestBye(MemoryStream currentmStream, int payloadPosition, string[] headerFields)
        {
            Log.WriteLogInformational("NorroRel.TRAMP.SIP.SIPParseRequestBye(): Received BYE request.");
            string viaLine = getViaLine(headerFields);
            // The new transaction replaces whatever was stored, whether a pending INVITE
            // transaction or a null left by a 200 or an ACK.
            sipPayloadState.transaction = new SIPTransaction();
            sipPayloadState.transaction.transactionID = viaLine.Split(';')[1].Split('=')[1];
            sipPayloadState.transaction.viaLine = viaLine;
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestBye(): 'Via' header field: '" + viaLine + "'.");
            Log.WriteDebug("NorroRel.TRAMP.SIP.SIPParseRequestBye(): Extracted transactionID: '" + sipPayloadState.transaction.transactionID + "'.");

            string fromLine = getFromLine(headerFields);
            string toLine = getToLine(headerFields);
            string cSeqLine = getCSeqLine(headerFields);
            string callIDLine = getCallIDLine(headerFields);

            // The method is the second word after the CSeq colon, so 'CSeq: 2 BYE' gives 'BYE'.
            sipPayloadState.transaction.method = cSeqLine.Split(':')[1].Trim().Split(' ')[1];
            // Content is cleared and contentLength set to 0 even when the Content-Length header
            // was larger, while messageEnd still skips those bytes in the buffer.
            sipPayloadState.content = null;
            sipPayloadState.contentLength = 0;



        }

        



        /// <summary>
        /// Logs the entire buffer as UTF-8 text, including any bytes after the current message,
        /// without changing its contents.
        /// </summary>
        void writeStream(MemoryStream mStream)
        {
            byte[] bytesRead = new byte[mStream.Length];
            // The position is saved and restored so that the dump leaves the buffer positioned as
            // the caller had it.
            int originalPosition = (int)mStream.Position;
            mStream.Seek(0, SeekOrigin.Begin);
            mStream.Read(bytesRead, 0, bytesRead.Length);
            mStream.Position = originalPosition;

            StringBuilder sb = new StringBuilder();
            // Bytes that are not valid UTF-8 are decoded with replacement characters, so the log
            // text can differ from the raw bytes.
            sb.Append(new UTF8Encoding().GetString(bytesRead));
            Log.WriteLog("SIPParse(): Received the following content: \r\n\r\n" + sb.ToString());
        }
        

    }
}
