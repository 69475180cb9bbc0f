using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels;

/// <summary>
/// UART-tab root ViewModel.
///
/// Builds one channel card per UART channel of the connected board. A board
/// without user-accessible UART channels (<c>UartChannelCount == 0</c>) sets
/// <see cref="IsSupported"/> to false so the view can show
/// <see cref="UnsupportedMessage"/>.
/// </summary>
public partial class UartViewModel : ObservableObject
{
    // Owner key in PinConflictService for the board's SCPI TX/RX pins.
    private const string ScpiTabName = "SCPI-UART";

    [ObservableProperty]
    private bool _isSupported;

    [ObservableProperty]
    private string _unsupportedMessage =
        "This board has no user-accessible UART channels.\nUART0 is reserved for SCPI communication.";

    private readonly PinConflictService _conflicts = PinConflictService.Instance;
    private readonly System.Action<int, string> _pinClaimChangedHandler;

    internal Services.BoardConnection? CurrentConnection { get; private set; }

    /// <summary>
    /// True while the current connection's serial port is open.
    /// </summary>
    public bool IsConnected => CurrentConnection?.Serial.IsOpen == true;

    public ObservableCollection<UartChannelViewModel> Channels { get; } = new();

    public ObservableCollection<UartChannelVisibility> ChannelVisibilities { get; } = new();

    [ObservableProperty]
    private double _cardWidth = 560;

