using System;

namespace SOLNOTEC.Support {
	/// <summary>
	/// While started, hands each logged message to displayMessage.
	/// </summary>
	public class SOLNOTECLogger {
		public Action<string> displayMessage;

		volatile bool _started;

		public void Start() {
			_started = true;
		}

		public void Stop() {
			_started = false;
		}

		public void Log(string message) {
			if (_started)
				displayMessage?.Invoke(message);
		}
	}
}
