using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Models;
using SolviLia.ViewModels;

namespace SolviLia.Services;

public partial class BoardManager : ObservableObject
{
    private static BoardManager _instance;
    public static BoardManager Instance => _instance ?? (_instance = new BoardManager());

    public ObservableCollection<BoardConnection> Connections { get; } = new();

    [ObservableProperty]
    private BoardConnection _activeConnection;

    public bool HasActiveConnection => ActiveConnection != null;
    public event Action<string> LogMessage;

    private BoardManager() { }

    /// <summary>
    /// HasActiveConnection is derived, so bindings must be told whenever ActiveConnection changes.
    /// </summary>
    partial void OnActiveConnectionChanged(BoardConnection value)
    {
        OnPropertyChanged(nameof(HasActiveConnection));
    }

    // Every pin-conflict tab a connection can hold claims on: the board-type
    // tabs plus one tab per UART channel.
    internal static readonly string[] PinConflictTabs = new[]
    {
        "Digital I/O", "Analog", "PWM", "Square Wave", "SPI", "I2C", "SCPI-UART"
    }.Concat(Enumerable.Range(1, MaxUartChannels).Select(UartViewModel.ChannelTabName)).ToArray();
    /// <summary>
    /// This must stay a const: PinConflictTabs is initialized above it, and a static readonly field
    /// here would still be 0 at that point, leaving the UART channel tabs out of the list.
    /// </summary>
    private const int MaxUartChannels = 3;

    // Release every pin-conflict claim the given connection owns across all
    // board-type tabs and every UART channel.
    private static void ReleaseAllConnectionPinClaims(BoardConnection connection)
    {
        foreach (var tab in PinConflictTabs)
            connection.Conflicts.ReleaseAll(tab);
    }

    // Tracks why the most recent Connect() call returned null, so the UI can
    // offer the correct remediation.
    public enum ConnectFailureCause { None, PortBusy, PortUnavailable, NotSolviLiaFirmware, Unknown }
    public ConnectFailureCause LastConnectFailure { get; private set; }

    /// <summary>
    /// A null or empty error means "not busy". Any message containing "access" counts as busy.
    /// </summary>
    private static bool IsPortBusy(string openError)
    {
        if (string.IsNullOrEmpty(openError)) return false;
        var lower = openError.ToLowerInvariant();
        // Match the usual "access denied" / "in use" phrasings of a port
        // that another application holds.
        return lower.Contains("denied") || lower.Contains("access") || lower.Contains("in use");
    }

    // How many attempts to give the port and the firmware right after
    // connecting before we declare failure. The board can need a moment
    // before it opens and answers the IDN query, so retry transparently.
    private const int OpenRetryAttempts = 3;
    private const int OpenRetryIntervalMs = 500;
    private const int IdnRetryAttempts = 6;
    private const int IdnRetryIntervalMs = 500;

    public BoardConnection Connect(
        string portName,
        BoardDefinition boardDefinition,
        DioPanelState initialDioState = null,
        AnalogPanelState initialAnalogState = null,
        PwmPanelState initialPwmState = null,
        DaqPanelState initialDaqState = null,
        SquareWavePanelState initialSquareWaveState = null,
        SpiPanelState initialSpiState = null,
        Func<Task> spiReconnectCallback = null,
        Action<bool> spiSetRestartingCallback = null,
        UartConfig initialUartConfig = null)
    {
        // Declared outside the try so the catch can close a port that was opened before the
        // failure.
        SerialService serial = null;
        try
        {
            // This is reset on every call, so it reflects only the latest attempt.
            LastConnectFailure = ConnectFailureCause.None;
            // There is at most one connection per port name. Reconnecting the same port only
            // activates it again, and the initial panel states passed in are ignored.
            var existing = Connections.FirstOrDefault(c => c.Serial.PortName == portName);
            if (existing != null)
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() => ActiveConnection = existing);
                return existing;
            }

            serial = new SerialService();
            // Capture the underlying open-port error so we can surface "port
            // busy" (another app holds it) instead of the generic
            // "port not responding" that the no-response path would otherwise
            // produce. The captured text is matched against known lock
            // phrasings by IsPortBusy() below.
            string openError = null;
            // Only "[ERR]" lines (after the log's time stamp) are kept, and each one overwrites the
            // last, so the most recent logged error from Open() is what IsPortBusy() checks.
            void CaptureOpenError(string m) { if (m.Contains("] [ERR]", StringComparison.Ordinal)) openError = m; }
            serial.LogMessage += CaptureOpenError;

