/*
 * Checks three behaviours of the bus panel view models. The I2C and SPI byte counters count
 * one-digit hex tokens and flag going past their limit. The UART hex input survives switches
 * between HEX and ASCII mode but is cleared once it no longer parses, and a UART send the board
 * refuses lands in the receive log, not the transmit log.
 */
using SolviLia.Models;
using SolviLia.Services;
using SolviLia.ViewModels;

namespace SolviLia.Tests;

public class BusPanelTests
{
    [Fact]
    public void ByteCountersCountOneDigitHexTokensTheParsersSend()
    {
        // No connection is passed; with a limit of 2 bytes, three tokens go over it.
        var i2c = new I2cSlaveDeviceViewModel(null!, 0x3C, "", maxWriteBytes: 2) { WriteDataText = "1 2 3" };
        Assert.Equal(3, i2c.CurrentWriteByteCount);
        Assert.True(i2c.IsWriteOverLimit);

        // A 0x prefix, a comma and a space all still yield three bytes.
        var spi = new SpiSlaveDeviceViewModel(null!, 5, "", maxSendBytes: 2) { WriteDataText = "0x1,2 3" };
        Assert.Equal(3, spi.CurrentSendByteCount);
        Assert.True(spi.IsSendOverLimit);
    }

    [Fact]
    public void UartHexInputKeepsItsBytesAcrossModesAndDropsThemWhenUnparseable()
    {
        var ch = new UartViewModel().Channels[0];
        ch.TxInputMode = "HEX";
        ch.TxInput = "48 0D 00";
        ch.TxInputMode = "ASCII";
        ch.TxInputMode = "HEX";
        Assert.Equal("48 0D 00", ch.TxInput);

        // An edit the hex parser rejects leaves no earlier bytes behind the box to be sent.
        ch.TxInput = "41 42";
        ch.TxInput = "41 zz";
        ch.TxInputMode = "ASCII";
        Assert.Equal("", ch.TxInput);
    }

    [Fact]
    public async Task UartSendThatTheBoardRefusesIsNotLoggedAsSent()
    {
        // One UART channel on TX 18 and RX 19, with every pin list empty, is enough to build
        // Channels[0].
        var board = new BoardDefinition("t", "Test", [], [], [], [], [], [], [],
            uartChannelCount: 1, uartTxPins: [18], uartRxPins: [19]);
        var uart = new UartViewModel();
        uart.Initialize(new BoardConnection(board, new SerialService()));
        var ch = uart.Channels[0];
        ch.TxInput = "AB";

        // The port is not open, so SendCommand answers "[ERR] Port not open".
        await ch.SendCommand.ExecuteAsync(null);

        Assert.Equal("", ch.TxLogText);
        Assert.Contains("Port not open", ch.RxLogText);
    }
}
