/*
 * Writes log entries to a file at a fixed path, creating its parent directory at construction when
 * the file does not exist yet.
 */
using System;
using System.IO;

namespace Xamarin.Web.Installer
{
	public class FileLogger : BaseLogger
	{
		string outputPath;

		/// <summary>
		/// Set after the first CannotWriteLogFileException; from then on Write returns at once.
		/// </summary>
		bool loggingImpossible = false;

		public FileLogger (string outputPath,
			bool createParentDirectory = true)
		{
			if (string.IsNullOrEmpty (outputPath))
				throw new ArgumentException ("outputPath");

			this.outputPath = outputPath;

			// Passing false for createParentDirectory skips the directory check.
			if (createParentDirectory && !File.Exists (outputPath)) {
				string parentDir = Path.GetDirectoryName (outputPath);
				if (!Directory.Exists (parentDir))
					Directory.CreateDirectory (parentDir);
			}
		}

		protected override void Write (IErrorContext context)
		{
			if (loggingImpossible) {
				// If log file writing stops working once,
				// don't keep trying, in the name of efficiency
				return;
			}
			try {
				WriteContextToFile (context, outputPath);
			} catch (CannotWriteLogFileException) {
				loggingImpossible = true;
			} catch {
				// Other Exceptions are presumably unimportant, so just
				// ignore them
			}
		}
	}
}
