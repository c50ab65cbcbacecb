using SOLNOTEC.Device.CBus;
using Xunit;

// Job 5: the C-Bus codec.
public class CBusPacketTests {
	[Fact]
	public void CommandsCarryTheirChecksumAndValidate() {
		Assert.Equal(0x49, CBusPacket.checksum(new byte[] { 0x05, 0x38, 0x00, 0x79, 0x01 }));
		Assert.Equal(@"\053800790149", CBusPacket.on(0x38, 1));
		Assert.Equal(@"\0538000101C1", CBusPacket.off(0x38, 1));
		Assert.Equal(@"\0538000901B9", CBusPacket.terminate(0x38, 1));
		// The level 300 comes out as FF, clamped to 255, and 8000 ms as code 0x12. The bytes again
		// sum to 0x200.
		Assert.Equal(@"\0538001202FFB0", CBusPacket.ramp(0x38, 2, 300, 8000));
		// The expected text carries block 0x20, which is 0x2A rounded down to a multiple of 32;
		// its last byte 0x2A is the checksum, not the group.
		Assert.Equal(@"\05FF00730738202A", CBusPacket.levelRequest(0x38, 0x2A));
		Assert.True(CBusPacket.isValid(CBusPacket.bytes("053800790149")));
		// A changed last byte breaks the sum, and a single byte is too short to validate.
		Assert.False(CBusPacket.isValid(CBusPacket.bytes("053800790148")));
		Assert.False(CBusPacket.isValid(new byte[] { 0x00 }));
		Assert.False(CBusPacket.isValid(null));
	}

	[Fact]
	public void HexAndBytesRejectMalformedText() {
		Assert.Equal("0AFF", CBusPacket.hex(new byte[] { 0x0A, 0xFF }));
		// Spaces around the text are trimmed and lowercase hex is accepted, while odd length, a
		// non-hex digit, blank text and null all give null.
		Assert.Equal(new byte[] { 0x0A, 0xFF }, CBusPacket.bytes(" 0aFF "));
		Assert.Null(CBusPacket.bytes("ABC"));
		Assert.Null(CBusPacket.bytes("0G"));
		Assert.Null(CBusPacket.bytes(" "));
		Assert.Null(CBusPacket.bytes(null));
	}

	[Fact]
	public void RampCodesTakeTheNearestStandardDuration() {
		Assert.Equal(0x02, CBusPacket.rampCode(-5));
		Assert.Equal(0x0A, CBusPacket.rampCode(5000));
		Assert.Equal(0x12, CBusPacket.rampCode(8000));
		Assert.Equal(0x7A, CBusPacket.rampCode(5000000));
		Assert.Equal(8, CBusPacket.rampSeconds(0x12));
		Assert.Equal(1020, CBusPacket.rampSeconds(0x7A));
		Assert.Equal(-1, CBusPacket.rampSeconds(0x79));
		Assert.Equal(-1, CBusPacket.rampSeconds(0x82));
		Assert.Equal(1, CBusPacket.arguments(0x79));
		Assert.Equal(2, CBusPacket.arguments(0x12));
		Assert.Equal(5, CBusPacket.arguments(0xE5));
	}

	[Fact]
	public void LevelDecodesPairsAndRejectsOthers() {
		Assert.Equal(0, CBusPacket.level(0xAA, 0xAA));
		Assert.Equal(1, CBusPacket.level(0xA9, 0xAA));
		Assert.Equal(128, CBusPacket.level(0xAA, 0x6A));
		Assert.Equal(255, CBusPacket.level(0x55, 0x55));
		Assert.Equal(-1, CBusPacket.level(0x00, 0x00));
		Assert.Equal(-1, CBusPacket.level(0xA1, 0xAA));
	}
}
