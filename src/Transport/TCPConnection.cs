using System;
using System.Collections.Generic;
using System.Net.Sockets;
using NorroRel.TRAMP.Logger;
using System.Net;
using System.IO;
using System.Threading;

namespace NorroRel.TRAMP.Transport {
#region TCP Connection class
    /// <summary>
    /// Each instance holds at most one active peer connection in currentSocket, whether it came
    /// from connecting out or from accepting a peer.
    /// </summary>
    class TCPConnection {
    #region Class constants
        const int c_number_of_connections_to_accept = 100;
        const int c_send_batch = 8192;
        const int c_receive_buffer_size = 8192;
        const int c_select_read_timeout_micro_seconds = 1000;
        const int c_maximum_bytes_to_read_in_a_batch = 8192;
    #endregion

    #region Instance variables
        public LoggerClass Log;
        public Socket listeningSocket;
        public Socket currentSocket;
        /// <summary>
        /// Set once the listening socket listens, so that a peer may connect.
        /// </summary>
        public ManualResetEvent listening = new ManualResetEvent(false);
    #endregion

    #region Class constructors and private functions
        public TCPConnection(LoggerClass oLog)
        {
            Log = oLog;
        }
    #endregion
    #region Resource management
        /// <summary>
        /// Neither field is set to null afterwards, so a second call acts on sockets that were
        /// already disposed and lands in the warning branch.
        /// </summary>
        public void ReleaseResources()
        {
            Log.WriteDebug("NorroRel.TRAMP.Transport.ReleaseResources(): Releasing resources on transport layer.");
            // Both sockets share one try block, so a failure while releasing the listening socket
            // leaves the current socket open.
            try {
                if (this.listeningSocket != null) {
                    Log.WriteDebug("NorroRel.TRAMP.Transport.ReleaseResources(): Shutting down and closing listening socket.");
                    // An unbound listening socket is neither closed nor disposed here; a connected
                    // one is shut down and closed before it is disposed.
                    if (this.listeningSocket.IsBound) {
                        Log.WriteLog("NorroRel.TRAMP.Transport.ReleaseResources(): Socket is bound.");
                        if (this.listeningSocket.Connected) {
                            Log.WriteLog("NorroRel.TRAMP.Transport.ReleaseResources(): Socket is connected. Shutting down and closing.");
                            this.listeningSocket.Shutdown(SocketShutdown.Both);
                            this.listeningSocket.Close();
                        }
                        Log.WriteLog("NorroRel.TRAMP.Transport.ReleaseResources(): Disposing listening socket.");
                        this.listeningSocket.Dispose();
                    }
                }
                if (this.currentSocket != null) {
                    Log.WriteLog("NorroRel.TRAMP.Transport.ReleaseResources(): Shutting down and closing current socket.");
                    // Shutdown throws on a socket that was never connected; the catch below turns
                    // that into a warning and skips the rest of the cleanup.
                    this.currentSocket.Shutdown(SocketShutdown.Both);
                    this.currentSocket.Close();
                    Log.WriteLog("NorroRel.TRAMP.Transport.ReleaseResources(): Disposing current socket.");
                    this.currentSocket.Dispose();
                }
            }
            catch (Exception e) {
                Log.WriteLogWarning("NorroRel.TRAMP.Transport.ReleaseResources(): An error occured while shutting down and closing sockets. " + e.ToString());
            }
        }
    #endregion
    #region Connections - synchronous

        /// <summary>
        /// This function enstablishes a synchronous connection to a remote host.
        /// </summary>
        /// <param name="ipAddress">IP address of the remote host to be connected to.</param>
        /// <param name="remotePort">Port on the remote host to connect to.</param>
        /// <returns>Success.</returns>
        public bool ConnectSync(IPAddress ipAddress, int remotePort)
        {
            try {
                IPEndPoint remoteEp = new IPEndPoint(ipAddress, remotePort);
                // make a TCP/IP socket
                this.currentSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // enable sending right away
                this.currentSocket.NoDelay = true;
                // debug log
                Log.WriteLog("NorroRel.TRAMP.Transport.ConnectSync(): Connecting to remote IPEndpoint '" + ipAddress + ":" + remotePort + "'.");
                // establish connection with the remote host				
                currentSocket.Connect(remoteEp);
                // log on informational level
                Log.WriteLogInformational("NorroRel.TRAMP.Transport.ConnectSync(): Established connection to remote host '" + currentSocket.RemoteEndPoint.ToString() + "'.");
			}
            catch (Exception e) {
                Log.WriteLogWarning("NorroRel.TRAMP.Transport.ConnectSync(): An error occured while connecting to remote host " + e.ToString());
				// Any failure, including an unreachable host or a refused connection, becomes a
				// false return; the exception is logged but never passed on to the caller.
				return false;
			}
            return true;
		}

