/*
 * Runs a pull between a listener and a requester inside a Window, then checks that the
 * receivedDoc_0.pdf written by the requester equals, byte for byte, the testdoc.pdf left for the
 * listener.
 */
using System;
using System.IO;

using Xunit;

namespace NorroRel.TRAMP.Tests
{
    public class PullTest
    {
        [Fact]
        public void RequesterReceivesTheListenersDocument()
        {
            Harness.EnterFreshFolder();
            // Larger than one 7680-byte SEND chunk, with a short last chunk.
            byte[] document = new byte[3 * 7680 + 1000];
            // The fixed seed gives the same content on every run.
            new Random(1).NextBytes(document);
            File.WriteAllBytes(Harness.TempPath("testdoc.pdf"), document);

            using (Window window = new Window())
            {
                Side[] sides = Harness.Pull(window, window.Logger("listener.log"), window.Logger("requester.log"));

                Assert.True(sides[0].Finished(), "the listener did not reach its end");
                Assert.True(sides[1].Finished(), "the requester did not reach its end");
                Assert.Equal(document, File.ReadAllBytes(Harness.TempPath("receivedDoc_0.pdf")));
            }
        }
    }
}
