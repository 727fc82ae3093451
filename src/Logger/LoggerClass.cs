/*
 * Writes timestamped lines, tagged LOG or DEBUG and with the caller's managed thread id, to a text
 * file, and can copy each line into a RichTextBox coloured by event type. Three flags gate output:
 * WLog for log lines, WDebug for debug lines, and WGUI for the on-screen copy, which is only made
 * when the file line is written. Each write reopens the file for appending under one shared lock,
 * so calls from several threads write whole lines one at a time. The constructor only builds the
 * path, and OpenLogFile creates any missing folders. Writes from other threads are passed to the
 * box's own thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Drawing;

namespace NorroRel.TRAMP.Logger
{
	public class LoggerClass
	{
		/// <summary>
		/// Shared by WriteLog and WriteDebug so that file appends and GUI hand-offs from different
		/// threads never overlap.
		/// </summary>
		Object logWriteLock = new Object();
		private const string c_datetime_format = "yyyy.MM.dd HH:mm:ss";
		private string LogFilePath;
		private String LogFileFolderName;
		private String LogFileName;
		private Boolean WDebug;
		private Boolean WGUI;
		private Boolean WLog;
		private delegate void AsyncGUIUpdate(String sLogLine, GUIEventType eType);
		private RichTextBox textBox;

		public LoggerClass(String LogFileName, String LogFileFolderName, RichTextBox textBox)
		{
			this.LogFileName = LogFileName;
			this.LogFileFolderName = LogFileFolderName;
			this.textBox = textBox;

			WDebug = false;
			WGUI = true;
			WLog = true;

			// The folder name must be non-empty, since Substring(-1, 1) throws. Either "C:\Logs"
			// or "C:\Logs\" with "app.log" gives "C:\Logs\app.log".
			if (LogFileFolderName.Substring(LogFileFolderName.Length - 1, 1) == "\\")
			{
				LogFilePath = LogFileFolderName + LogFileName;
			}
			else
			{
				LogFilePath = LogFileFolderName + "\\" + LogFileName;
			}
		}

		public Boolean WriteToDebug
		{
			get
			{
				return WDebug;
			}
			set
			{
				WDebug = value;
			}
		}
		public Boolean WriteToLog
		{
			get
			{
				return WLog;
			}
			set
			{
				WLog = value;
			}
		}
		public Boolean WriteToGUI
		{
			get
			{
				return WGUI;
			}
			set
			{
				WGUI = value;
			}
		}
		public String LoggFilePath
		{
			get
			{
				return LogFilePath;
			}
			set
			{
				// The folder follows the file, so OpenLogFile creates the new file's folder.
				LogFilePath = value;
				LogFileFolderName = Path.GetDirectoryName(value);
			}
		}

		//creates/opens an existing log
		public void OpenLogFile()
		{
			try
			{
				// The folder is only forced when the file is missing; an existing file implies its
				// folder exists.
				if (!File.Exists(LogFilePath))
				{
					ForceFolder(LogFileFolderName);
					using (StreamWriter writer = File.CreateText(LogFilePath))
						writer.WriteLine(DateTime.Now.ToString(c_datetime_format) + " ************************* Opening Log *****************************");
				}
				else
                {
					using (StreamWriter writer = new StreamWriter(LogFilePath, true))
						writer.WriteLine(DateTime.Now.ToString(c_datetime_format) + " **************** Appending to existing Log File *******************");
				}
				WriteLog("OpenLogFile(): Successfully opened log file '" + LogFilePath + "'");
			}
			catch (Exception ex)
			{
				// Failures are shown to the user and not rethrown. If the folder could not be
				// made, later appends throw from StreamWriter.
				MessageBox.Show(ex.ToString());
			}
		}
		
		//Ensures the specified folder exists
		private void ForceFolder(String sFolderName)
		{
			String sFolder = "";
			// Builds the path one segment at a time. "C:\Logs\App" yields "C:", then "C:\Logs",
			// then "C:\Logs\App", and each missing folder is created in that order.
			foreach (String sFolderPath in sFolderName.Split('\\'))
			{
				if (sFolder.Length > 0)
					sFolder = sFolder + @"\";
				// Empty segments, such as the one after a trailing backslash, add nothing to the
				// path.
				if (sFolderPath.Length == 0)
				{
					continue;
				}
				else
				{
					sFolder = sFolder + sFolderPath;
				}
				String sLastChar = sFolderPath.Substring(sFolderPath.Length - 1, 1);
				switch (sLastChar)
				{
					// Segments ending in ':' or '.', such as a drive "C:" or "..", are added to
					// the path but never created.
					case ":":
					case ".":
						//disk names- don't need to be created
						continue;
				}
				if (!Directory.Exists(sFolder))
					Directory.CreateDirectory(sFolder);
			}
		}
		
		// Write messages to the log file
		public void WriteLog(String sLogLine, GUIEventType eType)
		{
			lock(logWriteLock)
			{ 
				// WGUI is tested only inside this branch, so with WLog off nothing reaches the box
				// either.
				if (WLog == true)
				{
					// StreamWriter creates the file if it is missing, but it needs the folder, so
					// OpenLogFile should run first.
					using (StreamWriter writer = new StreamWriter(LogFilePath, true))
					{
						writer.WriteLine(DateTime.Now.ToString(c_datetime_format) + " [LOG] [TID '" + Thread.CurrentThread.ManagedThreadId + "']: " + sLogLine);
						if (WGUI == true)
						{
							WriteGUI(DateTime.Now.ToString(c_datetime_format) + " [LOG] [TID '" + Thread.CurrentThread.ManagedThreadId + "']: " + sLogLine + "\r\n", eType);
						}
					}
				}
			}
		}
		public void WriteLog(String sLogLine)
		{
			WriteLog(sLogLine, GUIEventType.COMMON);
		}
		public void WriteLogWarning(String sLogLine)
		{
			WriteLog(sLogLine, GUIEventType.WARNING);
		}
		public void WriteLogInformational(String sLogLine)
		{
			WriteLog(sLogLine, GUIEventType.INFORMATIONAL);
		}
		public void WriteLogSuccess(String sLogLine)
		{
			WriteLog(sLogLine, GUIEventType.SUCCESS);
		}

		//write messages to the debug file
		public void WriteDebug(String sLogLine, GUIEventType eType)
		{
			lock(logWriteLock)
			{ 
				// Debug lines go to the same file as log lines and differ only by the [DEBUG] tag
				// and the WDebug flag.
				if (WDebug == true)
				{
					using (StreamWriter writer = new StreamWriter(LogFilePath, true))
					{
						writer.WriteLine(DateTime.Now.ToString(c_datetime_format) + " [DEBUG] [TID '" + Thread.CurrentThread.ManagedThreadId + "']: " + sLogLine);
						if (WGUI == true)
						{
							WriteGUI(DateTime.Now.ToString(c_datetime_format) + " [DEBUG] [TID '" + Thread.CurrentThread.ManagedThreadId + "']: " + sLogLine + "\r\n", eType);
						}
					}
				}
			}
		}
		public void WriteDebug(String sLogLine)
		{
			WriteDebug(sLogLine, GUIEventType.COMMON);
		}
		public void WriteDebugWarning(String sLogLine)
		{
			WriteDebug(sLogLine, GUIEventType.WARNING);
		}
		public void WriteDebugInformational(String sLogLine)
		{
			WriteDebug(sLogLine, GUIEventType.INFORMATIONAL);
		}
		public void WriteDebugSuccess(String sLogLine)
		{
			WriteDebug(sLogLine, GUIEventType.SUCCESS);
		}

		// Write messages to GUI
		private void WriteGUI(String sLogLine, GUIEventType eType)
		{
			// When the call comes from a thread other than the box's, the same method is queued to
			// the box's thread. There InvokeRequired is false, so the else branch runs.
			if (textBox.InvokeRequired)
			{
				AsyncGUIUpdate d = new AsyncGUIUpdate(WriteGUI);
				// BeginInvoke does not wait for the UI thread, which may itself be waiting for
				// logWriteLock. The lines still reach the window in the order they were written.
				textBox.BeginInvoke(d, new object[] { sLogLine, eType });
			}
			else
			{
				// Colours are set at the end of the text before appending, so only the new line
				// takes them.
				switch (eType)
				{
					case GUIEventType.COMMON:
						// A plain line takes the box's own colours, not those of the line before.
						textBox.SelectionStart = textBox.Text.Length;
						textBox.SelectionBackColor = textBox.BackColor;
						textBox.SelectionColor = textBox.ForeColor;
						textBox.AppendText(sLogLine);
						break;
					case GUIEventType.WARNING:
						textBox.SelectionStart = textBox.Text.Length;
						textBox.SelectionBackColor = Color.Red;
						textBox.SelectionColor = Color.White;
						textBox.AppendText(sLogLine);
						textBox.SelectionLength = sLogLine.Length;
						break;
					case GUIEventType.SUCCESS:
						textBox.SelectionStart = textBox.Text.Length;
						textBox.SelectionBackColor = Color.Green;
						textBox.SelectionColor = Color.White;
						textBox.AppendText(sLogLine);
						textBox.SelectionLength = sLogLine.Length;
						break;
					case GUIEventType.INFORMATIONAL:
						textBox.SelectionStart = textBox.Text.Length;
						textBox.SelectionBackColor = Color.Blue;
						textBox.SelectionColor = Color.White;
						textBox.AppendText(sLogLine);
						textBox.SelectionLength = sLogLine.Length;
						break;
					// Any other event type appends with whatever selection colours were last set.
					default:
						textBox.AppendText(sLogLine);
						break;
				}
			}
		}
	}
}
