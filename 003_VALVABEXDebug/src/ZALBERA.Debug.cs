/*
 * Sends trace messages to an optional append-mode log file and an optional WPF text box, both kept
 * in static state shared by all callers. Each setup method installs its output and turns on its
 * flag. Print formats the message once, writes it to each enabled output, and drops any output
 * whose write throws.
 */
namespace VALVABEX.Debug {
	using System;
	using System.Windows;
	using System.Diagnostics;
	using System.Windows.Controls;
	using System.IO;
	using VALVABEX.Interface;
	using System.Windows.Threading;
	
	public static class VALVABEXTrace {
		
		public static AutoscrollTextBox TraceTextBox {
			get;
			private set;
		}
		
		public static StreamWriter TraceFile {
			get;
			private set;
		}
		
		public static bool OutputNetWindow {
			get;
			set;
		}
		
		public static bool Enabled {
			get;
			set;
		}
		
		public static bool TraceFileEnabled {
			get;
			set;
		}
		
		public static bool OutputTextBox {
			get;
			set;
		}
		
		public static void SetTraceTextBox(ref AutoscrollTextBox textBox) {
			if (TraceTextBox != null) {
				TraceTextBox = null;
			}
			TraceTextBox = textBox;
			OutputTextBox = true;
		}
		
		public static void SetTraceFile(string TracePath) {
			try {
				if (TraceFile != null) {
					TraceFile.Close();
					TraceFile = null;
				}
				// The file is opened in append mode, so earlier trace output in it is kept.
				TraceFile = new StreamWriter(TracePath, true);
				TraceFile.AutoFlush = true;
				TraceFileEnabled = true;
			}
			catch {
				throw;
			}
		}
		
		public static void WriteLine(string text) {
			// The text is passed as an argument to "{0}", so braces in it are not read as format
			// items.
			Print("{0}", text + Environment.NewLine);
		}
		
		public static void Print(string format, params object[] obj) {
			string message = string.Format(format, obj);
			if (TraceFileEnabled && TraceFile != null) {
				try {
					TraceFile.Write(message);
					TraceFile.Flush();
				}
				catch {
					TraceFile = null;
				}
			}
			if (OutputTextBox && TraceTextBox != null) {
				try {
					// Invoke runs the update on the UI thread and blocks until the text has been
					// added.
					Application.Current.Dispatcher.Invoke(new Action(delegate {
						TraceTextBox.AddText(message);
					}));
				}
				catch (Exception exp) {
					Trace.WriteLine(exp.Message);
					TraceTextBox = null;
				}
			}
		}
		
		public static void Release() {
			if (TraceFile != null) {
				TraceFile.Close();
			}
		}
	}
}
