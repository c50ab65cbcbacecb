using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support {
	/// <summary>
	/// Producer-consumer queue: items are handed to onDequeued in order, on the queue's own thread.
	/// </summary>
	public class PCQueue<T> : IDisposable {
		public Action<T> onDequeued;

		readonly BlockingCollection<T> _items;

		readonly CancellationTokenSource _stop = new CancellationTokenSource();

		public PCQueue(string name, ThreadPriority priority, int capacity) {
			_items = new BlockingCollection<T>(capacity);
			new Thread(Run) { Name = name, Priority = priority, IsBackground = true }.Start();
		}

		/// <summary>
		/// Waits while the queue is full.
		/// </summary>
		public void Enqueue(T item) {
			try {
				_items.Add(item, _stop.Token);
			} catch (OperationCanceledException) {
			}
		}

		public bool TryEnqueue(T item) {
			return !_stop.IsCancellationRequested && _items.TryAdd(item);
		}

		public void Clear() {
			T item;
			while (_items.TryTake(out item)) {
			}
		}

		public void Dispose() {
			_stop.Cancel();
		}

		void Run() {
			try {
				foreach (T item in _items.GetConsumingEnumerable(_stop.Token))
					onDequeued?.Invoke(item);
			} catch (OperationCanceledException) {
			}
		}
	}
}
