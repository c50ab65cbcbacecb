using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using CBusInterface;
using SOLNOTEC.Device.CBus;
using Xunit;

// Jobs 1-4, 6 and 7, through CPLLCCBus against the stand-in network interface.
public class CBusTests {
	const int application = 0x38;

	static CPLLCCBus online(Server server, int lights) {
		var bus = new CPLLCCBus();
		Assert.True(bus.Link("127.0.0.1", server.Port, application, lights));
		Assert.True(SpinWait.SpinUntil(() => bus.isConnected, 5000));
		return bus;
	}

	static void otherUnit(Server server, string line) {
		using var unit = new TcpClient("127.0.0.1", server.Port);
		unit.Client.Send(Encoding.ASCII.GetBytes(line + "g\r\n"));
		var answer = new byte[2];
		unit.Client.Receive(answer);
		Assert.Equal("g.", Encoding.ASCII.GetString(answer));
	}

	[Fact]
	public void LinkChecksItsInputThenComesOnlineAndListsTheLights() {
		using var server = new Server(0);
		using var bus = new CPLLCCBus();
		var events = new ConcurrentQueue<string>();
		bus.onInvalidIP = () => events.Enqueue("invalid");
		bus.onError = e => events.Enqueue(e);
		bus.onBegin = () => events.Enqueue("begin");
		bus.onAdd = l => events.Enqueue("add " + ((CBusLight)l).ID);
		bus.onUpdate = l => events.Enqueue("update " + ((CBusLight)l).ID);
		bus.onEnd = () => events.Enqueue("end");
		Assert.False(bus.Link(" ", server.Port, application, 2));
		Assert.False(bus.Link("127.0.0.1", server.Port, 0x60, 2));
		Assert.False(bus.Link("127.0.0.1", server.Port, application, 0));
		// Each bad input is reported through its own callback, and Link returns false without
		// connecting.
		Assert.Equal(new[] { "invalid", "Unit C-Bus Application Address must be 0x30-0x5F.", "If configured, the number of C-Bus lights must be 1-255." }, events);
		events.Clear();
		Assert.True(bus.Link("127.0.0.1", server.Port, application, 2));
		// begin, one add per light, and end are raised synchronously inside Link, so they can be
		// checked as soon as it returns.
		Assert.Equal(new[] { "begin", "add 001", "add 002", "end" }, events);
		Assert.True(SpinWait.SpinUntil(() => bus.isConnected, 5000));
		events.Clear();
		bus.Link("127.0.0.1", server.Port, application, 1);
		// Shrinking to one light keeps light 002 in Lights and updates it as unlisted, and growing
		// back adds it again.
		Assert.Equal(new[] { "begin", "update 002", "end" }, events);
		Assert.False(bus.Lights[1].isListed);
		events.Clear();
		bus.Link("127.0.0.1", server.Port, application, 2);
		Assert.Equal(new[] { "begin", "add 002", "end" }, events);
		Assert.True(bus.Lights[1].isListed);
	}

	[Fact]
	public void PlacingReadsTheGroupAndRefusesBadOrHeldGroups() {
		using var server = new Server(0);
		// Group 2 is switched on before the bus connects, so the relay can only be on at 255 if
		// setGroup reads the group back from the interface.
		otherUnit(server, CBusPacket.on(application, 2));
		using var bus = online(server, 3);
		CBusLight dimmer = bus.Lights[0], relay = bus.Lights[1];
		Assert.Equal(string.Empty, dimmer.setGroup(1, CBusLight.cDimmer));
		Assert.Equal(string.Empty, relay.setGroup(2, CBusLight.cRelay));
		Assert.True(relay.isRelay);
		Assert.True(SpinWait.SpinUntil(() => relay.isOn && relay.Level == 255, 5000));
		Assert.True(dimmer.isAvailable);
		Assert.Equal("Group $01 is already assigned to CBus 001", bus.Lights[2].setGroup(1, CBusLight.cDimmer));
		Assert.Equal("Group must be 0-FF", bus.Lights[2].setGroup(256, CBusLight.cDimmer));
		Assert.Equal("Type must be one of: Dimmer | Relay", bus.Lights[2].setGroup(3, "Fan"));
		// The three refusals leave the light without a group, at -1.
		Assert.Equal(-1, bus.Lights[2].Group);
	}

