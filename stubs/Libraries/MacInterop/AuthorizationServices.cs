// Replacement of the outside macOS interop library (small working stand-in): a privileged run is the command run as it is, through the common command runner.
using System;

using Xamarin.Installer.Common;

namespace MonoDevelop.MacInterop
{
	public class AuthorizationServices
	{
		public string Prompt { get; }

		/// <summary>
		/// There is no privilege dialog here: the prompt is only logged when a command runs.
		/// </summary>
		public AuthorizationServices (string prompt)
		{
			Prompt = prompt;
		}

		/// <summary>
		/// Runs the command and feeds each standard output line with <paramref name="state"/> to
		/// <paramref name="lineProcessor"/> when one is given. Returns the whole output.
		/// </summary>
		public string Run<T> (Action<string, T> lineProcessor, T state, bool redirectErrorOutput, out int exitCode, string command, params string[] args)
		{
			Logger.Log ("Privileged run requested ({0})", Prompt);
			Action<string> lines = null;
			if (lineProcessor != null)
				lines = line => lineProcessor (line, state);
			return CommonUtilities.Run (null, command, out exitCode, redirectErrorOutput, null, lines, args);
		}
	}
}