        /// <summary>
        /// This function provides for synchronous data sending from a managed array of bytes.
        /// </summary>
        /// <param name="message">The array of bytes to be sent.</param>
        /// <returns>Success.</returns>
        public bool SendSync(byte[] message) {
            // activate the memory stream (having these two separate might speed up the whole process while still maintaining a nice overview)
            Log.WriteDebug("NorroRel.TRAMP.Transport.SendSync(): Sending total of '" + message.Length + "' B in current batch.");
            // The message is copied into a memory stream and then read back in chunks; an empty
            // message skips the loop and returns true without sending anything.
            using (MemoryStream snd_stream = new MemoryStream()) {
                snd_stream.Write(message, 0, message.Length);
                snd_stream.Seek(0, SeekOrigin.Begin);
                int send_buffer_length = (int)snd_stream.Length;
                int chunk_length;
                while (send_buffer_length > 0) {
                    // The last chunk takes whatever is left, so every chunk is at most 8192 B and
                    // only the final one can be shorter.
                    if (send_buffer_length < c_send_batch)
                        { chunk_length = send_buffer_length; }
                    else
                        { chunk_length = c_send_batch; }
                    Log.WriteDebug("NorroRel.TRAMP.Transport.SendSync(): Send buffer size is sat to '" + chunk_length + "' B.");
                    byte[] sendBuffer = new byte[chunk_length];
                    int new_buffer_size = snd_stream.Read(sendBuffer, 0, chunk_length);
                    Log.WriteDebug("NorroRel.TRAMP.Transport.SendSync(): Read '" + new_buffer_size + "' B from the current message.");
                    // A zero-byte read would keep the remaining count from ever reaching zero, so
                    // it aborts the send instead of looping forever.
                    if (new_buffer_size == 0) {
                        Log.WriteLogWarning("NorroRel.TRAMP.Transport.SendSync(): Read 0 bytes from the message stream. Aborting.");
                        return false;
                    }
                    try {
                        int sentBytes = currentSocket.Send(sendBuffer, 0, new_buffer_size, SocketFlags.None);
                        Log.WriteLogInformational("NorroRel.TRAMP.Transport.SendSync(): Sent '" + (sentBytes) + "' B to the remote host '" + currentSocket.RemoteEndPoint.ToString() + "'.");
                        if (sentBytes == 0) { throw new Exception("NorroRel.TRAMP.Transport.SendAsync(): 0 bytes sent to the socket. Something must be wrong."); }
                        // The comparison is made against the requested chunk length rather than
                        // the bytes read from the stream; any partial send counts as failure and
                        // no remaining bytes are retried.
                        if (sentBytes != chunk_length) { throw new Exception("NorroRel.TRAMP.Transport.SendAsync(): Socket did not accept all the bytes from the send buffer. Since we don't  handle this situation it is a fail condition. Increase the socket buffer size or decrease the sending chunk size."); }
                        // The remaining count goes down by the bytes read rather than the bytes
                        // sent; both are equal here only because a short send has already failed
                        // above. With a 20000 B message the chunks are 8192, 8192 and 3616 B.
                        send_buffer_length = send_buffer_length - new_buffer_size;
                    }
                    catch (Exception e) {
                        Log.WriteLogWarning("NorroRel.TRAMP.Transport.SendSync(): An error occured while sending data to the socket. " + e.ToString());
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This function waits for a single connection attempt and remains bound to it until the connection is released.
        /// </summary>
        /// <param name="ipAddress">Local IP address of the device on which to wait for the connection attempt.</param>
        /// <param name="localPort">Local port of the device on which to wait for the connection attempt.</param>
        /// <returns>Success.</returns>
        public bool BindAndListenSync(IPAddress ipAddress, int localPort) {
            try {
                IPEndPoint localEp = new IPEndPoint(ipAddress, localPort);
                this.listeningSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                Log.WriteLog("NorroRel.TRAMP.Transport.BindAndListenSync(): Binding to local IPEndpoint '" + ipAddress + ":" + localPort + "'.");
                listeningSocket.Bind(localEp);
                // The backlog only limits pending connections; this method accepts only the first
                // of them.
                listeningSocket.Listen(c_number_of_connections_to_accept);
                listening.Set();
                listeningSocket.NoDelay = true;
                Log.WriteLog("NorroRel.TRAMP.Transport.BindAndListenSync(): Listening for TCP connections on local IPEndpoint '" + ipAddress + ":" + localPort + "'.");
                // This blocks until one peer connects; that accepted socket becomes the current
                // socket and the listening socket stays open until the resources are released.
                this.currentSocket = listeningSocket.Accept();
                Log.WriteLogInformational("NorroRel.TRAMP.Transport.BindAndListenSync(): Received a connection request from a remote host '" + currentSocket.RemoteEndPoint.ToString() + "'.");
            }
            catch (Exception e) {
                Log.WriteLogWarning("NorroRel.TRAMP.Transport.BindAndListenSync(): An error occured while waiting for connection from remote host. " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// This function receives until the socket is drained or the "rcvStream" holds at least 8192 B of data.
        /// </summary>
        /// <param name="rcvStream">The stream the received data is written to.</param>
        /// <returns>Success.</returns>
        public bool ReceiveSync(MemoryStream rcvStream) {
            byte[] receiveBuffer = new byte[c_receive_buffer_size];
            List<Socket> sockets2read = new List<Socket>();
            int select_iterator_counter = 0;
            // There is no overall timeout; with a silent peer the loop keeps polling indefinitely,
            // and it returns false only when an exception is thrown.
            while (true) {
                try {
                    // check if this socket is in the list of checking objects, otherwise it will kill the server as soon as there is a single client accessing it
                    if (!sockets2read.Contains(this.currentSocket)) { sockets2read.Add(this.currentSocket); }
                    // zero length means indefinite wait, so we specify a timeout in order to cancell the select operation, we wait 1 ms
                    Socket.Select(sockets2read, null, null, c_select_read_timeout_micro_seconds);
                    // check for activity on the current single socket
                    if (sockets2read.Count > 0) {
                        // Each pass reads at most 8192 B into the same buffer, so only the first
                        // 'received' bytes of it hold data from this call and only those are
                        // appended to the stream.
                        int received = sockets2read[0].Receive(receiveBuffer, 0, c_maximum_bytes_to_read_in_a_batch, SocketFlags.None);
                        rcvStream.Write(receiveBuffer, 0, received);
                        Log.WriteLog("NorroRel.TRAMP.Transport.ReceiveSync(): Received '" + received + "' B from remote host '" + sockets2read[0].RemoteEndPoint.ToString() + "'.");
                        // if socket is drained or read treshhold crossed, yield and proceed with processing received data
                        if (sockets2read[0].Available == 0 || rcvStream.Length >= c_maximum_bytes_to_read_in_a_batch)
                        {
                            Log.WriteLog("NorroRel.TRAMP.Transport.ReceiveSync(): Yielding from a current read round (Available = '" + sockets2read[0].Available + "', Length = '" + rcvStream.Length + "').");
                            break;
                        }
                    }
                    else {
                        // Waiting is logged only on every 10000th empty poll, so with a 1 ms
                        // select timeout a message appears at most about once every ten seconds
                        // while the peer stays silent.
                        if (select_iterator_counter % 10000 == 0)
                        {
                            Log.WriteLog("NorroRel.TRAMP.Transport.ReceiveSync(): Waiting for data to receive from remote host.");
                        }
                        select_iterator_counter++;
                    }
                }
                catch (Exception e) {
                    Log.WriteLogWarning("NorroRel.TRAMP.Transport.ReceiveSync(): An error occured while receiving data from remote host. '" + e.ToString() + "'.");
                    return false;
                }
            }
            return true;
        }
    #endregion
    }
#endregion
}
