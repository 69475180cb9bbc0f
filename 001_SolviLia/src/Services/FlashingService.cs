using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolviLia.Services;

public static class FlashingService
{
    public static readonly string FirmwareFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware");
    public static readonly string AvrdudeExe = Path.Combine(FirmwareFolder, "avrdude", "avrdude.exe");
    public static readonly string AvrdudeConf = Path.Combine(FirmwareFolder, "avrdude", "avrdude.conf");

    public static string GetHexPath(string boardId) => Path.Combine(FirmwareFolder, $"{boardId}.hex");
    public static bool HexExists(string boardId) => File.Exists(GetHexPath(boardId));

    public static string GetWipeHexPath(string boardId) => Path.Combine(FirmwareFolder, $"eeprom_wipe_{boardId}.hex");
    public static bool WipeHexExists(string boardId) => File.Exists(GetWipeHexPath(boardId));

    /// <summary>
    /// Any failure yields "Unknown": a missing file, malformed JSON, a missing key, or a non-string
    /// value.
    /// </summary>
    public static string GetBundledVersion(string boardId)
    {
        try
        {
            var jsonPath = Path.Combine(FirmwareFolder, "version.json");
            if (!File.Exists(jsonPath)) return "Unknown";
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(jsonPath));
            if (dict?.TryGetValue(boardId, out var v) == true) return v;
        }
        catch { }
        return "Unknown";
    }

    /// <summary>
    /// Opens the port, sends *IDN?, reads the response, closes the port.
    /// Returns just the version string e.g. "3.11", "3.04", "NONE", or "ERROR".
    /// </summary>
    public static async Task<string> CheckFirmwareVersionAsync(string portName)
    {
        SerialPort? port = null;
        try
        {
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
            {
                DtrEnable = true,
                ReadTimeout = 1000,
                WriteTimeout = 1000
            };

            port.Open();
            // DTR reset already happened — wait for Arduino bootloader to finish
            await Task.Delay(2000);
            // Whatever arrived during the reset wait is dropped, so only the reply to *IDN? is
            // searched.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();

            port.WriteLine("*IDN?");
            await Task.Delay(500); // brief wait for response

            // Only what arrived within the 500 ms is read; a slower reply yields "NONE".
            var response = port.ReadExisting();

            port.Close();
            port.Dispose();
            port = null;

            var match = System.Text.RegularExpressions.Regex.Match(response, @"FW:(\d+\.\d+)");
            return match.Success ? match.Groups[1].Value : "NONE";
        }
        catch
        {
            // Any exception, including failing to open the port, yields "ERROR".
            try { port?.Close(); } catch { }
            try { port?.Dispose(); } catch { }
            return "ERROR";
        }
    }

    public static async Task<bool> FlashAsync(
        string portName,
        string mcuType,
        string programmer,
        int baud,
        string hexPath,
        Action<int> onProgress,
        Action<string> onLog,
        CancellationToken cancellationToken,
        string extraFlags = "")
    {
        if (!File.Exists(AvrdudeExe)) { onLog($"[ERROR] avrdude.exe not found: {AvrdudeExe}"); return false; }
        if (!File.Exists(AvrdudeConf)) { onLog($"[ERROR] avrdude.conf not found: {AvrdudeConf}"); return false; }
        if (!File.Exists(hexPath)) { onLog($"[ERROR] Hex file not found: {hexPath}"); return false; }

        // For ATmega32U4 + avr109 (Arduino Micro): the board sketch port shuts off when
        // it sees a 1200-baud DTR open. The board then re-appears as a NEW COM port
        // (usually the next number). avrdude must be given that new port name — passing
        // the original port name causes "programmer not responding" because nothing is
        // listening there in bootloader mode.
        string flashPort = portName;
        if (string.Equals(programmer, "avr109", StringComparison.OrdinalIgnoreCase))
        {
            var bootPort = await WaitForBootloaderPortAsync(
                sketchPortName: portName,
                touchOpenMs:    250,
                waitTimeoutMs:  10_000,
                onLog:          onLog,
                ct:             cancellationToken);

            if (bootPort == null)
            {
                onLog("[ERROR] Bootloader detection failed");
                return false;
            }
            flashPort = bootPort;
        }

        return await RunAvrdudeAsync(mcuType, programmer, baud, flashPort, hexPath, extraFlags, onProgress, onLog, cancellationToken);
    }

    private static async Task<bool> RunAvrdudeAsync(
        string mcuType,
        string programmer,
        int baud,
        string portName,
        string hexPath,
        string extraFlags,
        Action<int> onProgress,
        Action<string> onLog,
        CancellationToken cancellationToken)
    {
        var extraPart = string.IsNullOrWhiteSpace(extraFlags) ? "" : " " + extraFlags.Trim();
        // Only the two paths are quoted. mcuType, programmer, portName and extraFlags are inserted
        // raw, so extraFlags can carry several space-separated arguments.
        var args = $"-C \"{AvrdudeConf}\" -p {mcuType} -c {programmer} -b {baud} -P {portName} -U flash:w:\"{hexPath}\":i{extraPart}";

        var psi = new ProcessStartInfo(AvrdudeExe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true
        };

        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

        // Process data events arrive on thread-pool threads, possibly stdout and stderr at once.
        // onLog and onProgress must tolerate being called off the UI thread.
        void HandleLine(string? line)
        {
            if (string.IsNullOrEmpty(line)) return;
            onLog(line);
            // The first number followed by % in any line is reported as-is, from either stream.
            var m = System.Text.RegularExpressions.Regex.Match(line, @"(\d+)%");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var pct))
                onProgress(pct);
        }

        process.OutputDataReceived += (_, e) => HandleLine(e.Data);
        process.ErrorDataReceived  += (_, e) => HandleLine(e.Data);

        onLog($"Running: {AvrdudeExe} {args}");
        process.Start();
        // Asynchronous reading can only begin after Start.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled flash throws, so the caller can tell it from a failed one.
            try { process.Kill(); } catch { }
            throw;
        }

        // Success depends only on the exit code; parsed percentages are for display.
        return process.ExitCode == 0;
    }

    /// <summary>
    /// Triggers the ATmega32U4 Caterina bootloader by opening the sketch port at 1200
    /// baud with DTR. The board detects the conditional and drops to bootloader, which
    /// usually re-enumerates as a new COM port. Returns the name of that new port once
    /// it appears, or null if nothing shows up within waitTimeoutMs.
    /// </summary>
    private static async Task<string?> WaitForBootloaderPortAsync(
        string sketchPortName, int touchOpenMs, int waitTimeoutMs, Action<string> onLog, CancellationToken ct)
    {
        try
        {
            // This snapshot is taken before the touch. Any name absent from it counts as the
            // bootloader port, so a board that comes back under the same name is never detected
            // and the method returns null at the deadline.
            var beforeTouch = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
            onLog("Initiating Caterina (1200-baud touch)…");

            try
            {
                using var port = new SerialPort(sketchPortName, 1200) { DtrEnable = true, RtsEnable = false };
                port.Open();
                await Task.Delay(touchOpenMs, ct);
                port.Close();
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Touch failures are only logged; polling for a new port still runs.
                onLog("[WARN] 1200-baud touch error: " + ex.Message);
            }

            var deadline = DateTime.UtcNow.AddMilliseconds(waitTimeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(250, ct);

                // The first name not in the snapshot is accepted, whatever device it belongs to.
                foreach (var candidate in SerialPort.GetPortNames())
                {
                    if (!beforeTouch.Contains(candidate))
                    {
                        onLog("Bootloader detected on " + candidate);
                        return candidate;
                    }
                }
            }

            onLog("Bootloader port not found");
            return null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            onLog("[ERROR] Bootloader wait failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Three-phase EEPROM wipe + firmware reflash.
    ///
    /// Phase 1 (0-35%):   Flash eeprom_wipe_{boardId}.hex via avrdude.
    /// Phase 2 (35-45%):  Listen for "WIPE_OK" response on serial port.
    ///                     Without confirmation: onPhase2Timeout() lets UI decide to abort or skip to Phase 3.
    ///                     On port disconnect: onPhase2Disconnected() is awaited, then aborts.
    /// Phase 3 (45-100%): Flash boardId.hex (official firmware).
    /// </summary>
    public static async Task<bool> RecoverAsync(
        string portName,
        string mcuType,
        string programmer,
        int baud,
        string boardId,
        string extraFlags,
        int wipeTimeoutSeconds,
        Action<int> onProgress,
        Action<string> onLog,
        Action<string> onStatusUpdate,
        Func<Task<bool>> onPhase2Timeout,       // false = abort
        Func<Task> onPhase2Disconnected,        // always aborts afterwards
        CancellationToken cancellationToken)
    {
        // ── Phase 1: Flash EEPROM wipe sketch ────────────────────────────────
        onStatusUpdate("Wiping EEPROM...");
        onLog("=== Phase 1: Flashing EEPROM wipe sketch ===");
        var wipeHex = GetWipeHexPath(boardId);

        var phase1Ok = await FlashAsync(
            portName: portName,
            mcuType: mcuType,
            programmer: programmer,
            baud: baud,
            hexPath: wipeHex,
            onProgress: raw => onProgress(raw * 35 / 100),
            onLog: onLog,
            cancellationToken: cancellationToken,
            extraFlags: extraFlags);

        if (!phase1Ok)
        {
            onLog("[ERROR] EEPROM wipe flash failed.");
            return false;
        }
        // Forced to 35 in case avrdude never printed a 100% line.
        onProgress(35);

        // ── Phase 2: Wait for WIPE_OK from eeprom_wipe.ino ───────────────────
        // For ATmega32U4 + avr109 the board is reset into its bootloader for flashing,
        // so the serial confirmation is not monitored. avrdude's exit code already
        // confirms the flash; just wait a fixed time for the wipe to complete.
        if (string.Equals(programmer, "avr109", StringComparison.OrdinalIgnoreCase))
        {
            onLog("=== Phase 2 skipped on Micro (avrdude exit confirms wipe) ===");
            onLog("Waiting 10s for EEPROM wipe to complete...");

            // This gives 17 passes (elapsedMs 0, 600, … 9600), and the last delay is Math.Min(600,
            // 400) = 400 ms, so the total is exactly 10 s.
            for (int elapsedMs = 0; elapsedMs < 10_000; elapsedMs += 600)
            {
                await Task.Delay(Math.Min(600, 10_000 - elapsedMs), cancellationToken);
                // Integer math keeps this at 35 for the first pass: 35 + 6000/10000 = 35. It
                // reaches 45 at elapsedMs 9600: 35 + 102000/10000 = 45.
                int syntheticPct = 35 + ((elapsedMs + 600) * 10 / 10_000);
                onProgress(Math.Min(syntheticPct, 45));
            }

            // Continue to Phase 3
        }
        else
        {
            onLog("=== Phase 2: Waiting for WIPE_OK from board ===");

            SerialPort? port = null;
            bool wipeOk = false;
            bool phase2Disconnected = false;

            try
            {
                onLog($"Opening {portName} at 115200 baud...");
                port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
                {
                    DtrEnable = true,
                    ReadTimeout = 200
                };

                // The deadline starts before Open and the 2.5 s reset wait, so that wait counts
                // against wipeTimeoutSeconds. With 10 s, only about 7.5 s is spent listening. With
                // 2 s or less, the loop never reads and the timeout dialog follows.
                var phase2Start = DateTime.UtcNow;
                var overallDeadline = phase2Start.AddSeconds(wipeTimeoutSeconds);
                port.Open();

                // Wait for Arduino bootloader reset triggered by DTR open
                await Task.Delay(2500, cancellationToken);

                // Bridge synchronous serial reads to async/await on a background thread
                (wipeOk, phase2Disconnected) = await Task.Run(() =>
                {
                    // MinValue makes the first pass post a status immediately.
                    var lastStatusAt = DateTime.MinValue;

                    while (DateTime.UtcNow < overallDeadline)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Update status once per second
                        var now = DateTime.UtcNow;
                        if ((now - lastStatusAt).TotalSeconds >= 1.0)
                        {
                            var elapsed = (int)(now - phase2Start).TotalSeconds;
                            onStatusUpdate($"Waiting for wipe confirmation... ({elapsed}s / {wipeTimeoutSeconds}s)");
                            lastStatusAt = now;
                        }

                        try
                        {
                            // ReadTimeout of 200 ms bounds each read, so the deadline and the
                            // cancellation token are rechecked at least that often.
                            var line = port.ReadLine().Trim();
                            if (!string.IsNullOrEmpty(line))
                                onLog("[BOARD] " + line);

                            // Substring match, so extra text around WIPE_OK on the same line still
                            // counts.
                            if (line.Contains("WIPE_OK"))
                                return (wipeOk: true, disconnected: false);
                        }
                        catch (TimeoutException)
                        {
                            // Normal — continue polling
                        }
                        catch (Exception ex) when (
                            ex is IOException or
                                 InvalidOperationException or
                                 UnauthorizedAccessException)
                        {
                            onLog("[ERROR] Port disconnected during wipe wait: " + ex.Message);
                            return (wipeOk: false, disconnected: true);
                        }
                    }

                    return (wipeOk: false, disconnected: false);
                }, cancellationToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                onLog("[ERROR] Serial error during wipe confirmation: " + ex.Message);
            }
            finally
            {
                // The port is closed before either dialog callback runs and before Phase 3 opens
                // the same port through avrdude.
                try { port?.Close(); } catch { }
                try { port?.Dispose(); } catch { }
            }

            // Handle disconnect — show Reconnect/Reset dialog, then abort
            if (phase2Disconnected)
            {
                onStatusUpdate("Board disconnected — see dialog");
                await onPhase2Disconnected();
                return false;
            }

            // Handle missing confirmation — let UI decide: abort or Skip to Phase 3
            if (!wipeOk)
            {
                onStatusUpdate("Confirmation timeout — see dialog");
                onLog("[WARN] WIPE_OK not received within timeout.");

                var continueAnyway = await onPhase2Timeout();
                if (!continueAnyway)
                {
                    onLog("Recovery aborted by user.");
                    return false;
                }

                onLog("Proceeding to firmware flash at user request.");
            }

            // Also reached when the user chooses to continue without confirmation.
            onProgress(45);
        }

        // ── Phase 3: Flash official firmware ──────────────────────────────────
        onStatusUpdate("Flashing firmware...");
        onLog("=== Phase 3: Flashing official firmware ===");
        var hexPath = GetHexPath(boardId);

        // The original portName is passed again. For avr109, FlashAsync does a fresh 1200-baud
        // touch and a new port search.
        var phase3Ok = await FlashAsync(
            portName: portName,
            mcuType: mcuType,
            programmer: programmer,
            baud: baud,
            hexPath: hexPath,
            onProgress: raw => onProgress(45 + raw * 55 / 100),
            onLog: onLog,
            cancellationToken: cancellationToken,
            extraFlags: extraFlags);

        if (!phase3Ok)
        {
            onLog("[ERROR] Firmware flash failed.");
            return false;
        }

        return true;
    }
}
