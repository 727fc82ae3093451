using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

using NorroRel.TRAMP.MSRP;
using Xunit;

namespace NorroRel.TRAMP.Tests
{
    public class MsrpTest
    {
        [Fact]
        public void SendWithAByteRangeOutOfRangeIsAnsweredWith400()
        {
            Harness.EnterFreshFolder();
            MSRPClass msrp = new MSRPClass(Harness.Logger("receiver.log"), null);
            msrp.CalculateLocalMSRPUri("127.0.0.1");
            msrp.UpdateRemoteMSRPUri("msrp://127.0.0.1:2856/SENDER;tcp");
            Side receiver = new Side(() =>
            {
                msrp.BindAndListenMSRPSync();
                msrp.ReceiveTransferedData();
            });
            Harness.WaitUntilListening(int.Parse(MSRPClass.c_default_msrp_port));

            using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(MSRPClass.c_default_msrp_port)))
            {
                // The range ends past the total size.
                Harness.Write(client.GetStream(), "MSRP TRANSACT SEND\r\n"
                    + "To-Path: " + msrp.localMSRPUri + "\r\n"
                    + "From-Path: msrp://127.0.0.1:2856/SENDER;tcp\r\n"
                    + "Message-ID: MESSAGE\r\n"
                    + "Byte-Range: 1-10/5\r\n"
                    + "Success-Report: yes\r\n"
                    + "Failure-Report: partial\r\n"
                    + "Content-Type: application/octet-stream\r\n\r\n"
                    + "0123456789\r\n-------TRANSACT$\r\n");

                Assert.StartsWith("MSRP TRANSACT 400", Harness.ReadUntil(client.GetStream(), "$\r\n\r\n"));
                Assert.False(receiver.Finished());
            }
        }

        /// <summary>
        /// The program's sender sends the shipped document to a raw peer in the receiver's place,
        /// which answers its one SEND with what answer makes of the SEND's header lines.
        /// </summary>
        static bool SendTo(ProgressBar progressBar, Func<string[], string> answer)
        {
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            MSRPClass msrp = new MSRPClass(Harness.Logger("sender.log"), progressBar);
            msrp.CalculateLocalMSRPUri("127.0.0.1");
            msrp.UpdateRemoteMSRPUri("msrp://127.0.0.1:" + ((IPEndPoint)peer.LocalEndpoint).Port + "/RECEIVER;tcp");
            Side sender = new Side(msrp.TransferData);
            using (TcpClient client = peer.AcceptTcpClient())
            {
                string[] send = Harness.ReadUntil(client.GetStream(), "\r\n\r\n").Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The chunk ends with its end line, right after the body.
                Harness.ReadUntil(client.GetStream(), "-------" + send[0].Split(' ')[1] + "$");
                Harness.Write(client.GetStream(), answer(send));
                bool finished = sender.Finished(10);
                peer.Stop();
                return finished;
            }
        }

        /// <summary>
        /// The paths of an answer to the SEND, and the given first line, Message-ID and end line.
        /// </summary>
        static string Answer(string[] send, string firstLine, string messageID, string transactionID)
        {
            return firstLine + "\r\n"
                + send.First(line => line.StartsWith("From-Path")).Replace("From-Path", "To-Path") + "\r\n"
                + send.First(line => line.StartsWith("To-Path")).Replace("To-Path", "From-Path") + "\r\n"
                + (messageID == null ? "" : "Message-ID: " + messageID + "\r\n" + send.First(line => line.StartsWith("Byte-Range")) + "\r\nStatus: 000 200 OK\r\n")
                + "-------" + transactionID + "$\r\n\r\n";
        }

        /// <summary>
        /// A REPORT of another message, or a 400 of a transaction the sender never opened, comes
        /// ahead of the REPORT that ends the transfer.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnswerOfAnotherTransferIsSkipped(bool report)
        {
            Harness.EnterFreshFolder();
            using (Window window = new Window())
            {
                Assert.True(SendTo(window.Control<ProgressBar>("progressBar1"), send =>
                {
                    string messageID = send.First(line => line.StartsWith("Message-ID")).Split(' ')[1];
                    return (report ? Answer(send, "MSRP OTHER REPORT", "OTHERMESSAGE", "OTHER") : Answer(send, "MSRP OTHER 400 Request was unintelligible", null, "OTHER"))
                        + Answer(send, "MSRP LAST REPORT", messageID, "LAST");
                }));
            }
        }

        [Fact]
        public void SenderEndsWhenItsReceivingThreadAborts()
        {
            Harness.EnterFreshFolder();
            Assert.False(SendTo(null, send => "MSRP OTHER UNKNOWN\r\n\r\n"));
            Assert.Contains("NorroRel.TRAMP.MSRP.ProcessMSRPHeader(): Received unsupported MSRP message", Harness.LogFile("sender.log"));
        }
    }
}
