/*
 * Moves one file between two hosts over one TCP connection using MSRP-style framing. The sending
 * side cuts a fixed local file into SEND requests of at most 7680 payload bytes. The receiving
 * side checks each SEND, appends its bytes to rcvStream, can answer with a REPORT, and finally
 * writes the bytes to a numbered file. On each side a receive loop runs ReceiveMSRPMessageSync,
 * which buffers transport data, finds the blank line that ends a header, and hands one SEND,
 * REPORT or 400 message at a time to its parser. Threads share the aborted, finalResponseReceived
 * and sendingLoopStoped flags and two ManualResetEvents, and both URIs must be set before either
 * transfer method is called.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Windows.Forms;
using NorroRel.TRAMP.Logger;
using NorroRel.TRAMP.Transport;

namespace NorroRel.TRAMP.MSRP
{
    /// <summary>
    /// One instance plays one role in a transfer. Calling TransferData makes it the source. Calling
    /// ReceiveTransferedData, after BindAndListenMSRPSync has accepted a connection, makes it the
    /// destination.
    /// </summary>
    internal class MSRPClass
    {
        /// <summary>
        /// Kept as a string because it is concatenated into the local URI. BindAndListenMSRPSync
        /// parses it again with TryParse to get the port it listens on.
        /// </summary>
        public const string c_default_msrp_port = "2855";
        /// <summary>
        /// Largest payload slice per SEND request, and also the largest piece handed to SendSync
        /// when REPORT and 400 messages are sent. For example, a 20000-byte file goes out as three
        /// SENDs carrying 7680, 7680 and 4640 bytes.
        /// </summary>
        private const int c_msrp_send_chunk_size = 7680;

        /// <summary>
        /// Fixed path of the file that TransferData sends. If it is absent, SendMSRPRequestSEND
        /// aborts before anything is sent.
        /// </summary>
        private const string c_application_data_file = "c:\\temp\\testdoc.pdf";

        /// <summary>
        /// WritePayloadToFile builds received file names as this base, then "_", then a number,
        /// then the extension below. The number is the first one not yet taken on disk.
        /// </summary>
        private const string c_received_application_base_name = "c:\\temp\\receivedDoc";
        private const string c_received_application_extension = ".pdf";

        private LoggerClass Log;
        public TCPConnection tcpConn;
        /// <summary>
        /// Holds the local and remote URIs, the message ID and the transactionStates map for the
        /// current transfer. SendMSRPRequestSEND or ReceiveTransferedData replaces it when a
        /// transfer starts, and the parsers compare incoming headers against it.
        /// </summary>
        private MSRPSession msrpSession;

        /// <summary>
        /// Chooses how MSRPParseSENDRequest sends REPORTs. True starts a separate thread for each
        /// REPORT, paced by syncSendingREPROTRequest. False sends the REPORT on the receiving
        /// thread before the next message is parsed.
        /// </summary>
        private bool sendREPORTAsyncBoolean = true;

        /// <summary>
        /// Starts signalled, so the first asynchronous REPORT does not wait. It is reset before
        /// each REPORT thread starts and set again by SendReportAsync once that REPORT has been
        /// handed to the transport, so only one REPORT thread sends at a time.
        /// </summary>
        private System.Threading.ManualResetEvent syncSendingREPROTRequest;
        /// <summary>
        /// Starts unsignalled. ReceiveAsync sets it after the last REPORT when precopy is on, and
        /// Abort sets it on any failure. TransferData blocks on it so the sender does not finish
        /// before the acknowledgements.
        /// </summary>
        private System.Threading.ManualResetEvent syncSessionReleaseWithReceivedReports;

        /// <summary>
        /// Times the sending loop, from opening the file to handing the last chunk to the
        /// transport. TransferData reads the elapsed value.
        /// </summary>
        private Stopwatch msrpSw = new Stopwatch();
        private TimeSpan msrpTimeSpan;

        /// <summary>
        /// When true, every SEND header asks for success reports and TransferData waits for the
        /// receive worker to see the final REPORT. When false, Success-Report is "no" and
        /// TransferData returns as soon as the last chunk is sent.
        /// </summary>
        public bool precopy = true;
        /// <summary>
        /// Set by Abort on whichever thread fails. The send loops and every call of
        /// ReceiveMSRPMessageSync check it, so a failure on one thread also stops the other.
        /// </summary>
        public volatile bool aborted = false;
        /// <summary>
        /// Ends the receive loops. It is set when the destination accepts the range that ends at
        /// the total size, when the source gets the REPORT for that range or a matching 400, or
        /// when sending a REPORT fails.
        /// </summary>
        public volatile bool finalResponseReceived = false;


        /// <summary>
        /// Both URIs must be assigned, by CalculateLocalMSRPUri and UpdateRemoteMSRPUri, before a
        /// transfer starts, because sessions, headers and connections are built from them.
        /// </summary>
        public Uri localMSRPUri;
        public Uri remoteMSRPUri;
        /// <summary>
        /// Destination-side payload buffer. MSRPParseSENDRequest appends each chunk's bytes in the
        /// order they arrive, and WritePayloadToFile saves the whole buffer at the end.
        /// </summary>
        public MemoryStream rcvStream = new MemoryStream();
        /// <summary>
        /// Set only when a 400 response matches one of this side's own SEND transactions.
        /// SendMSRPRequestSEND and SendMSRPRequestREPORT then stop before their next piece.
        /// </summary>
        public volatile bool sendingLoopStoped = false;

        /// <summary>
        /// Only TransferData sets this to true. ReceiveTransferedData uses it to decide whether
        /// rcvStream is saved to disk.
        /// </summary>
        private bool source = false; //is this the source or destionation host

        /// <summary>
        /// The only UI element this class touches. Every update goes through Invoke when it is
        /// called from a thread other than the one that owns the control.
        /// </summary>
        private ProgressBar progressBar1;

        /// <summary>
        /// The gui argument is cast straight to ProgressBar, so the caller must pass that control.
        /// The transport connection shares the same logger.
        /// </summary>
        public MSRPClass(LoggerClass Log, Object gui)
        {
            this.Log = Log;

            tcpConn = new TCPConnection(Log);

            progressBar1 = (ProgressBar)gui;

            syncSendingREPROTRequest = new System.Threading.ManualResetEvent(true);
            syncSessionReleaseWithReceivedReports = new System.Threading.ManualResetEvent(false);
        }

        private delegate void InitializePB();
        /// <summary>
        /// Called from the receive worker thread when the first REPORT arrives. If the control
        /// belongs to another thread, the method re-invokes itself on that thread through the
        /// delegate, because WinForms controls must only be changed by their owning thread.
        /// </summary>
        private void InitializeProgressBar()
        {
            if (progressBar1.InvokeRequired)
            {
                InitializePB del = new InitializePB(InitializeProgressBar);
                progressBar1.Invoke(del);
            }
            else
            {
                progressBar1.Visible = true;
            }
        }

        public void CalculateLocalMSRPUri(string selectedLocalIPAddress)
        {
            // Create the MSRP URI from the selected local IPaddress
            string URIString = "msrp://" + selectedLocalIPAddress + ":" + c_default_msrp_port + "/" + GetRandomString(10) + ";tcp";
            Log.WriteDebug("NorroRel.TRAMP.MSRP.CalculateLocalMSRPUri(): Calculated local MSRP URI is: '" + URIString + "'.");
            localMSRPUri = new Uri(URIString);
        }

        /// <summary>
        /// Sets aborted before signalling the event. TransferData, once woken, sees the flag and
        /// aborts the sending thread as well. The last step aborts the current thread, so control
        /// does not return normally to the caller.
        /// </summary>
        private void Abort()
        {
            // Release any resources we have allocated so far
            ReleaseResources();

            // Indicate that we've been aborted
            aborted = true;
            // Wake the sending thread, which waits for the receiving thread (worker)
            syncSessionReleaseWithReceivedReports.Set();
            // Abort the thread
            Thread.CurrentThread.Abort();
        }

        /// <summary>
        /// Safe to call when no connection object exists. The transport's own ReleaseResources does
        /// the actual teardown.
        /// </summary>
        public void ReleaseResources()
        {
            // Release the transport connection
            if (tcpConn != null) tcpConn.ReleaseResources();
        }

        /// <summary>
        /// Source-side entry point. It marks this side as the source, connects to the remote URI,
        /// sends every chunk (which also starts the receive worker), then optionally waits for the
        /// REPORTs and logs how long the sending took.
        /// </summary>
        public void TransferData()
        {
            source = true;

            Log.WriteLog("NorroRel.TRAMP.MSRP.TransferData(): Transfering data with MSRP protocol.");

            // Connect on the socket
            ConnectMSRPSync();

            // Actually send the file.. 
            SendMSRPRequestSEND();

            // The wait happens only when success reports were requested. Otherwise no REPORTs are
            // expected and the worker never signals this event on success.
            if (precopy)
            {
                Log.WriteLog("NorroRel.TRAMP.MSRP.TransferData(): Waiting for the receiving thread (worker) to receive all reports.");
                syncSessionReleaseWithReceivedReports.WaitOne();
                // The event is also set by Abort. Without this check, a failed receive worker
                // would look like a normal finish to the sending thread.
                if (aborted)
                {
                    Log.WriteLogWarning("NorroRel.TRAMP.MSRP.TransferData(): Receiving thread was aborted. Aborting sending (main) thread as well.");
                    Abort();
                }
                Log.WriteLog("NorroRel.TRAMP.MSRP.TransferData(): Receiving thread has finished. Moving on.");
                // This is telling the main thread to wait until the worker thread is done
            }

            // When WriteToLog is false, it is switched on only for this timing line and then
            // switched off again.
            if (!Log.WriteToLog)
            {
                Log.WriteToLog = true;
                msrpTimeSpan = msrpSw.Elapsed;
                Log.WriteLog("NorroRel.TRAMP.MSRP.TransferData(): The MSRP protocol took '" + msrpTimeSpan.TotalMilliseconds + "' ms.");
                Log.WriteToLog = false;
            }
        }

        /// <summary>
        /// Destination-side entry point. Each pass of the loop processes exactly one complete
        /// message from the buffer. Once the range that ends at the total size has been accepted,
        /// the collected payload is saved, unless this instance is the source.
        /// </summary>
        public void ReceiveTransferedData()
        {
            // This is a new stream which will be given to the transport stack
            // The transport stack will fill in this stream with data arrived over the socket
            MemoryStream rcvStreamLocal = new MemoryStream();

            // The empty message ID argument lets the first accepted SEND supply the ID, because
            // MSRPParseSENDRequest stores the request's ID while the session's ID is empty.
            msrpSession = new MSRPSession(localMSRPUri, remoteMSRPUri, "");

            while (this.finalResponseReceived == false)
            {
                ReceiveMSRPMessageSync(true, rcvStreamLocal);
            }


            // If we are a receiver
            if (!source)
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.ReceiveTransferedData(): The local host is a destination host. Saving received file to disk.");
                WritePayloadToFile(rcvStream);
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.ReceiveTransferedData(): local host is source host. No file to save.");
            }
        }

        // Implements SEND request on the initiating side
        // This method is called by the main thread
        private void SendMSRPRequestSEND()
        {
            // Ranges are 1-based and inclusive. For a 10000-byte file, the first pass sends
            // 1-7680/10000 and moves rangeStart to 7681. The second pass uses bufferSize 2320,
            // sends 7681-10000/10000, and its end-line finishes with '$' because rangeEnd equals
            // the total.
            int rangeStart = 1;
            int rangeEnd = 0;

            // Construct the MSRP session with the newly calculated fields
            msrpSession = new MSRPSession(localMSRPUri, remoteMSRPUri, GetRandomString(11));

            // The receive worker starts before the first chunk goes out, so REPORTs from the peer
            // are read while the later chunks are still being sent. The worker reads msrpSession,
            // so the session must be built first.
            ReceiveMSRPMessageAsync();

            try
            {
                if (File.Exists(c_application_data_file))
                {
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.SendMSRPRequestSEND(): Found application file: '" + c_application_data_file + "'.");
                    using (var fileStreamToBeSent = new FileStream(c_application_data_file, FileMode.Open, FileAccess.Read))
                    {
                        // Timing starts only after the file has been opened, so the time to open
                        // it is not counted.
                        msrpSw.Restart();

                        // The file length is cast to int and becomes the total size in every
                        // Byte-Range header of this transfer.
                        int payloadLength = (int)fileStreamToBeSent.Length;
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.SendMSRPRequestSEND(): Payload length is: '" + payloadLength + "'.");

                        int bytesLeft = payloadLength;
                        fileStreamToBeSent.Seek(0, SeekOrigin.Begin);

                        while (bytesLeft > 0)
                        {
                            // Set when the peer rejected one of this side's SENDs with a 400. The
                            // loop stops quietly without sending further chunks.
                            if (sendingLoopStoped) return;

                            int bufferSize;
                            // The last slice takes whatever is left, for example 2320 bytes of a
                            // 10000-byte file after one full 7680-byte slice.
                            if (bytesLeft < c_msrp_send_chunk_size)
                            {
                                bufferSize = bytesLeft;
                            }
                            else
                            {
                                bufferSize = c_msrp_send_chunk_size;
                            }

                            byte[] tempBuffer = new byte[bufferSize];
                            int bytesRead = fileStreamToBeSent.Read(tempBuffer, 0, bufferSize);
                            // An early end of file throws here. The catch below turns that into
                            // Abort.
                            if (bytesRead == 0)
                            {
                                throw new Exception("No bytes were read from file stream.");
                            }

                            // rangeEnd moves by the requested slice size, while bytesLeft below
                            // moves by the bytes actually read. A short read that is not zero
                            // therefore shifts the two counters apart.
                            rangeEnd += bufferSize;

                            // Create the appropriate header
                            string lastLine;
                            // Building the header also records the range-to-transaction mapping in
                            // the session. It returns through lastLine the end-line that closes
                            // this chunk.
                            string msrpRequestHeader = CreateMSRPSendRequestHeader(rangeStart, rangeEnd, payloadLength, out lastLine, msrpSession.messageID);
                            rangeStart += bufferSize;

                            // Convert the header into array of bytes
                            byte[] headerBytes = new UTF8Encoding().GetBytes(msrpRequestHeader);

                            // Concatenate the header and the body
                            byte[] payloadWithoutLastLineBytes = new byte[headerBytes.Length + bufferSize];
                            // Frame layout is the header text ending in a blank line, then the raw
                            // chunk bytes, then the end-line with no line break after it. The
                            // receiver finds the end-line by skipping exactly the payload length
                            // declared in Byte-Range.
                            Array.Copy(headerBytes, payloadWithoutLastLineBytes, headerBytes.Length);
                            Array.Copy(tempBuffer, 0, payloadWithoutLastLineBytes, headerBytes.Length, bufferSize);

                            // Create the footer and copy it after the header+body
                            byte[] footer = new UTF8Encoding().GetBytes(lastLine);
                            byte[] fullMsgBytes = new byte[payloadWithoutLastLineBytes.Length + footer.Length];
                            Array.Copy(payloadWithoutLastLineBytes, fullMsgBytes, payloadWithoutLastLineBytes.Length);
                            Array.Copy(footer, 0, fullMsgBytes, payloadWithoutLastLineBytes.Length, footer.Length);

                            // Checked before each send, so an abort on the receive worker stops
                            // the sending loop at the next chunk.
                            if (!aborted)
                            {
                                // Send the appopriate message to the socket
                                if (!tcpConn.SendSync(fullMsgBytes))
                                {
                                    Abort();
                                }
                            }
                            else
                            {
                                Abort();
                            }

                            // When this reaches zero the loop ends. A file of length zero sends no
                            // SEND at all.
                            bytesLeft -= bytesRead;
                        }
                        msrpSw.Stop();
                    }
                }
                else
                {
                    // A missing source file ends the transfer before any data is sent.
                    Abort();
                }
            }
            catch (Exception)
            {
                // Any exception in reading, framing or sending ends this thread through Abort,
                // which also wakes anything waiting on the release event.
                Abort();
            }
        }

        /// <summary>
        /// Starts the source-side receive worker, passing this instance as its state object. The
        /// worker runs ReceiveAsync until finalResponseReceived is set.
        /// </summary>
        private void ReceiveMSRPMessageAsync()
        {
            // Create the worker thread
            Thread t1 = new Thread(new ParameterizedThreadStart(ReceiveAsync));

            // Start the worker thread
            t1.Start(this);
        }
        /// <summary>
        /// Works on its own buffer, separate from the destination-side buffer in
        /// ReceiveTransferedData. It loops one message at a time until the final REPORT or a
        /// matching 400 sets finalResponseReceived.
        /// </summary>
        private void ReceiveAsync(object state)
        {
            // This is a new stream which will be given to the transport stack
            // The transport stack will fill in this stream with data arrived over the socket
            MemoryStream rcvStreamLocal = new MemoryStream();

            while (finalResponseReceived == false)
            {
                ReceiveMSRPMessageSync(true, rcvStreamLocal);
            }

            // The signal is sent only in the mode where TransferData waits for it, which keeps the
            // two sides of the handshake in step.
            if (precopy)
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.ReceiveAsync(): signalling the sending thread (main) that all the reports have been received.");
                // This is telling the main thread that all the reports have received
                syncSessionReleaseWithReceivedReports.Set();
                Log.WriteDebug("NorroRel.TRAMP.MSRP.ReceiveAsync(): sending thread (main) signalled.");
            }
        }

        /// <summary>
        /// Picks the first free numbered name and writes the whole buffered payload into it at
        /// once. For example, if files numbered 0 and 1 already exist, it writes number 2. Write
        /// errors are only logged, so the received data is then not kept on disk.
        /// </summary>
        private void WritePayloadToFile(MemoryStream rcvStream)
        {
            //Check blocker variable
            bool exists = false;
            //define index variable
            int index = 0;
            //concatenate new index and filename
            string FilePath = "";

            Log.WriteDebug("NorroRel.TRAMP.MSRP.WritePayloadToFile(): Writing payload to the file.");

            // Here "exists" means a free name has been found. The loop probes numbers 0, 1, 2 and
            // so on until File.Exists returns false.
            while (!exists)
	        {
                if (File.Exists(c_received_application_base_name + "_" + index.ToString() + c_received_application_extension))
                {
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.WritePayloadToFile(): File '" + c_received_application_base_name + "_" + index.ToString() + c_received_application_extension + "' exists. Trying next name.");
                    index++;
                }
                else
                {
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.WritePayloadToFile(): Writing payload to the file '" + c_received_application_base_name + "_" + index.ToString() + c_received_application_extension + "'.");
                    exists = true;
                    FilePath = c_received_application_base_name + "_" + index.ToString() + c_received_application_extension;
                }
	        }

            //Write the file 
            Log.WriteDebug("NorroRel.TRAMP.MSRP.WritePayloadToFile(): Writing '" + rcvStream.Length + "' B to the file '" + FilePath + "'.");
            // Each chunk append leaves the stream positioned at its end, so the stream must be
            // rewound before the whole payload is read back.
            rcvStream.Seek(0, SeekOrigin.Begin);
            try
            {
                using (var fileStreamToBeWritten = new FileStream(FilePath, FileMode.Create, FileAccess.Write))
                {

                    // The whole payload is copied into a single array, so the file size is bounded
                    // by the largest byte array that can be allocated.
                    byte[] buffer = new byte[rcvStream.Length];
                    rcvStream.Read(buffer, 0, buffer.Length);
                    fileStreamToBeWritten.Write(buffer, 0, buffer.Length);
                }
            }
            catch (Exception e)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.WritePayloadToFile(): An error occured while saving payload to the file '" + FilePath + "'. " + e.ToString());
            }
        }

        /// <summary>
        /// Works in two modes. With doPreparse true, it gathers data until the buffer holds a
        /// complete header, then calls ProcessMSRPHeader to handle one message. With doPreparse
        /// false, it makes exactly one transport receive, appends the result and returns; the SEND
        /// parser uses this mode to pull in more bytes of a message it has already started. New
        /// data is written at the stream's current position, which callers keep at the end.
        /// </summary>
        private void ReceiveMSRPMessageSync(bool doPreparse, MemoryStream currentmStream)
        {
            int firstBytePosition = 0;

            // A failure on the other thread is noticed here, at the start of every receive, so
            // this thread stops as well.
            if (aborted == true)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Connection was disconnected in the sending thread. Aborting receiving thread.");
                // disconnect from writing thread and abort..
                Abort();
            }

            while (true)
            {

                // An empty buffer must be filled from the transport before the header search can
                // run. MSRPPreParser aborts on an empty stream.
                if (currentmStream.Length == 0)
                {
                    // Create a memory stream which we are going to use to store the received values
                    MemoryStream mStream = new MemoryStream();
                    
                    Log.WriteLog("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Processing for empty current Stream.");
                    Log.WriteLog("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Calling 'Transport' layer to receive data on empty current Stream.");

                    // A false return from the transport is treated as fatal and aborts this
                    // thread. There is no retry.
                    if (tcpConn.ReceiveSync(mStream))
                    {
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Transport layer returned '" + mStream.Length + "' B.");

                        try
                        {
                            // Copy the contents of the received array of bytes into the memory stream
                            byte[] buffer = new byte[mStream.Length];
                            mStream.Seek(0, SeekOrigin.Begin);
                            int bytesRead = mStream.Read(buffer, 0, buffer.Length);
                            currentmStream.Write(buffer, 0, buffer.Length);

                            buffer = null;
                            mStream.Dispose();

                            // In raw mode the caller only wanted more bytes, so the method returns
                            // without looking for a header.
                            if (doPreparse)
                            {
                                // Pre-parse the received MSRP message
                                Log.WriteLog("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Starting MSRPpreparser() function.");
                                firstBytePosition = MSRPPreParser(currentmStream);
                                Log.WriteDebug("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Calculated firstByteposition is '" + firstBytePosition + "'.");
                                // A value of -1 means no blank line has arrived yet. The loop
                                // repeats, and since the buffer is no longer empty, it continues
                                // in the branch below.
                                if (firstBytePosition > 0)
                                {
                                    // This means that the preparser found end of headers and we can sprint into processing
                                    // Once  we are done processing we need to reset the memory stream and return here
                                    break;
                                }
                            }
                            else
                            {
                                return;
                            }
                        }
                        catch (Exception mse)
                        {
                            // Exceptions raised while copying or pre-parsing are logged, and the
                            // loop then carries on with the next receive.
                            Log.WriteLogWarning(mse.ToString());
                        }
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): An error occured on transport layer while receiving data. Aborting.");
                        // major error of the transport layer
                        // handling -> reset connection, abort whole thing
                        Abort();
                    }
                }
                else
                {
                    // A buffer left over from the previous message may already hold the next
                    // complete header. So the search runs first, and the transport is called only
                    // if nothing is found.
                    Log.WriteLog("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Processing for NON-empty current Stream.");
                    
                    if (doPreparse)
                    {
                        Log.WriteLog("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Starting MSRPpreparser() function.");
                        firstBytePosition = MSRPPreParser(currentmStream);
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Calculated firstByteposition is '" + firstBytePosition + "'.");
                        if (firstBytePosition > 0)
                        {
                            // This means that the preparser found end of headers and we can sprint into processing
                            // Once  we are done processing we need to reset the memory stream and return here
                            break;
                        }
                    }

                    // Create a memory stream which we are going to use to store the received values
                    MemoryStream mStream = new MemoryStream();

                    // Reached only when the buffered bytes hold no complete header, or in raw
                    // mode. Either way one more transport receive is appended.
                    Log.WriteLog("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Calling 'Transport' layer to receive data on NON-empty current Stream.");
                    if (tcpConn.ReceiveSync(mStream))
                    {
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): Transport layer returned '" + mStream.Length + "' B.");

                        try
                        {
                            // Copy the contents of the received array of bytes into the memory stream
                            byte[] buffer = new byte[mStream.Length];
                            mStream.Seek(0, SeekOrigin.Begin);
                            int bytesRead = mStream.Read(buffer, 0, buffer.Length);
                            currentmStream.Write(buffer, 0, buffer.Length);

                            buffer = null;
                            mStream.Dispose();
                        }
                        catch (Exception mse)
                        {
                            Log.WriteLogWarning(mse.ToString());
                        }
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.ReceiveMSRPMessageSync(): An error occured on transport layer while receiving data. Aborting.");
                        // major error of the transport layer
                        // handling -> reset connection, abort whole thing
                        Abort();
                    }

                    // Raw mode returns after this single receive. Preparse mode goes round again
                    // to search the enlarged buffer.
                    if (!doPreparse) return;
                    else continue;
                }
            }

            // Here we are processing the header.. assuming that the payload has  been added alongside
            ProcessMSRPHeader(currentmStream, firstBytePosition);
        }

        /// <summary>
        /// Decodes the header bytes as UTF-8, splits them into lines, restores the stream position,
        /// and sends the message to a parser based on its first line. SEND is checked first, then
        /// REPORT, then 400. Any other message aborts the thread.
        /// </summary>
        private void ProcessMSRPHeader(MemoryStream currentmStream, int payloadPosition)
        {
            // This value gives us the last byte of the header
            int lastByteOfTheHeaderPosition = payloadPosition - 3; //"-3"stands for 2 newlines + 1 bit for cardinal number of the bit in following processing

            // Remember the current position within the memory stream
            long currentPosition = currentmStream.Position;

            Log.WriteDebug("NorroRel.TRAMP.MSRP.ProcessMSRPHeader(): Extracting MSRP header from the input stream. The last header byte is found at position '" + lastByteOfTheHeaderPosition + "'.");

            // Start reading from the first byte of the message
            currentmStream.Seek(0, SeekOrigin.Begin);

            // With payloadPosition 100 and the final CRLF CRLF at bytes 96 to 99, this reads 97
            // bytes (0 to 96). The text then holds every header line plus the first carriage
            // return of the separator.
            byte[] buffer = new byte[lastByteOfTheHeaderPosition];
            var strb = new StringBuilder();

            int bytesRead = currentmStream.Read(buffer, 0, buffer.Length);
            Log.WriteDebug("NorroRel.TRAMP.MSRP.ProcessMSRPHeader(): Read '" + bytesRead + "' B from memory stream containing MSRP header.");
            strb.Append(new UTF8Encoding().GetString(buffer));
            Log.WriteDebug("NorroRel.TRAMP.MSRP.ProcessMSRPHeader(): Received the following header: " + Environment.NewLine + Environment.NewLine + strb.ToString());

            // Each array element is one header line. The first element is the request or status
            // line, and the dispatch below and the transaction ID extraction both rely on it.
            string[] headerFields = strb.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);

            // Return the position within the memory stream
            currentmStream.Position = currentPosition;

            // Check if this is a SEND request
            if (headerFields[0].Contains("SEND"))
            {
                Log.WriteLogInformational("NorroRel.TRAMP.MSRP.ProcessMSRPHeader(): Received MSRP SEND request.");
                MSRPParseSENDRequest(currentmStream, payloadPosition, headerFields);
            }
            // Check if this is a REPORT request
            else if (headerFields[0].Contains("REPORT"))
            {
                Log.WriteLogInformational("NorroRel.TRAMP.MSRP.ProcessMSRPHeader(): Received MSRP REPORT request.");
                MSRPParseREPORTRequest(currentmStream, payloadPosition, headerFields);
            }
            // Check if the 400 response has been received
            else if (headerFields[0].Contains("400"))
            {
                Log.WriteLogInformational("NorroRel.TRAMP.MSRP.ProcessMSRPHeader(): Received 400 MSRP response.");
                // A 400 carries no body, so payloadPosition already points past the whole
                // response. Dropping everything before it leaves only the next message in the
                // buffer.
                MSRPParse400Response(headerFields);
                RewindMemoryStreamForReportRequest(currentmStream, payloadPosition);
            }
            else
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.ProcessMSRPHeader(): Received unsupported MSRP message. Aborting.");
                // log a warnning and abort
                Abort();
            }
        }

        /*
       * As we are at the endpoint it is up to us to decide if the message has been sent, received, or
       * processed from the MSRP level.  We know the message is successful since we have already passed
       * the transport level.  For the sake of demonstration the message response below will also have
       * the ability to send a negative response.  In a typical scenario a 200 message would always
       * be sent.
       */
        private void MSRPParseSENDRequest(MemoryStream currentmStream, int payloadPosition, string[] headerFields)
        {
            // Output variables from the ParseHeaderDispatch function
            string rangeStart, rangeEnd, totalSize;
            // Checks the Byte-Range header, waits until the chunk, its end-line and its flag are
            // all in the buffer, appends the payload to rcvStream, and compares the end-line
            // transaction ID with the request line. It may then send a REPORT, and finally either
            // ends the receive loop or drops the bytes it has consumed.
            int rStart = 0, rEnd = 0, tSize = 0;

            // Flag variables
            bool findByteRange = false;
            // Any parse or range error leads to a 400 response and an abort of this thread, before
            // any part of the chunk is stored.
            bool parseError = false;

            // Extract the MSRP transaction ID from the request line
            string strTransactionID = headerFields[0].Split(' ')[1].Trim();

            // Get the byte-range since we need to parse it
            // Since we don't know the location of the byte range we'll need to find it
            foreach (string str in headerFields)
            {
                // For "Byte-Range: 1-7680/10000", the value after the colon is split on '-' into
                // "1" and "7680/10000", and the second part is split on '/' into "7680" and
                // "10000".
                if (str.StartsWith("Byte-Range"))
                {
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Found 'Byte-Range' header field: '" + str + "'.");
                    findByteRange = true;

                    // Extract the first portion of the byte range
                    rangeStart = str.Split(':')[1].Trim().Split('-')[0].Trim();
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Found 'range start' with value of '" + rangeStart + "'.");

                    // Parse out the 500-699 portion of the byte range
                    rangeEnd = str.Split(':')[1].Trim().Split('-')[1].Trim().Split('/')[0].Trim();
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Found 'range end' with value of '" + rangeEnd + "'.");

                    // Parse out the 5600 portion of the byte range
                    totalSize = str.Split(':')[1].Trim().Split('-')[1].Trim().Split('/')[1].Trim();
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Found 'total size' with value of '" + totalSize + "'.");

                    // The first value that fails to parse sets parseError and leaves the loop, so
                    // the values after it keep their defaults of 0.
                    if (Int32.TryParse(rangeStart, out rStart) == true)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Extracted 'range start'.");
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Unable to extract 'range start'. Aborting.");
                        parseError = true;

                        break;
                    }

                    if (Int32.TryParse(rangeEnd, out rEnd) == true)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Extracted 'range end'.");
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Unable to extract 'range end'. Aborting.");
                        parseError = true;

                        break;
                    }

                    if (Int32.TryParse(totalSize, out tSize) == true)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Extracted 'total size'.");
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Unable to extract 'range start'. Aborting.");
                        parseError = true;

                        break;
                    }
                }
            }

            // Accepted ranges have a start of at least 1 and an end between start minus 1 and the
            // total. The last test keeps payloadPosition plus chunkSize plus 2 within int range,
            // so the offsets and the chunkSize+1 buffer computed below cannot overflow. For
            // example, 1-7680/10000 passes, while 0-10/10 and 5-20/10 fail.
            if (findByteRange == false)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Unable to find 'Byte-Range' header field in input stream. Aborting.");
                // This is an unrecoverable error and we will bail
                parseError = true;
            }
            else if (!parseError && (rStart < 1 || rEnd < rStart - 1 || rEnd > tSize || rEnd - rStart > Int32.MaxValue - payloadPosition - 2))
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): 'Byte-Range' header field values are out of range. Aborting.");
                parseError = true;
            }

            // The 400 reuses the request's transaction ID, so the peer can match it against its
            // own stored transactions.
            if (parseError == true)
            {
                // The request couldn't be understood - respond with the 400 error and bail
                SendMSRP400ResponseSync(strTransactionID);
                Abort();
            }

            // getLine aborts if the field is missing. The path is the second space-separated word
            // of the line and must parse as a Uri.
            string msrpToUri = getToLine(headerFields);
            string toPath = msrpToUri.Split(' ')[1].Trim();  // N.B

            string msrpFromUri = getFromLine(headerFields);
            string fromPath = msrpFromUri.Split(' ')[1].Trim();  // N.B

            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Received 'ToUri' is: '" + toPath + "'.");
            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Received 'FromUri' is: '" + fromPath + "'.");

            // Create the Uri
            Uri receivedTo = new Uri(toPath);
            Uri receivedFrom = new Uri(fromPath);

            // Get the messageID
            string messageIDLine = getMessageIDLine(headerFields);
            // Takes the text between the first and second colon of the Message-ID line.
            string messageID = messageIDLine.Split(':')[1].Trim();

            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Received 'messageID' is: '" + messageID + "'.");

            // Both report values are read. Only Success-Report affects behaviour below.
            string strSuccessReportLine = getSuccessReportLine(headerFields);
            string strSuccessReport = strSuccessReportLine.Split(':')[1].Trim();

            string strFailureReportLine = getFailureReportLine(headerFields);
            string strFailureReport = strFailureReportLine.Split(':')[1].Trim();

            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Retreived success-report value of '" + strSuccessReport + "'.");
            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Retreived failure-report value of '" + strFailureReport + "'.");

            // Record the MessageID if we don't already have one
            if (msrpSession.messageID == string.Empty)
            {
                // Only the first accepted SEND records its ID. Later SENDs must carry the same ID,
                // or the session check below rejects them.
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): This is the first received SEND request. Storing messageID '" + messageID + "'.");
                msrpSession.messageID = messageID;
            }

            // chunkSize is one less than the number of payload bytes. For the range 1-7680,
            // chunkSize is 7679 and the payload occupies payloadPosition through
            // payloadPosition+7679.
            int chunkSize = rEnd - rStart;
            int lastPayloadBytePosition = payloadPosition + chunkSize;

            // Position the stream to the tail of the current stream
            currentmStream.Position = currentmStream.Length;

            // Position has just been moved to the end of the buffer, so a rejected request is
            // cleared completely by RewindMemoryStream, and any further receives append. All three
            // values (To-Path, From-Path and message ID) must match this session.
            if (msrpSession.localUri.Equals(receivedTo) && msrpSession.remoteUri.Equals(receivedFrom) && msrpSession.messageID.Equals(messageID))
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Received request matches the MSRP session on the local host.");
            }
            else
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Received request does not match MSRP session on the local host. Ignoring.");
                RewindMemoryStream(currentmStream);
                return;
            }

            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Comparing '" + currentmStream.Length + "' <= '" + lastPayloadBytePosition + "'.");
            // Waits until the buffer holds every payload byte. With payloadPosition 200 and
            // chunkSize 7679, each raw receive appends more data until Length reaches at least
            // 7880. A chunk of zero or negative size skips the wait.
            if (chunkSize > 0)
            {
                // If the stream we received has the full message the end of it is still not here
                if (currentmStream.Length <= (payloadPosition + chunkSize))
                {
                    // We need to get some more data on the transport level
                    while ((currentmStream.Length - 1 - payloadPosition) < chunkSize)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Calculated length is: '" + (currentmStream.Length - 1 - payloadPosition) + "' B.");
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Length extracted from Content-Length header field is: " + chunkSize + "' B.");
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Not all payload data has been received. Returning to socket for more data.");
                        ReceiveMSRPMessageSync(false, currentmStream);
                    }
                }
                else
                {
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Current stream contains entire message. No need to check for more data on the transport layer.");
                }
            }
            else
            {
                // In the case that we get a header without the payload we can always return with an OK response.. we are done with processing this message
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Received request without the payload (Content-Length = 0). No need to check for more data on the transport layer.");
            }

            // Capture the value of the read pointer
            int tempPointer = (int)currentmStream.Position;

            //************************
            // START FINING TID
            //************************

            // Search for 7 '-' message delimeters
            int firstByteOfTID = 0;
            // Searches for the end-line, starting just past the last payload byte. If the seven
            // dashes are not buffered yet, it restores the append position, receives once more and
            // searches again from the same point. tempPointer tracks the end of the stream, so new
            // data never overwrites bytes being scanned.
            while (true)
            {
                // the data pointer is now on the x'\r' in the end of payload and yet a byte ahead of x+1'-' position in the stream
                currentmStream.Seek((payloadPosition + chunkSize + 1), SeekOrigin.Begin);

                // Returns the index of the first transaction ID byte. For a stream with dashes at
                // 10000 through 10006, the result is 10007.
                firstByteOfTID = FindTransactionIDFirstBytePosition(currentmStream);

                if (firstByteOfTID > 0)
                {
                    break;
                }
                else
                {
                    currentmStream.Position = tempPointer;
                    ReceiveMSRPMessageSync(false, currentmStream);
                    tempPointer = (int)currentmStream.Position;
                }
            }

            //************************
            // END FINING TID
            //************************

            //************************
            // START FINING CH-Flag
            //************************

            // Locate the last byte in the stream, which is a '$' or '+'
            int chFlagBytePos = 0;
            // Scans from the first transaction ID byte for the '$' or '+' flag, receiving more
            // data until it appears. The result is the index just past the flag.
            while (true)
            {
                currentmStream.Seek(firstByteOfTID, SeekOrigin.Begin);
                chFlagBytePos = FindcontinuationFlagBytePosition(currentmStream);

                if (chFlagBytePos > 0)
                {
                    break;
                }
                else
                {
                    currentmStream.Position = tempPointer;
                    ReceiveMSRPMessageSync(false, currentmStream);
                    tempPointer = (int)currentmStream.Position;
                }
            }
            //************************
            // END FINING CH-Flag
            //************************

            //************************
            // START READING PAYLOAD
            //************************

            // Start reading the payload
            byte[] bufferContent = new byte[chunkSize + 1];

            // We want to catch the end processing pointer.
            tempPointer = (int)currentmStream.Position;

            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Positioning the current memory stream to the first byte of the payload '" + payloadPosition + "'.");
            // The payload is read as chunkSize+1 bytes starting at payloadPosition, which is
            // exactly the declared range length.
            currentmStream.Seek(payloadPosition, SeekOrigin.Begin);
            int bytesRead = currentmStream.Read(bufferContent, 0, bufferContent.Length);
            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Read '" + bytesRead + "' B of payload from the current stream.");

            // Chunks are appended in the order they arrive. Their Byte-Range starts are not used
            // to place them.
            rcvStream.Write(bufferContent, 0, bufferContent.Length);

            // Read the transaction ID from the last line
            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Positioning the current memory stream to the first byte of the transactionID '" + firstByteOfTID + "'.");
            currentmStream.Seek(firstByteOfTID, SeekOrigin.Begin);
            // With the ID starting at 10007 and the flag ending at 10016, the buffer holds 10016 −
            // 10007 − 1 = 8 bytes, which is the ID between the dashes and the flag.
            bufferContent = new byte[chFlagBytePos - firstByteOfTID - 1];
            bytesRead = currentmStream.Read(bufferContent, 0, bufferContent.Length);
            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Read '" + bytesRead + "' B of payload from the current stream.");

            string lastLineTransactionID = new UTF8Encoding().GetString(bufferContent);
            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Read transactionID '" + lastLineTransactionID + "' from the last line.");
            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Comparing two transactioID's: '" + strTransactionID + "' <-> '" + lastLineTransactionID + "'.");

            // A mismatch is answered with a 400, and the receive loop is ended instead of
            // continuing with later chunks.
            if (!lastLineTransactionID.Equals(strTransactionID))
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): TransactionID from the request line and the last line are not the same. Sending error response.");
                SendMSRP400ResponseSync(strTransactionID);
                finalResponseReceived = true;
            }
            else
            {
                // Move past the continuation flag
                currentmStream.Seek(chFlagBytePos, SeekOrigin.Begin);

                //Check success report value and reply with a MSRP SUCCESS-REPORT if the value is 'yes'
                if (strSuccessReport.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    // Sync send the request
                    if (sendREPORTAsyncBoolean == false)
                    {
                        // Only used when sendREPORTAsyncBoolean is false. The REPORT is sent on
                        // this thread before the next message is read.
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): The sender has requested REPORT requests. Sending synchronously.");
                        SendMSRPRequestREPORT(rStart, rEnd, tSize);
                    }
                    else
                    {
                        // Async send the request
                        Log.WriteLog("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): The sender has requested REPORT requests. Sending asynchronously.");

                        // Waits until the previous REPORT thread has finished, so REPORT bytes
                        // from two threads are never interleaved on the connection.
                        if (aborted == false)
                        {
                            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Waiting for the sending of the previous REPORT request to finish.");
                            syncSendingREPROTRequest.WaitOne();
                        }
                        else
                        {
                            Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Sending thread was aborted due to fail. Aborting receiving (main) thread as well.");
                            Abort();
                        }

                        Log.WriteLog("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Resetting synchronization primitive for the next request.");
                        // Reset before the new thread starts, so the next SEND's REPORT waits for
                        // this one.
                        syncSendingREPROTRequest.Reset();
                        Log.WriteLog("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Synchronization primitive reset.");
                        SendMSRPRequestREPORTAsync(rStart, rEnd, tSize);
                    }
                }
                else
                {
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): The sender has not requested REPORT requests.");
                }

                // The range ending at the total size stops the loop and keeps the buffer as it is.
                // For any other range, the bytes after the flag move to the front of the buffer
                // for the next message.
                if (rEnd == tSize)
                {
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseSENDRequest(): Entire message has been received. Exiting receive loop.");
                    finalResponseReceived = true;
                }
                else RewindMemoryStream(currentmStream);
            }
        }

        // Sends asynchronously by creating as many additional threads as neccessary for as long
        // as we receive new MSRP SEND requests.
        private void SendMSRPRequestREPORTAsync(int rStart, int rEnd, int tSize)
        {
            // Create the state object
            MSRPReportState state = new MSRPReportState(rStart, rEnd, tSize);
            // Create the worker thread and pass the state object
            Thread t1 = new Thread(new ParameterizedThreadStart(SendReportAsync));
            // Send the request
            t1.Start(state);
        }

        // This approach with async sending of REPORT requests won't work with fast transports (e.g. pipelining)
        private void SendReportAsync(object state)
        {
            // The MSRPReportState object carries the range of the SEND being acknowledged. Setting
            // the event afterwards releases the next REPORT that is waiting in
            // MSRPParseSENDRequest.
            MSRPReportState mrstate = (MSRPReportState)state;

            Log.WriteLog("NorroRel.TRAMP.MSRP.SendReportAsync(): Sending MSRP REPORT request asynchronously.");
            SendMSRPRequestREPORT(mrstate.rStart, mrstate.rEnd, mrstate.tSize);
            Log.WriteLog("NorroRel.TRAMP.MSRP.SendReportAsync(): Signalling the main thread that the REPORT request has been sent. The new request can be sent down the pipeline.");
            
            // The send request has been complete and we are ready to accept a new request from the main thread
            syncSendingREPROTRequest.Set();
        }

        /// <summary>
        /// Builds a 400 reply for the given transaction ID and hands it to the transport in pieces
        /// of at most 7680 bytes. Send failures and exceptions are only logged; the callers decide
        /// whether to abort or stop the loop.
        /// </summary>
        private void SendMSRP400ResponseSync(string transactionID)
        {
            int numberOfBytesToSend;

            // Create a memory stream which we are going to use to store the message
            MemoryStream mStream = new MemoryStream();

            try
            {
                Log.WriteLog("NorroRel.TRAMP.MSRP.SendMSRP400ResponseSync(): Sending 400 response.");

                StringBuilder strb = new StringBuilder();
                // The peer's transaction ID goes in the status line, which is where
                // MSRPParse400Response reads it back.
                strb.Append("MSRP " + transactionID + " 400 Request was unintelligible");
                strb.Append("\r\n");
                strb.Append("To-Path: " + msrpSession.remoteUri.ToString());
                strb.Append("\r\n");
                strb.Append("From-Path: " + msrpSession.localUri.ToString());
                strb.Append("\r\n");
                // The end-line is followed by an empty line, so the peer's pre-parser treats the
                // whole response as a header. payloadPosition then points past the end of the
                // response.
                strb.Append("-------" + transactionID + "$");
                strb.Append("\r\n");
                strb.Append("\r\n");

                byte[] msgFinalBytes = new UTF8Encoding().GetBytes(strb.ToString());
                Log.WriteDebug("NorroRel.TRAMP.MSRP.SendMSRP400ResponseSync(): Sending the following 400 response: " + Environment.NewLine + Environment.NewLine + strb.ToString());

                numberOfBytesToSend = msgFinalBytes.Length;
                Log.WriteDebug("NorroRel.TRAMP.MSRP.SendMSRP400ResponseSync(): Payload length is: '" + numberOfBytesToSend + "'.");
                // Counts the bytes still to send. Each pass subtracts what was read from the
                // message stream.
                int rStart = numberOfBytesToSend;

                mStream.Write(msgFinalBytes, 0, numberOfBytesToSend);
                mStream.Seek(0, SeekOrigin.Begin);

                while (rStart > 0)
                {
                    int bufferSize;
                    if (rStart < c_msrp_send_chunk_size)
                    {
                        bufferSize = rStart;
                    }
                    else
                    {
                        bufferSize = c_msrp_send_chunk_size;
                    }
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.SendMSRP400ResponseSync(): Temporary buffer size is: '" + bufferSize + "'.");
                    byte[] tempBuffer = new byte[bufferSize];
                    int bytesRead = mStream.Read(tempBuffer, 0, bufferSize);
                    if (bytesRead == 0)
                    {
                        Log.WriteLog("NorroRel.TRAMP.MSRP.SendMSRP400ResponseSync(): Read 0 bytes from the message stream. Aborting.");
                        throw new Exception("No bytes were read from file stream.");
                    }

                    // Actually send the message chunk on the tranport layer
                    if (tcpConn.SendSync(tempBuffer))
                    {
                        Log.WriteLogSuccess("NorroRel.TRAMP.MSRP.SendMSRP400ResponseSync(): The transport layer sent the current message successfully.");
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.SendMSRP400ResponseSync(): Aborting.");
                    }

                    rStart -= bytesRead;
                }
            }
            catch (Exception e)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.SendMSRP400ResponseSync(): An error occured while sednding 400 response. " + e.ToString());
            }
        }

        // Sends MSRP SEND REPORT request to the initiating side
        private void SendMSRPRequestREPORT(int sRange, int eRange, int tSize)
        {
            // Builds one REPORT carrying the given Byte-Range and a fixed 200 status, then sends
            // it in pieces like the 400 reply. A failed send or an exception sets
            // finalResponseReceived and aborts, which stops both loops.
            int numberOfBytesToSend;

            // Create a memory stream which we are going to use to store the message
            MemoryStream mStream = new MemoryStream();

            try
            {
                Log.WriteLog("NorroRel.TRAMP.MSRP.SendMSRPRequestREPORT(): Sending MSRP REPORT request.");

                // Create a transaction ID
                StringBuilder strb = new StringBuilder();
                // Each REPORT gets a fresh 10-letter transaction ID. The source does not look this
                // ID up; it matches the REPORT on message ID and range.
                string transactionID = GetRandomString(10);
                strb.Append("MSRP " + transactionID + " REPORT");
                strb.Append("\r\n");
                strb.Append("To-Path: " + msrpSession.remoteUri.ToString());
                strb.Append("\r\n");
                strb.Append("From-Path: " + msrpSession.localUri.ToString());
                strb.Append("\r\n");
                strb.Append("Message-ID: " + msrpSession.messageID);
                strb.Append("\r\n");
                // Repeats the range of the SEND being acknowledged. The source removes the
                // transactionStates entry with the same "start-end" key.
                strb.Append("Byte-Range: " + sRange + "-" + eRange + "/" + tSize);
                strb.Append("\r\n");
                strb.Append("Status: 000 200 OK");
                strb.Append("\r\n");
                // Ends with an empty line, like the 400 reply, so the source's pre-parser sees the
                // whole REPORT as a header and RewindMemoryStreamForReportRequest can drop it in
                // one step.
                strb.Append("-------" + transactionID + "$");
                strb.Append("\r\n");
                strb.Append("\r\n");

                byte[] msgFinalBytes = new UTF8Encoding().GetBytes(strb.ToString());
                Log.WriteDebug("NorroRel.TRAMP.MSRP.SendMSRPRequestREPORT(): Sending the following REPORT: " + Environment.NewLine + Environment.NewLine + strb.ToString());

                numberOfBytesToSend = msgFinalBytes.Length;
                Log.WriteDebug("NorroRel.TRAMP.MSRP.SendMSRPRequestREPORT(): Payload length is: '" + numberOfBytesToSend + "' B.");

                // This is sort of Python-style
                int rStart = numberOfBytesToSend;

                mStream.Write(msgFinalBytes, 0, numberOfBytesToSend);
                mStream.Seek(0, SeekOrigin.Begin);

                while (rStart > 0)
                {
                    // A matching 400 seen by the receive loop stops the remaining pieces.
                    if (sendingLoopStoped) return;

                    int bufferSize;
                    if (rStart < c_msrp_send_chunk_size)
                    {
                        bufferSize = rStart;
                    }
                    else
                    {
                        bufferSize = c_msrp_send_chunk_size;
                    }

                    Log.WriteDebug("NorroRel.TRAMP.MSRP.SendMSRPRequestREPORT(): Temporary buffer size is: '" + bufferSize + "' B.");
                    byte[] tempBuffer = new byte[bufferSize];
                    int bytesRead = mStream.Read(tempBuffer, 0, bufferSize);
                    if (bytesRead == 0)
                    {
                        Log.WriteLog("NorroRel.TRAMP.MSRP.SendMSRPRequestREPORT(): Read 0 bytes from the message stream. Aborting.");
                        throw new Exception("No bytes were read from file stream.");
                    }

                    // If the other thread has already aborted, this REPORT is not sent and this
                    // thread aborts too.
                    if (!aborted)
                    {
                        // Actually send the message chunk on the tranport layer
                        if (tcpConn.SendSync(tempBuffer))
                        {
                            Log.WriteLogSuccess("NorroRel.TRAMP.MSRP.SendMSRPRequestREPORT(): The transport layer sent the current message successfully.");
                        }
                        else
                        {
                            Log.WriteLogWarning("NorroRel.TRAMP.MSRP.SendMSRPRequestREPORT(): Aborting.");
                            // The flag is set before Abort, so the receive loop on the other
                            // thread ends at its next check.
                            finalResponseReceived = true;
                            Abort();
                        }
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.SendMSRPRequestREPORT(): Connection to the remote host was aborted because of an error on the receiving thread. Aborting sending (worker) thread.");
                        Abort(); // Here we can only abort the thread since sending failed
                    }


                    rStart -= bytesRead;
                }
            }
            catch (Exception e)
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.SendMSRPRequestREPORT(): An error occured while sending MSRP REPORT request. " + e.ToString());
                // Any exception, including the zero-read case above, ends both loops the same way
                // a failed send does.
                finalResponseReceived = true;
                // We have received a sending exception and need to shut down the sending and receiving threads
                Abort();
            }
        }

        /// <summary>
        /// Scans forward from the current position for the first '$' or '+'. It returns the index
        /// just past that byte, or -1 if the buffer ends first. For example, a flag at index 10015
        /// gives 10016. An empty stream aborts the thread.
        /// </summary>
        private int FindcontinuationFlagBytePosition(MemoryStream currentmStream)
        {
            // Locate the byte position of the continuation flag ('$'-end, '+'-continue)
            int pos = 0;

            if (currentmStream.Length == 0)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.FindcontinuationFlagBytePosition(): Found no data in the receive buffer. Aborting.");
                Abort();
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.FindcontinuationFlagBytePosition(): Current stream position is '" + currentmStream.Position + "'.");
            }

            while(HasMoreData(currentmStream))
                {
                // HasMoreData ensures that ReadByte never returns -1 here, so the conversion
                // always receives a byte value.
                int x = currentmStream.ReadByte();
                char c = Convert.ToChar(x);
                if (c == '$' || c == '+')
                {   
                    pos = (int)currentmStream.Position;
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.FindcontinuationFlagBytePosition(): Found  continuation flag '" + c.ToString() + "' at position '" + pos + "' in the stream.");
                    return pos;
                }
            }
            return -1;
        }


        /// <summary>
        /// Counts consecutive '-' bytes, with pos first acting as the counter and then becoming the
        /// result. On the seventh dash it returns the index of the following byte. It returns -1
        /// when the buffer ends first, and aborts on an empty stream.
        /// </summary>
        private int FindTransactionIDFirstBytePosition(MemoryStream currentmStream)
        {
            // Locate the first byte after the 7 '-' message delimiters
            int pos = 0;

            if (currentmStream.Length == 0)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.FindTransactionIDFirstBytePosition(): Found no data in the receive buffer. Aborting.");
                Abort();
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.FindTransactionIDFirstBytePosition(): Current stream position is '" + currentmStream.Position + "'.");
            }

            while (HasMoreData(currentmStream))
            {

                char nextByte = Convert.ToChar(currentmStream.ReadByte());

                // Using Python style
                switch (pos)
                {
                    // A non-dash byte resets the count without being read again, which is enough
                    // because such a byte cannot start a run of dashes.
                    case 0:
                        if (nextByte == '-') pos++;
                break;

                    case 1:
                        if (nextByte == '-') pos++; 
                        else  pos = 0;
                break;

                    case 2: 
                        if (nextByte == '-') pos++; 
                        else   pos = 0;
                break;

                    case 3: 
                        if (nextByte == '-') pos++; 
                        else    pos = 0;
                break;

                    case 4: 
                        if (nextByte == '-')   pos++;
                        else    pos = 0;
                break;

                    case 5: 
                        if (nextByte == '-') pos++;
                        else pos = 0;
                break;

                    // A run of seven is enough. If more dashes follow, they are treated as part of
                    // the transaction ID.
                    case 6:
                        if (nextByte == '-')
                        {
                            pos = (int)currentmStream.Position;
                            Log.WriteDebug("NorroRel.TRAMP.MSRP.FindTransactionIDFirstBytePosition(): Found 7 '-' message delimiters. The transactionID begins at position '" + pos + "' in the stream.");
                            return pos;
                        }
                        else pos = 0;
                        break;
                }
            }
            return -1;
        }

        // This method received state information from the remote side
        private void MSRPParseREPORTRequest(MemoryStream currentmStream, int payloadPosition, string[] headerFields)
        {
            // Output variables from the ParseHeaderDispatch function
            string rangeStart, rangeEnd, totalSize;
            // Handles a REPORT on the source side. It checks the range and the session, removes
            // the acknowledged range from transactionStates, moves the progress bar, and ends the
            // loop on the range that ends at the total size. Unlike the SEND parser, a parse
            // failure aborts right away and sends no 400.
            int rStart = 0, rEnd = 0, tSize = 0;

            // Flag variables
            bool findByteRange = false;

            // Find the byte range
            foreach (string str in headerFields)
            {
                // Uses the same splitting as the SEND parser. There is no break, so if the header
                // has several Byte-Range lines, the last one wins.
                if (str.StartsWith("Byte-Range"))
                {
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Found 'Byte-Range' header field: '" + str + "'.");
                    findByteRange = true;

                    // Extract the first portion of the byte range
                    rangeStart = str.Split(':')[1].Trim().Split('-')[0].Trim();
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Found 'range start' with value of '" + rangeStart + "'.");

                    // Parse out the 500-699 portion of the byte range
                    rangeEnd = str.Split(':')[1].Trim().Split('-')[1].Trim().Split('/')[0].Trim();
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Found 'range end' with value of '" + rangeEnd + "'.");

                    // Parse out the 5600 portion of the byte range
                    totalSize = str.Split(':')[1].Trim().Split('-')[1].Trim().Split('/')[1].Trim();
                    Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Found 'total size' with value of '" + totalSize + "'.");

                    if (Int32.TryParse(rangeStart, out rStart) == true)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Extracted 'range start'.");
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Unable to extract 'range start'. Aborting.");
                        Abort();
                    }

                    if (Int32.TryParse(rangeEnd, out rEnd) == true)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Extracted 'range end'.");
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Unable to extract 'range end'. Aborting.");
                        Abort();
                    }

                    if (Int32.TryParse(totalSize, out tSize) == true)
                    {
                        Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Extracted 'total size'.");
                    }
                    else
                    {
                        Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Unable to extract 'range start'. Aborting.");
                        Abort();
                    }
                }
            }

            // Uses the same range rules as for SEND, except the overflow check, because no payload
            // is read from a REPORT.
            if (findByteRange == false)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Unable to find 'Byte-Range' header field in input stream. Aborting.");
                
                // This is an unrecoverable error and we will bail
                Abort();
            }
            else if (rStart < 1 || rEnd < rStart - 1 || rEnd > tSize)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): 'Byte-Range' header field values are out of range. Aborting.");
                Abort();
            }
            else
            {
                // The REPORT for the first chunk sets up the bar. For a 10000-byte file, the
                // maximum becomes 10000 and then moves by 7680.
                if (rStart == 1)
                {
                    InitializeProgressBar();
                    SetPBMaximum(tSize);
                }
            }

            // To-Path and From-Path are compared with the session, so a REPORT must be addressed
            // to this side's local URI and come from its remote URI.
            string msrpToUri = getToLine(headerFields);
            string toPath = msrpToUri.Split(' ')[1].Trim();  // N.B

            string msrpFromUri = getFromLine(headerFields);
            string fromPath = msrpFromUri.Split(' ')[1].Trim();  // N.B

            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Received 'ToUri' is: '" + toPath + "'.");
            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Received 'FromUri' is: '" + fromPath + "'.");

            // Create the Uri
            Uri receivedTo = new Uri(toPath);
            Uri receivedFrom = new Uri(fromPath);

            string messageIDLine = getMessageIDLine(headerFields);
            string messageID = messageIDLine.Split(':')[1].Trim();

            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Received 'messageID' is: '" + messageID + "'.");

            // The message ID must equal the one this side generated for its SENDs, so REPORTs from
            // another transfer are dropped.
            if (msrpSession.localUri.Equals(receivedTo) && msrpSession.remoteUri.Equals(receivedFrom) && msrpSession.messageID.Equals(messageID))
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Received request matches the MSRP session on the local host.");
            }
            else
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Received request does not match MSRP session on the local host. Ignoring.");
                RewindMemoryStreamForReportRequest(currentmStream, payloadPosition);
                return;
            }

            // We got our REPORT at this point..
            // We can look up the entry in the dictionary and delete it
            if (msrpSession.transactionStates.ContainsKey(rStart + "-" + rEnd))
            {
                // The key uses the same "start-end" form that CreateMSRPSendRequestHeader stored,
                // for example "7681-10000".
                Log.WriteLog("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Removing " + rStart + "-" + rEnd + "<->" + msrpSession.transactionStates[rStart + "-" + rEnd] + " from local state.");
                msrpSession.transactionStates.Remove(rStart + "-" + rEnd);
            }
            else
            {
                // A REPORT for an unknown or already acknowledged range is only logged, and the
                // processing below continues.
                Log.WriteLog("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Unable to find '" + rStart + "-" + rEnd + "' state");
            }
            // If there is no more data on the - chunks then we need to break the loop 

            if (rEnd == tSize)
            {
                // The last range sets the bar to its maximum instead of stepping it.
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Entire message has been received. Exiting receive loop.");
                finalResponseReceived = true;
                SetProgressBarValue(tSize);
            }
            else
            {
                // Inclusive length of the range. For 1-7680 the step is 7680 − 1 + 1 = 7680.
                int step = rEnd - rStart + 1;
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParseREPORTRequest(): Incrementing progressBar with the '" + step + "' units.");
                StepProgressBarValue(step);
            }

            // Runs on every path that reaches this point, so the buffer never keeps a REPORT that
            // has already been handled.
            RewindMemoryStreamForReportRequest(currentmStream, payloadPosition);
        }

        /// <summary>
        /// Drops every byte before payloadPosition. For a REPORT or a 400, that position already
        /// lies past the whole message. For example, with a 300-byte buffer and payloadPosition
        /// 180, the 120 bytes after the message move to the front and the length becomes 120.
        /// </summary>
        private void RewindMemoryStreamForReportRequest(MemoryStream currentmStream, int payloadPosition)
        {
            // Nothing follows the message, so the buffer is simply emptied.
            if (currentmStream.Length == payloadPosition)
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.RewindMemoryStreamForReportRequest(): The current MSRP REPORT request is the last one in the stream. Resetting the entire stream to '0'.");

                currentmStream.SetLength(0);
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.RewindMemoryStreamForReportRequest(): There is more data in the current stream containing MSRP REPORTS. Resetting to the next MSRP REPORT in the stream.");

                // Figure out where the new start and length of the stream need to be
                int lenOfData = (int)(currentmStream.Length - payloadPosition);
                // Create an array in which we are going to copy data out of the mem stream
                byte[] buffer = new byte[lenOfData];
                // Read out the data, which is the start of the new message
                currentmStream.Seek(payloadPosition, SeekOrigin.Begin);
                // The tail is copied out before SetLength shrinks the stream; doing it afterwards
                // would cut off the very bytes that must be kept. After the write, the position
                // sits at the new end, ready for appending.
                currentmStream.Read(buffer, 0, lenOfData);
                // Reset the length
                currentmStream.SetLength(lenOfData);
                // Start writing data from the start of the mem stream
                currentmStream.Seek(0, SeekOrigin.Begin);
                currentmStream.Write(buffer, 0, lenOfData);
            }
        }

        #region set Progress Bar value
        /// <summary>
        /// Each delegate matches the signature of the method that re-invokes itself through it on
        /// the control's thread.
        /// </summary>
        private delegate void MaxPBValue(int value);
        private delegate void SetPBValue(int value);
        private delegate void StepPBValue(int value);

        /// <summary>
        /// Called on the REPORT for the first chunk with the file's total size.
        /// </summary>
        private void SetPBMaximum(int max)
        {
            if (progressBar1.InvokeRequired)
            {
                var d = new MaxPBValue(SetPBMaximum);
                progressBar1.Invoke(d, new object[] { max });
            }
            else
            {
                progressBar1.Maximum = max;
            }
        }

        /// <summary>
        /// Used only for the final REPORT, to put the bar at its full value.
        /// </summary>
        private void SetProgressBarValue(int value)
        {
            if (progressBar1.InvokeRequired)
            {
                var d = new SetPBValue(SetProgressBarValue);
                progressBar1.Invoke(d, new object[] { value });
            }
            else
            {
                progressBar1.Value = value;
            }
        }

        /// <summary>
        /// Sets the step size to the range length and applies it once, so each REPORT moves the bar
        /// by the bytes it acknowledges.
        /// </summary>
        private void StepProgressBarValue(int value)
        {
            if (progressBar1.InvokeRequired)
            {
                var d = new StepPBValue(StepProgressBarValue);
                progressBar1.Invoke(d, new object[] { value });
            }
            else
            {
                progressBar1.Step = value;
                progressBar1.PerformStep();
            }
        }
        #endregion

        
        /// <summary>
        /// Keeps the bytes from the current position to the end as the start of the next message.
        /// After a SEND, the position sits just past the continuation flag. If the position is
        /// already at the end, as for a rejected request, the buffer is emptied. For example, if
        /// the position is 7900 and the length is 8000, 100 bytes are kept.
        /// </summary>
        private void RewindMemoryStream(MemoryStream currentmStream)
        {
            // No unread bytes remain, so the length is set to zero instead of copying.
            if (currentmStream.Length == currentmStream.Position)
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.RewindMemoryStream(): The current MSRP message is the last one in the stream. Resetting.");

                currentmStream.SetLength(0);
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.RewindMemoryStream(): There is more data in the current stream. Resetting.");

                // Figure out where the new start and length of the stream need to be
                int lenOfData = (int)(currentmStream.Length - currentmStream.Position);

                // Create an array in which we are going to copy data out of the mem stream
                byte[] buffer = new byte[lenOfData];

                // Read out the data
                currentmStream.Read(buffer, 0, lenOfData);

                // Reset the length
                currentmStream.SetLength(lenOfData);

                // Start writing data from the start of the mem stream
                currentmStream.Seek(0, SeekOrigin.Begin);
                currentmStream.Write(buffer, 0, lenOfData);
            }
        }

        /// <summary>
        /// Reacts to a 400 only when its transaction ID belongs to one of this side's outstanding
        /// SENDs and its paths match the session. It then ends the receive loop and stops further
        /// sending.
        /// </summary>
        private void MSRPParse400Response(string[] headerFields)
        {
            Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParse400Response(): Received 400 error response. Aborting both sending and receiving loops.");

            string responseLine = headerFields[0];
            string trID = responseLine.Split(' ')[1].Trim();  // N.B
            // Splitting into at most four parts keeps a reason that contains spaces in one piece.
            // For "MSRP X 400 Request was unintelligible", the reason is "Request was
            // unintelligible".
            string reason = responseLine.Split(new[] { ' ' }, 4)[3].Trim();
            Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParse400Response(): " + reason);

            // transactionStates maps ranges to the transaction IDs of this side's SENDs, so a 400
            // for an unknown transaction ID is ignored.
            if (msrpSession.transactionStates.ContainsValue(trID))
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParse400Response(): Found matching transactionID on the local host '" + trID + "'.");
            }
            else
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParse400Response(): Unable to find matching transaction '" + trID + "' on the local host. Ignoring.");
                return;
            }

            string msrpToUri = getToLine(headerFields);
            string toPath = msrpToUri.Split(' ')[1].Trim();  // N.B

            string msrpFromUri = getFromLine(headerFields);
            string fromPath = msrpFromUri.Split(' ')[1].Trim();  // N.B

            Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParse400Response(): Received 'ToUri' is: '" + toPath + "'.");
            Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParse400Response(): Received 'FromUri' is: '" + fromPath + "'.");

            // Create the Uri
            Uri receivedTo = new Uri(toPath);
            Uri receivedFrom = new Uri(fromPath);

            // Unlike for SEND and REPORT, the message ID is not compared, because the 400 reply
            // built here carries none.
            if (msrpSession.localUri.Equals(receivedTo) && msrpSession.remoteUri.Equals(receivedFrom))
            {
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPParse400Response(): Received request matches the MSRP session on the local host.");
            }
            else
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPParse400Response(): Received request does not match MSRP session on the local host. Ignoring.");
                return;
            }

            // The first flag ends the receive loop. The second stops SendMSRPRequestSEND and
            // SendMSRPRequestREPORT at their next piece.
            finalResponseReceived = true;
            sendingLoopStoped = true;
        }

        /// <summary>
        /// Scans the buffer from its start for the first CR LF CR LF. It returns the index of the
        /// byte after it, which is where a payload would begin, or -1 if the sequence is not there
        /// yet. The caller's position is restored in both cases. For example, with the separator at
        /// bytes 96 to 99 the result is 100.
        /// </summary>
        private int MSRPPreParser(MemoryStream currentmStream)
        {
            // Locate the double new line which separates the header from the payload
            int pos = 0;
            // Saved so that searching does not move the append position that the receive code
            // relies on.
            int savedPosition = 0;

            if (currentmStream.Length == 0)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.MSRPPreParser(): Found no data in the receive buffer. Aborting.");
                Abort();
            }
            else
            {
                savedPosition = (int)currentmStream.Position;
                Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPPreParser(): Current stream position is '" + savedPosition + "'.");
            }

            // Every call searches from byte 0, so a header split across several receives is found
            // once its last byte arrives.
            currentmStream.Seek(0, SeekOrigin.Begin);
            while (HasMoreData(currentmStream))
            {
                char nextByte = Convert.ToChar(currentmStream.ReadByte());

                switch (pos)
                {
                    // Waits for a carriage return. Other bytes leave the state unchanged.
                    case 0:
                        if (nextByte == '\r') pos++;
                        break;

                    // A wrong byte resets the state and steps back one byte, so that byte is
                    // examined again as a possible start. In "\r\r\n\r\n", the second '\r' fails
                    // in state 1 but then starts a new match in state 0.
                    case 1:
                        if (nextByte == '\n') pos++;
                        else ResetData(currentmStream, ref pos);
                        break;

                    case 2:
                        if (nextByte == '\r') pos++;
                        else ResetData(currentmStream, ref pos);
                        break;

                    case 3:
                        if (nextByte == '\n')
                        {
                            // The index just after the final line feed is the result, and the
                            // original position is put back before returning.
                            pos = (int)currentmStream.Position;
                            currentmStream.Position = savedPosition;
                            Log.WriteDebug("NorroRel.TRAMP.MSRP.MSRPPreParser(): Found double 'new line' in the input stream. The payload begins at position '" + pos + "' in the stream.");
                            return pos;
                        }
                        else ResetData(currentmStream, ref pos);
                        break;
                }
            }

            // No separator was found, so the position is restored and the caller has to receive
            // more data.
            currentmStream.Position = savedPosition;
            return -1;
        }

        #region Common - helper functions

        /// <summary>
        /// True while at least one unread byte remains after the stream's position.
        /// </summary>
        private bool HasMoreData(MemoryStream mStream)
        {
            return ((mStream.Length - mStream.Position) > 0);       
        }

        /// <summary>
        /// Resets the match state and moves back one byte, unless the stream is at its start, so
        /// MSRPPreParser reads the mismatched byte again in state 0.
        /// </summary>
        private void ResetData(MemoryStream mStream, ref int postition)
        {
            postition = 0;

            int memoryStreamPointer = (int)mStream.Position;
            if (memoryStreamPointer != 0)
            {
                mStream.Position = memoryStreamPointer - 1;
            }
        }
        #endregion

        /// <summary>
        /// Builds the text of one SEND header for the given inclusive range. It generates a fresh
        /// 8-letter transaction ID, records the range-to-ID pair in the session, and returns
        /// through lastLine the end-line with '$' for the last chunk or '+' otherwise.
        /// </summary>
        private string CreateMSRPSendRequestHeader(int startRange, int endRange, int messageSize, out string lastLine, string messageID)
        {
            StringBuilder strb = new StringBuilder();

            var transactionID = GetRandomString(8);
            string strSuccessReport = "no";

            string strMessageRange = startRange.ToString() + "-" + endRange.ToString();
            Log.WriteLog("NorroRel.TRAMP.MSRP.CreateMSRPSendRequestHeader(): Adding key-value pair: '" + strMessageRange + " <-> " + transactionID + "'.");
            // If the range is already recorded, the first transaction ID stays in place and the
            // new one is not stored.
            if (msrpSession.transactionStates.ContainsKey(strMessageRange) != true)
            {
                msrpSession.transactionStates.Add(startRange.ToString() + "-" + endRange.ToString(), transactionID);
                Log.WriteLog("NorroRel.TRAMP.MSRP.CreateMSRPSendRequestHeader(): Added.");
            }
            else
            {
                Log.WriteLog("NorroRel.TRAMP.MSRP.CreateMSRPSendRequestHeader(): Key '" + strMessageRange + "' already exists.");
            }
            
            // last frame of MSRP Send Request is enclosed with an "$" sign
            if (endRange == messageSize)
            {
                // The final chunk is the one whose range ends at the total size. The destination
                // uses that same test to stop its loop.
                lastLine = "-------" + transactionID + "$";
            }
            else
            {
                // if last frame ends with a "+" sign, more MSRP Send Request messages possible (division)
                lastLine = "-------" + transactionID + "+";
            }

            //Dependent on the experiment setting we are in we will adhere to different success-report setting
            if (precopy) strSuccessReport = "yes";
            
            // The request line is "MSRP", then the transaction ID, then the method. The
            // destination reads the ID back as the second space-separated word.
            strb.Append("MSRP " + transactionID + " SEND");
            strb.Append("\r\n");
            strb.Append("To-Path: " + remoteMSRPUri.ToString());
            strb.Append("\r\n");
            strb.Append("From-Path: " + localMSRPUri.ToString());
            strb.Append("\r\n");
            strb.Append("Message-ID: " + messageID);
            strb.Append("\r\n");
            strb.Append("Byte-Range: " + startRange + "-" + endRange + "/" + messageSize);
            strb.Append("\r\n");
            // The value follows precopy, so the destination sends REPORTs only in the mode where
            // the source waits for them.
            strb.Append("Success-Report: " + strSuccessReport);
            strb.Append("\r\n");
            strb.Append("Failure-Report: partial");
            strb.Append("\r\n");
            strb.Append("Content-Type: application/octet-stream");
            strb.Append("\r\n");
            // The empty line ends the header. The destination's pre-parser finds it, and the
            // payload starts right after it.
            strb.Append("\r\n");

            return strb.ToString();
        }

        /// <summary>
        /// Connects to the host and port of remoteMSRPUri. The host must be a literal IP address,
        /// because it is parsed with IPAddress.Parse and not looked up by name. Either failure
        /// aborts the thread.
        /// </summary>
        private void ConnectMSRPSync()
        {
            // Parse the IP address
            IPAddress connectToIPAddress = null;

            Log.WriteLog("NorroRel.TRAMP.MSRP.ConnectMSRPSync(): Establishing connection to the remote host.");

            try
            {
                // DnsSafeHost gives the bare host text of the URI. A name instead of an address
                // makes Parse throw.
                connectToIPAddress = IPAddress.Parse(remoteMSRPUri.DnsSafeHost);
            }
            catch (Exception e)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.ConnectMSRPSync(): An error occured while parsing remote IPAddress. Aborting.");
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.ConnectMSRPSync():" + e.ToString());
                Abort();
            }

            // Create an endpoint and connect the socket
            if (tcpConn.ConnectSync(connectToIPAddress, remoteMSRPUri.Port))
            {
                Log.WriteLog("NorroRel.TRAMP.MSRP.ConnectMSRPSync(): TCP connection with the remote host established.");
            }
            else
            {
                Log.WriteLog("NorroRel.TRAMP.MSRP.ConnectMSRPSync(): An error occured while trying to establish TCP connection with remote host. Aborting.");
                Abort();
            }
        }

        /// <summary>
        /// Destination side. It listens on the address in localMSRPUri and on the default port,
        /// until the transport reports a connection or a failure.
        /// </summary>
        public void BindAndListenMSRPSync()
        {
            // Parse the IP address
            IPAddress connectToIPAddress = null;

            Log.WriteLog("NorroRel.TRAMP.MSRP.BindAndListenMSRPSync(): Listening for the connection from the remote host.");

            try
            {
                connectToIPAddress = IPAddress.Parse(localMSRPUri.DnsSafeHost);
            }
            catch (Exception e)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.BindAndListenMSRPSync(): An error occured while parsing remote IPAddress. Aborting.");
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.BindAndListenMSRPSync():" + e.ToString());
                Abort();
            }

            int result;
            // The port comes from the constant, not from localMSRPUri. Both are the same value
            // only because CalculateLocalMSRPUri writes the same constant into the URI.
            if (Int32.TryParse(c_default_msrp_port, out result))
            {
                Log.WriteLog("NorroRel.TRAMP.MSRP.BindAndListenMSRPSync(): Successfully parsed local port '" + result + "'.");
            }
            else
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.BindAndListenMSRPSync(): An error occured on transport protocol.");
                Abort();
            }

            Log.WriteDebug("NorroRel.TRAMP.MSRP.BindAndListenMSRPSync(): Entering listening operation on the transport layer.");
            // The transport call returns the outcome of listening. A false result aborts this
            // thread.
            if (tcpConn.BindAndListenSync(connectToIPAddress, result))
            {
                Log.WriteLog("NorroRel.TRAMP.MSRP.BindAndListenMSRPSync(): TCP connection with the remote host established.");
            }
            else
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.BindAndListenMSRPSync(): An error occured on transport protocol.");
                Abort();
            }
        }

        /// <summary>
        /// Must be called before either transfer method, because both build the session, the
        /// headers and the connection from this URI.
        /// </summary>
        public void UpdateRemoteMSRPUri(string remoteUri)
        {
            remoteMSRPUri = new Uri(remoteUri);
        }

        /// <summary>
        /// Each call seeds a new Random from a GUID hash, so IDs made in quick succession do not
        /// repeat each other's sequence.
        /// </summary>
        private string GetRandomString(int size) // "Gets" method returns a transactionID
        {
            var rnd = new Random(Guid.NewGuid().GetHashCode());
            var sb = new StringBuilder();

            for (var i = 0; i < size; i++)
            {
                // NextDouble lies in [0, 1), so the value falls between 65 and 90 inclusive, which
                // is the range of uppercase 'A' to 'Z'.
                var c = (char)Convert.ToInt32(Math.Floor(26 * rnd.NextDouble() + 65));
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces a string of the requested length made only of the digits 0 to 9, with the same
        /// per-call seeding as GetRandomString.
        /// </summary>
        public string GetRandomNumberString(int size)
        {
            var chars = "0123456789";
            Random RNG = new Random(Guid.NewGuid().GetHashCode());

            var sb = new StringBuilder();

            for (var i = 0; i < size; i++)
            {
                var c = chars[RNG.Next(0, chars.Length)];
                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Finds header lines by prefix. If several lines match, the last one is returned. If none
        /// match, the thread is aborted, and the empty string after that is not reached in the
        /// normal flow.
        /// </summary>
        private string getLine(string[] headerFields, string Line)
        {
            string retLine = "";
            bool foundLine = false;
            foreach (string str in headerFields)
            {
                if (str.StartsWith(Line))
                {
                    Log.WriteLog("NorroRel.TRAMP.MSRP.getLine(): Found header field '" + str + "' in message header.");
                    foundLine = true;
                    retLine = str;
                }
            }

            if (!foundLine)
            {
                Log.WriteLogWarning("NorroRel.TRAMP.MSRP.getLine(): Unable to find '" + Line + "' header field. Aborting.");
                Abort();

                return "";
            }
            else
            {
                return retLine;

            }
        }

        /// <summary>
        /// Supplies the line whose second word is the To-Path URI compared with the session's local
        /// URI.
        /// </summary>
        private string getToLine(string[] headerFields)
        {
            return getLine(headerFields, "To-Path");
        }

        /// <summary>
        /// Supplies the line whose second word is the From-Path URI compared with the session's
        /// remote URI.
        /// </summary>
        private string getFromLine(string[] headerFields)
        {
            return getLine(headerFields, "From-Path");

        }

        /// <summary>
        /// Supplies the Message-ID line; callers take the text after its first colon.
        /// </summary>
        private string getMessageIDLine(string[] headerFields)
        {
            return getLine(headerFields, "Message-ID");

        }

        /// <summary>
        /// Only MSRPParseSENDRequest calls this, and a missing line aborts that parse.
        /// </summary>
        private string getSuccessReportLine(string[] headerFields)
        {
            return getLine(headerFields, "Success-Report");
        }

        /// <summary>
        /// Read by the SEND parser for logging only; its value does not change what is sent back.
        /// </summary>
        private string getFailureReportLine(string[] headerFields)
        {
            return getLine(headerFields, "Failure-Report");
        }
    }
}
