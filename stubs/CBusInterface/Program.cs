// Stand-in for a C-Bus network interface (a device), written from the protocol as CPLLCCBus reads
// it: it listens on 127.0.0.1, confirms tagged lines, keeps a level 0-255 for each group with its
// ramps, answers level requests with extended status lines and passes each command on to the other
// clients, as from another unit on the bus; powerUp sends the '+' of an interface that restarts.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace CBusInterface {
	public static class Program {
		public static void Main(string[] args) {
			var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 10001);
			Console.WriteLine($"C-Bus interface stand-in on 127.0.0.1:{server.Port}");
			Thread.Sleep(Timeout.Infinite);
		}
	}

	public class Server : IDisposable {
		static readonly int[] rampSeconds = { 0, 4, 8, 12, 20, 30, 40, 60, 90, 120, 180, 300, 420, 600, 900, 1020 };

		static readonly int[] levelNibbles = { 0xA, 0x9, 0x6, 0x5 };

		readonly TcpListener _listener;

		readonly List<TcpClient> _clients = new List<TcpClient>();

		readonly Dictionary<int, Ramp> _groups = new Dictionary<int, Ramp>(); // application * 256 + group

		class Ramp {
			public int from, to;
			public long start, ms;

			public int level(long now) {
				return ms <= 0 || now - start >= ms ? to : from + (int)((to - from) * (now - start) / ms);
			}
		}

		public Server(int port) {
			// It binds to the loopback address only, so unlike a network interface it takes no
			// clients from other machines.
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			new Thread(accept) { IsBackground = true }.Start();
		}

		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

		public int clients {
			get {
				lock (_clients)
					return _clients.Count;
			}
		}

		public void dropAll() {
			lock (_clients)
				foreach (TcpClient c in _clients)
					c.Client.Shutdown(SocketShutdown.Both);
		}

		public void powerUp() {
			lock (_clients)
				foreach (TcpClient c in _clients)
					send(c, "+");
		}

		public void Dispose() {
			_listener.Stop();
			dropAll();
		}

		void accept() {
			try {
				while (true) {
					TcpClient c = _listener.AcceptTcpClient();
					lock (_clients)
						_clients.Add(c);
					new Thread(() => serve(c)) { IsBackground = true }.Start();
				}
			} catch (SocketException) {
			} catch (InvalidOperationException) {
			}
		}

		void serve(TcpClient c) {
			var line = new StringBuilder();
			try {
				Stream s = c.GetStream();
				for (int b; (b = s.ReadByte()) >= 0;) {
					if (b != '\r' && b != '\n')
						line.Append((char)b);
					else if (line.Length > 0) {
						received(c, line.ToString());
						line.Clear();
					}
				}
			} catch (IOException) {
			} catch (InvalidOperationException) {
			}
			lock (_clients)
				_clients.Remove(c);
			c.Dispose();
		}

		void received(TcpClient c, string line) {
			Console.WriteLine("<- " + line);
			char tag = line[line.Length - 1];
			string body = tag >= 'g' && tag <= 'z' ? line.Substring(0, line.Length - 1) : line;
			byte[] packet = body.StartsWith("\\") ? bytes(body.Substring(1)) : null;
			bool accepted = packet != null ? packet.Length >= 2 && packet.Sum(b => b) % 256 == 0 :
				body == "~~~" || body == "HLO" || body == "MD*" || Regex.IsMatch(body, @"^\|\d+\|$");
			if (body != line)
				send(c, tag + (accepted ? "." : "#"));
			if (!accepted || packet == null)
				return;
			if (packet.Length == 8 && packet[0] == 0x05 && packet[1] == 0xFF && packet[2] == 0 && packet[3] == 0x73 && packet[4] == 0x07)
				levels(c, packet[5], packet[6]);
			else if (packet.Length > 5 && packet[0] == 0x05 && packet[2] == 0) {
				commands(packet[1], packet);
				lock (_clients)
					foreach (TcpClient other in _clients.Where(o => o != c))
						send(other, body.Substring(1));
			}
		}

		static byte[] bytes(string hex) {
			try {
				return Convert.FromHexString(hex);
			} catch (FormatException) {
				return null;
			}
		}

		void commands(int application, byte[] packet) {
			long now = Environment.TickCount64;
			lock (_groups) {
				for (int p = 3; p + 1 < packet.Length - 1; p += 1 + (packet[p] & 0x07)) {
					int code = packet[p], key = application * 256 + packet[p + 1];
					Ramp was;
					int level = _groups.TryGetValue(key, out was) ? was.level(now) : 0;
					if (code == 0x79 || code == 0x01)
						_groups[key] = new Ramp { to = code == 0x79 ? 255 : 0 };
					else if (code == 0x09 && was != null)
						_groups[key] = new Ramp { to = level };
					else if ((code & 0x07) == 0x02 && code < 0x80 && p + 2 < packet.Length - 1)
						_groups[key] = new Ramp { from = level, to = packet[p + 2], start = now, ms = rampSeconds[code >> 3] * 1000 };
				}
			}
		}

		void levels(TcpClient c, int application, int block) {
			long now = Environment.TickCount64;
			for (int first = block; first < block + 32; first += 8) {
				var status = new List<byte> { 0xE0 | 19, 0x07, (byte)application, (byte)first };
				lock (_groups) {
					for (int g = first; g < first + 8; g++) {
						Ramp r;
						int level = _groups.TryGetValue(application * 256 + g, out r) ? r.level(now) : -1;
						int pairs = 0;
						for (int i = 0; i < 4 && level >= 0; i++)
							pairs |= levelNibbles[(level >> (i * 2)) & 3] << (i * 4);
						status.Add((byte)pairs);
						status.Add((byte)(pairs >> 8));
					}
				}
				status.Add((byte)(256 - status.Sum(b => b) % 256));
				send(c, Convert.ToHexString(status.ToArray()));
			}
		}

		void send(TcpClient c, string line) {
			Console.WriteLine("-> " + line);
			try {
				lock (c)
					c.Client.Send(Encoding.ASCII.GetBytes(line + "\r\n"));
			} catch (SocketException) {
			} catch (ObjectDisposedException) {
			}
		}
	}
}
