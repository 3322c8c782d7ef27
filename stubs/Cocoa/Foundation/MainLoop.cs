// Stand-in of the macOS main run loop: one thread runs posted work in order; nested loops serve modals.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Foundation
{
	public static class MainLoop
	{
		static readonly BlockingCollection<Action> queue = new BlockingCollection<Action> ();
		static Thread mainThread;
		static int depth, stopDepth = int.MaxValue;
		static volatile bool stopAll;

		// Called on the main thread after each action (the text screen redraws there).
		public static Action AfterAction { get; set; }
		// Called with an exception that an action let escape; without it the exception ends the loop.
		public static Action<Exception> OnError { get; set; }

		public static bool IsMainThread => mainThread == null || Thread.CurrentThread == mainThread;
		public static int Depth => depth;
		public static int Pending => queue.Count;

		// Makes the calling thread the main thread (before the loop runs).
		public static void Attach ()
		{
			if (mainThread == null)
				mainThread = Thread.CurrentThread;
			if (IsMainThread && !(SynchronizationContext.Current is Context))
				SynchronizationContext.SetSynchronizationContext (new Context ());
		}

		public static void Post (Action action) => queue.Add (action);

		public static void Invoke (Action action)
		{
			if (IsMainThread) {
				action ();
				return;
			}
			using (var done = new ManualResetEventSlim ()) {
				Exception error = null;
				Post (() => {
					try { action (); } catch (Exception e) { error = e; } finally { done.Set (); }
				});
				done.Wait ();
				if (error != null)
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture (error).Throw ();
			}
		}

		// Runs posted work on the calling thread until Stop is called for this level (or StopAll).
		public static void Run () => Run (null);

		// Runs posted work until `done` answers true (checked after each action and on each wake-up).
		public static void Run (Func<bool> done)
		{
			Attach ();
			int level = Interlocked.Increment (ref depth);
			try {
				while (!stopAll && stopDepth > level && (done == null || !done ())) {
					if (!queue.TryTake (out var action, 100))
						continue;
					try {
						action ();
					} catch (Exception e) when (OnError != null) {
						OnError (e);
					}
					AfterAction?.Invoke ();
				}
			} finally {
				if (stopDepth >= level)
					stopDepth = int.MaxValue;
				Interlocked.Decrement (ref depth);
			}
		}

		// Ends the innermost running loop; safe from any thread.
		public static void Stop ()
		{
			stopDepth = Math.Min (stopDepth, Math.Max (depth, 1));
			Wake ();
		}

		// Ends every running loop (the program is exiting).
		public static void StopAll ()
		{
			stopAll = true;
			Wake ();
		}

		// Wakes the loop so that it checks its end condition (and redraws).
		public static void Wake () => Post (() => { });

		sealed class Context : SynchronizationContext
		{
			public override void Post (SendOrPostCallback d, object state) => MainLoop.Post (() => d (state));
			public override void Send (SendOrPostCallback d, object state) => Invoke (() => d (state));
			public override SynchronizationContext CreateCopy () => this;
		}
	}
}
