/*
 * Turns the NSError from a failed download into an exception that keeps the error's localized
 * description, recovery suggestion, recovery options and numeric code, and builds Message from
 * those parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Foundation;

namespace Xamarin.Web.Installer
{
	public class DownloadException : Exception
    {
		public string FailureDescription { get; private set; }

		public IEnumerable<string> RecoveryOptions { get; private set; }

		public string RecoverySuggestion { get; private set; }

		public int Code { get; private set; }

		public DownloadException(NSError error) : base(error.LocalizedDescription)
		{
			FailureDescription = error.LocalizedDescription;

			RecoveryOptions = error.LocalizedRecoveryOptions;
			RecoverySuggestion = error.LocalizedRecoverySuggestion;
			Code = (int)error.Code;	
		}

		/// <summary>
		/// Builds multi-line text that starts with a blank line and then gives the code and the
		/// tab-indented failure reason; a suggestion section and an options section follow only
		/// when they have content. All options are appended one after another on a single line.
		/// </summary>
		public override string Message
		{
			get
			{
				var stringBuilder = new StringBuilder();

				stringBuilder.AppendLine();
				stringBuilder.Append($"Error Code: {Code}");

				stringBuilder.AppendLine();
				stringBuilder.Append("Failure Reason:");

				stringBuilder.AppendLine();
				stringBuilder.Append($"\t{FailureDescription}");

				stringBuilder.AppendLine();

				if (!string.IsNullOrEmpty(RecoverySuggestion))
				{
					stringBuilder.Append("Recovery Suggestion:");
					stringBuilder.AppendLine();

					stringBuilder.Append(RecoverySuggestion);

					stringBuilder.AppendLine();
				}

				if (RecoveryOptions != null && RecoveryOptions.Any())
				{
					stringBuilder.Append("\tRecovery Options:");
					stringBuilder.AppendLine();

					foreach(var option in RecoveryOptions)
					{
						stringBuilder.Append(option);
					}

					stringBuilder.AppendLine();
				}

				return stringBuilder.ToString();
			}
		}
    }
}
