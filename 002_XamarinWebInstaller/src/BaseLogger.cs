/*
 * Queues log contexts from any thread and writes them on one dedicated thread. Enqueue adds to a
 * concurrent queue, and the worker drains it about every 100 ms through the abstract Write. Once
 * Quit is set, it makes a final flush and stops. Failures inside the logger go to a separate
 * internal error file, or to standard error if that fails. Static helpers format timestamped lines
 * and append them to a shared fallback file or to a given path.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using Foundation;

namespace Xamarin.Web.Installer
{
	public abstract class BaseLogger: ILogger
	{
		Thread worker = null;
		private readonly object internalErrorLock = new object();
		public static string FallbackLogFilePath { get; set; }
		private string internalErrorLogPath = null;
		public virtual LogErrorLevel TriggerLevel { get; set; }
		public virtual uint ID { get; set; }
		public virtual bool Quit{ get; set; }
		public virtual bool LoggingImpossible{ get; private set; }
		public Thread WorkerThread { get { return worker; } }
		private ConcurrentQueue<IErrorContext> contextQueue = new ConcurrentQueue<IErrorContext> ();

		protected abstract void Write (IErrorContext context);

		public BaseLogger ()
		{
			// The worker is a foreground thread, so the process keeps running until Quit is set
			// and the loop returns.
			worker = new Thread (WriteWorker);
			worker.IsBackground = false;
			worker.Start ();
			string internalLogDir = Path.Combine (Utilities.BaseTempDirectory, "internal_logs");
			if (!Directory.Exists (internalLogDir)) {
				try {
					Directory.CreateDirectory (internalLogDir);
				} catch (Exception ex) {
					// If the internal log folder cannot be created, the system temp folder is used
					// instead.
					internalLogDir = Path.GetTempPath ();
				}
			}
			try {
				// The name is the concrete type plus the UTC tick count in lowercase hex, so a
				// tick count of 255 gives "ff", and each logger instance gets its own file.
				internalErrorLogPath = Path.Combine (internalLogDir, GetType ().Name + "." + DateTime.UtcNow.Ticks.ToString ("x") + ".log");
			} catch (Exception ex) {
				internalErrorLogPath = null;
			}
		}

		public virtual void Enqueue (IErrorContext context)
		{
			// Null contexts and any context sent while LoggingImpossible is true are dropped
			// without notice.
			if (context == null || LoggingImpossible) {
				return;
			}
			contextQueue.Enqueue (context);
		}

		protected virtual void LogInternalError (string message, Exception ex = null)
		{
			if (string.IsNullOrEmpty (message)) {
				return;
			}
			// The lock keeps messages from different threads from interleaving. The message and
			// the exception are appended separately, so a failure writing one does not block the
			// other.
			lock (internalErrorLock) {
				try {
					File.AppendAllLines (internalErrorLogPath, message.Split ('\n'));
				} catch (Exception wex) {
					Console.Error.WriteLine ("Error while writing internal error log file. {0}", wex);
				}
				if (ex == null) {
					return;
				}
				try {
					File.AppendAllLines (internalErrorLogPath, ex.ToString ().Split ('\n'));
				} catch (Exception wex) {
					Console.Error.WriteLine ("Error while writing internal error log file. {0}", wex);
				}
			}
		}


		void WriteWorker ()
		{
			// Quit is checked before each sleep, so after it is set the worker makes one last
			// flush and returns without waiting again.
			while (true) {
				if (Quit) {
					// flush and quit
					try {
						FlushQueue ();
					} catch (Exception ex) {
						LogInternalError ("Exception while flushing message queue on quit.", ex);
					}
					return;
				}

				Thread.Sleep (100);
				try {
					FlushQueue ();
				} catch (Exception ex) {
					LogInternalError ("Exception while flushing message queue after sleep.", ex);
				}
			}
		}

		void FlushQueue ()
		{
			if (!LoggingImpossible) {
				while (!contextQueue.IsEmpty) {
					IErrorContext toWrite;

					// TryDequeue can fail or return null; such entries are skipped. A failing
					// Write is logged, and the loop moves on to the next context.
					if (contextQueue.TryDequeue (out toWrite) && toWrite != null) {
						try {
							Write (toWrite);

						} catch (Exception ex) {
							LogInternalError ("Exception while writing context.", ex);
						}
					}
				}
			} else {
				LogInternalError ("Logging is impossible for this logger.");
			}
			// Write gets null after every pass, even when nothing was queued, so subclasses must
			// treat null as a flush signal. This call sits outside the inner try, so its
			// exceptions reach the catch in WriteWorker.
			Write (null); // flush worker queue
		}

		static readonly string[] lineSplit = new string[] { Environment.NewLine };
		
		private static readonly object fallbackLogFileLock = new object();
		
		public static void WriteLogLines (LogErrorLevel level, string text, StreamWriter sw, bool noTimeStamp = false)
		{
			// Lines are split on Environment.NewLine, trimmed and left out if blank. For example,
			// "a", an empty line and " b " give "[Level] a" and "[Level] b", each with a stamp
			// unless noTimeStamp is set.
			foreach (string l in text.Split (lineSplit, StringSplitOptions.RemoveEmptyEntries)) {
				string trimmed = l.Trim ();
				if (string.IsNullOrEmpty (trimmed)) {
					continue;
				}

				if (!noTimeStamp) {
					WriteLogStamp (sw);
				}
				sw.Write ("[{0}] ", level);
				sw.WriteLine(trimmed);
			}
		}
		
		public static void WriteFallback (LogErrorLevel level, string message, bool noTimeStamp = false)
		{
			string file = FallbackLogFilePath;
			if (string.IsNullOrEmpty (file)) {
				return;
			}
			string dir = Path.GetDirectoryName (file);
			// A single lock covers creating the folder and appending, so concurrent callers write
			// whole messages in turn. Errors go only to standard error.
			lock (fallbackLogFileLock) {
				try {
					if (!Directory.Exists (dir)) {
						Directory.CreateDirectory (dir);
					}
				} catch (Exception ex) {
					Console.Error.WriteLine(ex);
				}
				try {
					using (var sw = new StreamWriter (file, true, Encoding.UTF8)) {
						WriteLogLines (level, message, sw, noTimeStamp);
					}
				} catch (Exception ex) {
					Console.Error.WriteLine(ex);
				}
			}
		}

		public static string GetTextFromContext (IErrorContext context)
		{
			if (context == null) {
				return null;
			}
			var data = context.Data;
			if (string.IsNullOrEmpty (data)) {
				return null; // no file to write to
			}
			// DataIsFilePath is compared with true, so a null value treats Data as literal text.
			if (context.DataIsFilePath == true) {
				if (!File.Exists (data)) {
					return null; // cannot load non-existing file
				}
				return File.ReadAllText (data);
			}
			return data;
		}

		public static void WriteContextToFile (IErrorContext context, string filePath)
		{
			if (context == null || string.IsNullOrEmpty(filePath)) {
				return;
			}
			FileStream fs = null;
			// Opening with CreateNew checks that the file can be written before any text is read.
			// If this fails, CannotWriteLogFileException is thrown. If the text then turns out to
			// be null, the newly created file is left empty.
			if (!File.Exists (filePath)) {
				// test file creation
				try {
					using (fs = File.Open (filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }	
				} catch {
					throw new CannotWriteLogFileException ();
				}
				fs = null; // reset
			}
			string text = GetTextFromContext (context);
			if (text == null) {
				return;
			}
			// Lets constantly reopen and append to the log. This has performance hits but lets us do the following
			// - let developers/integrators read logs real-time
			// - make the logger multi-file capable
			fs = File.Open (filePath, FileMode.Append, FileAccess.Write, FileShare.None);
			using (StreamWriter sw = new StreamWriter (fs, Encoding.UTF8)) {
				// Text loaded from a file gets no timestamps, because DataIsFilePath is passed as
				// noTimeStamp.
				WriteLogLines (context.Level, text, sw, context.DataIsFilePath);
				sw.Flush (); // should be called on dispose too
			}
		}

		static void WriteLogStamp (StreamWriter sw)
		{
			var time = DateTime.UtcNow;
			// The stamp uses UTC. Every field except the year is zero-padded, and milliseconds
			// take three digits, so 9:05:03 and 7 ms prints as "09:05:03.007".
			sw.Write ("[{0}-{1}-{2} {3}:{4}:{5}.{6:D3}] ", time.Year, time.Month.ToString ("D2"), time.Day.ToString ("D2"), time.Hour.ToString ("D2"), time.Minute.ToString ("D2"), time.Second.ToString ("D2"), time.Millisecond);
		}



		/// <summary>
		/// Only WriteContextToFile throws this.
		/// </summary>
		protected class CannotWriteLogFileException : Exception { }
	}
}
