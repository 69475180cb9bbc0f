using SolviLia.ViewModels;

namespace SolviLia.Services;

/// <summary>
/// Pure helper that reports which engines are currently holding the bus on a
/// connection. Decoupled from the WPF view code so it's unit-testable.
///
/// Order: DIO first, then analog, I2C, UART, SPI slave and Square Wave.
/// </summary>
public static class BoardActivity
{
    /// <summary>
    /// Null view models count as idle, so this works before the connection's ViewModels are
    /// created.
    /// </summary>
    public static List<string> GetActiveProcesses(BoardConnection conn)
    {
        var result = new List<string>();
        if (conn == null) return result;

        if (conn.Dio?.AutoReadEnabled == true) result.Add("DIO auto-read");
        if (conn.Analog?.AutoReadEnabled == true) result.Add("Analog auto-read");
        if (conn.I2c?.IsStarted == true) result.Add("I2C");
        // Several open channels still add a single "UART" entry.
        if (conn.Uart?.Channels.Any(ch => ch.IsOpen) == true) result.Add("UART");

        // SPI in master mode is not reported.
        if (conn.Spi?.SelectedMode == SpiMode.Slave) result.Add("SPI slave");
        if (conn.SquareWave?.HasAnyEnabled == true) result.Add("Square Wave");

        return result;
    }
}
