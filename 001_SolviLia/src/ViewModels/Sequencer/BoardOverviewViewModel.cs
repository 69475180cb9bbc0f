/*
 * Builds a read-only summary of the boards panel: one row per card that has a connection, with its
 * label, board type, port, firmware and the subsystems currently in use. Updates come from two
 * levels of subscription. Each card's PropertyChanged reports connection, label and firmware
 * changes. Each connection's pins, channels, devices and subsystem objects report changes to the
 * names in WatchedProps. When a connection or an SPI/I2C device list changes, every subsystem
 * subscription is dropped and rebuilt from the current cards. Refresh clears and refills Boards in
 * full, moving to the UI dispatcher when it is called from another thread.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Services;

namespace SolviLia.ViewModels.Sequencer;

/// <summary>
/// One subsystem row. AddSubsystem creates it only when the detail text is not blank.
/// </summary>
public sealed class BoardOverviewSubsystem
{
    public string Name { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
}

/// <summary>
/// One board row. HasSubsystems is false when no subsystem produced a detail, and the view can use
/// it to hide the list.
/// </summary>
public sealed class BoardOverviewItem
{
    public string Label      { get; init; } = string.Empty;
    public string BoardType  { get; init; } = string.Empty;
    public string Port       { get; init; } = string.Empty;
    public string Firmware   { get; init; } = string.Empty;
    public List<BoardOverviewSubsystem> Subsystems { get; init; } = new();
    public bool HasSubsystems => Subsystems.Count > 0;
}

public partial class BoardOverviewViewModel : ObservableObject
{
    /// <summary>
    /// Refresh replaces the whole contents on every call, so rows are never edited in place.
    /// </summary>
    public ObservableCollection<BoardOverviewItem> Boards { get; } = new();
    [ObservableProperty] private bool _hasBoards;

    private readonly BoardsPanelViewModel _boardsPanel;
    /// <summary>
    /// Property names on pins, channels, devices and subsystems that trigger a refresh;
    /// OnPanelChanged ignores every other name. The set's default comparer is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> WatchedProps = new()
    {
        "IsActive","IsEnabled","IsOutput","CustomLabel",
        "DutyCycle","FrequencyHz","IsOpen","Label","SelectedMode","Vref"
    };

    /// <summary>
    /// Every object currently handled, so UpdateSubscriptions can detach all of them before
    /// attaching to the current set.
    /// </summary>
    private readonly List<INotifyPropertyChanged> _subscribedItems = new();
    private readonly List<INotifyCollectionChanged> _subscribedCollections = new();

    /// <summary>
    /// Card handlers are attached first; UpdateSubscriptions then reaches the connections those
    /// cards already hold, and Refresh fills the initial rows.
    /// </summary>
    public BoardOverviewViewModel(BoardsPanelViewModel boardsPanel)
    {
        _boardsPanel = boardsPanel;
        _boardsPanel.Boards.CollectionChanged += OnCardsChanged;
        foreach (var card in _boardsPanel.Boards)
            card.PropertyChanged += OnCardPropertyChanged;
        UpdateSubscriptions();
        Refresh();
    }

    /// <summary>
    /// Moves card handlers from removed cards to added ones, then rebuilds subsystem subscriptions,
    /// because the set of connections has changed.
    /// </summary>
    private void OnCardsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (BoardCardViewModel c in e.OldItems)
                c.PropertyChanged -= OnCardPropertyChanged;
        if (e.NewItems != null)
            foreach (BoardCardViewModel c in e.NewItems)
                c.PropertyChanged += OnCardPropertyChanged;
        UpdateSubscriptions();
        Refresh();
    }

    private void OnCardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three card properties affect a row. Connection also changes which subsystem
        // objects exist, so it is the only one that re-subscribes.
        if (e.PropertyName is "Connection" or "Label" or "FirmwareText")
        {
            if (e.PropertyName == "Connection") UpdateSubscriptions();
            Refresh();
        }
    }

    /// <summary>
    /// Detach-all-then-attach: however often it runs, each object ends up with exactly one handler.
    /// </summary>
    private void UpdateSubscriptions()
    {
        foreach (var item in _subscribedItems) item.PropertyChanged -= OnPanelChanged;
        _subscribedItems.Clear();
        foreach (var col in _subscribedCollections) col.CollectionChanged -= OnPanelCollectionChanged;
        _subscribedCollections.Clear();

        foreach (var card in _boardsPanel.Boards)
        {
            var conn = card.Connection;
            if (conn == null) continue;

            // Item-level handlers on pins, channels and devices pick up changes such as IsActive,
            // DutyCycle or Label.
            WatchItems(conn.Dio?.Pins);
            WatchItems(conn.Analog?.Channels);
            WatchItems(conn.Pwm?.Pins);
            WatchItems(conn.SquareWave?.Pins);
            WatchItems(conn.Uart?.Channels);
            WatchItems(conn.Spi?.Devices);
            WatchItems(conn.I2c?.Devices);
            // Only the SPI and I2C device lists are watched for adds and removes, because their
            // membership is shown directly in the rows.
            WatchCollection(conn.Spi?.Devices);
            WatchCollection(conn.I2c?.Devices);
            // The subsystem objects themselves carry Vref and SelectedMode.
            WatchItem(conn.Analog);
            WatchItem(conn.Spi);
            WatchItem(conn.I2c);
        }
    }

    /// <summary>
    /// Takes a non-generic IEnumerable so any of the pin, channel or device collections fits; items
    /// that do not raise PropertyChanged are skipped.
    /// </summary>
    private void WatchItems(System.Collections.IEnumerable? items)
    {
        if (items == null) return;
        foreach (var item in items)
            if (item is INotifyPropertyChanged inpc)
                WatchItem(inpc);
    }

    private void WatchItem(INotifyPropertyChanged? item)
    {
        if (item == null) return;
        item.PropertyChanged += OnPanelChanged;
        _subscribedItems.Add(item);
    }

    private void WatchCollection(INotifyCollectionChanged? col)
    {
        if (col == null) return;
        col.CollectionChanged += OnPanelCollectionChanged;
        _subscribedCollections.Add(col);
    }

    private void OnPanelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null && WatchedProps.Contains(e.PropertyName)) Refresh();
    }

    /// <summary>
    /// A new device needs its own handler, so a membership change re-subscribes before rebuilding.
    /// </summary>
    private void OnPanelCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateSubscriptions();
        Refresh();
    }

    public void Refresh()
    {
        // Builds the rows from the current cards. Cards without a connection get no row.
        var rebuild = () =>
        {
            Boards.Clear();

            foreach (var card in _boardsPanel.Boards)
            {
                var conn = card.Connection;
                if (conn == null) continue;

                Boards.Add(new BoardOverviewItem
                {
                    Label    = string.IsNullOrWhiteSpace(card.Label) ? card.DisplayLabel : card.Label,
                    BoardType = conn.Board.DisplayName,
                    Port     = conn.Serial.PortName,
                    Firmware = conn.FirmwareVersion,
                    Subsystems = BuildSubsystems(conn)
                });
            }

            HasBoards = Boards.Count > 0;
        };

        // With no WPF Application, or when already on the UI thread, the rebuild runs inline;
        // otherwise Invoke blocks the caller until it finishes.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.Invoke(rebuild);
        else
            rebuild();
    }

    /// <summary>
    /// Rows come out in a fixed order: DIO, Analog, PWM, Square Wave, SPI, I2C, UART. A subsystem
    /// whose detail is blank is left out. For example, an active PWM pin 9 at duty 50 gives "D9
    /// 50%".
    /// </summary>
    private static List<BoardOverviewSubsystem> BuildSubsystems(BoardConnection conn)
    {
        var list = new List<BoardOverviewSubsystem>();

        // DIO
        var dioDetail = string.Join(", ", conn.Dio?.Pins
            .Where(p => p.IsActive)
            .Select(p => $"D{p.PinNumber} {p.DirectionText}") ?? []);
        AddSubsystem("DIO", dioDetail, list);

        // Analog — VREF shown when channels are active or it differs from the default
        var analogChannels = conn.Analog?.Channels
            .Where(c => c.IsActive)
            .Select(c => $"A{c.ChannelNumber}")
            .ToList() ?? [];
        // Without an Analog subsystem, vref equals the board default and there are no channels, so
        // no Analog row is added. With Vref 3.3 against a default of 5.0 and no active channels,
        // the detail is "VREF 3.3 V". With Vref at the default and A0 and A2 active, it is "VREF
        // 5.0 V · A0, A2". The 0.001 tolerance keeps floating-point noise from counting as a
        // change.
        var vref = conn.Analog?.Vref ?? conn.Board.VrefDefault;
        if (analogChannels.Count > 0 || Math.Abs(vref - conn.Board.VrefDefault) > 0.001)
        {
            var analogDetail = $"VREF {vref:0.0} V";
            if (analogChannels.Count > 0)
                analogDetail += " · " + string.Join(", ", analogChannels);
            AddSubsystem("Analog", analogDetail, list);
        }

        // PWM
        var pwmDetail = string.Join(", ", conn.Pwm?.Pins
            .Where(p => p.IsActive)
            .Select(p => $"D{p.PinNumber} {p.DutyCycle}%") ?? []);
        AddSubsystem("PWM", pwmDetail, list);

        // Square Wave
        var swDetail = string.Join(", ", conn.SquareWave?.Pins
            .Where(p => p.IsEnabled)
            .Select(p => $"D{p.PinNumber} @ {p.FrequencyDisplay}") ?? []);
        AddSubsystem("Square Wave", swDetail, list);

        // SPI
        if (conn.Spi != null && conn.Spi.SelectedMode != SpiMode.Disabled)
        {
            // The mode name alone keeps the SPI row whenever SPI is enabled, even with no devices.
            // Each device adds "CS D<pin>", followed by its label in parentheses when one is set.
            var spiDetail = conn.Spi.SelectedMode.ToString();
            var cs = conn.Spi.Devices.Select(d =>
                string.IsNullOrWhiteSpace(d.Label) ? $"CS D{d.CsPin}" : $"CS D{d.CsPin} ({d.Label})").ToList();
            if (cs.Count > 0) spiDetail += " · " + string.Join(", ", cs);
            AddSubsystem("SPI", spiDetail, list);
        }

        // I2C
        if (conn.I2c != null && conn.I2c.SelectedMode != I2cMode.Disabled)
        {
            var i2cDetail = conn.I2c.SelectedMode.ToString();
            // Addresses are listed in device order, as each device formats them.
            var addrs = conn.I2c.Devices.Select(d => d.AddressHex).ToList();
            if (addrs.Count > 0) i2cDetail += " · " + string.Join(", ", addrs);
            AddSubsystem("I2C", i2cDetail, list);
        }

        // UART
        var uartDetail = string.Join(", ", conn.Uart?.Channels
            .Where(c => c.IsOpen)
            .Select(c => string.IsNullOrWhiteSpace(c.CustomLabel)
                ? $"UART{c.ChannelNumber}" : $"UART{c.ChannelNumber} ({c.CustomLabel})") ?? []);
        AddSubsystem("UART", uartDetail, list);

        return list;
    }

    /// <summary>
    /// The single place where the blank-detail rule is applied, so every subsystem is omitted in
    /// the same way.
    /// </summary>
    private static void AddSubsystem(string name, string detail, List<BoardOverviewSubsystem> list)
    {
        if (!string.IsNullOrWhiteSpace(detail))
            list.Add(new BoardOverviewSubsystem { Name = name, Detail = detail });
    }
}