	[Fact]
	public void ControlSwitchesRelaysAndRampsDimmersThenReadsAStoppedRaiseBack() {
		using var server = new Server(0);
		using var bus = online(server, 2);
		CBusLight dimmer = bus.Lights[0], relay = bus.Lights[1];
		dimmer.setGroup(1, CBusLight.cDimmer);
		relay.setGroup(2, CBusLight.cRelay);
		Assert.True(SpinWait.SpinUntil(() => dimmer.isAvailable && relay.isAvailable, 5000));
		relay.I = 0.3;
		relay.setI();
		// A relay is switched fully on for any nonzero I, so 0.3 gives 255.
		Assert.Equal(255, relay.Level);
		relay.setOff();
		Assert.False(relay.isOn);
		dimmer.I = 0.5;
		dimmer.setI();
		Assert.Equal(128, dimmer.Level);
		dimmer.setOff();
		dimmer.setOn();
		// Switching on after off is expected to bring back the earlier level of 128, not full.
		Assert.Equal(128, dimmer.Level);
		dimmer.setIntUp();
		Thread.Sleep(1000);
		dimmer.setIntStop();
		Assert.True(SpinWait.SpinUntil(() => dimmer.Level > 128, 5000));
		Assert.True(dimmer.Level < 255 && dimmer.isOn);
	}

	[Fact]
	public void AnotherUnitsCommandsUpdateTheLights() {
		using var server = new Server(0);
		using var bus = online(server, 1);
		var events = new ConcurrentQueue<string>();
		bus.onUpdate = l => events.Enqueue(((CBusLight)l).ID + " at " + ((CBusLight)l).Level);
		CBusLight light = bus.Lights[0];
		light.setGroup(5, CBusLight.cDimmer);
		Assert.True(SpinWait.SpinUntil(() => light.isAvailable, 5000));
		otherUnit(server, CBusPacket.ramp(application, 5, 64, 4000));
		Assert.True(SpinWait.SpinUntil(() => events.Contains("001 at 64"), 5000));
		otherUnit(server, CBusPacket.off(application, 5));
		Assert.True(SpinWait.SpinUntil(() => !light.isOn, 5000));
		server.powerUp();
		Thread.Sleep(500);
		light.setIntUp();
		Thread.Sleep(500);
		// Each powerUp sends the + of a restarting interface. After the second one the test
		// expects a level above zero, where setIntUp's ramp has been running.
		server.powerUp();
		Assert.True(SpinWait.SpinUntil(() => light.Level > 0, 5000));
	}

	[Fact]
	public void TestingRoutesTheTcpClientsTraceToTheConsole() {
		using var server = new Server(0);
		using var bus = new CPLLCCBus();
		var lines = new ConcurrentQueue<string>();
		bus.setConsole(lines.Enqueue);
		bus.Link("127.0.0.1", server.Port, application, 1);
		Assert.True(SpinWait.SpinUntil(() => bus.isConnected, 5000));
		// Trace lines from the TCP client are held back until setTesting(true).
		Assert.DoesNotContain(lines, l => l.StartsWith("SOLNOTECTcp"));
		bus.setTesting(true);
		bus.Lights[0].setGroup(1, CBusLight.cDimmer);
		Assert.True(SpinWait.SpinUntil(() => lines.Any(l => l.StartsWith("SOLNOTECTcp.TxAppend")), 5000));
		Assert.Contains(lines, l => l.StartsWith("CBusLight 001 setGroup"));
		Assert.Contains(lines, l => l.StartsWith("CPLLCCBus.setLightType"));
	}

	[Fact]
	public void DisposeDropsTheLinkForGood() {
		using var server = new Server(0);
		var bus = online(server, 1);
		bus.Dispose();
		Assert.True(SpinWait.SpinUntil(() => server.clients == 0, 5000));
		// Two reconnect periods pass with no client, so the bus does not reconnect after Dispose.
		Thread.Sleep(SOLNOTEC.Support.SOLNOTECTcp.reconnectMs * 2);
		Assert.Equal(0, server.clients);
		Assert.False(bus.isConnected);
	}

	[Fact]
	public void ComesBackOnlineAfterTheInterfaceDropsIt() {
		using var server = new Server(0);
		using var bus = online(server, 1);
		CBusLight light = bus.Lights[0];
		light.setGroup(1, CBusLight.cDimmer);
		Assert.True(SpinWait.SpinUntil(() => light.isAvailable, 5000));
		server.dropAll();
		// dropAll shuts down the bus's socket. The light must go unavailable and then come back
		// once the bus reconnects on its own.
		Assert.True(SpinWait.SpinUntil(() => !bus.isConnected && !light.isAvailable, 5000));
		Assert.True(SpinWait.SpinUntil(() => bus.isConnected && light.isAvailable, 10000));
	}
}
