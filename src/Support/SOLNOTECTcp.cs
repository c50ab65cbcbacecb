/*
 * Keeps a TCP link alive on a background thread and reports what it receives through callbacks.
 * Link checks the host, bumps a link number and starts Run. Run connects, hands the socket to
 * Connection and reconnects as allowed. UnLink and Dispose bump the number so that any running
 * thread stops at its next check. _socket is shared between the thread and TxAppend, and it is
 * cleared under _access.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support {
	/// <summary>
	/// TCP client that keeps a link to host:port on its own thread: raises onRx with the bytes
	/// received, reconnects when autoReconnect is set, and drops a connection that stays silent for
	/// heartbeatTimeout seconds after an onHeartbeat.
	/// </summary>
	public class SOLNOTECTcp : IDisposable {
		public const int reconnectMs = 1000;

		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<Exception> onInvalidAddress;
		public Action onConnected;
		public Action onReconnected;
		public Action onDisconnected;
		public Action<byte[]> onRx;
		public Action onHeartbeat;
		public bool autoReconnect;
		public bool traceRx;
		public int heartbeatInterval; // s, 0 for none
		public int heartbeatTimeout; // s, 0 for none

		readonly object _access = new object();

		volatile Socket _socket;

		volatile bool _isLinked;

		/// <summary>
		/// Link number: Link and UnLink both increment it, and a Run thread keeps working only
		/// while the number it was started with is still current.
		/// </summary>
		int _link;

		public bool isLinked {
			get {
				return _isLinked;
			}
		}

		public bool isConnected {
			get {
				return _socket != null;
			}
		}

		public bool Link(string host, int port, bool now) {
			onConsole?.Invoke($"SOLNOTECTcp.Link({host},{port},{now})");
			try {
				// The host is resolved only to check it. A failure raises onInvalidAddress and
				// returns false without starting a thread, and the thread resolves the name again
				// when it connects.
				Dns.GetHostAddresses(host);
			} catch (Exception ex) {
				onInvalidAddress?.Invoke(ex);
				return false;
			}
			int link;
			lock (_access) {
				link = ++_link;
				_isLinked = true;
			}
			// Linking again without UnLink is allowed; the older thread sees a stale number and
			// exits.
			new Thread(() => Run(host, port, now, link)) { Name = "SOLNOTECTcp", IsBackground = true }.Start();
			return true;
		}

		public void UnLink() {
			onConsole?.Invoke("SOLNOTECTcp.UnLink()");
			Socket s;
			lock (_access) {
				_link++;
				_isLinked = false;
				s = _socket;
				_socket = null;
			}
			// The socket is disposed outside the lock, which makes the Poll or Receive running in
			// Connection throw ObjectDisposedException, and that exception is caught there.
			s?.Dispose();
		}

		public void Dispose() {
			onConsole?.Invoke("SOLNOTECTcp.Dispose()");
			UnLink();
		}

		public void TxAppend(string text, string ending) {
			onConsole?.Invoke("SOLNOTECTcp.TxAppend " + text);
			Socket s = _socket;
			if (s == null)
				return;
			byte[] data = Encoding.ASCII.GetBytes(text + ending);
			try {
				// Locking on the socket keeps sends from different threads from interleaving.
				lock (s)
					s.Send(data);
			} catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) {
				onConsole?.Invoke("SOLNOTECTcp.TxAppend failed: " + ex.Message);
			}
		}

		bool isCurrent(int link) {
			return Volatile.Read(ref _link) == link;
		}

		void Run(string host, int port, bool now, int link) {
			onConsole?.Invoke($"SOLNOTECTcp.Run({host},{port})");
			bool first = true;
			// first stays true until one connection has been made. Failed first attempts therefore
			// retry every reconnectMs whatever autoReconnect says, while after a connection ends,
			// the loop goes on only if autoReconnect is set.
			for (bool wait = !now; isCurrent(link); wait = true) {
				if (wait) {
					Thread.Sleep(reconnectMs);
					if (!isCurrent(link) || !first && !autoReconnect)
						return;
				}
				var c = new TcpClient();
				try {
					c.Connect(host, port);
				} catch (SocketException ex) {
					onConsole?.Invoke($"SOLNOTECTcp.Run() {host}:{port} {ex.Message}");
					c.Dispose();
					continue;
				}
				lock (_access) {
					// The number is checked again under the lock, so an UnLink that ran during
					// Connect cannot leave a live socket stored.
					if (!isCurrent(link)) {
						c.Dispose();
						return;
					}
					_socket = c.Client;
				}
				Connection(c, link, first);
				first = false;
			}
		}

		void Connection(TcpClient c, int link, bool first) {
			Socket s = c.Client;
			var buffer = new byte[1024];
			int rx = Environment.TickCount, beat = rx;
			try {
				onConsole?.Invoke("SOLNOTECTcp.Connection() " + s.RemoteEndPoint);
				onConnected?.Invoke();
				if (!first)
					onReconnected?.Invoke();
				while (isCurrent(link)) {
					// Polls for 200 ms at a time, so heartbeats and link checks still run while
					// the peer is silent.
					if (s.Poll(200000, SelectMode.SelectRead)) {
						int n = s.Receive(buffer);
						// A read of zero bytes means the peer closed the connection.
						if (n == 0)
							break;
						rx = Environment.TickCount;
						var data = new byte[n];
						Array.Copy(buffer, data, n);
						if (traceRx)
							onConsole?.Invoke("SOLNOTECTcp.Rx " + Encoding.ASCII.GetString(data));
						onRx?.Invoke(data);
						continue;
					}
					int ms = Environment.TickCount;
					// Counts only when a heartbeat has been sent since the last receive (rx before
					// beat), measured from that heartbeat. For example, with a timeout of 5, a
					// beat at tick 10000 and the last data at 9000, the link drops from tick
					// 15000. Differences of TickCount values survive wraparound.
					if (heartbeatTimeout > 0 && rx - beat < 0 && ms - beat >= heartbeatTimeout * 1000) {
						onConsole?.Invoke("SOLNOTECTcp.Connection() heartbeat timed out");
						break;
					}
					// Heartbeats are spaced from the previous beat, whether or not data arrived in
					// between.
					if (heartbeatInterval > 0 && ms - beat >= heartbeatInterval * 1000) {
						beat = ms;
						onHeartbeat?.Invoke();
					}
				}
			} catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) {
				onConsole?.Invoke("SOLNOTECTcp.Connection() " + ex.Message);
			} catch (Exception ex) {
				onException?.Invoke("SOLNOTECTcp.Connection()", ex);
			}
			lock (_access) {
				// The socket is cleared only if it is still this connection's, so one stored by a
				// newer link is kept.
				if (_socket == s)
					_socket = null;
			}
			c.Dispose();
			// After UnLink or Dispose the number is stale, so a deliberate drop raises no
			// onDisconnected.
			if (isCurrent(link))
				onDisconnected?.Invoke();
		}
	}
}
