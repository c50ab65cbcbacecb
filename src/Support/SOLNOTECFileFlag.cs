/*
 * Reports whether a file exists at folder\name. Start checks once at once and then again every
 * checkSeconds on a SOLNOTECPolling thread. onChanged fires only when the answer flips, and since
 * the flag starts false, a file that is missing at Start raises nothing. Errors from the check go
 * to onException.
 */
using Crestron.SimplSharp.CrestronIO;
using System;

namespace SOLNOTEC.Support {
	/// <summary>
	/// Set while a file named name exists in folder; checked at Start, then every checkSeconds.
	/// </summary>
	public class SOLNOTECFileFlag : IDisposable {
		public const int checkSeconds = 10;

		public Action<bool> onChanged;
		public Action<string, Exception> onException;

		readonly string _path;

		readonly SOLNOTECPolling _polling = new SOLNOTECPolling();

		volatile bool _isSet;

		public SOLNOTECFileFlag(string folder, string name) {
			_path = folder + "\\" + name;
			_polling.onTimedout = check;
		}

		public bool isSet {
			get {
				return _isSet;
			}
		}

		public void Start() {
			check();
			_polling.Start(checkSeconds);
		}

		public void Dispose() {
			_polling.Dispose();
		}

		void check() {
			try {
				bool set = File.Exists(_path);
				// An unchanged answer returns early, so repeated checks raise no duplicate events.
				if (set == _isSet)
					return;
				_isSet = set;
				onChanged?.Invoke(set);
			} catch (Exception ex) {
				onException?.Invoke("SOLNOTECFileFlag.check() " + _path, ex);
			}
		}
	}
}
