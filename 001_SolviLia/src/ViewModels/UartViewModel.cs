/*
 * Manages the UART tab's channel view models for the connected board. Initialize takes over the
 * connection's pin-conflict service and builds one channel per board UART, restoring saved
 * settings where they pass validation. Detach saves the settings, closes the channels and falls
 * back to a single default channel with a standalone conflict service. A handler on the conflict
 * service makes every channel recheck its pin conflict on the UI thread whenever a claim changes.
 * CaptureConfig and RebuildChannels are the save and restore halves of the channel settings.
 */
using System.Collections.ObjectModel;
using SolviLia.Models;
using SolviLia.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.ViewModels;

public partial class UartViewModel : ObservableObject
{
    /// <summary>
    /// SCPI pins are claimed under this owner name, so Detach can release exactly those claims.
    /// </summary>
    internal const string ScpiTabName = "SCPI-UART";
    internal static string ChannelTabName(int channelNumber) => $"UART{channelNumber}";

    /// <summary>
    /// The service object is replaced by BindConflicts and Detach, so a reference held elsewhere
    /// can point at a service no longer in use.
    /// </summary>
    internal PinConflictService Conflicts => _conflicts;
    internal BoardConnection? CurrentConnection { get; private set; }
    /// <summary>The settings as they were when Detach reset the channels.</summary>
    internal UartConfig? DetachedConfig { get; private set; }

    /// <summary>
    /// Starts as a standalone service, so Conflicts is never null before a board is attached.
    /// </summary>
    private PinConflictService _conflicts = new();

    [ObservableProperty] private bool _isSupported;
    [ObservableProperty] private string _unsupportedMessage =
        "This board has no user-accessible UART channels.\nUART0 is reserved for SCPI communication.";

    public ObservableCollection<UartChannelViewModel> Channels { get; } = new();
    public ObservableCollection<UartChannelVisibility> ChannelVisibilities { get; } = new();

    [ObservableProperty] private double _cardWidth = 560;

    /// <summary>
    /// False when no connection is attached.
    /// </summary>
    public bool IsConnected => CurrentConnection?.Serial.IsOpen ?? false;

    /// <summary>
    /// Kept in a field so the same delegate instance can be unsubscribed later.
    /// </summary>
    private readonly Action<int, string> _pinClaimChangedHandler;

