using Crestron.SimplSharp;
using System;
using System.Reflection;

using SOLNOTEC.Support;

namespace SOLNOTEC.License {
	public class SOLNOTECDebugSwitch : IDisposable {
		public Action<bool> onChanged;
		public Action<string, Exception> onException;
		public Action<string> onConsole;
		public Func<bool> alsoOn;

		bool _on;
		Assembly _assembly;
		string _driverName;
		string _driverVersion = "?";
		bool _onWithDebugLine;
		SOLNOTECFileFlag _localFile;
		SOLNOTECFileFlag _globalFile;
		SOLNOTECLogger _logger = new SOLNOTECLogger();
		SOLNOTECPolling _polling;
		bool _alsoOn;
		bool _disposed;
		readonly object _onDBGSwitchWasDetectedAccess = new object();

		/// <summary>
		/// atStart keeps the switch on for the object's whole life, because _onWithDebugLine is
		/// part of every later evaluation.
		/// </summary>
		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart) {
			_assembly = assembly;
			_driverName = module;
			_onWithDebugLine = atStart;
			_on = atStart;
			if (_on)
				LoggingStart();
		}

		public SOLNOTECLogger Logger {
			get {
				return _logger;
			}
		}

		public bool isOn {
			get {
				return _on;
			}
		}

		public string driverVersion {
			get {
				return _driverVersion;
			}
		}

		public void Dispose() {
			onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose()");
			_disposed = true;
			_polling?.Dispose();
			_localFile?.Dispose();
			_globalFile?.Dispose();
			Logger?.Stop();
		}

		/// <summary>
		/// Assign alsoOn before calling this; when it is null, no polling is set up.
		/// </summary>
		public void Start() {
			string assemblyName = _assembly.GetName().Name;
			_driverVersion = SOLNOTECLicenseFiles.driverVersion(_assembly);
			if (_driverVersion == string.Empty)
				_driverVersion = "?";
			onConsole?.Invoke("SOLNOTECDebugSwitch.Start(), for " + assemblyName);
			if (_onWithDebugLine)
				CrestronConsole.PrintLine(_driverName + " Driver v" + _driverVersion + ": Debug turned on at driver init");

			_localFile = new SOLNOTECFileFlag("\\user", assemblyName);
			_globalFile = new SOLNOTECFileFlag("\\user", "debug");
			foreach (SOLNOTECFileFlag f in new[] { _localFile, _globalFile }) {
				f.onException = OnException;
				f.onChanged = OnFlagChanged;
				f.Start();
			}

			if (alsoOn == null)
				return;
			_polling = new SOLNOTECPolling();
			_polling.lowPriority = false;
			_polling.onException = OnException;
			_polling.onTimedout = CheckIfAlsoOn;
			_polling.Start(30);
			CheckIfAlsoOn();
		}

		/// <summary>
		/// An exception from alsoOn counts as false, and only a change in the result triggers a new
		/// evaluation.
		/// </summary>
		void CheckIfAlsoOn() {
			if (_disposed)
				return;
			bool on = false;
			try {
				on = alsoOn?.Invoke() ?? false;
			} catch (Exception ex) {
				onException?.Invoke("CheckIfAlsoOn()", ex);
			}
			if (on == _alsoOn)
				return;
			_alsoOn = on;
			OnDBGSwitchWasDetected();
		}

		public void Log(string message) {
			Logger.Log(message);
		}

		void OnFlagChanged(bool set) {
			OnDBGSwitchWasDetected();
		}

		void OnException(string name, Exception ex) {
			onException?.Invoke(name, ex);
		}

		void OnDBGSwitchWasDetected() {
			onConsole?.Invoke("SOLNOTECDebugSwitch.OnDBGSwitchWasDetected()");
			if (_disposed) {
				return;
			}
			bool on;
			// The lock serializes the file flag, poll and callback triggers; onChanged runs only
			// after the lock is released.
			lock (_onDBGSwitchWasDetectedAccess) {
				on = _onWithDebugLine || _alsoOn || (_localFile?.isSet ?? false) || (_globalFile?.isSet ?? false);
				if (on == isOn)
					return;
				CrestronConsole.PrintLine(_driverName + " Driver v" + _driverVersion + ", debug " + (on ? "ON=======================" : "OFF"));
				_on = on;
				if (on)
					LoggingStart();
			}
			onChanged?.Invoke(on);
		}

		/// <summary>
		/// Keeps any displayMessage already assigned; only Dispose stops the logging.
		/// </summary>
		void LoggingStart() {
			Logger.Start();
			if (Logger.displayMessage == null)
				Logger.displayMessage = (s) => CrestronConsole.PrintLine(_driverName + " Driver v" + s);
		}
	}
}
