using System;
using System.Windows.Forms;

using Xunit;

namespace NorroRel.TRAMP.Tests
{
    public class WindowTest
    {
        [Fact]
        public void StartWithNobodyListeningShowsTheConnectionWarning()
        {
            Harness.EnterFreshFolder();
            int port = Harness.FreePort();

            using (Window window = new Window())
            {
                window.OnUi(() =>
                {
                    window.Control<RadioButton>("radioButtonConnect").Checked = true;
                    window.Control<TextBox>("textBoxRemoteAddress").Text = "127.0.0.1";
                    window.Control<NumericUpDown>("numericUpDownPort").Value = port;
                    window.Control<Button>("buttonStart").PerformClick();
                    return true;
                });

                Assert.True(Harness.Eventually(() => window.LogText().Contains("NorroRel.TRAMP.Transport.ConnectSync(): An error occured while connecting to remote host")), window.LogText());
                // The window's logger writes into the current folder: let its thread end with the
                // release of the socket before the next test changes the folder.
                Harness.Eventually(() => window.LogText().Contains("NorroRel.TRAMP.Transport.ReleaseResources(): An error occured while shutting down"));
            }
        }
    }
}
