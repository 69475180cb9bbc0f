/*
 * Wraps one SerialPort for a line-based command protocol. Open sets up the port and clears its
 * buffers. Each Send method writes one command line, then reads trimmed reply lines under a shared
 * lock until its own stop condition or the timeout. The Send methods differ in when they stop
 * reading and what they return: a chosen line, the first line, or every line. Failures come back
 * as strings starting with "[ERR]" rather than as exceptions, and all logging goes out through
 * LogMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace SolviLia.Services;

public class SerialService : IDisposable
{
    private readonly object _lock = new();
    private SerialPort? _port;
    private bool _disposed;

    public bool IsOpen => _port?.IsOpen ?? false;
    public string PortName => _port?.PortName ?? "";

    public event Action<string>? DataReceived;
    public event Action<string>? LogMessage;

    /// <summary>Sorted <see cref="SerialPort.GetPortNames"/> wrapper.</summary>
    public static string[] GetAvailablePorts() =>
        SerialPort.GetPortNames().OrderBy(p => p).ToArray();

    /// <summary>Returns port names plus friendly descriptions from Windows device manager.</summary>
    public static List<SolviLia.Models.PortInfo> ScanPorts()
    {
        // Keys ignore case, so the same port reported by both sources with different casing
        // becomes one entry.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // If anything in the WMI query fails, the dictionary is left empty and the plain port
            // list below still fills it.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Caption, Name FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'");
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                var caption = obj["Caption"]?.ToString() ?? "";
                // Takes the text between the first '(' and the next ')'. For example, "USB Serial
                // Device (COM3)" gives "COM3".
                int start = caption.IndexOf('(');
                int end   = caption.IndexOf(')', start + 1);
                if (start < 0 || end <= start) continue;
                var port = caption[(start + 1)..end].Trim();
                // Drops captions whose first parentheses hold something else. For example, "Device
                // (v2) (COM4)" yields "v2" and is skipped.
                if (!port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) continue;
                dict[port] = caption;
            }
        }
        catch { }

        // Ports that WMI did not report are still listed, with the port name used as the
        // description.
        foreach (var name in SerialPort.GetPortNames())
        {
            if (!dict.ContainsKey(name)) dict[name] = name;
        }

        // The sort is by string, not by number, so "COM10" comes before "COM3".
        return dict.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                   .Select(kvp => new SolviLia.Models.PortInfo(kvp.Key, kvp.Value))
                   .ToList();
    }

    public bool Open(string portName, int baudRate = 115200)
    {
        try
        {
            // Closing first makes a second Open replace the current port rather than keep two.
            Close();
            // Uses 8 data bits, no parity and one stop bit, with DTR on and RTS off. WriteLine
            // appends a single LF and ReadLine splits on LF; the Send methods trim any trailing
            // CR.
            _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 2000,
                WriteTimeout = 2000,
                DtrEnable = true,
                RtsEnable = false,
                NewLine = "\n"
            };
            _port.Open();
            // Blocks the caller for two seconds, then discards both buffers, so nothing the board
            // sends in that window is read as the reply to the first command.
            Thread.Sleep(2000);
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
            Log($"Opened {portName} @ {baudRate} baud");
            return true;
        }
        catch (Exception ex)
        {
            Log($"[ERR] Open failed: {ex.Message}");
            // With _port null, IsOpen is false and every Send method returns "[ERR] Port not
            // open".
            _port?.Dispose();
            _port = null;
            return false;
        }
    }

    public void Close()
    {
        try
        {
            // Only an open port is drained and logged. The finally block disposes and clears _port
            // in every case, even when the discard or close calls throw.
            if (_port?.IsOpen == true)
            {
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
                _port.Close();
                Log($"Closed {_port.PortName}");
            }
        }
        catch { /* port already gone */ }
        finally
        {
            _port?.Dispose();
            _port = null;
        }
    }

    public string SendCommand(string command, int timeoutMs = 1000, bool logTxRx = true)
    {
        // Catches what escapes the inner handler, such as a throw from a LogMessage subscriber,
        // and still returns an "[ERR] ..." string.
        try
        {
            // All three Send methods share this lock, so one thread's command and its reply lines
            // never interleave with another's.
            lock (_lock)
            {
            if (_port == null || !_port.IsOpen) return "[ERR] Port not open";
            try
            {
                // Drops bytes left over from earlier traffic so they are not taken as this
                // command's reply.
                if (_port.BytesToRead > 0) _port.DiscardInBuffer();
                _port.ReadTimeout = timeoutMs;
                _port.WriteLine(command);
                if (logTxRx) Log($"TX: {command}");

                var lines = new List<string>();
                var sw = Stopwatch.StartNew();
                bool gotTerminator = false;
                // timeoutMs limits each ReadLine and also the whole loop. Blank lines are skipped
                // but still use up time, and a ReadLine timeout simply ends reading.
                while (sw.ElapsedMilliseconds < timeoutMs)
                {
                    try
                    {
                        string line = _port.ReadLine().Trim();
                        if (string.IsNullOrEmpty(line)) continue;
                        if (logTxRx) Log($"RX: {line}");
                        lines.Add(line);
                        // A reply ends at a line that is exactly "[OK]" or at any line that starts
                        // with "[ERR]".
                        if (line == "[OK]" || line.StartsWith("[ERR]"))
                        {
                            gotTerminator = true;
                            break;
                        }
                    }
                    catch (TimeoutException) { break; }
                }

                // Firmware prints diagnostic lines on the same USB-CDC connection
                // as the ACK. If we returned control while those were still
                // arriving, the next SendCommand would read stale bytes and
                // mis-parse them. Give the host a short window to drain straggler
                // bytes before releasing the port. Skipped when we already saw a
                // terminator since there is normally nothing left to read.
                if (!gotTerminator && _port.BytesToRead > 0)
                {
                    Thread.Sleep(50);
                    _port.DiscardInBuffer();
                }

                // The result is the first data line, otherwise "[OK]", otherwise the first "[ERR]"
                // line, otherwise "". For example, lines "T=25" and "[OK]" return "T=25"; a lone
                // "[OK]" returns "[OK]".
                foreach (var l in lines)
                    if (l != "[OK]" && !l.StartsWith("[ERR]")) return l;
                if (lines.Any(l => l == "[OK]")) return "[OK]";
                var err = lines.FirstOrDefault(l => l.StartsWith("[ERR]"));
                if (err != null) return err;
                return lines.FirstOrDefault() ?? "";
            }
            catch (Exception ex)
            {
                Log($"[ERR] Command failed: {ex.Message}");
                return $"[ERR] {ex.Message}";
            }
        }
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex);
            try { Log($"[ERR] Command failed: {ex.Message}"); } catch { }
            return $"[ERR] {ex.Message}";
        }
    }

    /// <summary>Same as SendCommand but waits for a plain data line instead of [OK].
    /// Use for commands that return data without a terminator (e.g. "24 1").</summary>
    public string SendCommandNoTerminator(string command, int timeoutMs = 1000, bool logTxRx = true)
    {
        try
        {
            lock (_lock)
            {
                if (_port == null || !_port.IsOpen) return "[ERR] Port not open";
                try
                {
                    if (_port.BytesToRead > 0) _port.DiscardInBuffer();
                    _port.ReadTimeout = timeoutMs;
                    _port.WriteLine(command);
                    if (logTxRx) Log($"TX: {command}");

                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        try
                        {
                            // Returns the first non-blank line as soon as it arrives. Any later
                            // bytes stay buffered until the next Send call discards them.
                            string line = _port.ReadLine().Trim();
                            if (string.IsNullOrEmpty(line)) continue;
                            if (logTxRx) Log($"RX: {line}");
                            return line;
                        }
                        catch (TimeoutException) { break; }
                    }
                    // Returns an empty string, not an "[ERR]" string, when no line arrived before
                    // the timeout.
                    return "";
                }
                catch (Exception ex)
                {
                    Log($"[ERR] Command failed: {ex.Message}");
                    return $"[ERR] {ex.Message}";
                }
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex);
            try { Log($"[ERR] Command failed: {ex.Message}"); } catch { }
            return $"[ERR] {ex.Message}";
        }
    }

    /// <summary>Sends a command and collects all output lines until [OK], [ERR] or "done".
    /// Use for commands that return multiple lines (e.g. "P 1 LDT")</summary>
    public List<string> SendCommandMultiLine(string command, int timeoutMs = 5000, bool logTxRx = true)
    {
        try
        {
            lock (_lock)
            {
                if (_port == null || !_port.IsOpen)
                    return new List<string> { "[ERR] Port not open" };
                try
                {
                    if (_port.BytesToRead > 0) _port.DiscardInBuffer();
                    _port.ReadTimeout = timeoutMs;
                    _port.WriteLine(command);
                    if (logTxRx) Log($"TX: {command}");

                    var lines = new List<string>();
                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        try
                        {
                            string line = _port.ReadLine().Trim();
                            if (string.IsNullOrEmpty(line)) continue;
                            if (logTxRx) Log($"RX: {line}");
                            lines.Add(line);
                            // Unlike SendCommand, "done" also ends reading. The ending line is
                            // kept as the last element of the list.
                            if (line == "[OK]" || line.StartsWith("[ERR]") || line == "done") break;
                        }
                        catch (TimeoutException) { break; }
                    }
                    // Returns an empty list when nothing arrived in time; lines read before a
                    // timeout are still returned.
                    return lines;
                }
                catch (Exception ex)
                {
                    Log($"[ERR] MultiLine failed: {ex.Message}");
                    return new List<string> { $"[ERR] {ex.Message}" };
                }
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex);
            try { Log($"[ERR] MultiLine failed: {ex.Message}"); } catch { }
            return new List<string> { $"[ERR] {ex.Message}" };
        }
    }

    // ── Raw stream access ──

    /// <summary>Returns the underlying stream for raw binary reads (e.g. scope mode).</summary>
    public Stream? GetBaseStream() => _port?.BaseStream;

    /// <summary>Temporarily adjust the read timeout on the live port.</summary>
    public void SetReadTimeout(int ms) { if (_port != null) _port.ReadTimeout = ms; }

    /// <summary>Drain all pending bytes from both buffers — use before mode switches.</summary>
    public void FlushBuffers()
    {
        try
        {
            if (_port?.IsOpen == true)
            {
                // Waits 100 ms so bytes still in transit reach the buffer before it is discarded.
                // Does nothing if the port is closed.
                Thread.Sleep(100);
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
            }
        }
        catch { }
    }

    /// <summary>Fire-and-forget write — no response parsing.</summary>
    public void WriteRaw(string command)
    {
        try { _port?.WriteLine(command); } catch { }
    }

    /// <summary>Appends a custom log entry.</summary>
    public void AppendLog(string message) => Log(message);

    private void Log(string message) => LogMessage?.Invoke($"[{DateTime.Now:HH:mm:ss.fff}] {message}");

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (!_disposed) { _disposed = true; Close(); }
    }
}
