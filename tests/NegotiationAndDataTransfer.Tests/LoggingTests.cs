using System;
using System.Linq;
using System.Text.RegularExpressions;

using NorroRel.TRAMP.Logger;
using Xunit;

namespace NorroRel.TRAMP.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void PullWithLoggingOffWritesOnlyTheDurations()
        {
            Harness.EnterFreshFolder();
            using (Window window = new Window())
            {
                Side[] sides = Harness.Pull(window, window.Logger("listener.log", writeToLog: false), window.Logger("requester.log", writeToLog: false));
                Assert.True(sides[0].Finished());
                Assert.True(sides[1].Finished());
            }

            // The listener is the source of the pull, the requester its destination.
            Assert.Equal(new[] { "negotiation", "MSRP", "rendezvous", "data transfer" }, Durations("listener.log"));
            Assert.Equal(new[] { "sip", "negotiation" }, Durations("requester.log"));
        }

        /// <summary>
        /// The names of the "took 'N' ms." lines in the order written; every other log line of
        /// the file only announces such a duration.
        /// </summary>
        static string[] Durations(string logFile)
        {
            string[] lines = Harness.LogFile(logFile).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Where(line => line.Contains("[LOG]")).ToArray();
            Assert.All(lines, line => Assert.Matches(@"took '[\d.,]+' ms\.$|duration to the log file\.$", line));
            return lines.Select(line => Regex.Match(line, @"The (.+?)(?: protocol)? took '").Groups[1].Value).Where(name => name != "").ToArray();
        }

        [Theory]
        [InlineData(@"c:\temp")]
        [InlineData(@"c:\temp\")]
        public void LogAndDebugLinesGoToTheFileAndTheWindow(string folder)
        {
            Harness.EnterFreshFolder();
            using (Window window = new Window())
            {
                LoggerClass Log = new LoggerClass("both.log", folder, window.Control<System.Windows.Forms.RichTextBox>("richTextBoxLog"));
                Log.WriteToDebug = true;
                Log.OpenLogFile();
                Log.WriteLogWarning("NorroRel.TRAMP.Tests.Log(): a log line");
                Log.WriteDebug("NorroRel.TRAMP.Tests.Log(): a debug line");

                string file = Harness.LogFile("both.log");
                Assert.Matches(@"\[LOG\] \[TID '\d+'\]: NorroRel.TRAMP.Tests.Log\(\): a log line", file);
                Assert.Matches(@"\[DEBUG\] \[TID '\d+'\]: NorroRel.TRAMP.Tests.Log\(\): a debug line", file);
                string shown = window.LogText();
                Assert.Contains("NorroRel.TRAMP.Tests.Log(): a log line", shown);
                Assert.Contains("NorroRel.TRAMP.Tests.Log(): a debug line", shown);
            }
        }
    }
}
