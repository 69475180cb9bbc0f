using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Models;
using SolviLia.ViewModels;

namespace SolviLia.Services;

public partial class BoardManager : ObservableObject
{
    private static BoardManager? _instance;
    public static BoardManager Instance => _instance ??= new BoardManager();

    public ObservableCollection<BoardConnection> Connections { get; } = new();

    [ObservableProperty]
    private BoardConnection? _activeConnection;

    public bool HasActiveConnection => ActiveConnection != null;

    // Retry policy for opening the port and verifying the firmware identity.
    private const int OpenRetryAttempts = 3;
    private const int OpenRetryIntervalMs = 500;
    private const int IdnRetryAttempts = 6;
    private const int IdnRetryIntervalMs = 500;

    /// <summary>Relay a serial log message to MainWindow's log panel.</summary>
    public event Action<string>? LogMessage;

    // Known connection-tab names — used to release per-connection pin claims on
    // the singleton PinConflictService after a disconnect.
    private static readonly string[] _pinConflictTabs =
    {
        "Digital I/O", "PWM", "Square Wave", "SPI", "I2C",
        "UART0 (SCPI)", "UART1", "UART2", "UART3",
    };

    private BoardManager()
    {
    }

    /// <summary>
    /// HasActiveConnection is computed, so its change has to be raised by hand whenever
    /// ActiveConnection changes.
    /// </summary>
    partial void OnActiveConnectionChanged(BoardConnection? value)
    {
        OnPropertyChanged(nameof(HasActiveConnection));
    }

    /// <summary>
    /// The tab names must match the names the panels use when they claim pins, or those claims are
    /// never released.
    /// </summary>
    private static void ReleaseAllConnectionPinClaims()
    {
        foreach (var tab in _pinConflictTabs)
            PinConflictService.Instance.ReleaseAll(tab);
    }

    /// <summary>
    /// Connect to a board on the given port.
    /// The serial handshake (*IDN? verification) runs on the calling thread.
    /// ViewModel initialization and Connections.Add run on the UI thread so that
    /// ObservableCollection fires CollectionChanged on the correct thread.
    /// </summary>
    public BoardConnection? Connect(string portName,
        BoardDefinition boardDefinition,
        DioPanelState? initialDioState = null,
        AnalogPanelState? initialAnalogState = null,
        PwmPanelState? initialPwmState = null,
        DaqPanelState? initialDaqState = null,
        SquareWavePanelState? initialSquareWaveState = null,
        SpiPanelState? initialSpiState = null,
        Func<Task>? spiReconnectCallback = null,
        Action<bool>? spiSetRestartingCallback = null,
        UartConfig? initialUartConfig = null)
    {
        try
        {
            // Check if already connected to this port
            var existing = Connections.FirstOrDefault(c => c.Serial.PortName == portName);
            // A port that is already connected is only re-selected. No handshake or initialization
            // runs, and the other arguments are ignored.
            if (existing != null)
            {
                // Set active — no INIT, no Scheduler.Start
                Application.Current?.Dispatcher.Invoke(() => ActiveConnection = existing);
                return existing;
            }

            // --- Open serial port with retry ---
            var serial = new SerialService();
            bool opened = false;
            // Up to three open attempts with 500 ms pauses between them and no pause after the
            // last, so at most about 1 s of waiting.
            for (int attempt = 1; attempt <= OpenRetryAttempts; attempt++)
            {
                try
                {
                    if (serial.Open(portName, 115200))
                    {
                        opened = true;
                        break;
                    }
                    LogMessage?.Invoke($"Open attempt {attempt}/{OpenRetryAttempts} failed for {portName}");
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke($"Open attempt {attempt}/{OpenRetryAttempts} threw: {ex.Message}");
                }
                if (attempt < OpenRetryAttempts)
                    System.Threading.Thread.Sleep(OpenRetryIntervalMs);
            }
            if (!opened)
            {
                LogMessage?.Invoke($"[ERR] Could not open {portName} after {OpenRetryAttempts} attempts");
                // The port never opened, so it is only disposed.
                serial.Dispose();
                return null;
            }

            // Verify the SolviLia firmware is running by sending *IDN? with retry.
            var response = "";
            // Up to six tries, each followed by a 500 ms pause, including after the sixth failure.
            // With the 1000 ms argument that is up to about 9 s.
            for (int attempt = 1; attempt <= IdnRetryAttempts; attempt++)
            {
                // skipMutex is needed because the scheduler has not started yet, so this thread is
                // the only user of the port.
                response = serial.SendCommand("*IDN?", 1000, skipMutex: true);
                if (response.Contains("SolviLia"))
                    break;
                LogMessage?.Invoke($"IDN attempt {attempt}/{IdnRetryAttempts} got: {response} — retrying...");
                System.Threading.Thread.Sleep(IdnRetryIntervalMs);
            }
            // Tests the last response, so one matching reply on any attempt is enough.
            if (!response.Contains("SolviLia"))
            {
                LogMessage?.Invoke($"[ERR] Invalid firmware response after {IdnRetryAttempts} attempts: {response}");
                serial.Close();
                serial.Dispose();
                return null;
            }

            // Auto-detect actual board from firmware identity
            var detected = BoardDefinitionService.Instance.DetectFromDescription(response);
            // The identity reported by the firmware overrides the caller's definition. A null
            // result keeps the caller's choice.
            if (detected != null)
            {
                boardDefinition = detected;
            }

            // The reply is not checked; a failure here does not stop the connect.
            serial.SendCommand("DEBUG:ON", 1000, skipMutex: true);

            // Read EEPROM SPI config while the port is still raw (before scheduler starts).
            string spiEepromResponse = serial.SendCommand("CONF:SPI:GET?", 2000, skipMutex: true);

            var connection = new BoardConnection(boardDefinition, serial)
            {
                FirmwareVersion = response,
                DioState = initialDioState,
                NeedsInitialDioConfig = initialDioState?.Pins.Any(p => p.IsOutput) == true,
                AnalogState = initialAnalogState,
                PwmState = initialPwmState,
                DaqState = initialDaqState,
                SquareWaveState = initialSquareWaveState,
                SpiState = initialSpiState,
            };
            // BeginInvoke posts without blocking the serial thread. When Application.Current is
            // null the message is dropped. The log keeps the newest 5000 entries and removes the
            // oldest first.
            serial.LogMessage += msg =>
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    connection.LogEntries.Add(msg);
                    // Trim log to prevent OOM during long streams
                    while (connection.LogEntries.Count > 5000)
                        connection.LogEntries.RemoveAt(0);
                });