            // Transparently retry Open() a few times.
            bool opened = false;
            for (int openAttempt = 0; openAttempt < OpenRetryAttempts; openAttempt++)
            {
                try
                {
                    if (serial.Open(portName))
                    {
                        opened = true;
                        break;
                    }
                    LogMessage?.Invoke($"Open attempt {openAttempt + 1}/{OpenRetryAttempts} failed for {portName}");
                }
                catch (Exception ex)
                {
                    // An exception message is used only when no "[ERR]" line was captured first.
                    if (openError == null) openError = ex.Message;
                    LogMessage?.Invoke($"Open attempt {openAttempt + 1}/{OpenRetryAttempts} threw: {ex.Message}");
                }
                // There is no wait after the final attempt, so a port that never opens costs at
                // most 2 × 500 ms of sleeping.
                if (openAttempt < OpenRetryAttempts - 1) Thread.Sleep(OpenRetryIntervalMs);
            }
            // Detach before moving on so later firmware messages cannot change the open-failure
            // diagnosis.
            serial.LogMessage -= CaptureOpenError;

            if (!opened)
            {
                LogMessage?.Invoke($"[ERR] Could not open {portName} after {OpenRetryAttempts} attempts");
                // If nothing was captured, openError is null and the cause is PortUnavailable.
                LastConnectFailure = IsPortBusy(openError)
                    ? ConnectFailureCause.PortBusy
                    : ConnectFailureCause.PortUnavailable;
                // Only Dispose is called here because the port never opened. The firmware-failure
                // path below closes it first.
                serial.Dispose();
                return null;
            }

            var idn = "";
            // The firmware is queried up to six times, 500 ms apart. A reply counts only if it
            // contains "SolviLia", matched case-sensitively.
            for (int attempt = 0; attempt < IdnRetryAttempts; attempt++)
            {
                idn = serial.SendCommand("*IDN?");
                if (idn.Contains("SolviLia")) break;
                LogMessage?.Invoke($"IDN attempt {attempt + 1}/{IdnRetryAttempts} got: {idn} — retrying...");
                Thread.Sleep(IdnRetryIntervalMs);
            }
            // Checked again because the loop can end without a match.
            if (!idn.Contains("SolviLia"))
            {
                LogMessage?.Invoke($"[ERR] Invalid firmware response after {IdnRetryAttempts} attempts: {idn}");
                LastConnectFailure = ConnectFailureCause.NotSolviLiaFirmware;
                serial.Close(); serial.Dispose();
                return null;
            }

            // Detect board from IDN
            var detectedDef = BoardDefinitionService.Instance.DetectFromDescription(idn);
            // The board type reported in the IDN overrides the caller's definition. If nothing is
            // detected, the caller's definition is kept.
            if (detectedDef != null)
                boardDefinition = detectedDef;

            // Enable DEBUG mode so we can detect unknown commands
            serial.SendCommand("DEBUG:ON");

            // This is queried before the connection object exists, and the reply is handed to
            // SpiViewModel.Initialize below.
            var spiEepromResponse = serial.SendCommand("CONF:SPI:GET?", 2000);

            var connection = new BoardConnection(boardDefinition, serial)
            {
                FirmwareVersion = idn,
                DioState = initialDioState,
                NeedsInitialDioConfig = initialDioState?.Pins.Any(p => p.IsOutput) == true,
                AnalogState = initialAnalogState,
                PwmState = initialPwmState,
                DaqState = initialDaqState,
                SquareWaveState = initialSquareWaveState,
                SpiState = initialSpiState
            };