    public UartViewModel()
    {
        // Both event arguments are ignored and every channel rechecks. Dispatcher.Invoke blocks
        // the raising thread until the UI has done so; with no Application, nothing happens.
        _pinClaimChangedHandler = (_, _) =>
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                foreach (var ch in Channels) ch.RefreshConflict();
            });
        };

        EnsureDefaultChannel();
    }

    /// <summary>
    /// Recreates the single visible channel 1 with fixed values, the same ones used for the
    /// unsupported-board placeholder.
    /// </summary>
    private void EnsureDefaultChannel()
    {
        Channels.Clear();
        ChannelVisibilities.Clear();
        var visible = new UartChannelViewModel(this, 1, 18, 19, 81) { IsVisible = true };
        Channels.Add(visible);
        ChannelVisibilities.Add(new UartChannelVisibility(visible));
    }

    /// <summary>
    /// The conflicts are bound before the channels are built, and CurrentConnection is set before
    /// NotifyAll, so IsConnected already reflects the new connection when it is raised.
    /// </summary>
    public void Initialize(BoardConnection conn, UartConfig? initialConfig = null)
    {
        BindConflicts(conn);
        CurrentConnection = conn;
        RebuildChannels(conn.Board, initialConfig);
        NotifyAll();
    }

    private void BindConflicts(BoardConnection conn)
    {
        // The handler leaves the old service before the swap, so claim changes there no longer
        // refresh these channels.
        _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
        _conflicts = conn.Conflicts;
        _conflicts.PinClaimChanged += _pinClaimChangedHandler;
    }

    public void Detach()
    {
        // The settings are captured before the channels are closed and reset; otherwise they would
        // be lost.
        DetachedConfig = CaptureConfig();
        foreach (var ch in Channels) ch.CloseForDisconnect();
        // SCPI claims are released on the old service before it is dropped.
        _conflicts.ReleaseAll(ScpiTabName);
        _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
        _conflicts = new PinConflictService();
        CurrentConnection = null;
        IsSupported = false;
        EnsureDefaultChannel();
        NotifyAll();
    }

    /// <summary>
    /// Keeps the channels and the conflict service; it only closes each channel and clears its
    /// label.
    /// </summary>
    internal void ResetForBoardReset()
    {
        foreach (var ch in Channels)
        {
            ch.CloseForDisconnect();
            ch.CustomLabel = "";
        }
    }

    public void ClaimScpiPins(BoardDefinition board)
    {
        // A negative pin means the board has none. Whether the claim succeeds is not checked.
        if (board.ScpiTxPin >= 0) _conflicts.TryClaim(board.ScpiTxPin, ScpiTabName);
        if (board.ScpiRxPin >= 0) _conflicts.TryClaim(board.ScpiRxPin, ScpiTabName);
    }

    public UartConfig CaptureConfig()
    {
        // Only the current channels are saved; a channel with no CSV separator selected is stored
        // as "semicolon".
        var config = new UartConfig();
        foreach (var ch in Channels)
            config.Channels.Add(new UartChannelConfig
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
                IsVisible = ch.IsVisible
            });
        return config;
    }

    /// <summary>
    /// Channel numbers start at 1. When a pin array is shorter than the channel count, the missing
    /// pins become -1; for example, 2 channels with only one TX pin give channel 2 a TX pin of -1.
    /// </summary>
    private void RebuildChannels(BoardDefinition board, UartConfig? config)
    {
        Channels.Clear();
        ChannelVisibilities.Clear();
        // A board without UART channels gets a visible placeholder, so the tab still has one
        // channel to show the unsupported message with.
        IsSupported = board.UartChannelCount > 0;

        if (!IsSupported)
            // Still add a placeholder so the tab can show the unsupported message.
        {
            var placeholder = new UartChannelViewModel(this, 1, 18, 19, 81) { IsVisible = true };
            Channels.Add(placeholder);
            ChannelVisibilities.Add(new UartChannelVisibility(placeholder));
            return;
        }

        for (int i = 0; i < board.UartChannelCount; i++)
        {
            int chNum = i + 1;
            int txPin = board.UartTxPins.Length > i ? board.UartTxPins[i] : -1;
            int rxPin = board.UartRxPins.Length > i ? board.UartRxPins[i] : -1;

            var vm = new UartChannelViewModel(this, chNum, txPin, rxPin,
                                               board.UartMaxWriteBytes);

            // Apply saved config — baud validated before assignment; display modes force-validated.
            var savedCh = config?.Channels.FirstOrDefault(c => c.ChannelNumber == chNum);
            if (savedCh != null)
            {
                // A saved value is applied only if the channel offers it; the input and display
                // modes fall back to ASCII unless they are "ASCII" or "HEX", and a null label
                // becomes empty.
                if (vm.AvailableBauds.Contains(savedCh.BaudRate)) vm.SelectedBaud = savedCh.BaudRate;
                vm.CustomLabel       = savedCh.CustomLabel ?? "";
                vm.TxInputMode       = savedCh.TxInputMode   is "ASCII" or "HEX" ? savedCh.TxInputMode   : "ASCII";
                vm.TxDisplayMode     = savedCh.TxDisplayMode is "ASCII" or "HEX" ? savedCh.TxDisplayMode : "ASCII";
                vm.RxDisplayMode     = savedCh.RxDisplayMode is "ASCII" or "HEX" ? savedCh.RxDisplayMode : "ASCII";
                if (vm.AvailableTerminations.Contains(savedCh.SelectedTermination))
                    vm.SelectedTermination = savedCh.SelectedTermination;
                if (vm.AvailableNewLineAts.Contains(savedCh.NewLineAt))
                    vm.SelectedNewLineAt = savedCh.NewLineAt;
                vm.IsVisible = savedCh.IsVisible;
                // An unknown separator key leaves the channel's default separator selected.
                var sep = vm.CsvSeparatorOptions.FirstOrDefault(o => o.ConfigKey == savedCh.CsvSeparator);
                if (sep != null) vm.SelectedCsvSeparator = sep;
            }

            Channels.Add(vm);
            ChannelVisibilities.Add(new UartChannelVisibility(vm));
        }
    }

    /// <summary>
    /// Raises IsConnected on this view model and asks each channel to announce its own connection
    /// state.
    /// </summary>
    private void NotifyAll()
    {
        OnPropertyChanged(nameof(IsConnected));
        foreach (var ch in Channels) ch.NotifyConnected();
    }
}