    public UartViewModel()
    {
        // PinClaimChanged may be raised off the UI thread, so the refresh is marshalled to the
        // dispatcher before it touches the bound Channels collection. When Application.Current is
        // null, no refresh happens. The delegate is kept in a field so Detach can remove this same
        // instance.
        _pinClaimChangedHandler = (_, _) =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                foreach (var ch in Channels) ch.RefreshConflict();
            });
        _conflicts.PinClaimChanged += _pinClaimChangedHandler;

        // One default channel until a connection attaches.
        EnsureDefaultChannel();
    }

    private void EnsureDefaultChannel()
    {
        Channels.Clear();
        ChannelVisibilities.Clear();

        // Placeholder card shown while no board is attached. Its pins and send limit match the
        // unsupported-board fallback in RebuildChannels.
        var u1 = new UartChannelViewModel(this, channelNumber: 1, txPin: 18, rxPin: 19, defaultMaxSend: 81);
        u1.IsVisible = true;
        Channels.Add(u1);
        ChannelVisibilities.Add(new UartChannelVisibility(u1));
    }

    /// <summary>
    /// Attaches to a new connection: builds the channel cards from the
    /// board definition, restoring settings from <paramref name="initialConfig"/>.
    /// </summary>
    public void Initialize(BoardConnection conn, UartConfig? initialConfig = null)
    {
        CurrentConnection = conn;
        RebuildChannels(conn.Board, initialConfig);
        // Runs after RebuildChannels so the freshly built cards, not the old ones, receive
        // NotifyConnected.
        NotifyAll();
    }

    /// <summary>
    /// Called when the connection ends: closes every channel, releases the
    /// SCPI-side pins and falls back to the default channel.
    /// </summary>
    public void Detach()
    {
        // Channels are closed while CurrentConnection is still set, before the pins are released
        // and the connection is cleared.
        foreach (var ch in Channels)
            ch.CloseForDisconnect();

        _conflicts.ReleaseAll(ScpiTabName);
        _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
        CurrentConnection = null;
        IsSupported = false;
        // EnsureDefaultChannel clears both collections, so every card of the detached board is
        // dropped here.
        EnsureDefaultChannel();
        NotifyAll();
    }

    /// <summary>
    /// The MCU was hard-reset: every channel closes and its label clears.
    /// The channels themselves remain, the connection stays live.
    /// </summary>
    internal void ResetForBoardReset()
    {
        foreach (var ch in Channels)
        {
            ch.CloseForDisconnect();
            // Only the label is reset; baud, modes and visibility survive a board reset.
            ch.CustomLabel = "";
        }
    }

    /// <summary>Claims the board's SCPI TX/RX pins, when defined.</summary>
    public void ClaimScpiPins(BoardDefinition board)
    {
        // A negative pin number means no pin to claim. Pin 0 is a valid pin.
        if (board.ScpiTxPin >= 0) _conflicts.TryClaim(board.ScpiTxPin, ScpiTabName);
        if (board.ScpiRxPin >= 0) _conflicts.TryClaim(board.ScpiRxPin, ScpiTabName);
    }

    public UartConfig CaptureConfig()
    {
        var cfg = new UartConfig();
        foreach (var ch in Channels)
        {
            // A null separator selection is stored as "semicolon".
            cfg.Channels.Add(new UartChannelConfig
            {
                ChannelNumber = ch.ChannelNumber,
                BaudRate = ch.SelectedBaud,
                CustomLabel = ch.CustomLabel,
                TxInputMode = ch.TxInputMode,
                TxDisplayMode = ch.TxDisplayMode,
                RxDisplayMode = ch.RxDisplayMode,
                SelectedTermination = ch.SelectedTermination,
                NewLineAt = ch.SelectedNewLineAt,
                CsvSeparator = ch.SelectedCsvSeparator?.ConfigKey ?? "semicolon",
                IsVisible = ch.IsVisible,
            });
        }
        return cfg;
    }

    private void RebuildChannels(BoardDefinition board, UartConfig? config)
    {
        Channels.Clear();
        ChannelVisibilities.Clear();
        IsSupported = board.UartChannelCount > 0;

        // Even an unsupported board keeps one card, so Channels is never empty.
        if (!IsSupported)
        {
            var fallback = new UartChannelViewModel(this, 1, txPin: 18, rxPin: 19, defaultMaxSend: 81);
            fallback.IsVisible = true;
            Channels.Add(fallback);
            ChannelVisibilities.Add(new UartChannelVisibility(fallback));
            return;
        }

        for (int i = 0; i < board.UartChannelCount; i++)
        {
            int ch = i + 1;
            // When a pin array is shorter than UartChannelCount, the missing pin becomes -1.
            int tx = board.UartTxPins.Length > i ? board.UartTxPins[i] : -1;
            int rx = board.UartRxPins.Length > i ? board.UartRxPins[i] : -1;

            var vm = new UartChannelViewModel(this, ch, tx, rx, board.UartMaxWriteBytes);

            // Saved settings are matched by channel number, not position. Saved channels the board
            // lacks are ignored, and with duplicate numbers the first entry wins.
            var savedCh = config?.Channels.FirstOrDefault(c => c.ChannelNumber == ch);
            if (savedCh != null)
            {
                // Restore the saved baud only if still valid for this
                // board's set (a profile carried over to a different board
                // lands back on the board default, never an invalid rate).
                if (vm.AvailableBauds.Contains(savedCh.BaudRate))
                    vm.SelectedBaud = savedCh.BaudRate;
                vm.CustomLabel = savedCh.CustomLabel ?? "";
                // Any value other than "ASCII" or "HEX", null included, falls back to "ASCII".
                vm.TxInputMode = savedCh.TxInputMode is "ASCII" or "HEX" ? savedCh.TxInputMode : "ASCII";
                vm.TxDisplayMode = savedCh.TxDisplayMode is "ASCII" or "HEX" ? savedCh.TxDisplayMode : "ASCII";
                vm.RxDisplayMode = savedCh.RxDisplayMode is "ASCII" or "HEX" ? savedCh.RxDisplayMode : "ASCII";
                if (vm.AvailableTerminations.Contains(savedCh.SelectedTermination))
                    vm.SelectedTermination = savedCh.SelectedTermination;
                if (vm.AvailableNewLineAts.Contains(savedCh.NewLineAt))
                    vm.SelectedNewLineAt = savedCh.NewLineAt;
                vm.IsVisible = savedCh.IsVisible;
                // An unknown separator key leaves the channel's default separator in place.
                var sepOption = vm.CsvSeparatorOptions.FirstOrDefault(o => o.ConfigKey == savedCh.CsvSeparator);
                if (sepOption != null)
                    vm.SelectedCsvSeparator = sepOption;
            }

            Channels.Add(vm);
            ChannelVisibilities.Add(new UartChannelVisibility(vm));
        }
    }

    private void NotifyAll()
    {
        OnPropertyChanged(nameof(IsConnected));
        foreach (var ch in Channels)
            ch.NotifyConnected();
    }
}