            // Wire firmware logs into the connection-scoped log stream,
            // keeping at most 5000 entries.
            serial.LogMessage += msg => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                connection.LogEntries.Add(msg);
                while (connection.LogEntries.Count > 5000)
                    connection.LogEntries.RemoveAt(0);
            });

            var dio = new DioViewModel();
            var analog = new AnalogViewModel();
            var pwm = new PwmViewModel();
            var squareWave = new SquareWaveViewModel();
            var daq = new DaqViewModel();
            var i2c = new I2cViewModel();
            var spi = new SpiViewModel();
            var uart = new UartViewModel();

            connection.Dio = dio;
            connection.Analog = analog;
            connection.Pwm = pwm;
            connection.SquareWave = squareWave;
            connection.Daq = daq;
            connection.I2c = i2c;
            connection.Spi = spi;
            connection.Uart = uart;
            // DAQ gets references to these panels before any of them is initialized.
            daq.SetViewModels(dio, analog, i2c, uart);

            // The order matters. UART claims its SCPI pins and I2C claims SDA/SCL before Dio,
            // Analog, PWM and Square Wave initialize, so those panels start with the pins already
            // taken.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                uart.Initialize(connection, initialUartConfig);
                // Reclaim SCPI UART pins that were claimed in the previous
                // connection before disconnect cleared the conflict map.
                uart.ClaimScpiPins(boardDefinition);
                spi.Initialize(connection, connection.Scheduler, spiReconnectCallback, spiSetRestartingCallback, spiEepromResponse);
                i2c.Initialize(connection, connection.Scheduler);
                // Pre-claim the board's I2C SDA/SCL pins so other features
                // can't grab them out from under the I2C bus.
                foreach (var p in connection.Board.I2cPins)
                {
                    // Only I2C pins that are also listed as digital pins are claimed.
                    if (connection.Board.DigitalPins.Contains(p))
                        connection.Conflicts.TryClaim(p, "I2C");
                }
                dio.Initialize(connection, connection.Scheduler);
                analog.Initialize(connection, connection.Scheduler);
                pwm.Initialize(connection);
                squareWave.Initialize(connection);
                daq.Initialize(connection, connection.Scheduler);

                // The connection joins Connections and becomes active only after every panel has
                // initialized. If an Initialize call throws, the catch returns null and the list
                // stays unchanged.
                Connections.Add(connection);
                ActiveConnection = connection;
            });

            // The scheduler starts only after the panels are wired, because they were handed
            // connection.Scheduler while it was still idle.
            connection.Scheduler.Start(connection);
            UsbWatcherService.Instance.EnsureStarted();

            OnPropertyChanged(nameof(HasActiveConnection));
            LogMessage?.Invoke($"Connected: {connection.DisplayName} [{idn}]");
            return connection;
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex);
            // Errors from a LogMessage handler are swallowed so the failure cause is still
            // recorded.
            try { LogMessage?.Invoke($"[ERR] Connect failed: {ex.Message}"); } catch { }
            LastConnectFailure = ConnectFailureCause.Unknown;
            // The port is released as Disconnect releases it, so a later connect can open it.
            serial?.Close();
            serial?.Dispose();
            return null;
        }
    }

    public void Disconnect(BoardConnection connection)
    {
        try
        {
            // Park every feature at its defaults and detach the view models
            // while the port is still open.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                connection.Daq.ShutdownForDisconnect();   // explicit runtime parking

                // Write the default park into each VM's backing device
                // state while the port is still open.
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

            // The scheduler is stopped before the port closes so queued work does not hit a closed
            // port.
            connection.Scheduler.Stop();
            connection.Serial.Close();
            connection.Serial.Dispose();

            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                Connections.Remove(connection);
                if (ActiveConnection == connection)
                    ActiveConnection = Connections.FirstOrDefault();
            });

            // Claims are released only after the connection leaves Connections.
            ReleaseAllConnectionPinClaims(connection);
            OnPropertyChanged(nameof(HasActiveConnection));
            LogMessage?.Invoke($"Disconnected: {connection.DisplayName}");
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex);
            try { LogMessage?.Invoke($"[ERR] Disconnect failed: {ex.Message}"); } catch { }
        }
    }

    /// <summary>
    /// Tear down a connection whose physical USB link went away without the user
    /// asking us to (e.g. unplug, power loss): park and detach the view models,
    /// stop the scheduler, close the handle, remove the tab, and free any pin
    /// conflict claims so the next connection starts clean.
    /// Does nothing if the connection was already torn down.
    /// </summary>
    public void HandleUnexpectedDisconnect(BoardConnection connection)
    {
        // Repeat calls, or a call after Disconnect, find the connection already gone and return
        // here.
        if (!Connections.Contains(connection)) return; // already torn down

        // Unlike Disconnect, this runs on the calling thread without a try/catch, so exceptions
        // reach the caller.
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

        connection.Scheduler.Stop();
        connection.Serial.Close();
        connection.Serial.Dispose();

        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            Connections.Remove(connection);
            if (ActiveConnection == connection)
                ActiveConnection = Connections.FirstOrDefault();
        });

        ReleaseAllConnectionPinClaims(connection);
        OnPropertyChanged(nameof(HasActiveConnection));
        LogMessage?.Invoke($"[USB] Unexpectedly disconnected: {connection.DisplayName}");
    }

    public void DisconnectAll()
    {
        // The loop works over a snapshot, and the live collection is cleared once every port is
        // closed.
        foreach (var c in Connections.ToList())
        {
            // Park and flush each feature before closing, so app shutdown
            // ends in a firmware default state.
            c.Daq.ShutdownForDisconnect();
            c.Dio.FlushToConnection();
            c.Analog.FlushToConnection();
            c.Pwm.FlushToConnection();
            c.SquareWave.FlushToConnection();
            c.Daq.FlushToConnection();
            c.Spi.FlushToConnection();
            c.Uart.Detach();
            c.Scheduler.Stop();
            c.Serial.Close();
            c.Serial.Dispose();
        }
        Connections.Clear();
        ActiveConnection = null;
        OnPropertyChanged(nameof(HasActiveConnection));
    }
}
