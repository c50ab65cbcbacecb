/*
 * Drives a C-Bus interface over TCP. Link checks the settings, builds the numbered CBusLight list
 * and connects, and on connect the code queues a join sequence and block level reads. Outgoing
 * commands pass through _sends, where OnSendsDequeued appends a rotating confirmation tag and
 * waits up to 2 s for OnRx to signal the matching reply through _confirmReceived. OnRx splits
 * incoming bytes into confirmations and hex lines. The lines and internal markers go through
 * _packets to OnPacketsDequeued, which decodes level and on/off reports into OnGroupLevel, and
 * that raises onUpdate for the lights affected. _isLinked and _isOnline gate sending and
 * availability across these paths.
 */
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Device.CBus {
	public class CPLLCCBus : SOLNOTECBaseActions {
		public const int defaultPort = 10001;
		public const int applicationDefault = 56;
		public const int applicationMin = 48;
		public const int applicationMax = 95;
		public const int groupMax = 255;
		public const int lightsMax = 255;
		public const long cRaiseMs = 8000;

		/// <summary>
		/// Guards _lights; code outside the lock works on the sorted copy returned by Lights.
		/// </summary>
		readonly object _lightsAccess = new object();

		readonly SOLNOTECTcp _ipClient = new SOLNOTECTcp { autoReconnect = true };

		/// <summary>
		/// Holds received hex lines plus the internal markers "LinkedToNetwork" and "HLO", all
		/// handled by OnPacketsDequeued.
		/// </summary>
		readonly PCQueue<string> _packets = new PCQueue<string>("CBusPackets", ThreadPriority.Normal, 100);

		/// <summary>
		/// Holds outgoing commands; OnSendsDequeued sends each one and waits for its confirmation
		/// before it returns.
		/// </summary>
		readonly PCQueue<string> _sends = new PCQueue<string>("CBusSends", ThreadPriority.Normal, 1000);

		/// <summary>
		/// Set by OnRx or HasConfirmationLine when a reply arrives, and by OnLoseConnection and
		/// Dispose so that a waiting send wakes up and stops.
		/// </summary>
		readonly ManualResetEvent _confirmReceived = new ManualResetEvent(false);

		readonly Dictionary<int, CBusLight> _lights = new Dictionary<int, CBusLight>(); // Number -> light

		/// <summary>
		/// Blocks (group &amp; 0xE0) that already have a level request queued; readBlock skips any
		/// block already here, so repeated reads of one block collapse into one request.
		/// </summary>
		readonly HashSet<int> _levelStatesSent = new HashSet<int>(); // block

		/// <summary>
		/// Hex digits of the line being received; any character other than 0-9 or A-F clears it,
		/// and CR or LF moves it into _packets.
		/// </summary>
		readonly StringBuilder _collectHex = new StringBuilder();

		/// <summary>
		/// When true, testingWasChanged routes the TCP client's console output to onConsole.
		/// </summary>
		bool _testing;

		/// <summary>
		/// _isLinked means the TCP session is up and was set up by OnConnected; _isOnline means the
		/// network join was also confirmed. OnLoseConnection clears both.
		/// </summary>
		volatile bool _isLinked;

		volatile bool _isOnline;

		volatile bool _isDisposed;

		string _host = string.Empty;

		int _port = defaultPort;

		int _application = applicationDefault;

		/// <summary>
		/// Tag appended to the command now awaiting confirmation; HasConfirmationLine ignores
		/// replies that carry any other tag.
		/// </summary>
		volatile char _sendConfirmPrefix;

		/// <summary>
		/// Reply for the current send: '.' means confirmed, '#' means rejected, '!' means a resend
		/// was asked for.
		/// </summary>
		volatile char _receiveConfirmation;

		/// <summary>
		/// Index into CBusPacket.cConfirmations for the next tag; it wraps around and is reset on
		/// each connect.
		/// </summary>
		int _confirmCount;

		/// <summary>
		/// Wires the TCP client callbacks and the two queue handlers; the heartbeat settings make
		/// OnHeartbeat poll while linked.
		/// </summary>
		public CPLLCCBus() {
			_ipClient.onException = OnException;
			_ipClient.onInvalidAddress = OnInvalidAddress;
			_ipClient.onConnected = OnConnected;
			_ipClient.onReconnected = OnReconnected;
			_ipClient.onDisconnected = OnDisconnected;
			_ipClient.onRx = OnRx;
			_ipClient.traceRx = false;
			_ipClient.heartbeatInterval = 60;
			_ipClient.heartbeatTimeout = 10;
			_ipClient.onHeartbeat = OnHeartbeat;
			_packets.onDequeued = OnPacketsDequeued;
			_sends.onDequeued = OnSendsDequeued;
		}

		public int Port {
			get {
				return _port;
			}
		}

		public int Application {
			get {
				return _application;
			}
		}

		void OnApplication(int application) {
			_application = application;
		}

		public bool isConnected {
			get {
				return _isOnline;
			}
		}

		/// <summary>
		/// Returns a new list sorted by ID, so callers can iterate over it while other threads
		/// change _lights.
		/// </summary>
		public List<CBusLight> Lights {
			get {
				lock (_lightsAccess)
					return _lights.Values.OrderBy(l => l.ID).ToList();
			}
		}

		/// <summary>
		/// The flags are cleared and the event is set before anything is disposed, so a send
		/// blocked in WaitOne returns and sees _isDisposed instead of touching disposed objects.
		/// </summary>
		public override void Dispose() {
			onConsole?.Invoke("CPLLCCBus.Dispose()");
			_isDisposed = true;
			_isLinked = false;
			_isOnline = false;
			_ipClient.UnLink();
			_confirmReceived.Set();
			_ipClient.Dispose();
			_packets.Dispose();
			_sends.Dispose();
			_confirmReceived.Dispose();
			base.Dispose();
		}

		public void setTesting(bool testing) {
			onConsole?.Invoke($"CPLLCCBus.setTesting({testing})");
			_testing = testing;
			testingWasChanged();
		}

		/// <summary>
		/// Also hands the console to every light now in the list.
		/// </summary>
		public void setConsole(Action<string> console) {
			onConsole = console;
			foreach (CBusLight l in Lights)
				l.onConsole = console;
			testingWasChanged();
		}

		void testingWasChanged() {
			onConsole?.Invoke($"CPLLCCBus.testingWasChanged() _testing={_testing}");
			_ipClient.onConsole = _testing ? onConsole : null;
		}

		/// <summary>
		/// Returns false on invalid input or on an exception. Otherwise it returns the TCP link
		/// result, or the current connection state when nothing forces a reconnect. A port outside
		/// 1-65535 falls back to defaultPort, so port 0 becomes 10001.
		/// </summary>
		public bool Link(string host, int port, int application, int lights, bool testing = false) {
			onConsole?.Invoke($"CPLLCCBus.Link({host},{port},0x{application:X2},{lights})");
			_testing = testing;
			testingWasChanged();

			try {
				string h = (host ?? string.Empty).Trim();
				int p = port <= 0 || port > 65535 ? defaultPort : port;
				if (h.Length == 0) {
					onInvalidIP?.Invoke();
					return false;
				}
				if (application < applicationMin || application > applicationMax) {
					onError?.Invoke($"Unit C-Bus Application Address must be 0x{applicationMin:X2}-0x{applicationMax:X2}.");
					return false;
				}
				if (lights < 1 || lights > lightsMax) {
					onError?.Invoke($"If configured, the number of C-Bus lights must be 1-{lightsMax}.");
					return false;
				}

				onBegin?.Invoke();
				var newLights = new List<CBusLight>();
				var refreshLights = new List<CBusLight>();
				// Lights 1..lights are created if missing and relisted if they had been dropped; a
				// relisted light whose group is placed on another light calls syncGroup.
				lock (_lightsAccess) {
					for (int li = 1; li <= lights; li++) {
						CBusLight l;
						if (!_lights.TryGetValue(li, out l)) {
							l = new CBusLight(this, li);
							_lights[li] = l;
							newLights.Add(l);
						}
						l.onConsole = onConsole;
						l.onException = onException;
						if (!l.isListed) {
							l.setListed(true);
							if (_lights.Values.Any(b => b.ID != l.ID && b.Group == l.Group && b.isPlaced))
								l.syncGroup();
							newLights.Add(l);
						}
					}
					// Lights numbered above the new count are unlisted and marked unavailable;
					// shrinking from 10 lights to 6, for example, unlists lights 7-10.
					foreach (CBusLight l in _lights.Values.Where(s => s.Number > lights)) {
						l.setListed(false);
						l.updateAvailable(false);
						refreshLights.Add(l);
					}
				}
				// The events are raised after the lock is released, between onBegin and onEnd.
				foreach (CBusLight l in newLights)
					onAdd?.Invoke(l);
				foreach (CBusLight l in refreshLights)
					onUpdate?.Invoke(l);
				onEnd?.Invoke();

				// The comparison uses the old Application because OnApplication has not yet stored
				// the new value; swapping these two steps would hide an application change.
				bool reconnect =
					h != _host ||
					p != _port ||
					application != Application ||
					!_ipClient.isLinked;
				OnApplication(application);
				// The target is unchanged, so there is no reconnect; only the levels of the added
				// lights are read.
				if (!reconnect) {

					foreach (CBusLight l in newLights)
						levelsWereUpdated(l);

					return _ipClient.isConnected;
				}

				_host = h;
				_port = p;
				Address = h;
				// Unlinks and marks the lights unavailable before linking to the new target.
				_ipClient.UnLink();
				OnLoseConnection();
				bool linked = _ipClient.Link(_host, _port, true);
				onConsole?.Invoke($"CPLLCCBus.Link linked={linked}");
				return linked;
			} catch (Exception ex) {
				onException?.Invoke("Unable to link to C-Bus", ex);
			}
			return false;
		}

		/// <summary>
		/// Returns an empty string on success, or a message saying why the group or type was
		/// rejected; a group can belong to only one light.
		/// </summary>
		internal string setLightType(CBusLight sender, int group, string type) {
			onConsole?.Invoke($"CPLLCCBus.setLightType({sender.ID},{group},{type})");
			if (group < 0 || group > groupMax)
				return $"Group must be 0-{groupMax:X2}";
			string t = CBusLight.types.FirstOrDefault(i => i == type);
			if (t == null)
				return "Type must be one of: " + string.Join(" | ", CBusLight.types);
			lock (_lightsAccess) {
				CBusLight o = _lights.Values.FirstOrDefault(l => l.ID != sender.ID && l.Group == group);
				if (o != null)
					return $"Group ${group:X2} is already assigned to {o.Name}";
				// Done under the lock so the uniqueness check and the assignment can't interleave
				// with another call.
				sender.place(group, t == CBusLight.cRelay);
			}
			levelsWereUpdated(sender);
			return string.Empty;
		}

		/// <summary>
		/// Does nothing until the network join is confirmed, or when the light has no group;
		/// otherwise it marks the light available and requests its block.
		/// </summary>
		void levelsWereUpdated(CBusLight l) {
			onConsole?.Invoke($"CPLLCCBus.levelsWereUpdated({l.ID}), _isOnline={_isOnline}");
			if (!_isOnline || !l.isPlaced)
				return;
			if (l.updateAvailable(true)) // placed in network
				onUpdate?.Invoke(l);
			readLevel(l.Group); // actual state
		}

		void OnConnected() {
			onConsole?.Invoke(@"CPLLCCBus.OnConnected()");
			// Everything from the previous connection is dropped, and the tag counter restarts at
			// 'h'.
			_collectHex.Clear();
			_packets.Clear();
			_sends.Clear();
			lock (_levelStatesSent)
				_levelStatesSent.Clear();
			_preChar = '\0';
			_confirmCount = 0;
			_isOnline = false;
			_isLinked = true;
			// These lines go straight to the TCP client, bypassing _sends and its confirmation
			// wait.
			for (int i = 0; i < 3; i++)
				_ipClient.TxAppend("~~~", "\r\n");
			joinNetwork();
			refresh();
		}

		/// <summary>
		/// The first command starts with '|', which OnSendsDequeued treats as network detection: it
		/// gets three tries, and on success "LinkedToNetwork" is queued.
		/// </summary>
		void joinNetwork() {
			onConsole?.Invoke($"CPLLCCBus.joinNetwork({Application})");
			send($"|{Application}|");
			send("HLO");
			send("MD*");
		}

		/// <summary>
		/// Runs from _packets after a confirmed join; it is ignored if the link dropped in the
		/// meantime.
		/// </summary>
		void LinkedToNetwork() {
			onConsole?.Invoke($"CPLLCCBus.LinkedToNetwork() _isLinked={_isLinked}");
			if (!_isLinked)
				return;
			_isOnline = true;
			foreach (CBusLight l in Lights.Where(l => l.isPlaced))
				if (l.updateAvailable(true)) // placed in network
					onUpdate?.Invoke(l);
		}

		public void refresh() {
			onConsole?.Invoke($"CPLLCCBus.refresh() _isLinked={_isLinked}");
			if (!_isLinked)
				return;
			// Makes one request per 32-group block; groups 0x41 and 0x5F both give 0x40, so one
			// request covers both.
			foreach (int g in
				Lights.Where(l => l.isPlaced).Select(l => l.Group).Distinct().OrderBy(g => g)
			)
				readBlock(g & 0xE0);
		}

		public void readLevel(int group) {
			onConsole?.Invoke($"CPLLCCBus.readLevel({group})");
			if (_isLinked && group >= 0 && group <= groupMax)
				readBlock(group & 0xE0);
		}

		/// <summary>
		/// An entry stays in _levelStatesSent until OnSendsDequeued dequeues a command starting
		/// with \05FF that carries this block.
		/// </summary>
		void readBlock(int block) {
			onConsole?.Invoke($"CPLLCCBus.readBlock(0x{block:X2})");
			lock (_levelStatesSent) {
				if (!_levelStatesSent.Add(block))
					return;
			}
			send(CBusPacket.levelRequest(Application, block));
		}

		/// <summary>
		/// The event is set so that a send waiting for confirmation returns at once; this is
		/// skipped after Dispose, because setting a disposed event would throw.
		/// </summary>
		void OnLoseConnection() {
			onConsole?.Invoke(@"CPLLCCBus.OnLoseConnection()");
			_isLinked = false;
			_isOnline = false;
			if (!_isDisposed)
				_confirmReceived.Set();
			foreach (CBusLight l in Lights)
				if (l.updateAvailable(false)) // placed in network
					onUpdate?.Invoke(l);
		}

		/// <summary>
		/// Sends a level request for block 0 directly rather than through readBlock, so the dedup
		/// set never holds it back.
		/// </summary>
		void OnHeartbeat() {
			onConsole?.Invoke($"CPLLCCBus.OnHeartbeat() _isLinked={_isLinked}");
			if (_isLinked)
				send(CBusPacket.levelRequest(Application, 0));
		}

		/// <summary>
		/// Called when network detection fails: it reports the error, drops the link and links
		/// again unless disposed.
		/// </summary>
		void OnError(string text) {
			onConsole?.Invoke("CPLLCCBus.OnError() " + text + " " + _host);
			onError?.Invoke("Failed connecting to " + _host + " due to: " + text + ". Will be retrying.");
			_ipClient.UnLink();
			OnLoseConnection();
			if (!_isDisposed)
				_ipClient.Link(_host, _port, false);
		}

		/// <summary>
		/// A command that TryEnqueue refuses is dropped, with only a console note.
		/// </summary>
		public void send(string command) {
			onConsole?.Invoke("CPLLCCBus.send " + command);
			if (!_sends.TryEnqueue(command))
				onConsole?.Invoke("CPLLCCBus.send too quickly, ignoring " + command);
		}

		void OnSendsDequeued(string command) {
			onConsole?.Invoke("CPLLCCBus.OnSendsDequeued " + command);
			try {
				// The two hex characters at offset 13 are removed from _levelStatesSent once the
				// request leaves the queue, so later reads of that block can be queued again.
				if (command.StartsWith(@"\05FF")
					&& command.Length >= 15
				) {
					lock (_levelStatesSent)
						_levelStatesSent.Remove(Convert.ToInt32(command.Substring(13, 2), 16));
				}
				bool detectNetwork = command.StartsWith("|");
				// Join commands get 3 tries and others 2. For other commands a timeout or '#' ends
				// the loop after the first try, so only '!' causes a resend.
				int tries = detectNetwork ? 3 : 2;
				for (int t = 0; t < tries; t++) {
					if (!_isLinked || _isDisposed)
						return;
					// Each attempt takes a fresh tag and clears the previous reply before sending,
					// so a late confirmation of an earlier attempt can't match.
					char confirmChar = CBusPacket.cConfirmations[_confirmCount];
					_confirmCount = (_confirmCount + 1) % CBusPacket.cConfirmations.Length;
					_sendConfirmPrefix = confirmChar;
					_receiveConfirmation = '\0';
					_confirmReceived.Reset();
					if (!_isLinked)
						return;
					_ipClient.TxAppend(String.Format("{0}{1}", command, confirmChar), "\r\n");
					// Waits up to 2000 ms; OnRx, HasConfirmationLine, OnLoseConnection or Dispose
					// may set the event.
					bool been_confirmed = _confirmReceived.WaitOne(2000);
					if (!_isLinked || _isDisposed)
						return;
					if (been_confirmed && _receiveConfirmation == '.') {
						if (detectNetwork && !_isOnline)
								_packets.Enqueue("LinkedToNetwork");
						return;
					}
					onConsole?.Invoke(
						$"CPLLCCBus.OnSendsDequeued({command}{confirmChar}), been_confirmed={been_confirmed}" +
						(been_confirmed ? $", '{_receiveConfirmation}'" : "")
					);
					// '!' asks for a resend: the code pauses 250 ms and tries again, so a '!'
					// followed by a '.' succeeds on the second of two tries.
					if (been_confirmed && _receiveConfirmation == '!') {
						Thread.Sleep(250); // ms
						continue;
					}
					if (!detectNetwork)
						break;
				}
				// Reached for a join command only when no try was confirmed with '.'.
				if (detectNetwork)
					OnError("Retry network detection");
			} catch (ObjectDisposedException) {
				//ignore
			} catch (Exception ex) {
				onException?.Invoke("OnSendsDequeued()", ex);
			}
		}

		/// <summary>
		/// Works byte by byte and keeps _preChar and _collectHex across calls, so a reply split
		/// between two reads is still joined.
		/// </summary>
		void OnRx(byte[] data) {
			onConsole?.Invoke("CPLLCCBus.OnRx " + data?.Length);
			if (data == null || data.Length == 0)
				return;
			foreach (byte b in data) {
				char c = (char)b;
				// A tag character followed by '.' or '#' is a confirmation. Followed by anything
				// else, the tag is dropped, the hex buffer is cleared and this character is
				// handled normally.
				if (_preChar != '\0') {
					char prechar = _preChar;
					_preChar = '\0';
					if (c == '.' || c == '#') { // . is ok, # is bad
						HasConfirmationLine(prechar, c);
						continue;
					} else
						_collectHex.Clear();
				}
				if (c >= 'g' && c <= 'z') {
					// c == last char, # == confirm error, . == confirm ok
					_preChar = c;
					continue;
				} else if (c == '!') { // resend
					onConsole?.Invoke("CPLLCCBus.OnRx \"!\"");
					_receiveConfirmation = c;
					_confirmReceived.Set();
				} else if (c == '+') {
					// '+' queues "HLO", which makes OnPacketsDequeued rejoin the network and
					// refresh.
					_packets.Enqueue("HLO");
				} else if (c == '\r' || c == '\n') {
					if (_collectHex.Length > 0)
						_packets.Enqueue(_collectHex.ToString());
					_collectHex.Clear();
				} else if (c >= '0' && c <= '9' || c >= 'A' && c <= 'F') {
					// The buffer is capped at 1024 characters; further digits of an overlong line
					// are dropped.
					if (_collectHex.Length < 1024)
						_collectHex.Append(c);
				} else
					_collectHex.Clear();
			}
		}

		char _preChar = '\0';

		/// <summary>
		/// Only a tag equal to the one OnSendsDequeued is waiting on is accepted.
		/// </summary>
		void HasConfirmationLine(char prechar, char c) {
			onConsole?.Invoke($"CPLLCCBus.HasConfirmationLine({prechar},{c})");
			if (prechar != _sendConfirmPrefix)
				return;
			_receiveConfirmation = c;
			_confirmReceived.Set();
		}

		void OnPacketsDequeued(string pkt) {
			onConsole?.Invoke("CPLLCCBus.OnPacketsDequeued " + pkt);
			try {
				// The internal markers are not hex, so they are handled before parsing.
				if (pkt == "LinkedToNetwork") {
					LinkedToNetwork();
					return;
				}
				if (pkt == "HLO") {
					onConsole?.Invoke("CPLLCCBus.OnPacketsDequeued()");
					joinNetwork();
					refresh();
					return;
				}
				byte[] data = CBusPacket.bytes(pkt);
				if (data == null)
					return;
				if (!CBusPacket.isValid(data)) {
					onConsole?.Invoke("CPLLCCBus.OnPacketsDequeued hex error: " + pkt);
					return;
				}
				// byte 0  = packet header
				// byte 1  = source C-Bus address
				// byte 2  = destination C-Bus address
				// byte -1 = crc
				int dataLength = data.Length - 1;
				// Dispatch on the header bits. With the top two bits set, multipoint data starts
				// at offset 0. With low bits 6 and byte 3 zero, multipoint data starts at offset
				// 4. With low bits 5, the packet is a command list.
				if ((data[0] & 0xc0) == 0xc0) {
					OnPointMultipoint(data, 0, dataLength);
				} else if ((data[0] & 0x07) == 6 && dataLength > 4 && data[3] == 0) {
					OnPointMultipoint(data, 4, dataLength);
				} else if ((data[0] & 0x07) == 5) {
					OnPointToPointToMultipoint(data, dataLength);
				}
			} catch (ThreadAbortException) {
				//ignore
			} catch (Exception ex) {
				onException?.Invoke("OnPacketsDequeued()", ex);
			}
		}

		/// <summary>
		/// The unit and start offset come from one of two layouts. If byte 1 equals Application and
		/// byte 2 is zero, commands start at 3. Otherwise, if byte 3 is zero, the unit comes from
		/// byte 2 and commands start at 4.
		/// </summary>
		void OnPointToPointToMultipoint(byte[] data, int length) {
			onConsole?.Invoke("CPLLCCBus.OnPointToPointToMultipoint " + CBusPacket.hex(data));
			int unit, pos;
			if (length >= 3 && data[1] == Application && data[2] == 0) {
				unit = data[1];
				pos = 3;
			} else if (length >= 4 && data[3] == 0) {
				unit = data[2];
				pos = 4;
			} else
				return;
			if (unit != Application)
				return;
			for (int p = pos; p < length; p++) {
				byte c = data[p];
				int a = CBusPacket.arguments(c);
				// Stops when a command's arguments would reach the end; with length 8, p 6 and two
				// arguments, for example, 8 >= 8 ends the loop.
				if (p + a >= length)
					break;
				if (a >= 1) {
					byte g = data[p + 1];
					if (c == CBusPacket.cOn)
						OnGroupLevel(g, 0xff);
					else if (c == CBusPacket.cOff)
						OnGroupLevel(g, 0);
					else if (c == CBusPacket.cTerminate)
						readLevel(g);
					else if (CBusPacket.rampSeconds(c) >= 0 && a >= 2)
						OnGroupLevel(g, data[p + 2]);
				}
				// Skips the arguments, and the loop's p++ then skips the command byte; with p 3
				// and two arguments, the next command is read at 6.
				p += a;
			}
		}

		/// <summary>
		/// Walks consecutive blocks whose first byte has both top bits set; the low five bits count
		/// the bytes that follow, so 0xE6 has a trailer byte and its block ends at pos + 7.
		/// </summary>
		void OnPointMultipoint(byte[] data, int pos, int length) {
			onConsole?.Invoke($"CPLLCCBus.OnPointMultipoint {pos}, {CBusPacket.hex(data)}");

			while (pos < length && (data[pos] & 0xc0) == 0xc0) {
				bool hasTrailer = (data[pos] & 0xe0) == 0xe0;
				int end = Math.Min(length, pos + 1 + (data[pos] & 0x1f));
				// Offset to the data: header, optional trailer, unit and block number.
				int o = hasTrailer ? 4 : 3;
				// The block is too short for the unit and block bytes, so the whole packet stops
				// here.
				if (pos + o > end)
					return;
				int trailer = hasTrailer ? data[pos + 1] & 0x7 : 0;
				int unit = data[pos + o - 2];
				byte block = data[pos + o - 1];
				int start = pos + o;
				if (unit == Application) {
					switch (trailer) {
						case 7: // levels, two bytes per group
							// Group block + k uses bytes start+2k and start+2k+1; a negative
							// result from CBusPacket.level skips that group.
							for (int k = 0; start + k * 2 + 1 < end; k++) {
								int t = CBusPacket.level(data[start + k * 2], data[start + k * 2 + 1]);
								if (t >= 0)
									OnGroupLevel(block + k, t);
							}
							break;
						case 0: // on/off states, two bits per group
							// Four groups per byte, low bits first; 0x09, for example, sets group
							// block on and block+1 off, and leaves the next two groups unchanged.
							for (int k = 0; start + k / 4 < end; k++) {
								var state = data[start + k / 4] >> ((k % 4) * 2) & 3;
								if (state == 1)
									OnGroupOn(block + k);
								else if (state == 2)
									OnGroupLevel(block + k, 0);
							}
							break;
					}
				}
				pos = end;
			}
		}

		/// <summary>Update group level</summary>
		/// <param name="group">Group</param>
		/// <param name="level">Level</param>
		internal void OnGroupLevel(int group, int level) {
			onConsole?.Invoke("CPLLCCBus.OnGroupLevel(" + group + "," + level + ")");
			if (group < 0 || group > groupMax)
				return;
			// Every light with this group is updated; while online each is also marked available,
			// and onUpdate fires when either call returns true.
			foreach (CBusLight l in Lights.Where(l => l.Number <= lightsMax && l.Group == group)) {
				bool becameAvailable = _isOnline && l.updateAvailable(true); // in network
				if (l.updateLevel(level) || becameAvailable)
					onUpdate?.Invoke(l);
			}
		}

		void OnGroupOn(int group) {
			onConsole?.Invoke("CPLLCCBus.OnGroupOn(" + group + ")");
			// Skipped when no light uses the group; otherwise it is treated as full level 255.
			if (Lights.Any(l => l.Group == group))
				OnGroupLevel(group, 255);
		}

		void OnException(string name, Exception ex) {
			onException?.Invoke(name, ex);
		}

		void OnInvalidAddress(Exception ex) {
			onConsole?.Invoke("CPLLCCBus.OnInvalidAddress()" + ex.Message);
			onInvalidIP?.Invoke();
		}

		void OnReconnected() {
			onConsole?.Invoke("CPLLCCBus.OnReconnected()");
		}

		void OnDisconnected() {
			onConsole?.Invoke("CPLLCCBus.OnDisconnected()");
			// A disconnect clears both flags and marks every light unavailable.
			OnLoseConnection();
		}
	}
}
