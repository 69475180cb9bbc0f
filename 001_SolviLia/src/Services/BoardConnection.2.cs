using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Models;
using SolviLia.ViewModels;

namespace SolviLia.Services;

/// <summary>
/// Holds one board's open port, its scheduler, the panel ViewModels and any panel snapshots carried
/// over from an earlier connection to the same board.
/// </summary>
public class BoardConnection : ObservableObject
{
    public BoardDefinition Board { get; }
    public SerialService Serial { get; }
    /// <summary>
    /// Board name plus port, so two boards of the same type stay distinguishable; for example
    /// "Board" on COM3 gives "Board (COM3)".
    /// </summary>
    public string DisplayName => Board.DisplayName + " (" + Serial.PortName + ")";
    public string FirmwareVersion { get; set; } = "";
    public SerialScheduler Scheduler { get; } = new();
    public ObservableCollection<string> LogEntries { get; } = new();

    // Per-board ViewModels
    public DioViewModel Dio { get; internal set; } = null!;
    /// <summary>
    /// Like Dio, these stay null until BoardManager.Connect assigns them, so they must not be read
    /// before Connect returns.
    /// </summary>
    public AnalogViewModel Analog { get; internal set; } = null!;
    public PwmViewModel Pwm { get; internal set; } = null!;
    public SquareWaveViewModel SquareWave { get; internal set; } = null!;
    public DaqViewModel Daq { get; internal set; } = null!;
    public I2cViewModel I2c { get; internal set; } = null!;
    public SpiViewModel Spi { get; internal set; } = null!;
    public UartViewModel Uart { get; internal set; } = null!;

    // Panel snapshots carried over from a previous connection
    public DioPanelState? DioState { get; set; }
    /// <summary>
    /// Set by Connect to true only when the carried DIO snapshot has at least one output pin; it is
    /// false when there is no snapshot.
    /// </summary>
    public bool NeedsInitialDioConfig { get; set; }
    public AnalogPanelState? AnalogState { get; set; }
    public PwmPanelState? PwmState { get; set; }
    public DaqPanelState? DaqState { get; set; }
    public SquareWavePanelState? SquareWaveState { get; set; }
    public SpiPanelState? SpiState { get; set; }
    public int SelectedTabIndex { get; set; }

    public BoardConnection(BoardDefinition board, SerialService serial)
    {
        Board = board;
        Serial = serial;
    }

    public override string ToString() => DisplayName;
}