            // Create per-board ViewModels
            var dio = new DioViewModel();
            var analog = new AnalogViewModel();
            var pwm = new PwmViewModel();
            var squ = new SquareWaveViewModel();
            var daq = new DaqViewModel();
            var i2c = new I2cViewModel();
            var spi = new SpiViewModel();
            var uart = new UartViewModel();

            connection.Dio = dio;
            connection.Analog = analog;
            connection.Pwm = pwm;
            connection.SquareWave = squ;
            connection.Daq = daq;
            connection.I2c = i2c;
            connection.Spi = spi;
            connection.Uart = uart;
            // Runs before any Initialize call so the DAQ panel can reach its sibling ViewModels.
            daq.SetViewModels(dio, analog, i2c, uart);

            // ALL ViewModel initialization + Connections.Add on UI thread
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Claim the firmware-reserved SCPI pins on the singleton
                // pin-conflict service.
                uart.ClaimScpiPins(boardDefinition);

                // Wire SPI callbacks
                spi.Initialize(connection, connection.Scheduler, spiReconnectCallback, spiSetRestartingCallback, spiEepromResponse);

                dio.Initialize(connection, connection.Scheduler);
                analog.Initialize(connection, connection.Scheduler);
                pwm.Initialize(connection);
                squ.Initialize(connection);
                daq.Initialize(connection, connection.Scheduler);
                i2c.Initialize(connection, connection.Scheduler, null);
                uart.Initialize(connection, initialUartConfig);

