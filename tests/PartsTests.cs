using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

public class PartsTests {
	class Owner : ICPLLCOwner {
	}

	// Job 8
	[Fact]
	public void WeatherSensorDescribesItselfPresentOrNot() {
		var sensor = new SOLNOTECWeatherSensor { id = "1", name = "Roof", kind = SOLNOTECWeatherSensorKind.Humidity };
		// A sensor that is not present says IS NOT PRESENT, and its humidity shows -1 until it is
		// set.
		Assert.Equal("Weather Sensor 1 Roof kind=Humidity IS NOT PRESENT temperature=0℃ humidity=-1% value=0 wet=False", sensor.ToString());
		sensor.isPresent = true;
		sensor.humidity = 40;
		sensor.isWet = true;
		Assert.Equal("Weather Sensor 1 Roof kind=Humidity temperature=0℃ humidity=40% value=0 wet=True", sensor.ToString());
	}

	// Job 9
	[Fact]
	public void DebugSwitchTurnsOnFromTheFlagFileAndFromAlsoOn() {
		TextWriter console = Console.Out;
		var output = new StringWriter();
		// Console output is redirected to capture what the switches print; the finally block
		// restores it even when an assert fails.
		Console.SetOut(output);
		Directory.CreateDirectory("user");
		File.WriteAllText("user/debug", "");
		var changes = new List<bool>();
		try {
			using (var flagged = new SOLNOTECDebugSwitch(typeof(SOLNOTECDebugSwitch).Assembly, "Flag", false) { onChanged = changes.Add }) {
				// This is logged before Start and must not appear in the output.
				flagged.Log("before");
				flagged.Start();
				Assert.True(flagged.isOn);
				flagged.Log("after");
			}
			File.Delete("user/debug");
			using (var also = new SOLNOTECDebugSwitch(typeof(SOLNOTECDebugSwitch).Assembly, "Also", false) { alsoOn = () => true, onChanged = changes.Add }) {
				also.Start();
				Assert.True(also.isOn);
			}
		} finally {
			File.Delete("user/debug");
			Console.SetOut(console);
		}
		// Each switch reports turning on exactly once: the first from the file and the second from
		// alsoOn after the file is deleted.
		Assert.Equal(new[] { true, true }, changes);
		string text = output.ToString();
		Assert.Contains("Flag Driver v1.0.0.0, debug ON", text);
		Assert.Contains("Also Driver v1.0.0.0, debug ON", text);
		Assert.Contains("Flag Driver vafter", text);
		Assert.DoesNotContain("before", text);
	}

	// Job 10
	[Fact]
	public void HomeVersionComesFromProgComments() {
		// This runs before any program comments are set, so the version is unknown, and the third
		// argument true lets an unknown version count as met. The test relies on the static
		// programComments still being empty here.
		Assert.True(SOLNOTECHomeVersion.atLeast(9, 9, true));
		Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
		CrestronConsole.programComments = "Program File: test\r\nCNX Compiler V2.008.0024\r\n";
		Assert.Equal("2.008.0024", SOLNOTECHomeVersion.version());
		Assert.True(SOLNOTECHomeVersion.atLeast(2, 8));
		// The major version 2 beats 1, so the minor part of 99 does not matter.
		Assert.True(SOLNOTECHomeVersion.atLeast(1, 99));
		// When the version is known, true does not help, and 2.008 is below 2.9.
		Assert.False(SOLNOTECHomeVersion.atLeast(2, 9, true));
		Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
	}

	// Job 11
	[Fact]
	public void InterlockedListHoldsOneChoice() {
		var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice(), "Mode");
		// Current is empty before any choice, and the latest setMode replaces the earlier one.
		Assert.Equal(string.Empty, list.Current);
		list.setMode("Heat");
		list.setMode("Cool");
		Assert.Equal("Cool", list.Current);
	}
}
