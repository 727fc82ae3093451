/*
 * Tests the logger as the transfer code and the main window use it: a full pull over loopback with
 * file logging off, where each log must hold only duration lines; log and debug lines reaching
 * both the file and the window's box; the colours of a plain line after a warning; logging from a
 * worker thread while the window's thread is busy; and opening the log in a new folder. Each test
 * first enters a fresh folder, so the log files it reads belong to it alone.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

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
                // Both loggers also write to the window's box, but with writeToLog false; the
                // files are still expected to hold the duration lines checked below.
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
            // Splitting on Environment.NewLine and keeping only the lines tagged [LOG] drops the
            // debug lines and the empty entries.
            string[] lines = Harness.LogFile(logFile).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Where(line => line.Contains("[LOG]")).ToArray();
            Assert.All(lines, line => Assert.Matches(@"took '[\d.,]+' ms\.$|duration to the log file\.$", line));
            // "The MSRP protocol took '12' ms." yields "MSRP"; a line ending in "duration to the
            // log file." has no "took '", so the group is "" and the line is filtered out.
            return lines.Select(line => Regex.Match(line, @"The (.+?)(?: protocol)? took '").Groups[1].Value).Where(name => name != "").ToArray();
        }

        /// <summary>
        /// Both forms of the folder, with and without a trailing backslash, must put both.log where
        /// Harness.LogFile reads it.
        /// </summary>
        [Theory]
        [InlineData(@"c:\temp")]
        [InlineData(@"c:\temp\")]
        public void LogAndDebugLinesGoToTheFileAndTheWindow(string folder)
        {
            Harness.EnterFreshFolder();
            using (Window window = new Window())
            {
                // The folder goes in exactly as given, not prefixed with the current folder the
                // way Harness.Logger does it.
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

        [Fact]
        public void PlainLineAfterAWarningKeepsTheBoxsColours()
        {
            Harness.EnterFreshFolder();
            using (Window window = new Window())
            {
                RichTextBox box = window.Control<RichTextBox>("richTextBoxLog");
                LoggerClass Log = window.Logger("both.log");
                // Writing and reading the box happen together on the window's thread, so the
                // selection reads the colours the logger has just set.
                Color[] colours = window.OnUi(() =>
                {
                    Log.WriteLogWarning("NorroRel.TRAMP.Tests.Log(): a warning line");
                    Log.WriteLog("NorroRel.TRAMP.Tests.Log(): a plain line");
                    // Selecting only the plain line gives its own colours, which must equal the
                    // box's defaults rather than the warning's.
                    box.Select(box.Text.IndexOf("a plain line"), "a plain line".Length);
                    return new[] { box.SelectionColor, box.SelectionBackColor, box.ForeColor, box.BackColor };
                });
                Assert.Equal(colours[2], colours[0]);
                Assert.Equal(colours[3], colours[1]);
            }
        }

        /// <summary>
        /// A thread logs while the window's own thread is busy, and the window's thread then logs
        /// through the same logger.
        /// </summary>
        [Fact]
        public void ThreadLoggingWhileTheWindowLogsTooDoesNotDeadlock()
        {
            Harness.EnterFreshFolder();
            Window window = new Window();
            LoggerClass Log = window.Logger("both.log");
            // The window's thread sleeps for 500 ms and then logs, while the Side below logs from
            // another thread at the same moment.
            window.Form.BeginInvoke(new Action(() =>
            {
                Thread.Sleep(500);
                Log.WriteLog("NorroRel.TRAMP.Tests.Log(): a window line");
            }));
            Side thread = new Side(() => Log.WriteLog("NorroRel.TRAMP.Tests.Log(): a thread line"));

            // Left undisposed when it fails, since its thread then waits forever.
            Assert.True(thread.Finished(10));
            Assert.True(Harness.Eventually(() => window.LogText().Contains("a window line")));
            window.Dispose();
        }

        [Fact]
        public void LogFileMovedToANewFolderIsOpenedThere()
        {
            Harness.EnterFreshFolder();
            LoggerClass Log = Harness.Logger("first.log");
            string file = Path.Combine(Environment.CurrentDirectory, "logs", "second.log");
            // The "logs" subfolder does not exist yet; OpenLogFile is expected to create the file
            // there and write "Opening Log" into it.
            Log.LoggFilePath = file;

            // A failure to open shows a message box, which waits for a click.
            Assert.True(new Side(Log.OpenLogFile).Finished(10));
            Assert.Contains("Opening Log", File.ReadAllText(file));
        }
    }
}
