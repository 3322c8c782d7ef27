/*
 * Background log writer base. Callers enqueue error contexts from any thread, and a dedicated
 * worker thread wakes every 100 ms, drains the concurrent queue and hands each context to the
 * subclass's Write, then calls Write once with null. Setting Quit makes the worker flush one last
 * time and exit; because it is a foreground thread, it keeps the process alive until then.
 * Failures inside the logger go to a per-instance internal error file under the base temp
 * directory, or under the system temp folder if that directory cannot be created. Static helpers
 * format timestamped, level-tagged lines and append them to a shared fallback log file.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.IO;

namespace Xamarin.Web.Installer
{
	public abstract class BaseLogger : ILogger
	{
		protected class CannotWriteLogFileException : Exception
		{
			public CannotWriteLogFileException ()
				: base ()
			{
			}
		}

		/// <summary>
		/// Serializes WriteFallback calls across every logger instance, since they all write to the
		/// one fallback path.
		/// </summary>
		static readonly object fallbackLogFileLock = new object ();
		static readonly string[] lineSplit = new string[] {Environment.NewLine};

		public static string FallbackLogFilePath { get; set; }

		readonly object internalErrorLock = new object ();

		ConcurrentQueue<IErrorContext> contextQueue = new ConcurrentQueue<IErrorContext> ();
		Thread worker;
		/// <summary>
		/// Named after the concrete type plus the UTC tick count in hex, so each logger instance
		/// gets its own file; null if the name cannot be built.
		/// </summary>
		string internalErrorLogPath;

		public virtual LogErrorLevel TriggerLevel { get; set; }
		public virtual uint ID { get; set; }
		public virtual bool  Quit { get; set; }
		public virtual bool  LoggingImpossible { get; private set; }
		public Thread WorkerThread { get { return worker; } }

		public BaseLogger ()
		{
			worker = new Thread (new ThreadStart (WriteWorker)) {
				IsBackground = false
			};
			worker.Start ();

			string intLogPath = Path.Combine (Utilities.BaseTempDirectory, "internal_logs");
			if (!Directory.Exists (intLogPath)) {
				try {
					Directory.CreateDirectory (intLogPath);
				} catch {
					intLogPath = System.IO.Path.GetTempPath ();
				}
			}
			try {
				internalErrorLogPath = Path.Combine (intLogPath, GetType ().Name + "." + DateTime.UtcNow.Ticks.ToString ("x") + ".log");
			} catch {
				internalErrorLogPath = null;
			}
		}

		public virtual void Enqueue (IErrorContext context)
		{
			if (context == null || LoggingImpossible)
				return;

			contextQueue.Enqueue (context);
		}

		protected virtual void LogInternalError (string message, Exception ex = null)
		{
			if (String.IsNullOrEmpty (message))
				return;

			// The lock keeps a message and its exception lines together when several threads
			// report at once; with a null path AppendAllLines throws, and the error goes to
			// standard error instead.
			lock (internalErrorLock) {
				try {
					File.AppendAllLines (internalErrorLogPath, message.Split (new char[] {'\n'}));
				} catch (Exception exinner) {
					Console.Error.WriteLine ("Error while writing internal error log file. {0}", exinner);
				}

				if (ex == null)
					return;

				try {
					File.AppendAllLines (internalErrorLogPath, ex.ToString ().Split (new char[] {'\n'}));
				} catch (Exception exinner) {
					Console.Error.WriteLine ("Error while writing internal error log file. {0}", exinner);
				}
			}
		}

		void WriteWorker ()
		{
			while (true) {
				// Quit is checked before sleeping, so shutdown flushes whatever is still queued
				// without waiting another tick.
				if (Quit) {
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
			if (LoggingImpossible)
				LogInternalError ("Logging is impossible for this logger.");
			else {
				while (!contextQueue.IsEmpty) {
					IErrorContext context;
					if (!contextQueue.TryDequeue (out context) || context == null)
						continue;

					try {
						Write (context);
					} catch (Exception ex) {
						LogInternalError ("Exception while writing context.", ex);
						continue;
					}
				}
			}

			// Always pass to a logger an empty context after the queue is empty
			Write (null);
		}

		/// <summary>
		/// Called from FlushQueue on the worker thread; implementations must accept null, which
		/// follows every drain of the queue.
		/// </summary>
		protected abstract void Write (IErrorContext context);

		/// <summary>
		/// Splits on the platform newline, trims each line and drops blank ones, then writes each
		/// remaining line as an optional timestamp, the level in brackets and the text; two lines
		/// separated by an empty line give two entries.
		/// </summary>
		public static void WriteLogLines (LogErrorLevel level, string text, StreamWriter sw, bool noTimeStamp = false)
		{
			foreach (var line in text.Split (lineSplit, StringSplitOptions.RemoveEmptyEntries)) {
				var l = line.Trim ();
				if (String.IsNullOrEmpty (l))
					continue;

				if (!noTimeStamp)
					WriteLogStamp (sw);
				sw.Write ("[{0}] ", level);
				sw.WriteLine (l);
			}
		}

		public static void WriteFallback (LogErrorLevel level, string message, bool noTimeStamp = false)
		{
			string path = FallbackLogFilePath;
			if (String.IsNullOrEmpty (path))
				return;

			string directory = Path.GetDirectoryName (path);
			lock (fallbackLogFileLock) {
				try {
					// A failure creating the directory is only reported; the append below is still
					// attempted and reports its own failure.
					if (!Directory.Exists (directory))
						Directory.CreateDirectory (directory);
				} catch (Exception ex) {
					Console.Error.WriteLine (ex);
				}

				try {
					using (var sw = new StreamWriter (path, true, System.Text.Encoding.UTF8)) {
						WriteLogLines (level, message, sw, noTimeStamp);
					}
				} catch (Exception ex) {
					Console.Error.WriteLine (ex);
				}
			}
		}

		/// <summary>
		/// Returns the context's Data as text or, when DataIsFilePath is set, the contents of that
		/// file; gives null for a null context, empty data or a missing file.
		/// </summary>
		public static string GetTextFromContext (IErrorContext context)
		{
			if (context == null)
				return null;

			string data = context.Data;
			if (String.IsNullOrEmpty (data))
				return null;

			if (context.DataIsFilePath) {
				if (!File.Exists (data))
					return null;

				return File.ReadAllText (data);
			}

			return data;
		}

		public static void WriteContextToFile (IErrorContext context, string filePath)
		{
			if (context == null || String.IsNullOrEmpty (filePath))
				return;

			// Creating an empty file first turns an unwritable path into
			// CannotWriteLogFileException; the file is created even when the context has no text.
			if (!File.Exists (filePath)) {
				try {
					using (var fs = File.Open (filePath, FileMode.Create, FileAccess.Write, FileShare.None))
						; // Nothing
				} catch {
					throw new CannotWriteLogFileException ();
				}
			}

			string text = GetTextFromContext (context);
			if (text == null)
				return;

			using (var fs = File.Open (filePath, FileMode.Append, FileAccess.Write, FileShare.None))
			using (var sw = new StreamWriter (fs, System.Text.Encoding.UTF8)) {
				WriteLogLines (context.Level, text, sw, context.DataIsFilePath);
				sw.Flush ();
			}
		}

		/// <summary>
		/// Month, day, hour, minute and second are padded to two digits and milliseconds to three;
		/// the year is written unpadded.
		/// </summary>
		static void WriteLogStamp (StreamWriter sw)
		{
			var now = DateTime.UtcNow;
			sw.Write ("[{0}-{1}-{2} {3}:{4}:{5}.{6:D3}] ",
				now.Year, now.Month.ToString ("D2"), now.Day.ToString ("D2"),
				now.Hour.ToString ("D2"), now.Minute.ToString ("D2"), now.Second.ToString ("D2"), now.Millisecond);
		}
	}
}
