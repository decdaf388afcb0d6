using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;

namespace TrayProcessSniper {
// Runs slow work one job at a time on its own thread, keeping
// the interface thread that owns the icon responsive.
internal static class Background {
	private static Control invoker;
	private static BlockingCollection<System.Action> queue;
	private static Thread thread;

	public static void Start (Control uiInvoker) {
		invoker = uiInvoker;
		queue = new BlockingCollection<System.Action> ();
		thread = new Thread (() => {
			foreach (var action in queue.GetConsumingEnumerable ()) action ();
		}) { IsBackground = true };
		thread.Start ();
	}

	public static void Run<T> (System.Func<T> work, System.Action<T> done) {
		// Read once, so the job knows whether it was queued or is running inline.
		var current = queue;
		System.Action job = () => {
			T result;
			try { result = work (); }
			catch (System.Exception) { return; } // a failed check just doesn't tell us
			if (done == null) return;
			if (current == null) { done (result); return; } // ran inline on the caller's thread
			// done runs on the thread that owns invoker.
			try { invoker.BeginInvoke (new System.Action (() => done (result))); }
			catch (System.InvalidOperationException) { } // the UI closed meanwhile
		};
		if (current == null) job (); // before it has started, or after it has stopped
		else current.Add (job);
	}

	// Finishes the jobs that are queued and lets the thread exit.
	public static void Stop () {
		var q = queue;
		if (q == null) return;
		// Cleared first, so Run calls from here on run inline instead of queuing.
		queue = null;
		q.CompleteAdding ();
		// Waits up to 5 seconds; being a background thread, it never keeps the process alive.
		thread.Join (5000);
	}
}
}
