using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Models;
using SolviLia.ViewModels;

namespace SolviLia.Services;

/// <summary>
/// Represents one open serial connection with its own board definition and ViewModels.
/// </summary>
public class BoardConnection : ObservableObject
{
    /// <summary>
    /// Set once and never null-checked; DisplayName dereferences both, e.g. display name "Mega" on
    /// COM3 shows "Mega (COM3)".
    /// </summary>
    public BoardDefinition Board { get; }
    public SerialService Serial { get; }
    public string DisplayName => $"{Board.DisplayName} ({Serial.PortName})";

    // ── ViewModels (created after connection is established) ─────────────────
    public DioViewModel Dio { get; internal set; }
    public AnalogViewModel Analog { get; internal set; }
    public PwmViewModel Pwm { get; internal set; }
    public SquareWaveViewModel SquareWave { get; internal set; }
    public DaqViewModel Daq { get; internal set; }
    public I2cViewModel I2c { get; internal set; }
    public SpiViewModel Spi { get; internal set; }
    public UartViewModel Uart { get; internal set; }

    /// <summary>Per-connection panel state.</summary>
    public DioPanelState DioState { get; set; }
    public bool NeedsInitialDioConfig { get; set; }
    public AnalogPanelState AnalogState { get; set; }
    public PwmPanelState PwmState { get; set; }
    public DaqPanelState DaqState { get; set; }
    public SquareWavePanelState SquareWaveState { get; set; }
    public SpiPanelState SpiState { get; set; }

    /// <summary>Which accordion tab was active when this board was last visible.</summary>
    public int SelectedTabIndex { get; set; }

    /// <summary>Scheduler for this connection.</summary>
    public SerialScheduler Scheduler { get; } = new();

    /// <summary>Firmware version reported by the board.</summary>
    public string FirmwareVersion { get; set; } = "";

    /// <summary>Per-board log entries shown in the UI pane.</summary>
    public ObservableCollection<string> LogEntries { get; } = new();

    /// <summary>
    /// Created per connection, not shared between boards.
    /// </summary>
    public PinConflictService Conflicts { get; } = new();

    /// <summary>
    /// Only stores the arguments; view models and panel states are filled in later.
    /// </summary>
    public BoardConnection(BoardDefinition board, SerialService serial)
    {
        Board = board;
        Serial = serial;
    }

    public override string ToString() => DisplayName;
}
