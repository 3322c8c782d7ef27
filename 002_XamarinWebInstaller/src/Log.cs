/*
 * Queues log messages from any thread and writes them to the registered loggers from one dedicated
 * thread. Every public Debug, Info, Warning, Error and Exception overload formats its text through
 * FormatWithFallback, then WriteToLoggers strips anonymization keys, stamps an error context and
 * enqueues it. Error and Exception also post a telemetry fault. The static constructor starts the
 * writer thread, which drains the queue every 100 ms. It hands each context to every logger whose
 * trigger level allows it, or to a fallback file when no logger is registered. QuitWriters stops
 * the writer loop first, hands on what is still queued, and then stops the loggers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.VisualStudio.Telemetry;

namespace Xamarin.Web.Installer
{
	public static class Log
	{
		/// <summary>
		/// Milliseconds QuitWriters waits for each logger's worker thread, so shutdown can stall
		/// for up to 15 seconds per logger.
		/// </summary>
		const int LOGGER_THREAD_JOIN_TIMEOUT = 15000;
		static ConcurrentQueue <IErrorContext> logMessageQueue = new ConcurrentQueue <IErrorContext> ();
		/// <summary>
		/// Keyed by the ID that RegisterLogger assigns to each logger.
		/// </summary>
		static ConcurrentDictionary <uint, ILogger> loggers = new ConcurrentDictionary<uint, ILogger> ();
		static int loggerId;
		/// <summary>
		/// Read by the writer loop; once QuitWriters sets it, the loop exits after its current
		/// sleep.
		/// </summary>
		static bool quit = false;
		static Thread writerThread;

		/// <summary>
		/// Each key found in a message is replaced by its value before the message is queued or
		/// posted to telemetry; ordinal comparison makes keys case-sensitive.
		/// </summary>
		public static ConcurrentDictionary <string, string> AnonymizationMappings { get; private set; }

		static Log ()
		{
			AnonymizationMappings = new ConcurrentDictionary <string, string> (StringComparer.Ordinal);
			writerThread = new Thread (WriterWorker);
			// A foreground thread means the process cannot exit until QuitWriters ends the writer
			// loop.
			writerThread.IsBackground = false;
			writerThread.Start ();
		}

		public static int RegisterLogger (ILogger logger)
		{
			if (logger == null)
				return -1;

			// Interlocked keeps IDs unique across threads, so the first logger gets 1; a null
			// logger gets -1 instead.
			logger.ID = (uint)Interlocked.Increment (ref loggerId);
			loggers [logger.ID] = logger;
			return (int)logger.ID;
		}

		public static void UnregisterLogger (ILogger logger)
		{
			// Null, unknown or already removed loggers are ignored.
			if (logger == null || loggers.IsEmpty || !loggers.ContainsKey (logger.ID))
				return;

			ILogger dummy;
			loggers.TryRemove (logger.ID, out dummy);
		}

		public static void Debug (string message)
		{
			// The cast selects the overload with a context parameter instead of the params one.
			Debug (message, (IErrorContext) null);
		}

		public static void Debug (string format, params object[] parms)
		{
			Debug (format, (IErrorContext) null, parms);
		}

		public static void Debug (string format, IErrorContext context)
		{
			Debug (format, context, null);
		}

		public static void Debug (string format, IErrorContext context, params object[] parms)
		{
			string text = FormatWithFallback (format, parms);
			if (text == null)
				return;

			WriteToLoggers (LogErrorLevel.Debug, context, text);
		}

		public static void Debug (string message, Exception ex)
		{
			Debug (message, ex, (IErrorContext) null);
		}

		public static void Debug (string format, Exception ex, params object[] parms)
		{
			Debug (format, ex, null, parms);
		}

		public static void Debug (string format, Exception ex, IErrorContext context, params object[] parms)
		{
			string text = FormatWithFallback (format, parms);
			if (text == null)
				return;

			Debug (text, ex, context);
		}

		static void Debug (string message, Exception ex, IErrorContext context)
		{
			// ex is attached only to a context created here; with a supplied context, the
			// exception reaches loggers only through the appended text.
			if (context == null)
				context = new InternalErrorContext {
					Exception = ex
				};

			var sb = new StringBuilder (message);
			if (ex != null) {
				sb.AppendLine ();
				sb.Append (ex.ToString ());
			}

			WriteToLoggers (LogErrorLevel.Debug, context, sb.ToString ());
		}

		public static void Error (string message)
		{
			Error (message, (IErrorContext) null);
		}

		public static void Error (string format, params object[] parms)
		{
			Error (format, null, parms);
		}

		public static void Error (string format, IErrorContext context)
		{
			Error (format, context, null);
		}

		public static void Error (string format, IErrorContext context, params object[] parms)
		{
			string text = FormatWithFallback (format, parms);
			if (text == null)
				return;

			// Telemetry gets the anonymized text before the entry is queued; WriteToLoggers
			// anonymizes again for the log itself.
			Analytics.session?.PostFault ("xamarininstaller/logging/error", Anonymize (text));
			WriteToLoggers (LogErrorLevel.Error, context, text);
		}

		public static void Exception (string message, Exception ex)
		{
			Exception (message, ex, (IErrorContext) null);
		}

		public static void Exception (string format, Exception ex, params object[] parms)
		{
			Exception (format, ex, null, parms);
		}

		public static void Exception (string format, Exception ex, IErrorContext context, params object[] parms)
		{
			string text = FormatWithFallback (format, parms);
			if (text == null)
				return;

			Exception (text, ex, context);
		}

		static void Exception (string message, Exception ex, IErrorContext context)
		{
			if (context == null)
				context = new InternalErrorContext {
					Exception = ex
				};

			var sb = new StringBuilder (message);
			if (ex != null) {
				sb.AppendLine ();
				sb.Append (ex.ToString ());
			}

			// Telemetry receives only the anonymized message and the exception object, not the
			// appended exception text.
			Analytics.session?.PostFault ("xamarin/installer/taskmanager/exception", Anonymize (message), ex);
			WriteToLoggers (LogErrorLevel.Exception, context, sb.ToString ());
		}

		public static void FileContents (LogErrorLevel level, string filePath, IErrorContext context = null)
		{
			if (String.IsNullOrEmpty (filePath))
				return;

			if (!File.Exists (filePath))
				return;

			// The path itself is queued with the file-path flag set, so the writers know the data
			// names a file rather than holding text, and the path is not anonymized.
			WriteToLoggers (level, context, filePath, true);
		}

		public static void Info (string message)
		{
			Info (message, (IErrorContext) null);
		}

		public static void Info (string format, params object[] parms)
		{
			Info (format, null, parms);
		}

		public static void Info (string format, IErrorContext context)
		{
			Info (format, context, null);
		}

		public static void Info (string format, IErrorContext context, params object[] parms)
		{
			string text = FormatWithFallback (format, parms);
			if (text == null)
				return;

			WriteToLoggers (LogErrorLevel.Info, context, text);
		}

		public static void Warning (string message)
		{
			Warning (message, (IErrorContext) null);
		}

		public static void Warning (string format, params object[] parms)
		{
			Warning (format, null, parms);
		}

		public static void Warning (string format, IErrorContext context)
		{
			Warning (format, context, null);
		}

		public static void Warning (string format, IErrorContext context, params object[] parms)
		{
			string text = FormatWithFallback (format, parms);
			if (text == null)
				return;

			WriteToLoggers (LogErrorLevel.Warning, context, text);
		}

		public static void QuitWriters ()
		{
			// The central writer loop is stopped first and what it left queued is handed on, so
			// the loggers get every entry; then each logger is told to quit and joined in turn.
			quit = true;
			writerThread.Join ();
			IErrorContext queued;
			while (logMessageQueue.TryDequeue (out queued))
				WriteContextToLoggers (queued);
			foreach (var kvp in loggers) {
				var logger = kvp.Value;
				if (logger == null)
					continue;

				try {
					logger.Quit = true;
					var thread = logger.WorkerThread;
					// A join that times out or throws is reported through the fallback writer and
					// does not stop the remaining loggers.
					if (thread != null && !thread.Join (LOGGER_THREAD_JOIN_TIMEOUT))
						BaseLogger.WriteFallback (LogErrorLevel.Error, "Failed to join logger worker thread.");
				} catch (Exception ex) {
					BaseLogger.WriteFallback (LogErrorLevel.Error, String.Format ("Failed to join logger worker thread. {0}", ex.ToString ()));
				}
			}
		}

		public static string Anonymize (string data)
		{
			foreach (var kvp in AnonymizationMappings) {
				string key = kvp.Key;
				string val = kvp.Value;

				// Empty keys are skipped because String.Replace rejects an empty search string.
				// Mappings apply one after another, so a replacement value can itself be matched
				// by a later key.
				if (!String.IsNullOrEmpty (key) && data.Contains (key))
					data = data.Replace (key, val);
			}
			return data;
		}

		static string FormatWithFallback (string format, params object[] parms)
		{
			// Returns null for a null or empty format, which makes every caller drop the message.
			if (String.IsNullOrEmpty (format))
				return null;

			// Without arguments the format is returned untouched, so braces in a plain message
			// such as "{0}%" are written literally.
			if (parms == null || parms.Length == 0)
				return format;

			// A bad format never throws to the caller: a FormatException yields "Invalid format: "
			// plus the format, and any other exception is named by its type.
			try {
				return String.Format (format, parms);
			} catch (FormatException) {
				return "Invalid format: " + format;
			} catch (Exception ex) {
				return "Exception '" + ex.GetType () + "' caught while trying to format: " + format;
			}
		}

		static void WriteToLoggers (LogErrorLevel level, IErrorContext context, string data, bool isFilePath = false)
		{
			// A null message becomes an empty string.
			if (data == null)
				data = String.Empty;
			else if (!isFilePath)
				data = Anonymize (data);

			// A caller's context is reused and its Level, Data and DataIsFilePath are overwritten,
			// so the same object queued twice carries the last values in both entries.
			if (context == null)
				context = new InternalErrorContext {
					Data = data
				};

			context.Level = level;
			context.Data = data;
			context.DataIsFilePath = isFilePath;

			logMessageQueue.Enqueue (context);
		}

		static void WriterWorker ()
		{
			// The inner loop drains everything available before sleeping 100 ms; null entries are
			// discarded.
			while (!quit) {
				while (!logMessageQueue.IsEmpty) {
					IErrorContext context;
					if (logMessageQueue.TryDequeue (out context) && context != null)
						WriteContextToLoggers (context);
				}
				Thread.Sleep (100);
			}
		}

		static void WriteContextToLoggers (IErrorContext context)
		{
			if (context == null)
				return;

			// With no registered logger, the entry goes to the fallback log file instead of being
			// dropped.
			if (loggers.IsEmpty) {
				WriteToFallbackFile (context);
				return;
			}

			foreach (var kvp in loggers) {
				ILogger logger = kvp.Value;
				if (logger == null)
					continue;

				try {
					// Levels compare as enum values, so a logger receives entries at or above its
					// TriggerLevel.
					if (logger.TriggerLevel > context.Level)
						continue;

					logger.Enqueue (context);
				} catch (Exception ex) {
					Console.Error.WriteLine (ex);
					WriteToFallbackFile (context);
				}
			}
		}

		static void WriteToFallbackFile (IErrorContext context)
		{
			// If even the fallback file cannot be written, the text goes through
			// BaseLogger.WriteFallback and the exception goes to standard error.
			try {
				BaseLogger.WriteContextToFile (context, BaseLogger.FallbackLogFilePath);
			} catch (Exception ex) {
				BaseLogger.WriteFallback (context.Level, BaseLogger.GetTextFromContext (context));
				Console.Error.WriteLine (ex);
			}
		}
	}
}
