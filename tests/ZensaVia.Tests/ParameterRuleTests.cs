/*
 * Tests parameter edit tracking against the drive value, the conversion of typed values to and
 * from Modbus registers, and parsing of parameter addresses.
 */
using System.Linq;
using Xunit;

namespace ZensaVia.Tests
{
    public class ParameterRuleTests
    {
        [Fact]
        public void ParameterValueTracksEditsAgainstTheDrive()
        {
            var value = new ParameterValue(new ParameterDef { MinValue = 0, MaxValue = 100, FactoryValue = 10 });
            Assert.Equal(10, value.CurrentValue);
            Assert.False(value.IsDirty);
            value.AcceptFromDevice(50);
            Assert.False(value.IsDirty);
            // 150 is above MaxValue 100, so the edit is both dirty and invalid until 60 brings it
            // back into range.
            value.CurrentValue = 150;
            Assert.True(value.IsDirty);
            Assert.False(value.IsValid);
            value.CurrentValue = 60;
            Assert.True(value.IsValid);
            value.MarkDownloaded();
            Assert.Equal(60, value.DeviceValue);
            Assert.False(value.IsDirty);
            // Resetting to factory 10 differs from the downloaded 60, so the value is dirty again.
            value.ResetToFactory();
            Assert.Equal(10, value.CurrentValue);
            Assert.True(value.IsDirty);
        }

        [Theory]
        [InlineData("INT16", -2.0, new ushort[] { 0xFFFE })]
        [InlineData("DINT", -2.0, new ushort[] { 0xFFFE, 0xFFFF })]
        [InlineData("UDINT", 4294967295.0, new ushort[] { 0xFFFF, 0xFFFF })]
        [InlineData("FLOAT", 1.5, new ushort[] { 0x0000, 0x3FC0 })]
        [InlineData("LINT", -4.0, new ushort[] { 0xFFFC, 0xFFFF, 0xFFFF, 0xFFFF })]
        [InlineData("UINT16", 65535.0, new ushort[] { 0xFFFF })]
        public void ValuesRoundTripThroughRegistersLowWordFirst(string type, double value, ushort[] words)
        {
            // The buffer has one spare word and values start at offset 1, so the offset must be
            // honoured. Words are low first: FLOAT 1.5 is 0x3FC00000, stored as 0x0000 then
            // 0x3FC0.
            var raw = new ushort[words.Length + 1];
            DriverModule.WriteValue(raw, 1, type, value);
            Assert.Equal(words, raw.Skip(1));
            Assert.Equal(value, DriverModule.ToValue(raw, 1, type));
            Assert.Equal(words.Length, DriverModule.GetRegLen(type));
        }

        [Fact]
        public void ParseAddrReadsGroupAndIndex()
        {
            var driver = new DriverModule(new DeviceManager());
            // The group goes to the hundreds and the index to the units: P15.08 gives 15 × 100 + 8
            // = 1508. A missing dot or a null gives -1.
            Assert.Equal(1508, driver.ParseAddr("P15.08"));
            Assert.Equal(110, driver.ParseAddr("P01.10"));
            Assert.Equal(-1, driver.ParseAddr("P15"));
            Assert.Equal(-1, driver.ParseAddr(null));
        }
    }
}
