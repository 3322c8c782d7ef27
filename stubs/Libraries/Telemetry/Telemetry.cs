// Plain stand-in of the maker's telemetry library: a session that writes each event to standard error and sends nothing anywhere.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.VisualStudio.Telemetry
{
	/// <summary>
	/// Each post kind turns its arguments into properties, joins them after the session's shared
	/// ones under a lock, drops null values and writes them as key=value pairs through one writer.
	/// </summary>
	public enum TelemetryResult
	{
		Success,
		Failure,
		UserFault,
	}

	public class TelemetryEvent
	{
		public string Name { get; }
		public IDictionary<string, object> Properties { get; } = new Dictionary<string, object> ();

		public TelemetryEvent (string eventName)
		{
			Name = eventName;
		}
	}

	public static class TelemetryService
	{
		public static TelemetrySession CreateAndGetDefaultSession (string culture, string appInsightsKey)
		{
			return new TelemetrySession ();
		}
	}

	/// <summary>
	/// Events are only written (as "telemetry: ..." lines) while the session is started and opted in.
	/// </summary>
	public class TelemetrySession : IDisposable
	{
		readonly Dictionary<string, object> shared = new Dictionary<string, object> ();
		bool started;

		public bool IsOptedIn { get; set; }

		public void Start ()
		{
			started = true;
		}

		public void SetSharedProperty (string name, object value)
		{
			lock (shared)
				shared [name] = value;
		}

		public void PostEvent (TelemetryEvent telemetryEvent)
		{
			Write (telemetryEvent.Name, telemetryEvent.Properties);
		}

		public void PostOperation (string eventName, TelemetryResult result, string resultSummary = null)
		{
			Write (eventName, new Dictionary<string, object> { { "Result", result }, { "Summary", resultSummary } });
		}

		public void PostFault (string eventName, string description, Exception exception = null)
		{
			Write (eventName, new Dictionary<string, object> { { "Fault", description }, { "Exception", exception?.GetType ().FullName } });
		}

		void Write (string name, IDictionary<string, object> properties)
		{
			if (!started || !IsOptedIn)
				return;
			IEnumerable<KeyValuePair<string, object>> all;
			lock (shared)
				all = shared.Concat (properties).Where (kvp => kvp.Value != null).ToList ();
			Console.Error.WriteLine ("telemetry: {0} {1}", name, String.Join ("; ", all.Select (kvp => kvp.Key + "=" + kvp.Value)));
		}

		public void Dispose ()
		{
			started = false;
		}
	}
}
