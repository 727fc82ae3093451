using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using NorroRel.TRAMP.Logger;
using NorroRel.TRAMP.Negotiation;
using NorroRel.TRAMP.negotiation_and_data_transfer_module;
using Xunit;

// The MSRP listener always binds port 2855 and the current folder belongs to the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorroRel.TRAMP.Tests
{
    /// <summary>
    /// What the tests share: a fresh folder of their own, free ports, and a wait that polls.
    /// </summary>
    static class Harness
    {
        /// <summary>
        /// Makes a fresh folder the current one, holding the files of data/ under the names the
        /// code reads (under Mono, c:\temp\name is one file name in the current folder).
        /// </summary>
        public static void EnterFreshFolder()
        {
            // Nothing in the program releases the sockets of a finished transfer (the MSRP
            // listener on 2855 among them); their finalizers close them.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            string folder = Path.Combine(Path.GetTempPath(), "ndt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
                File.Copy(file, Path.Combine(folder, TempPath(Path.GetFileName(file))));
            Environment.CurrentDirectory = folder;
        }

        public static string TempPath(string name)
        {
            return @"c:\temp\" + name;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool Eventually(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// A logger writing to c:\temp\name, and to the RichTextBox when one is given. Its folder
        /// names the current one in full, so that a thread still logging after its test ends does
        /// not write into the next test's folder.
        /// </summary>
        public static LoggerClass Logger(string name, RichTextBox textBox = null, bool writeToLog = true, bool writeToDebug = false)
        {
            LoggerClass Log = new LoggerClass(name, Environment.CurrentDirectory + "/" + @"c:\temp", textBox);
            Log.WriteToGUI = textBox != null;
            Log.WriteToLog = writeToLog;
            Log.WriteToDebug = writeToDebug;
            Log.OpenLogFile();
            return Log;
        }

        public static string LogFile(string name)
        {
            return File.ReadAllText(TempPath(name));
        }

        /// <summary>
        /// Reads text from a test's own peer socket until it ends with the given text.
        /// </summary>
        public static string ReadUntil(Stream stream, string end)
        {
            stream.ReadTimeout = 30000;
            StringBuilder text = new StringBuilder();
            while (!text.ToString().EndsWith(end, StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    break;
                text.Append((char)b);
            }
            return text.ToString();
        }

        public static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// A listener only takes one connection, so a requester may only start once it listens.
        /// Mono's GetActiveTcpListeners also lists the port's connections in TIME_WAIT.
        /// </summary>
        public static void WaitUntilListening(int port)
        {
            Assert.True(Eventually(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(connection => connection.LocalEndPoint.Port == port && connection.State == TcpState.Listen)));
        }

        /// <summary>
        /// Starts a negotiation listener on 127.0.0.1 and waits until it listens; negotiated gets
        /// what Negotiate returned.
        /// </summary>
        public static Side Listener(LoggerClass Log, int port, Action<bool> negotiated = null)
        {
            Side listener = new Side(() =>
            {
                bool source = new NegotiationClass(Log, "127.0.0.1", ActionType.BIND, IPAddress.Loopback, port).Negotiate();
                if (negotiated != null)
                    negotiated(source);
            });
            WaitUntilListening(port);
            return listener;
        }

        /// <summary>
        /// Starts a pull between a listener and a requester on 127.0.0.1, as the main window joins
        /// them, each on a thread of its own; the listener sends data/testdoc.pdf.
        /// </summary>
        public static Side[] Pull(Window window, LoggerClass listenerLog, LoggerClass requesterLog)
        {
            int port = FreePort();
            ProgressBar progressBar = window.Control<ProgressBar>("progressBar1");
            Side listener = new Side(() => new NegotiationAndDataTransfer(listenerLog, IPAddress.Loopback, port, ActionType.BIND, "127.0.0.1", progressBar).Run());
            WaitUntilListening(port);
            Side requester = new Side(() => new NegotiationAndDataTransfer(requesterLog, IPAddress.Loopback, port, ActionType.CONNECT, "127.0.0.1", progressBar).Run());
            return new[] { listener, requester };
        }
    }

    /// <summary>
    /// One side of an exchange on a thread of its own. Every failure ends the thread with
    /// Thread.Abort, so a side has succeeded when it reached the end of its body.
    /// </summary>
    sealed class Side
    {
        readonly Thread thread;
        volatile bool finished;

        public Side(Action body)
        {
            thread = new Thread(() => { body(); finished = true; });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Waits for the thread to end and tells whether it reached the end of its body.
        /// </summary>
        public bool Finished(int seconds = 30)
        {
            Assert.True(thread.Join(TimeSpan.FromSeconds(seconds)), "the side did not end in time");
            return finished;
        }
    }

    /// <summary>
    /// The main window on a thread of its own, with a message loop, as the program runs it.
    /// </summary>
    sealed class Window : IDisposable
    {
        public readonly Form1 Form;

        public Window()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            Form1 form = null;
            Thread thread = new Thread(() =>
            {
                form = new Form1();
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // A window whose thread fails, for want of a display say, never shows.
            Assert.True(shown.WaitOne(TimeSpan.FromSeconds(30)), "the window did not show");
            Form = form;
        }

        public T Control<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true)[0];
        }

        public T OnUi<T>(Func<T> func)
        {
            return (T)Form.Invoke(func);
        }

        public string LogText()
        {
            return OnUi(() => Control<RichTextBox>("richTextBoxLog").Text);
        }

        /// <summary>
        /// A logger writing to c:\temp\name and to this window's RichTextBox.
        /// </summary>
        public LoggerClass Logger(string name, bool writeToLog = true, bool writeToDebug = false)
        {
            return Harness.Logger(name, Control<RichTextBox>("richTextBoxLog"), writeToLog, writeToDebug);
        }

        public void Dispose()
        {
            Form.Invoke(new Action(Form.Close));
        }
    }
}
