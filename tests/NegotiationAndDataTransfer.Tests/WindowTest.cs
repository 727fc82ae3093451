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
            }
        }
    }
}
