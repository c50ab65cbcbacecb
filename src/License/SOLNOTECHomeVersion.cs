/*
 * Reads the control system version from the PROGCOMMENTS console output and caches it once it is
 * found. A failed read is retried on later calls, and after the third failure at most once a
 * minute.
 */
using Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License {
	public static class SOLNOTECHomeVersion {
		public static Action<string> onConsole;
		public static Action<string, Exception> onException;

		public static string version() {
			onConsole?.Invoke("SOLNOTECHomeVersion.version()");
			lock (_lockObject) {
				checkVersion();
				return _version;
			}
		}

		/// <summary>
		/// Compares major, then minor; version 2.8, for example, satisfies atLeast(2,5) and
		/// atLeast(2,8) but not atLeast(3,0). The unknown argument is returned while no version has
		/// been found.
		/// </summary>
		public static bool atLeast(int major, int minor, bool unknown = false) {
			onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast({major},{minor})");
			lock (_lockObject) {
				checkVersion();
				if (_version == string.Empty)
					return unknown;
				return _major > major || (_major == major && _minor >= minor);
			}
		}

		static void checkVersion() {
			if (_version != string.Empty)
				return;
			// The first three attempts run on every call; later ones wait until 60000 ms have
			// passed since the last attempt.
			if (_retries >= 3 && Environment.TickCount - _retryMs < 60000)
				return;
			_retries++;
			_retryMs = Environment.TickCount;
			onConsole?.Invoke($"SOLNOTECHomeVersion.checkVersion() retry: {_retries}");

			try {
				string response = string.Empty;

				bool sent = CrestronConsole.SendControlSystemCommand("PROGCOMMENTS", ref response);
				Match m = matchVersion(response);
				onConsole?.Invoke($"SOLNOTECHomeVersion.checkVersion() sent={sent}, success={m.Success}");
				if (!m.Success)
					return;
				_major = int.Parse(m.Groups[2].Value);
				_minor = int.Parse(m.Groups[3].Value);
				_version = m.Groups[1].Value;
			} catch (Exception ex) {
				onException?.Invoke("SOLNOTECHomeVersion.checkVersion()", ex);
			}
		}

		static Match matchVersion(string response) {
			onConsole?.Invoke("SOLNOTECHomeVersion.matchVersion()");
			// V2.008.0024
			var m = Match.Empty;
			foreach (string p in new[] { "===CUE===", "CNX" }) {
				// Leading zeros in the minor and patch parts are skipped, so the sample in the
				// comment above gives major 2 and minor 8.
				m = Regex.Match(response ?? string.Empty, Regex.Escape(p) + @"\s+.+?V?((\d+)\.0*(\d+)\.0*(\d+))");
				if (m.Success)
					break;
			}
			return m;
		}

		static readonly object _lockObject = new object();
		static string _version = string.Empty;
		static int _retries;
		static int _retryMs;
		static int _major, _minor;
	}
}
