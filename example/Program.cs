// Plays the library's caller: links the C-Bus interface given on the command line (start the
// stand-in in stubs/CBusInterface first), drives its lights, and shows the other parts.
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.CBus;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

string host = args.Length > 0 ? args[0] : "127.0.0.1";
int port = args.Length > 1 ? int.Parse(args[1]) : CPLLCCBus.defaultPort;

Console.WriteLine(new SOLNOTECWeatherSensor { id = "1", name = "Garden", kind = SOLNOTECWeatherSensorKind.Temperature, isPresent = true, temperature = 21.5 });

// alsoOn always returning true turns debug on even without the flag file, as PartsTests checks;
// the using disposes the switch when the program ends.
using var debug = new SOLNOTECDebugSwitch(typeof(CPLLCCBus).Assembly, "Example", false) { alsoOn = () => true, onChanged = on => Console.WriteLine("debug changed: " + on) };
debug.Start();

// These comments are what SOLNOTECHomeVersion reads, so the next line prints 2.008.0024 and true
// for 2.8.
CrestronConsole.programComments = "Program File: example\r\nCNX Compiler V2.008.0024\r\n";
Console.WriteLine($"control system {SOLNOTECHomeVersion.version()}, at least 2.8: {SOLNOTECHomeVersion.atLeast(2, 8)}");

// Only the latest setMode counts, so this prints Cool.
var modes = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice(), "Mode", 3);
modes.setMode("Heat");
modes.setMode("Cool");
Console.WriteLine("interlocked list: " + modes.Current);

using var bus = new CPLLCCBus();
bus.onInvalidIP = () => Console.WriteLine("invalid address");
bus.onError = e => Console.WriteLine("error: " + e);
bus.onException = (name, ex) => Console.WriteLine($"{name}: {ex.Message}");
bus.onAdd = l => Console.WriteLine("added: " + l);
bus.onUpdate = l => Console.WriteLine("updated: " + l);
// Link returns at once and connects on a background thread, hence the wait of up to 10 s for
// isConnected before the lights are used.
bus.Link(host, port, CPLLCCBus.applicationDefault, 4);
if (!SpinWait.SpinUntil(() => bus.isConnected, 10000)) {
	Console.WriteLine($"no C-Bus interface online at {host}:{port}");
	return;
}
CBusLight dimmer = bus.Lights[0], relay = bus.Lights[1];
Console.WriteLine("place dimmer: " + dimmer.setGroup(1, CBusLight.cDimmer));
Console.WriteLine("place relay: " + relay.setGroup(2, CBusLight.cRelay));
// Group 1 is already held by the dimmer, so this prints the refusal text instead of an empty
// string.
Console.WriteLine("place on a held group: " + bus.Lights[2].setGroup(1, CBusLight.cDimmer));
Thread.Sleep(500);
dimmer.TT = 4000;
dimmer.I = 0.5;
dimmer.setI();
relay.setOn();
Thread.Sleep(4500);
// Raising for 2 s and then stopping leaves the dimmer somewhere between its old level and full.
dimmer.setIntUp();
Thread.Sleep(2000);
dimmer.setIntStop();
Thread.Sleep(500);
foreach (CBusLight l in bus.Lights)
	Console.WriteLine(l);
Console.WriteLine("Updates follow; press Enter to stop.");
// Blocking here keeps the process alive so that updates from other units keep printing; the using
// then disposes the bus.
Console.ReadLine();

class Owner : ICPLLCOwner {
}
