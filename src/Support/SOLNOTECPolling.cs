/*
 * Runs onTimedout once per period on its own background thread. The first call comes one full
 * period after Start, not at Start. Dispose sets the stop event, which ends the wait at once; an
 * exception from the callback is reported and the loop keeps going.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support {
	/// <summary>
	/// Calls onTimedout once each period, on its own thread, until disposed.
	/// </summary>
	public class SOLNOTECPolling : IDisposable {
		public Action onTimedout;
		public Action<string, Exception> onException;
		public bool lowPriority = true;

		readonly ManualResetEvent _stop = new ManualResetEvent(false);

		public void Start(int seconds) {
			ThreadPriority priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal;
			// Each Start call starts another thread, and all of them share the one stop event.
			new Thread(() => Run(seconds)) { Name = "SOLNOTECPolling", Priority = priority, IsBackground = true }.Start();
		}

		public void Dispose() {
			_stop.Set();
		}

		void Run(int seconds) {
			while (!_stop.WaitOne(seconds * 1000)) {
				try {
					onTimedout?.Invoke();
				} catch (Exception ex) {
					onException?.Invoke("SOLNOTECPolling.onTimedout()", ex);
				}
			}
		}
	}
}
