using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using NorroRel.TRAMP.Logger;

namespace NorroRel.TRAMP.negotiation_and_data_transfer_module
{
    /// <summary>
    /// The main window. It collects the connection information, creates the logger and runs one
    /// negotiation and data transfer on a thread of its own.
    /// </summary>
    public partial class Form1 : Form
    {
        private const string c_log_file_folder = @"c:\temp";

        public Form1()
        {
            InitializeComponent();

            //fill the drop-down with this machine's IPv4 addresses, loopback included
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        comboBoxLocalAddress.Items.Add(address.Address.ToString());
                }
            }
            if (comboBoxLocalAddress.Items.Count > 0)
                comboBoxLocalAddress.SelectedIndex = 0;
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            ActionType aType = radioButtonListen.Checked ? ActionType.BIND : ActionType.CONNECT;
            string selectedLocalIPAddress = (string)comboBoxLocalAddress.SelectedItem;

            //the listener binds to the selected local address, the requester connects to the typed one
            IPAddress ipAddress;
            if (!IPAddress.TryParse(aType == ActionType.BIND ? selectedLocalIPAddress : textBoxRemoteAddress.Text, out ipAddress))
            {
                MessageBox.Show("Please enter a valid IP address.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int port = (int)numericUpDownPort.Value;

            //one log file an action, so that two windows on one machine keep two logs
            LoggerClass Log = new LoggerClass("NegotiationAndDataTransfer_" + aType + ".log", c_log_file_folder, richTextBoxLog);
            Log.WriteToLog = checkBoxWriteToLog.Checked;
            Log.WriteToDebug = checkBoxWriteToDebug.Checked;
            Log.OpenLogFile();

            //every failure aborts the calling thread, the constructor's included, so both run on this one
            Thread thread = new Thread(() =>
            {
                NegotiationAndDataTransfer negotiationAndDataTransfer = new NegotiationAndDataTransfer(Log, ipAddress, port, aType, selectedLocalIPAddress, progressBar1);
                negotiationAndDataTransfer.Run();
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
