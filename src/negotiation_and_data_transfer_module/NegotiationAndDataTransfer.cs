using System;

using System.Net;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using NorroRel.TRAMP.Logger;
using NorroRel.TRAMP.Negotiation;
using NorroRel.TRAMP.DataTransfer;


namespace NorroRel.TRAMP.negotiation_and_data_transfer_module
{
    /// <summary>
    /// The top layer. It first negotiates which side sends, then transfers data over the connection
    /// and peer address that the negotiation produced.
    /// </summary>
    public class NegotiationAndDataTransfer
    {
        //oberste Schicht:
        //1: Negotiation-Handler
        //2: Parallel Data Trasnfer

        //fields
        LoggerClass Log;

        //connection information:
        IPAddress ipAddress;
        int port;
        //local ip address
        string selectedLocalIPAddress;

        //stopwatch to measure timing
        System.Diagnostics.Stopwatch negotiationSw = new System.Diagnostics.Stopwatch();
        //negotiation time span
        System.TimeSpan negotiationTimeSpan;

        //source or destination
        Boolean source;

        //handles to negotiation and data transfer instances
        NegotiationClass nc;
        /// <summary>
        /// Created up front, but it only gets the connection when TransferData is called after
        /// negotiation.
        /// </summary>
        DataTransferClass dt;

        //**********************************************
        //A constructor to set up the negotiation and data tranfer process
        //**********************************************
        public NegotiationAndDataTransfer(LoggerClass Log, IPAddress ipAddress, int port, ActionType aType, string selectedLocalIPAddress, object gui)
        {
           
            //set fields:
            this.Log = Log;
            this.ipAddress = ipAddress;
            this.port = port;

            //selected local ip ip address
            this.selectedLocalIPAddress = selectedLocalIPAddress;

            //create instances:
            nc = new NegotiationClass(Log, selectedLocalIPAddress, aType, ipAddress, port);
            dt = new DataTransferClass(Log, selectedLocalIPAddress, gui);
        }
    
        //***********************************
        //A method to run the application and therefore the negotiation and data transfer process
        //***********************************
        public void Run()
        {
            //entry to negotiation layer
            Log.WriteLog("NorroRel.TRAMP.Run(): Starting negotiation by entering the 'Negotiation' layer.");

            //negotiate role
            negotiationSw.Start();
            // The returned flag decides whether this side runs the transfer as source or
            // destination.
            source = nc.Negotiate();
            negotiationSw.Stop();

            //write time for negotiation
            if (!Log.WriteToLog)
            {
                // The duration is written only when logging is off. The flag is switched on for
                // these two lines and then restored, so when logging is already on, no duration is
                // written.
                Log.WriteToLog = true;
                Log.WriteLog("NorroRel.TRAMP.Run(): Writing the negotiation duration to the log file.");
                negotiationTimeSpan = negotiationSw.Elapsed; 
                Log.WriteLog("NorroRel.TRAMP.Run(): The negotiation protocol took '" + negotiationTimeSpan.TotalMilliseconds + "' ms.");
                Log.WriteToLog = false;
            }

            //start transfer
            dt.TransferData(source, nc.tcpConn, nc.ipAddress);
        }

        /// <summary>
        /// Only the negotiation layer is released. It owns the TCP connection that the transfer
        /// also uses.
        /// </summary>
        public void ReleaseResources()
        {
            nc.ReleaseResources();
        }

        private void Abort()
        {
            //release all resources:
            ReleaseResources();

            //stop current thread
            System.Threading.Thread.CurrentThread.Abort();
        }

    }
}
