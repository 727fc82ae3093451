using System.Net.Sockets;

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
    }
}
