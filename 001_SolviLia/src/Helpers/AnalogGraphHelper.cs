/*
 * Buffers time-stamped analog readings for up to six channels, draws them with ScottPlot either as
 * raw voltages or as per-channel formula results, and writes the buffered voltages to a CSV file.
 * Samples enter through PushAutoReadData, but only after Start has set IsRunning. They are stored
 * in per-channel lists guarded by _dataLock, and every render copies those lists into arrays under
 * that lock before drawing on the WPF dispatcher. Setting changes (channels, Vref, mode, Y-axis
 * mode, visibility) store the new value and force a redraw, while data pushes redraw at most once
 * per 50 ms and skip drawing while the control is hidden. All chart state lives in the helper, so
 * Detach and Attach can move it to a fresh WpfPlot and rebuild it there.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ScottPlot;
using ScottPlot.WPF;
using SolviLia.Models;

namespace SolviLia.Helpers;

/// <summary>
/// Encapsulates ScottPlot rendering, data buffering, and CSV export for the Analog Graph page.
/// ScottPlot 5 WPF API.
/// Supports up to 6 channels simultaneously with MCU auto-read.
/// Adds Converted mode that plots per-channel formula results using secondary Y axes.
/// </summary>
public class AnalogGraphHelper
{
    // ── 6-channel color palette ──
    private static readonly string[] Palette =
    [
        "#4EC9B0",  // teal
        "#569CD6",  // blue
        "#CE9178",  // salmon
        "#B5CEA8",  // green
        "#C586C0",  // purple
        "#D4D4D4",  // light grey
    ];

    // ── Per-channel data buffer ──
    private sealed class ChannelInfo
    {
        /// <summary>
        /// X/Voltages are parallel lists with one entry per received reading. XConverted/Converted
        /// are parallel lists that get an entry only when the formula returned a value, so the two
        /// pairs can differ in length. CaptureIndex is the channel's position in the selection and
        /// picks its palette color.
        /// </summary>
        public ChannelInfo(int channelNumber, string label, int captureIndex,
            Func<double, double?>? formulaEval = null, string formulaUnit = "")
        {
            ChannelNumber = channelNumber;
            Label = label;
            CaptureIndex = captureIndex;
            IsVisible = true;
            FormulaEval = formulaEval;
            FormulaUnit = formulaUnit;
            X = new();
            Voltages = new();
            XConverted = new();
            Converted = new();
        }

        public int ChannelNumber { get; }
        public string Label { get; set; }
        public int CaptureIndex { get; }
        public bool IsVisible { get; set; }
        /// <summary>
        /// Null when the channel's formula is off or invalid; converted mode and the value readout
        /// then skip the channel.
        /// </summary>
        public Func<double, double?>? FormulaEval { get; set; }
        public string FormulaUnit { get; set; } = "";
        public List<double> X { get; }
        public List<double> Voltages { get; }
        public List<double> XConverted { get; }   // elapsed seconds (subset; only samples with valid formulas)
        public List<double> Converted { get; }    // evaluated values
    }

    /// <summary>
    /// Null while detached; RefreshPlot, ApplyTheme and RenderToBitmap return early in that case.
    /// </summary>
    private WpfPlot? _wpfPlot;
    /// <summary>
    /// Restarted at the first sample as well as in Start, so elapsed zero lines up with
    /// CaptureStartTime.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Time of the last render attempt that passed the throttle; non-forced refreshes within
    /// RefreshThrottleMs of it are dropped.
    /// </summary>
    private DateTime _lastRefresh = DateTime.MinValue;
    private const int RefreshThrottleMs = 50;

    /// <summary>
    /// Top of the full-scale voltage range; in converted full-scale mode it is also fed to each
    /// formula as the upper input.
    /// </summary>
    private double _vref = 5.0;
    /// <summary>
    /// Only the exact string "Converted" selects converted rendering; any other value renders
    /// voltages.
    /// </summary>
    private string _graphMode = "Voltage";     // "Voltage" or "Converted"
    /// <summary>
    /// Tells PushAutoReadData whether the next sample is the first one and must start the timeline
    /// at zero.
    /// </summary>
    private bool _firstSampleReceived;
    /// <summary>
    /// Set when a non-forced refresh is skipped because the control is hidden; any refresh that
    /// draws clears it.
    /// </summary>
    private bool _needsRefreshOnVisible;

    private enum YAxisMode { FullScale, Autoscale, Manual }
    /// <summary>
    /// Manual has no limit-setting branch in either renderer, so the Y limits the plot already has
    /// are kept.
    /// </summary>
    private YAxisMode _yAxisMode = YAxisMode.FullScale;

    private readonly List<ChannelInfo> _channels = new();
    /// <summary>
    /// Per-list cap on samples; TrimBuffer drops the oldest ones once a list grows past it.
    /// </summary>
    private int _bufferSize = 50000;
    /// <summary>
    /// Guards _channels and every list inside each ChannelInfo, since pushes and renders can come
    /// from different threads.
    /// </summary>
    private readonly object _dataLock = new();

    // Managed right axes (for Converted mode with multiple secondary Y axes)
    private readonly List<IYAxis> _managedRightAxes = new();

    /// <summary>
    /// Keeps repeated Initialize calls from adding the theme handler more than once.
    /// </summary>
    private bool _subscribedToTheme;

    /// <summary>
    /// Set at the first received sample, not at Start. While it is still DateTime.MinValue, tick
    /// labels and CSV times show elapsed seconds instead of clock times.
    /// </summary>
    public DateTime CaptureStartTime { get; private set; }
    public DateTime CaptureEndTime { get; private set; }
    public bool IsRunning { get; private set; }
    public double ElapsedSeconds => _stopwatch.Elapsed.TotalSeconds;

    public bool HasData
    {
        get
        {
            lock (_dataLock)
            {
                return _channels.Any(c => c.X.Count > 0);
            }
        }
    }

    public int TotalPoints
    {
        get
        {
            lock (_dataLock)
            {
                // Longest channel's count, not a sum: channels holding 3 and 5 samples give 5.
                return _channels.Count > 0 ? _channels.Max(c => c.X.Count) : 0;
            }
        }
    }

    // ── Initialization ──
    public void Initialize(WpfPlot wpfPlot)
    {
        _wpfPlot = wpfPlot;
        if (!_subscribedToTheme)
        {
            Services.ThemeService.Instance.ThemeChanged += OnThemeChanged;
            _subscribedToTheme = true;
        }
        // ApplyTheme touches the plot, so it is marshalled to the UI thread; with no current
        // Application the theme is not applied here.
        System.Windows.Application.Current?.Dispatcher.Invoke(ApplyTheme);
    }

    /// <summary>
    /// Attach to a new WpfPlot (e.g. new window) and restore chart state from the
    /// helper's persisted _channels / _vref / _yAxisMode. Called by the VM when
    /// the control is loaded into a fresh window.
    /// </summary>
    public void Attach(WpfPlot wpfPlot)
    {
        _wpfPlot = wpfPlot;
        // The tracked right axes belonged to the old plot, so they are forgotten instead of being
        // removed from the new plot at the next render.
        _managedRightAxes.Clear();
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            ApplyTheme();
            RefreshPlot(force: true);
        });
    }

    /// <summary>
    /// ThemeService handler: recolors the figure, then rebuilds the traces, because converted mode
    /// colors axes per unit group on top of the theme.
    /// </summary>
    private void OnThemeChanged()
    {
        ApplyTheme();
        RefreshPlot(force: true);
    }

    /// <summary>Drop the WpfPlot reference without touching plot state.</summary>
    public void Detach() => _wpfPlot = null;

    // ── Channel management ──
    public void SetChannels(IList<int> channelNumbers, IList<AnalogChannelState> allChannels)
    {
        lock (_dataLock)
        {
            // While recording (a formula switched on or off), a channel that stays keeps its
            // samples.
            var previous = IsRunning ? _channels.ToList() : new List<ChannelInfo>();
            _channels.Clear();
            // Only the first six selected channels are kept. Their index i becomes CaptureIndex,
            // so color follows selection order: selecting channels 3 and 7 gives 3 teal and 7
            // blue.
            for (int i = 0; i < Math.Min(channelNumbers.Count, 6); i++)
            {
                int ch = channelNumbers[i];
                var state = allChannels.FirstOrDefault(c => c.ChannelNumber == ch);
                // Example: channel 2 with custom label "Temp" becomes "A2 — Temp"; ExportToCsv
                // later splits on " — " to write "A2 (Temp)".
                string label = string.IsNullOrEmpty(state?.CustomLabel) ? $"A{ch}" : $"A{ch} — {state!.CustomLabel}";
                // A formula is attached only when it is both enabled and valid; otherwise samples
                // are stored as voltages alone.
                Func<double, double?>? eval = state?.IsFormulaEnabled == true && state.IsFormulaValid
                    ? state.TryEvaluateFormula
                    : null;
                string unit = state?.IsFormulaEnabled == true && state.IsFormulaValid
                    ? (state.FormulaUnit ?? "")
                    : "";
                var info = new ChannelInfo(ch, label, i, eval, unit);
                // previous is empty when not running, so a SetChannels call while stopped starts
                // every channel with no samples.
                var prev = previous.FirstOrDefault(c => c.ChannelNumber == ch);
                if (prev != null)
                {
                    info.X.AddRange(prev.X); info.Voltages.AddRange(prev.Voltages);
                    info.XConverted.AddRange(prev.XConverted); info.Converted.AddRange(prev.Converted);
                }
                _channels.Add(info);
            }
        }
        // The redraw runs after the lock is released; RefreshPlot takes the lock again for its own
        // snapshot.
        RefreshPlot(force: true);
    }

    public void SetBufferSize(int size)
    {
        // Sizes below 10 are raised to 10. A smaller cap only shrinks a channel's lists when that
        // channel receives its next sample.
        _bufferSize = Math.Max(10, size);
    }

    public void SetVref(double vref)
    {
        _vref = vref;
        RefreshPlot(force: true);
    }

    public void SetGraphMode(string mode)
    {
        _graphMode = mode;
        RefreshPlot(force: true);
    }

    public void SetYAxisFullScale()
    {
        _yAxisMode = YAxisMode.FullScale;
        RefreshPlot(force: true);
    }

    public void SetYAxisAutoscale()
    {
        _yAxisMode = YAxisMode.Autoscale;
        RefreshPlot(force: true);
    }

    /// <summary>
    /// No redraw here; from now on renders leave the Y limits as they are.
    /// </summary>
    public void SetYAxisManual()
    {
        _yAxisMode = YAxisMode.Manual;
    }

    // ── Acquisition control ──
    public void Start()
    {
        // Existing samples are kept; only Clear empties them. The real timeline starts at the
        // first pushed sample.
        IsRunning = true;
        _firstSampleReceived = false;
        _stopwatch.Restart();
    }

    public void Stop()
    {
        IsRunning = false;
        // Stored for callers to pass into ExportToCsv as captureEnd.
        CaptureEndTime = DateTime.Now;
        _stopwatch.Stop();
        // Samples whose render was skipped (hidden control or throttle) are drawn now.
        RefreshPlot(force: true);
    }

    public void Clear()
    {
        lock (_dataLock)
        {
            foreach (var ch in _channels)
            {
                ch.X.Clear();
                ch.Voltages.Clear();
                ch.XConverted.Clear();
                ch.Converted.Clear();
                ch.IsVisible = true;
            }
        }
        // If still running, the next sample restarts elapsed time at zero and takes a new
        // CaptureStartTime.
        _firstSampleReceived = false;
        RefreshPlot(force: true);
    }

    public void SetTraceVisibility(int channelNumber, bool visible)
    {
        lock (_dataLock)
        {
            // An unknown channel number is ignored, but the plot is still redrawn.
            var ch = _channels.FirstOrDefault(c => c.ChannelNumber == channelNumber);
            if (ch != null)
                ch.IsVisible = visible;
        }
        RefreshPlot(force: true);
    }

    /// <summary>Force an immediate synchronous plot refresh (for axis changes).</summary>
    public void ForceRefresh() => RefreshPlot(force: true);

    /// <summary>Push N values at once (all with same elapsed time). Used by multi-channel auto-read.</summary>
    public void PushAutoReadData(Dictionary<int, double> channelValues)
    {
        // Readings arriving while stopped are dropped, not buffered.
        if (!IsRunning) return;

        double elapsed;
        if (!_firstSampleReceived)
        {
            elapsed = 0;
            _firstSampleReceived = true;
            // Capture real-world timestamps from first actual sample
            CaptureStartTime = DateTime.Now;
            _stopwatch.Restart();
        }
        else
        {
            elapsed = ElapsedSeconds;
        }

        lock (_dataLock)
        {
            foreach (var ch in _channels)
            {
                // A channel missing from the dictionary gets no point at this time, so channels
                // can hold different timestamps; keys for unselected channels are ignored.
                if (channelValues.TryGetValue(ch.ChannelNumber, out double value))
                {
                    ch.X.Add(elapsed);
                    ch.Voltages.Add(value);
                    if (ch.FormulaEval != null)
                    {
                        // A null result keeps the voltage sample but adds no converted point, so
                        // the two list pairs drift apart in length.
                        double? converted = ch.FormulaEval(value);
                        if (converted.HasValue)
                        {
                            ch.XConverted.Add(elapsed);
                            ch.Converted.Add(converted.Value);
                        }
                    }
                    TrimBuffer(ch);
                }
            }
        }
        // Throttled refresh: at most one redraw per 50 ms. Skipped samples are still drawn later
        // because every render reads the full buffers.
        RefreshPlot();
    }

    /// <summary>Get the latest value at or before the given time for each visible channel.</summary>
    public List<(int Channel, string Label, string Color, double? Value, string Unit)> GetValuesAtTime(double seconds)
    {
        bool converted = _graphMode == "Converted";
        lock (_dataLock)
        {
            var result = new List<(int Channel, string Label, string Color, double? Value, string Unit)>();
            foreach (var ch in _channels.Where(c => c.IsVisible))
            {
                // In converted mode, channels without a formula are left out of the readout
                // entirely.
                if (converted && ch.FormulaEval == null) continue;
                string color = Palette[ch.CaptureIndex % Palette.Length];
                double? val = null;
                string unit;
                if (converted)
                {
                    unit = string.IsNullOrEmpty(ch.FormulaUnit) ? "conv" : ch.FormulaUnit;
                    // Backward scan for the newest sample at or before the query time, with 1e-9
                    // slack for rounding. Samples at 0, 0.5 and 1.0 with a query of 0.7 return the
                    // 0.5 value; a query before the first sample returns null.
                    for (int i = ch.XConverted.Count - 1; i >= 0; i--)
                    {
                        if (ch.XConverted[i] <= seconds + 1e-9) { val = ch.Converted[i]; break; }
                    }
                }
                else
                {
                    unit = "V";
                    for (int i = ch.X.Count - 1; i >= 0; i--)
                    {
                        if (ch.X[i] <= seconds + 1e-9) { val = ch.Voltages[i]; break; }
                    }
                }
                result.Add((ch.ChannelNumber, ch.Label, color, val, unit));
            }
            return result;
        }
    }

    // ── Export ──
    public void ExportToCsv(string filePath, string boardLabel, string boardType, string comPort,
        string firmwareVersion, double vref, DateTime captureStart, DateTime captureEnd,
        int autoReadIntervalMs, char separator = ';')
    {
        (int Channel, string Label, double[] X, double[] Values)[] channels;
        lock (_dataLock)
        {
            // Copies the data under the lock so file writing runs outside it. Only voltages are
            // exported, never converted values.
            channels = _channels.Select(ch => (ch.ChannelNumber, ch.Label, ch.X.ToArray(), ch.Voltages.ToArray())).ToArray();
        }

        using var writer = new StreamWriter(filePath, false, Encoding.UTF8);
        double durationS = (captureEnd - captureStart).TotalSeconds;
        // Example: 250 gives "250ms", 2000 gives "2s".
        string sampleInterval = autoReadIntervalMs >= 1000
            ? $"{autoReadIntervalMs / 1000}s"
            : $"{autoReadIntervalMs}ms";

        writer.WriteLine("# SolviLia Analog Graph Export");
        writer.WriteLine($"# Board: {boardLabel} ({boardType})");
        writer.WriteLine($"# COM Port: {comPort}");
        writer.WriteLine($"# Firmware: {firmwareVersion}");
        writer.WriteLine($"# VREF: {vref:F2}V");
        writer.WriteLine($"# Capture Start: {captureStart:yyyy-MM-dd HH:mm:ss.fff}");
        writer.WriteLine($"# Capture End: {captureEnd:yyyy-MM-dd HH:mm:ss.fff}");
        writer.WriteLine($"# Duration: {durationS:F1}s");
        writer.WriteLine($"# Sample Interval: {sampleInterval}");
        writer.WriteLine($"# Channels: {channels.Length}");
        int totalSamples = channels.Length > 0 ? channels.Max(c => c.X.Length) : 0;
        writer.WriteLine($"# Total Samples: {totalSamples}");
        writer.WriteLine("#");

        // Example: "A2 — Temp" becomes the column header "A2 (Temp)"; a label without the dash
        // stays as it is.
        var channelHeaders = channels.Select(c =>
        {
            var parts = c.Label.Split(" — ", 2);
            return parts.Length > 1 ? $"{parts[0]} ({parts[1]})" : parts[0];
        });
        writer.WriteLine($"Time{separator}{string.Join(separator.ToString(), channelHeaders)}");

        // The union of all channels' timestamps, sorted; each distinct time becomes one row.
        var allElapsed = channels.SelectMany(c => c.X).Distinct().OrderBy(x => x).ToList();
        var lastValues = new double[channels.Length];
        var hasValue = new bool[channels.Length];
        var sb = new StringBuilder();

        foreach (double elapsed in allElapsed)
        {
            sb.Clear();
            // Uses elapsed seconds with three decimals when no start time is known; otherwise uses
            // clock time as start plus elapsed.
            string timeStr = captureStart == DateTime.MinValue
                ? elapsed.ToString("F3", CultureInfo.InvariantCulture)
                : captureStart.AddSeconds(elapsed).ToString("HH:mm:ss.fff");
            sb.Append(timeStr);

            for (int ch = 0; ch < channels.Length; ch++)
            {
                // Each cell holds the newest value at or before the row time (1e-6 slack), so a
                // channel without a sample there repeats its earlier value and stays empty before
                // its first sample. Example: A at 0 and 1, B at 0.5: row 0 has A only, row 0.5 has
                // A's 0 value and B.
                for (int i = channels[ch].X.Length - 1; i >= 0; i--)
                {
                    if (channels[ch].X[i] <= elapsed + 1e-6)
                    {
                        lastValues[ch] = channels[ch].Values[i];
                        hasValue[ch] = true;
                        break;
                    }
                }
                sb.Append(separator);
                // Invariant culture keeps '.' as the decimal mark regardless of system locale.
                sb.Append(hasValue[ch] ? lastValues[ch].ToString("F3", CultureInfo.InvariantCulture) : "");
            }
            writer.WriteLine(sb.ToString());
        }
    }

    // ── Screenshot ──
    public byte[] RenderToBitmap(int width, int height)
    {
        if (_wpfPlot == null) return [];
        // The plot is saved to a uniquely named temp PNG and read back as bytes.
        string tempPath = Path.Combine(Path.GetTempPath(), $"solvilia_analog_{Guid.NewGuid():N}.png");
        try
        {
            _wpfPlot.Plot.SavePng(tempPath, width, height);
            return File.ReadAllBytes(tempPath);
        }
        catch
        {
            // Any failure returns an empty array, the same result as having no plot attached.
            return [];
        }
        finally
        {
            // The temp file is removed on every path; a failed delete is ignored.
            try { File.Delete(tempPath); } catch { }
        }
    }

    // ── Internal ──
    private void TrimBuffer(ChannelInfo ch)
    {
        // Drops from the front, so the oldest samples go first. Each pair stays aligned because
        // both of its lists lose the same index together.
        while (ch.X.Count > _bufferSize)
        {
            ch.X.RemoveAt(0);
            ch.Voltages.RemoveAt(0);
        }
        while (ch.XConverted.Count > _bufferSize)
        {
            ch.XConverted.RemoveAt(0);
            ch.Converted.RemoveAt(0);
        }
    }

    private void RefreshPlot(bool force = false)
    {
        if (_wpfPlot == null) return;

        var now = DateTime.Now;
        // Forced calls bypass the throttle. _lastRefresh is updated before the visibility check,
        // so a skipped hidden render still counts against the throttle window.
        if (!force && (now - _lastRefresh).TotalMilliseconds < RefreshThrottleMs) return;
        _lastRefresh = now;

        bool isConverted = _graphMode == "Converted";

        // Snapshot under lock; copy per-channel converted points so rendering
        // doesn't iterate a partially-mutated list.
        (int Index, string Label, double[] X, double[] Values, bool IsVisible, double[] XConverted, double[] Converted, (Func<double, double?>? Eval, string Unit) Formula)[] snapshots;
        lock (_dataLock)
        {
            // Copies every list to arrays so drawing on the UI thread never reads a list that a
            // push is changing.
            snapshots = _channels.Select(ch => (
                ch.CaptureIndex, ch.Label, ch.X.ToArray(), ch.Voltages.ToArray(), ch.IsVisible,
                ch.XConverted.ToArray(), ch.Converted.ToArray(), (ch.FormulaEval, ch.FormulaUnit)
            )).ToArray();
        }

        // Invoke is synchronous, so the pushing thread waits until drawing finishes; with no
        // current Application nothing is drawn.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            // A Detach that ran after the check above leaves nothing to draw on.
            if (_wpfPlot == null) return;
            // Non-forced renders are skipped while the control is hidden; forced ones draw anyway.
            if (!force && !_wpfPlot.IsVisible)
            {
                _needsRefreshOnVisible = true;
                return;
            }
            _needsRefreshOnVisible = false;

            var plot = _wpfPlot.Plot;

            // Remove managed right axes before Clear()
            foreach (var axis in _managedRightAxes)
            {
                // Each render creates its right axes from scratch, so old ones must be removed or
                // they would pile up; a failed removal is ignored.
                try { plot.Axes.Remove(axis); } catch { }
            }
            _managedRightAxes.Clear();

            plot.Clear();
            // Reapplied after Clear so axis colors changed by an earlier converted render go back
            // to the theme.
            ApplyTheme();

            var captureStart = CaptureStartTime;
            // Example: with no start time, 12.5 is shown as "12.5s"; with a 10:00:00 start, 75 is
            // shown as "10:01:15". captureStart is copied so the labels use the value from this
            // render.
            var tickGen = new ScottPlot.TickGenerators.NumericAutomatic
            {
                LabelFormatter = elapsed => captureStart == DateTime.MinValue
                    ? $"{elapsed:F1}s"
                    : captureStart.AddSeconds(elapsed).ToString("HH:mm:ss"),
            };
            plot.Axes.Bottom.TickGenerator = tickGen;
            plot.Axes.Bottom.Label.Text = "Time";
            plot.Axes.Bottom.Label.ForeColor = Color.FromHex(Services.ThemeService.Instance.PlotAxes);

            if (isConverted)
                RenderConvertedMode(plot, snapshots);
            else
                RenderVoltageMode(plot, snapshots);

            _wpfPlot.Refresh();
        });
    }

    private void RenderVoltageMode(Plot plot,
        (int Index, string Label, double[] X, double[] Values, bool IsVisible, double[] XConverted, double[] Converted, (Func<double, double?>? Eval, string Unit) Formula)[] snapshots)
    {
        // Hidden channels and channels without samples are not drawn.
        var visible = snapshots.Where(s => s.IsVisible && s.X.Length >= 1).ToArray();

        plot.Axes.Left.Label.Text = "Voltage (V)";
        plot.Axes.Left.Label.ForeColor = Color.FromHex(Services.ThemeService.Instance.PlotAxes);

        // With nothing to draw, only the axis label is set and the limits are left alone.
        if (visible.Length == 0) return;

        double xMin = double.MaxValue, xMax = double.MinValue;

        foreach (var ch in visible)
        {
            string color = Palette[ch.Index % Palette.Length];
            var sc = plot.Add.Scatter(ch.X, ch.Values);
            sc.ConnectStyle = ConnectStyle.Straight;
            sc.Color = Color.FromHex(color);
            sc.LineWidth = 2;
            sc.MarkerSize = 4;
            sc.LegendText = ch.Label;

            // Each channel's first and last X are taken as its time span.
            if (ch.X.Length > 0)
            {
                xMin = Math.Min(xMin, ch.X[0]);
                xMax = Math.Max(xMax, ch.X[^1]);
            }
        }

        try { plot.ShowLegend(); } catch { }

        switch (_yAxisMode)
        {
            case YAxisMode.FullScale:
                // Example: Vref 5 gives -0.25 to 5.25.
                plot.Axes.SetLimitsY(-0.05 * _vref, _vref * 1.05);
                break;
            case YAxisMode.Autoscale:
                var allVoltages = visible.SelectMany(s => s.Values).ToArray();
                if (allVoltages.Length > 0)
                {
                    double min = allVoltages.Min();
                    double max = allVoltages.Max();
                    double range = max - min;
                    // Example: readings from 1.2 to 3.2 pad by 0.2, giving 1.0 to 3.4. A flat line
                    // at 2.5 with Vref 5 pads by 0.25, giving 2.25 to 2.75.
                    double padding = range > 0.001 ? range * 0.1 : 0.05 * _vref;
                    plot.Axes.SetLimitsY(min - padding, max + padding);
                }
                else
                {
                    plot.Axes.SetLimitsY(-0.05 * _vref, _vref * 1.05);
                }
                break;
        }

        // The X range applies in every Y mode and leaves half a second after the latest sample.
        if (xMin != double.MaxValue)
            plot.Axes.SetLimitsX(xMin - 0.05, xMax + 0.5);
    }

    private void RenderConvertedMode(Plot plot,
        (int Index, string Label, double[] X, double[] Values, bool IsVisible, double[] XConverted, double[] Converted, (Func<double, double?>? Eval, string Unit) Formula)[] snapshots)
    {
        // Visible channels with a valid formula that actually produced samples
        var visible = snapshots.Where(s => s.IsVisible && s.Formula.Eval != null && s.XConverted.Length >= 1).ToArray();

        plot.Axes.Left.Label.Text = "Converted";
        plot.Axes.Left.Label.ForeColor = Color.FromHex(Services.ThemeService.Instance.PlotAxes);

        if (visible.Length == 0) return;

        // Group channels by unit string (preserves first-seen order). First group binds to the
        // left axis; each subsequent group gets its own right axis with matching color.
        var unitGroups = visible.GroupBy(s => s.Formula.Unit)
                                .Select((g, idx) => (Unit: g.Key, Channels: g.ToArray(), gIdx: idx))
                                .ToList();

        double xMin = double.MaxValue, xMax = double.MinValue;

        foreach (var grp in unitGroups)
        {
            // Example: units °C, °C, %, "" put two traces on a left axis labeled °C, then one
            // right axis labeled % and one labeled Converted.
            string axisUnit = string.IsNullOrEmpty(grp.Unit) ? "Converted" : grp.Unit;
            // Axis tick/label color = trace color of this axis group's first channel.
            string unitColor = Palette[grp.Channels[0].Index % Palette.Length];

            if (grp.gIdx == 0)
            {
                plot.Axes.Left.Label.Text = axisUnit;
                plot.Axes.Left.Label.ForeColor = Color.FromHex(unitColor);
                plot.Axes.Left.TickLabelStyle.ForeColor = Color.FromHex(unitColor);
                plot.Axes.Left.FrameLineStyle.Color = Color.FromHex(unitColor);
                plot.Axes.Left.MajorTickStyle.Color = Color.FromHex(unitColor);

                foreach (var ch in grp.Channels)
                {
                    string color = Palette[ch.Index % Palette.Length];
                    var sc = plot.Add.Scatter(ch.XConverted, ch.Converted);
                    sc.ConnectStyle = ConnectStyle.Straight;
                    sc.Color = Color.FromHex(color);
                    sc.LineWidth = 2;
                    sc.MarkerSize = 4;
                    sc.LegendText = ch.Label;
                    // Binds the trace to the left axis so its limits come from
                    // ApplyConvertedYLimits for this group.
                    sc.Axes.YAxis = plot.Axes.Left;
                    if (ch.XConverted.Length > 0)
                    {
                        xMin = Math.Min(xMin, ch.XConverted[0]);
                        xMax = Math.Max(xMax, ch.XConverted[^1]);
                    }
                }
                ApplyConvertedYLimits(plot, plot.Axes.Left, grp.Channels);
            }
            else
            {
                // This axis is recorded in _managedRightAxes so the next render can remove it
                // before rebuilding.
                var rightAxis = plot.Axes.AddRightAxis();
                _managedRightAxes.Add(rightAxis);
                rightAxis.LabelText = axisUnit;
                rightAxis.LabelFontColor = Color.FromHex(unitColor);
                rightAxis.TickLabelStyle.ForeColor = Color.FromHex(unitColor);
                rightAxis.FrameLineStyle.Color = Color.FromHex(unitColor);
                rightAxis.MajorTickStyle.Color = Color.FromHex(unitColor);

                foreach (var ch in grp.Channels)
                {
                    string color = Palette[ch.Index % Palette.Length];
                    var sc = plot.Add.Scatter(ch.XConverted, ch.Converted);
                    sc.ConnectStyle = ConnectStyle.Straight;
                    sc.Color = Color.FromHex(color);
                    sc.LineWidth = 2;
                    sc.MarkerSize = 4;
                    sc.LegendText = ch.Label;
                    sc.Axes.YAxis = rightAxis;
                    if (ch.XConverted.Length > 0)
                    {
                        xMin = Math.Min(xMin, ch.XConverted[0]);
                        xMax = Math.Max(xMax, ch.XConverted[^1]);
                    }
                }
                ApplyConvertedYLimits(plot, rightAxis, grp.Channels);
            }
        }

        try { plot.ShowLegend(); } catch { }

        if (xMin != double.MaxValue)
            plot.Axes.SetLimitsX(xMin - 0.05, xMax + 0.5);
    }

    /// <summary>Apply Y axis limits for a specific axis based on YAxisMode and the channels assigned to it.</summary>
    private void ApplyConvertedYLimits(Plot plot, IYAxis axis,
        (int Index, string Label, double[] X, double[] Values, bool IsVisible, double[] XConverted, double[] Converted, (Func<double, double?>? Eval, string Unit) Formula)[] items)
    {
        switch (_yAxisMode)
        {
            case YAxisMode.FullScale:
            {
                double gMin = double.MaxValue, gMax = double.MinValue;
                foreach (var ch in items)
                {
                    if (ch.Formula.Eval == null) continue;
                    // Full scale evaluates each formula at 0 V and at Vref and spans the results.
                    // Example: a formula giving 100·v with Vref 5 yields 0 and 500, padded by 25
                    // to -25 to 525.
                    double? vMin = ch.Formula.Eval(0);
                    double? vMax = ch.Formula.Eval(_vref);
                    if (vMin.HasValue) { gMin = Math.Min(gMin, vMin.Value); gMax = Math.Max(gMax, vMin.Value); }
                    if (vMax.HasValue) { gMin = Math.Min(gMin, vMax.Value); gMax = Math.Max(gMax, vMax.Value); }
                }
                // If the ends coincide or neither gives a value, the group's converted data is
                // used instead, padded by at least 0.5: constant readings of 3 give 2.5 to 3.5.
                if (gMin < gMax)
                {
                    double pad = (gMax - gMin) * 0.05;
                    plot.Axes.SetLimitsY(gMin - pad, gMax + pad, axis);
                }
                else
                {
                    var allVals = items.SelectMany(s => s.Converted).ToArray();
                    if (allVals.Length > 0)
                    {
                        double mn = allVals.Min(), mx = allVals.Max();
                        double pad = Math.Max(Math.Abs(mx - mn) * 0.1, 0.5);
                        plot.Axes.SetLimitsY(mn - pad, mx + pad, axis);
                    }
                }
                break;
            }
            case YAxisMode.Autoscale:
            {
                var allVals = items.SelectMany(s => s.Converted).ToArray();
                if (allVals.Length > 0)
                {
                    double mn = allVals.Min(), mx = allVals.Max();
                    // Example: data from 10 to 30 pads by 2, giving 8 to 32. Data with a spread of
                    // 0.001 or less pads by 0.5.
                    double pad = mx - mn > 0.001 ? (mx - mn) * 0.1 : 0.5;
                    plot.Axes.SetLimitsY(mn - pad, mx + pad, axis);
                }
                break;
            }
            // Manual: limits are left as they are.
        }
    }

    // ── Theme ──
    private void ApplyTheme()
    {
        if (_wpfPlot == null) return;
        // Theme colors are hex strings from ThemeService and are applied to the figure, data area,
        // axes and grid.
        var t = Services.ThemeService.Instance;
        var plot = _wpfPlot.Plot;
        plot.FigureBackground.Color = Color.FromHex(t.PlotBg);
        plot.DataBackground.Color = Color.FromHex(t.PlotBg);
        plot.Axes.Color(Color.FromHex(t.PlotAxes));
        plot.Grid.MajorLineColor = Color.FromHex(t.PlotGridMajor);
        plot.Grid.MinorLineColor = Color.FromHex(t.PlotGridMinor);
    }
}