                // Added and selected only after every ViewModel is initialized, so observers never
                // see a half-built connection.
                Connections.Add(connection);
                ActiveConnection = connection;
            });

            // From here on, traffic goes through the scheduler rather than the raw skipMutex calls
            // above.
            connection.Scheduler.Start(connection);
            UsbWatcherService.Instance.EnsureStarted();
            OnPropertyChanged(nameof(HasActiveConnection));

            LogMessage?.Invoke($"Connected: {connection.DisplayName} [{response}]");
            return connection;
        }
        catch (Exception ex)
        {
            // Top-level catch: report the failure, then return null so the
            // caller skips the "Connected" handling.
            CrashLogger.Handle(ex, false);
            // The inner try keeps a throwing log subscriber from turning the null return into an
            // exception.
            try { LogMessage?.Invoke($"[ERR] Connect failed: {ex.Message}"); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Disconnect a board and clean up.
    /// </summary>
    public void Disconnect(BoardConnection connection)
    {
        try
        {
            // Invoke is synchronous, so the snapshots are flushed and the panels detached before
            // the port closes.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                connection.Daq.ShutdownForDisconnect();
                connection.Dio.FlushToConnection();
                connection.Analog.FlushToConnection();
                connection.Pwm.FlushToConnection();
                connection.SquareWave.FlushToConnection();
                connection.Daq.FlushToConnection();
                connection.Spi.FlushToConnection();

                connection.Dio.Detach();
                connection.Pwm.Detach();
                connection.SquareWave.Detach();
                connection.Spi.Detach();
                connection.Uart.Detach();
            });

            // Stop scheduler and close port
            connection.Scheduler.Stop();
            connection.Serial.Close();
            connection.Serial.Dispose();

            Application.Current?.Dispatcher.Invoke(() =>
            {
                Connections.Remove(connection);

                if (ActiveConnection == connection)
                {
                    // Falls back to the first remaining board, or null when none are left.
                    ActiveConnection = Connections.FirstOrDefault();
                }
            });

            // Release every per-connection pin claim.
            ReleaseAllConnectionPinClaims();

            OnPropertyChanged(nameof(HasActiveConnection));
            LogMessage?.Invoke($"Disconnected: {connection.DisplayName}");
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex, false);
            try { LogMessage?.Invoke($"[ERR] Disconnect failed: {ex.Message}"); } catch { }
        }
    }

    /// <summary>
    /// Called when the serial port disconnects unexpectedly (USB unplug).
    /// Preserves panel state and cleans up the connection.
    /// </summary>
    public void HandleUnexpectedDisconnect(BoardConnection connection)
    {
        // A connection that was already removed is ignored, so a repeated call for the same board
        // does nothing.
        if (!Connections.Contains(connection))
            return;

        // ShutdownForDisconnect() runs before FlushToConnection() so the
        // snapshot reflects the shutdown state.
        connection.Daq.ShutdownForDisconnect();
        connection.Dio.FlushToConnection();
        connection.Analog.FlushToConnection();
        connection.Pwm.FlushToConnection();
        connection.SquareWave.FlushToConnection();
        connection.Daq.FlushToConnection();
        connection.Spi.FlushToConnection();

        // Detach VMs so they stay in DISCONNECTED mode
        connection.Dio.Detach();
        connection.Pwm.Detach();
        connection.SquareWave.Detach();
        connection.Spi.Detach();
        connection.Uart.Detach();

        // Stop scheduler
        connection.Scheduler.Stop();
        connection.Serial.Close();
        connection.Serial.Dispose();

        // Remove from list
        Application.Current?.Dispatcher.Invoke(() =>
        {
            Connections.Remove(connection);

            if (ActiveConnection == connection)
            {
                ActiveConnection = Connections.FirstOrDefault();
            }
        });

        // Same unclaim path as Disconnect().
        ReleaseAllConnectionPinClaims();

        OnPropertyChanged(nameof(HasActiveConnection));
        LogMessage?.Invoke($"[USB] Unexpectedly disconnected: {connection.DisplayName}");
    }

    /// <summary>
    /// Disconnect all boards on app shutdown.
    /// </summary>
    public void DisconnectAll()
    {
        // Iterates a copy; the live collection is cleared only after every board is shut down.
        foreach (var conn in Connections.ToList())
        {
            // Firmware DAQ reset must come BEFORE FlushToConnection so the persisted
            // snapshot reflects the shutdown state.
            conn.Daq.ShutdownForDisconnect();

            // Persist GUI state in-memory — survives reconnect to the same board.
            conn.Dio.FlushToConnection();
            conn.Analog.FlushToConnection();
            conn.Pwm.FlushToConnection();
            conn.SquareWave.FlushToConnection();
            conn.Daq.FlushToConnection();
            conn.Spi.FlushToConnection();
            conn.Uart.Detach();

            conn.Scheduler.Stop();
            conn.Serial.Close();
            conn.Serial.Dispose();
        }
        Connections.Clear();
        ActiveConnection = null;
        OnPropertyChanged(nameof(HasActiveConnection));
    }
}
