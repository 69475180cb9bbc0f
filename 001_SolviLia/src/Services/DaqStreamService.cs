using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SolviLia.Services;

/// <summary>
/// Reads the sample stream the board sends after "DAQ:START ch1[,ch2],hz" (written by the caller).
/// The board firmware is not in these sources, so this class defines the host side of the stream in
/// its plainest form: one text line per sample holding one or two comma-separated 10-bit ADC counts,
/// converted here to volts as counts × vref / 1023. A line containing "TIMEOUT" is the board ending
/// the stream by its DAQ:TIMEOUT; any other line is ignored. Every line goes to the serial log as
/// "DAQ ← line".
/// </summary>
public class DaqStreamService
{
    private const int ReadTimeoutMs = 100;
    private const int StopWaitMs = 1000;

    /// <summary>Volts of channel 1 and of channel 2 (null for a one-channel stream), on the reader thread.</summary>
    public event Action<double, double?>? OnSample;

    /// <summary>True when the board ended the stream by its timeout, false on a read error or closed port.
    /// Not raised after Stop.</summary>
    public event Action<bool>? OnStopped;

    private Thread? _reader;
    private CancellationTokenSource? _cts;

    public void Start(SerialService serial, double vref)
    {
        Stop(serial);
        var cts = _cts = new CancellationTokenSource();
        // A short read timeout lets the reader notice Stop between reads.
        serial.SetReadTimeout(ReadTimeoutMs);
        _reader = new Thread(() => ReadLoop(serial, vref, cts.Token)) { IsBackground = true, Name = "DAQ stream" };
        _reader.Start();
    }

    /// <summary>
    /// Safe when never started and with a null serial. The wait for the reader is bounded, because
    /// this also runs on the UI thread while the reader may be waiting on that thread.
    /// </summary>
    public void Stop(SerialService? serial)
    {
        _cts?.Cancel();
        if (_reader is { } reader && reader != Thread.CurrentThread)
            reader.Join(StopWaitMs);
        _reader = null;
        _cts = null;
    }

    private void ReadLoop(SerialService serial, double vref, CancellationToken ct)
    {
        var buffer = new byte[256];
        var line = new StringBuilder();
        try
        {
            var stream = serial.GetBaseStream() ?? throw new IOException("Port not open");
            while (!ct.IsCancellationRequested)
            {
                int n;
                try { n = stream.Read(buffer, 0, buffer.Length); }
                catch (TimeoutException) { continue; }
                if (n == 0) throw new IOException("Port closed");

                foreach (char c in Encoding.ASCII.GetString(buffer, 0, n))
                {
                    if (c != '\n') { line.Append(c); continue; }
                    var text = line.ToString().Trim();
                    line.Clear();
                    if (text.Length == 0 || ct.IsCancellationRequested) continue;

                    serial.AppendLog($"DAQ ← {text}");
                    if (text.Contains("TIMEOUT"))
                    {
                        OnStopped?.Invoke(true);
                        return;
                    }
                    var parts = text.Split(',');
                    if (parts.Length > 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int c1))
                        continue;
                    int c2 = 0;
                    if (parts.Length == 2 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out c2))
                        continue;
                    OnSample?.Invoke(c1 * vref / 1023, parts.Length == 2 ? c2 * vref / 1023 : null);
                }
            }
        }
        catch (Exception)
        {
            // A read error or closed port ends the stream, unless Stop already ended it.
            if (!ct.IsCancellationRequested) OnStopped?.Invoke(false);
        }
    }
}
