using SolviLia.ViewModels;

namespace SolviLia.Tests;

public class BusPanelTests
{
    [Fact]
    public void ByteCountersCountOneDigitHexTokensTheParsersSend()
    {
        var i2c = new I2cSlaveDeviceViewModel(null!, 0x3C, "", maxWriteBytes: 2) { WriteDataText = "1 2 3" };
        Assert.Equal(3, i2c.CurrentWriteByteCount);
        Assert.True(i2c.IsWriteOverLimit);

        var spi = new SpiSlaveDeviceViewModel(null!, 5, "", maxSendBytes: 2) { WriteDataText = "0x1,2 3" };
        Assert.Equal(3, spi.CurrentSendByteCount);
        Assert.True(spi.IsSendOverLimit);
    }
}
