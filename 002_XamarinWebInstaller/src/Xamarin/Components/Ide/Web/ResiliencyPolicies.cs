/*
 * Builds a Polly policy that retries an action only after a TimeoutException.
 */
using Polly;
using System;
using Xamarin.Web.Installer;

namespace Xamarin.Components.Ide.Web
{
	public static class ResiliencyPolicies
	{
		public static Policy RetryIfTimeout(int numberOfRetries, Action actionToPerformOnRetry = null)
		{
			// With 5 retries an action runs up to six times, and each retry waits one second.
			return Policy.Handle<TimeoutException>()
				.WaitAndRetry(
					numberOfRetries,
					retryAttempt => TimeSpan.FromSeconds(1),
					(exception, timespan) => {
						Log.Warning($"[Resiliency.Polly.Policies]: Delegate has thrown {exception}, retrying...");
						actionToPerformOnRetry?.Invoke();
					}
				);
		}
	}
}
