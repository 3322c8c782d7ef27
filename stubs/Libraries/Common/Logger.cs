// Replacement of the outside installer common library (small working stand-in): the log adapter through which the library's messages reach the installer's log.
using System;

namespace Xamarin.Installer.Common
{
	public enum OperationStatus
	{
		Success,
		Failure,
	}

	public interface ILogAdapter
	{
		void Debug (string format, params object[] args);
		void Info (string format, params object[] args);
		void Warning (string format, params object[] args);
		void Error (string format, params object[] args);
		void Exception (string format, Exception ex, params object[] args);
		void SetOperationStatus (OperationStatus status);
	}

	/// <summary>
	/// Library messages go to <see cref="LogAdapter"/>; with none set, warnings and errors go to standard error.
	/// </summary>
	public static class Logger
	{
		public static ILogAdapter LogAdapter { get; set; }

		internal static void Log (string format, params object[] args)
		{
			LogAdapter?.Debug (format, args);
		}

		internal static void Info (string format, params object[] args)
		{
			LogAdapter?.Info (format, args);
		}

		internal static void Warn (string format, params object[] args)
		{
			if (LogAdapter != null)
				LogAdapter.Warning (format, args);
			else
				Console.Error.WriteLine (format, args);
		}

		internal static void Error (string format, Exception ex, params object[] args)
		{
			if (LogAdapter != null)
				LogAdapter.Exception (format, ex, args);
			else
				Console.Error.WriteLine (String.Format (format, args) + " " + ex);
		}
	}
}
