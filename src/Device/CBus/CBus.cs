using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Device.CBus
{
	/// <summary>
	/// One C-Bus group seen as an addressable lighting device. Levels are 0-255 on the bus;
	/// relay groups are non-dimmable and switch on/off only.
	/// </summary>
	public class CBusLight : SOLNOTECLightDevice
	{
		/// <summary>
		/// Device model for a dimmer group.
		/// </summary>
		public const string cDimmer = "Dimmer";
		/// <summary>
		/// Device model for a switching (relay) group.
		/// </summary>
		public const string cRelay = "Relay";

		readonly CPLLCCBus _bus;
		bool _isRelay = false;
		int _level = 0;
		/// <summary>
		/// Starts at full, so the first setOn of a dimmer turns it fully on.
		/// </summary>
		int _lastOnLevel = 255;
		int _group = -1;
		bool _isListed = true;

		/// <summary>
		/// Index is zero based, and ID pads to three digits, so 7 gives "007"; the device starts
		/// unavailable.
		/// </summary>
		internal CBusLight(CPLLCCBus bus, int number) { _bus = bus; Number = number; Index = (number - 1); ID = string.Format("{0:000}", number); Name = string.Format("CBus {0:000}", number); Manufacturer = "CBus"; Model = cDimmer; isDimmable = true; IScale.deviceMin = 0; IScale.deviceMax = 255; TTunitMs = 1000; isAvailable = false; isInitialized = true; }
		/// <summary>
		/// Device models.
		/// </summary>
		public static readonly string[] types = { cDimmer, cRelay };

		/// <summary>
		/// Current C-Bus group address or -1.
		/// </summary>
		public int Group { get { return _group; } }
		void storeGroup(int group) { _group = group; }
		/// <summary>
		/// True for a relay (non-dimmable) group.
		/// </summary>
		public bool isRelay { get { return _isRelay; } }
		void storeRelay(bool relay) { _isRelay = relay; }
		/// <summary>
		/// True when the group address is set and the device is listed.
		/// </summary>
		public bool isPlaced { get { return (Group >= 0 && isListed); } }
		/// <summary>
		/// False when the device is unlisted.
		/// </summary>
		public bool isListed { get { return _isListed; } }
		/// <summary>
		/// Unlisting keeps Group but makes isPlaced false, so writes are dropped.
		/// </summary>
		internal void setListed(bool listed) { _isListed = listed; }
		/// <summary>
		/// Last known group level (0-255).
		/// </summary>
		public int Level { get { return _level; } }
		void storeLevel(int level) { _level = level; }

		/// <summary>
		/// Human readable device description.
		/// </summary>
		/// <returns>Group, availability, state, and level.</returns>
		public override string ToString()
		{
			return string.Format("CBus light {0} {1} group={2} {3} isOn={4} level={5} isAvailable={6}{7}", ID, Name, (Group >= 0 ? Group.ToString() : "unplaced"), (isRelay ? cRelay : cDimmer), (isOn ? "TRUE" : "FALSE"), Level, isAvailable ? "TRUE" : "FALSE", isListed ? string.Empty : " unlisted");
		}
		/// <summary>
		/// Assigns the device to a C-Bus group and model through the bus.
		/// </summary>
		/// <param name="group">C-Bus group address 0-255.</param>
		/// <param name="type">Device model (cDimmer or cRelay).</param>
		/// <returns>The bus's result.</returns>
		public string setGroup(int group, string type) { onConsole?.Invoke(string.Format("CBusLight {0} setGroup({1},{2})", ID, group, type)); return _bus.setLightType(this, group, type); }

		internal void place(int group, bool relay) { onConsole?.Invoke(string.Format("CBusLight {0} place({1},{2})", ID, group, (relay ? cRelay : cDimmer))); storeGroup(group); storeRelay(relay); Model = (relay ? cRelay : cDimmer); }
		/// <summary>
		/// Only the group address is cleared; the relay flag and Model stay.
		/// </summary>
		internal void unplace() { onConsole?.Invoke(string.Format("CBusLight {0} unplace() Group={1}", ID, Group)); storeGroup(-1); }

		internal void syncGroup() { onConsole?.Invoke(string.Format("CBusLight {0} syncGroup() Group={1}", ID, Group)); CBusLight o = _bus.Lights.FirstOrDefault(l => l != this && l.Group == Group && l.isPlaced); if (o != null) updateLevel(o.Level); }
		internal bool updateAvailable(bool available) { onConsole?.Invoke(string.Format("CBusLight {0} updateAvailable({1})", ID, available)); bool changed = (available != isAvailable); isAvailable = available; return changed; }
		internal bool updateLevel(int level) { onConsole?.Invoke(string.Format("CBusLight {0} updateLevel({1})", ID, level)); int newLevel = Math.Max(0, Math.Min(255, level)); if (isRelay) newLevel = (newLevel > 0 ? 255 : 0); bool on = (newLevel > 0); bool changed = ((on != isOn) || (newLevel != Level)); storeLevel(newLevel); if (on) _lastOnLevel = newLevel; I = (newLevel / 255.0); isOn = on; return changed; }

		public override void setOn() { onConsole?.Invoke(string.Format("CBusLight {0} setOn() level={1}", ID, _lastOnLevel)); writeLevel(isRelay ? 255 : _lastOnLevel); }
		public override void setOff() { onConsole?.Invoke("CBusLight setOff() " + ID); writeLevel(0); }
		/// <summary>
		/// Math.Round rounds halves to even, so I=0.5 gives 127.5 and then 128.
		/// </summary>
		public override void setI() { onConsole?.Invoke(string.Format("CBusLight {0} setI() I={1}", ID, I)); int level = (int)Math.Round(Math.Max(0, Math.Min(1, I)) * 255.0); if (isRelay) level = (level > 0 ? 255 : 0); writeLevel(level); }
		public override void setIntUp() { onConsole?.Invoke("CBusLight setIntUp() " + ID); if (isRelay) writeLevel(255); else if (isPlaced) _bus.send(CBusPacket.ramp(_bus.Application, Group, 255, CPLLCCBus.cRaiseMs)); }
		public override void setIntDown() { onConsole?.Invoke("CBusLight setIntDown() " + ID); if (isRelay) writeLevel(0); else if (isPlaced) _bus.send(CBusPacket.ramp(_bus.Application, Group, 0, CPLLCCBus.cRaiseMs)); }
		/// <summary>
		/// A stopped ramp leaves the level unknown here, so it is read back from the bus.
		/// </summary>
		public override void setIntStop() { onConsole?.Invoke("CBusLight setIntStop() " + ID); if (!isPlaced || isRelay) return; _bus.send(CBusPacket.terminate(_bus.Application, Group)); _bus.readLevel(Group); }

		void writeLevel(int level)
		{
			onConsole?.Invoke(string.Format("CBusLight {0} writeLevel(group={1} level={2} ramp={3}ms)", ID, Group, level, TT));
			// With no group, or when unlisted, nothing is sent and Level keeps its last reported
			// value.
			if (!isPlaced) return;
			// Relays take plain on/off, so the ramp time TT applies only to dimmers.
			if (isRelay) _bus.send(level > 0 ? CBusPacket.on(_bus.Application, Group) : CBusPacket.off(_bus.Application, Group));
			else _bus.send(CBusPacket.ramp(_bus.Application, Group, level, TT));
			// The cache is updated only while the device is marked available.
			if (isAvailable) _bus.OnGroupLevel(Group, level);
		}
	}

	/// <summary>C-Bus PCI serial protocol: packet building, checksums, and level decoding.</summary>
	public static class CBusPacket
	{
		/// <summary>
		/// Point-to-multipoint header byte.
		/// </summary>
		public const byte cPM = 0x05;
		/// <summary>
		/// Application address queried for whole block level packets.
		/// </summary>
		public const byte cStatusApp = 0xFF;
		/// <summary>
		/// Switch on command code.
		/// </summary>
		public const byte cOn = 0x79;
		/// <summary>
		/// Switch off command code.
		/// </summary>
		public const byte cOff = 0x01;
		/// <summary>
		/// Terminate ramping command code.
		/// </summary>
		public const byte cTerminate = 0x09;
		/// <summary>
		/// Base code for a level command; OR with the ramp code index from <see cref="rampCode"/>.
		/// </summary>
		public const byte cRampInstant = 0x02;
		/// <summary>
		/// Upstream confirmation codes 'h'..'z','g'.
		/// </summary>
		public const string cConfirmations = "hijklmnopqrstuvwxyzg";

		/// <summary>
		/// Standard ramp durations in seconds. The index sits in bits 3-6 of a ramp code, so 8000
		/// ms picks 8 s, index 2, code 0x12; the largest index 15 gives 0x7A, still below 0x80.
		/// </summary>
		static readonly int[] rampDurations = { 0, 4, 8, 12, 20, 30, 40, 60, 90, 120, 180, 300, 420, 600, 900, 1020 };
		static readonly int[] levelNibbles = { 0xA, 0x9, 0x6, 0x5 };

		/// <summary>Checksum: two's complement of the sum of the packet bytes; bytes + checksum sum to 0 mod 256.</summary>
		public static byte checksum(IList<byte> bytes, int count = -1)
		{
			int n = (count < 0 ? bytes.Count : count); int sum = 0;
			for (int i = 0; i < n; i++) sum += bytes[i];
			// The outer mask turns 256 into 0 when the sum is already a multiple of 256. For 05 38
			// 00 79 01 the sum is 0xB7 and the checksum 0x49.
			return (byte)((256 - (sum & 0xFF)) & 0xFF);
		}

		/// <summary>Uppercase hex text of a byte sequence.</summary>
		public static string hex(IList<byte> bytes)
		{
			StringBuilder b = new StringBuilder(bytes.Count * 2);
			foreach (byte x in bytes) b.Append(x.ToString("X2"));
			return b.ToString();
		}

		/// <summary>Byte sequence of hex text (surrounding whitespace ignored); null when malformed.</summary>
		public static byte[] bytes(string text)
		{
			string h = (text ?? string.Empty).Trim();
			// Empty, whitespace-only or odd-length text yields null, as does any non-hex digit.
			if (h.Length == 0 || h.Length % 2 != 0) return null;
			byte[] r = new byte[h.Length / 2];
			for (int i = 0; i < r.Length; i++) { int hi = hex(h[i * 2]), lo = hex(h[i * 2 + 1]); if (hi < 0 || lo < 0) return null; r[i] = (byte)((hi << 4) | lo); }
			return r;
		}
		static int hex(char c) { return (c >= '0' && c <= '9' ? c - '0' : (c >= 'A' && c <= 'F' ? c - 'A' + 10 : (c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1))); }

		/// <summary>PC->PCI command: prefix + checksummed hex of the PCI packet.</summary>
		public static string command(params byte[] packet) { List<byte> p = new List<byte>(packet); p.Add(checksum(packet)); return '\\' + hex(p); }
		/// <summary>Packet validity (single byte checksum).</summary>
		public static bool isValid(byte[] packet) { return (packet != null && packet.Length >= 2 && checksum(packet) == 0); }

		/// <summary>Switch on.</summary>
		public static string on(int application, int group) { return command(cPM, (byte)application, 0x00, cOn, (byte)group); }
		/// <summary>Switch off.</summary>
		public static string off(int application, int group) { return command(cPM, (byte)application, 0x00, cOff, (byte)group); }
		/// <summary>Stop ramping at the current level.</summary>
		public static string terminate(int application, int group) { return command(cPM, (byte)application, 0x00, cTerminate, (byte)group); }
		/// <summary>Ramp to a level (0-255) over approximately the given duration (nearest standard ramp duration).</summary>
		public static string ramp(int application, int group, int level, long ms) { byte l = (byte)Math.Max(0, Math.Min(255, level)); return command(cPM, (byte)application, 0x00, rampCode(ms), (byte)group, l); }

		/// <summary>Ramp code (cRampInstant | index) for the nearest standard ramp duration to 'ms' milliseconds.</summary>
		public static byte rampCode(long ms) { double s = Math.Max(0, ms) / 1000.0; int k = 0; for (int i = 1; i < rampDurations.Length; i++) if (Math.Abs(rampDurations[i] - s) < Math.Abs(rampDurations[k] - s)) k = i; return (byte)(cRampInstant | (k << 3)); }
		/// <summary>Standard ramp duration in seconds for a ramp code, or -1 for a non standard code.</summary>
		public static int rampSeconds(byte code) { return ((code & 0x07) != cRampInstant || code >= 0x80 ? -1 : rampDurations[code >> 3]); }
		/// <summary>Number of argument bytes claimed by a code (low five bits for codes from 0x80, else low three bits).</summary>
		public static int arguments(byte code) { if (code >= 0x80) return (code & 0x1F); return (code & 0x07); }

		/// <summary>Request the 32 group states of an application starting at a 32 group block (0, 32, ... 224).</summary>
		public static string levelRequest(int application, int block) { return command(cPM, cStatusApp, 0x00, 0x73, 0x07, (byte)application, (byte)(block & 0xE0)); }

		/// <summary>Level (0-255) decoded from two bytes of a block level packet; -1 when uninitialized or malformed.</summary>
		public static int level(byte first, byte second)
		{
			// A zero pair means the group level is uninitialized, which differs from level 0
			// (0xAA,0xAA).
			if (first == 0 && second == 0) return -1;
			int[] p = { first & 0xF, first >> 4, second & 0xF, second >> 4 }; int l = 0;
			// Each nibble is looked up in levelNibbles, and its index supplies two bits, with the low
			// nibble of first as the lowest bits. So 0xAA,0xAA gives 0 and 0x55,0x55 gives 255,
			// and any other nibble makes the whole level -1.
			for (int i = 0; i < 4; i++) { int k = Array.IndexOf(levelNibbles, p[i]); if (k < 0) return -1; l |= (k << (i * 2)); }
			return l;
		}
	}
}
