using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels;

/// <summary>
/// ViewModel for the serial port connection control in the toolbar.
/// </summary>
public partial class ConnectionViewModel : ObservableObject
{
    private readonly BoardManager _boardManager = BoardManager.Instance;

    /// <summary>All boards currently connected (forwarded from BoardManager).</summary>
    public ObservableCollection<BoardConnection> Connections => _boardManager.Connections;

    /// <summary>The active connection (bound to the toolbar combo box).</summary>
    public BoardConnection? ActiveConnection
    {
        get => _boardManager.ActiveConnection;
        // ActiveConnection and IsConnected both read the manager's state, so both are raised here
        // after the manager is updated.
        set
        {
            _boardManager.ActiveConnection = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsConnected));
        }
    }

    public bool IsConnected => _boardManager.HasActiveConnection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    private PortInfo? _selectedPort;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyPropertyChangedFor(nameof(CanChangePort))]
    private bool _isConnecting;

    /// <summary>
    /// IsConnected has no backing field here, so CanConnect learns of connection changes only
    /// through the manager's PropertyChanged handler.
    /// </summary>
    public bool CanConnect => SelectedPort != null
                              && !IsConnecting
                              && !IsConnected;

    /// <summary>
    /// Port selection and Refresh are locked while a connection attempt is in
    /// flight or a board is already connected.
    /// </summary>
    public bool CanChangePort => !IsConnecting && !IsConnected;

    public ObservableCollection<PortInfo> AvailablePorts { get; } = new();

    [ObservableProperty]
    private string _statusText = "Disconnected";

    public ConnectionViewModel()
    {
        // The manager may change the active board from elsewhere, so the derived flags are raised
        // again here, and UpdateStatus rewrites StatusText on each active-board change.
        _boardManager.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(BoardManager.ActiveConnection))
            {
                OnPropertyChanged(nameof(ActiveConnection));
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanChangePort));
                UpdateStatus();
            }
            if (e.PropertyName == nameof(BoardManager.HasActiveConnection))
            {
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanChangePort));
            }
        };

        // Auto-scan ports at startup
        _ = RefreshPortsAsync();
    }

    [RelayCommand]
    private async Task RefreshPortsAsync()
    {
        // The old choice is kept by name, not by reference, so it can be found again after the
        // list is rebuilt.
        string? currentName = SelectedPort?.PortName;

        // Show the arrow-with-hourglass while the COM-port enumeration is in flight.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var found = await Task.Run(() => SerialService.ScanPorts());

            AvailablePorts.Clear();
            foreach (var p in found)
                AvailablePorts.Add(p);

            // Re-select the previously chosen port; otherwise fall back to the
            // first detected Arduino; otherwise the first port.
            if (currentName != null)
                SelectedPort = AvailablePorts.FirstOrDefault(p => p.PortName == currentName);

            // This also covers the first scan. An empty list leaves SelectedPort null, which keeps
            // CanConnect false.
            if (SelectedPort == null)
                SelectedPort = AvailablePorts.FirstOrDefault(p => p.IsArduino)
                               ?? AvailablePorts.FirstOrDefault();
        }
        finally
        {
            // The cursor is restored even if the scan throws.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        if (SelectedPort == null) return;
        IsConnecting = true;
        StatusText = $"Connecting to {SelectedPort.PortName}...";

        try
        {
            // These values are read on the UI thread, before the background call.
            string portName = SelectedPort.PortName;
            // Use the board detected on the port, or the default definition when
            // the device could not be identified.
            BoardDefinition boardDefinition = SelectedPort.DetectedBoard
                                              ?? BoardDefinitionService.Instance.Default;

            // A null result means the connection failed without throwing.
            var conn = await Task.Run(() =>
                _boardManager.Connect(portName, boardDefinition));

            if (conn != null)
            {
                StatusText = $"Connected: {conn.DisplayName}";
            }
            else
            {
                StatusText = "Connection failed - check port and firmware";
            }
        }
        catch (Exception ex)
        {
            StatusText = $"Error: {ex.Message}";
        }
        finally
        {
            // This is reset in finally so the controls unlock after a failure or an exception.
            IsConnecting = false;
        }
    }

    [RelayCommand]
    private void Disconnect()
    {
        if (ActiveConnection != null)
        {
            _boardManager.Disconnect(ActiveConnection);
            // This runs after Disconnect, so it reflects the boards still connected.
            UpdateStatus();
        }
    }

    private void UpdateStatus()
    {
        if (_boardManager.ActiveConnection != null)
            StatusText = $"Active: {_boardManager.ActiveConnection.DisplayName}";
        else if (_boardManager.Connections.Count > 0)
            StatusText = $"{_boardManager.Connections.Count} board(s) connected";
        else
            StatusText = "Disconnected";
    }
}
