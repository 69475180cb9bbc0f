using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using ScottPlot;
using ScottPlot.WPF;
using SolviLia.Services;

namespace SolviLia.Helpers;

/// <summary>
/// Powers the Home tab's real-time voltage trace with a native ScottPlot WPF
/// plot. Up to two traces (one per active board channel) are appended as
/// samples arrive; the X axis spans the captured time range and the Y axis
/// follows the selected mode.
/// </summary>
public class DaqGraphHelper
{
    // ── Stopwatch + state ──
    private readonly Stopwatch _stopwatch = new();
    public DateTime CaptureStartTime { get; private set; }
    public DateTime CaptureEndTime { get; private set; }
    public bool IsRunning { get; private set; }
    public double ElapsedSeconds => _stopwatch.Elapsed.TotalSeconds;
    private DateTime _lastRefresh = DateTime.MinValue;
    private const int RefreshThrottleMs = 50;

    private ScottPlot.WPF.WpfPlot? _wpfPlot;
    private double _vref = 5.0;
    private bool _firstSampleReceived;

    // Trace data — captured in two pairs of parallel lists. We deliberately
    // don't use ScottPlot Coordinates because we want access to the live X/Y
    // arrays for ExportToCsv() without converting back.
    private readonly object _dataLock = new();
    private readonly List<double> _ch1X = new();
    private readonly List<double> _ch1Y = new();
    private readonly List<double> _ch2X = new();
    private readonly List<double> _ch2Y = new();

    private int _ch1Number = 0;
    /// <summary>
    /// A negative number means no second channel. Every channel 2 check tests for &gt;= 0.
    /// </summary>
    private int _ch2Number = -1;
    private string _ch1Label = "";
    private string _ch2Label = "";
    private bool _ch1Visible = true;
    private bool _ch2Visible = true;

    /// <summary>
    /// Both counts reflect channel 1 only.
    /// </summary>
    public bool HasData { get { lock (_dataLock) return _ch1X.Count > 0; } }
    public int TotalPoints { get { lock (_dataLock) return _ch1X.Count; } }

    // ── Y-axis modes ──
    private enum YAxisMode { FullScale, Autoscale, Manual }
    private YAxisMode _yAxisMode = YAxisMode.FullScale;
    private bool _needsRefreshOnVisible = false;
    private bool _subscribedToTheme;

    // ── Setup ──

    public void Initialize(ScottPlot.WPF.WpfPlot wpfPlot)
    {
        _wpfPlot = wpfPlot;
        // The flag keeps repeated Initialize calls from adding the theme handler more than once.
        if (!_subscribedToTheme)
        {
            ThemeService.Instance.ThemeChanged += OnThemeChanged;
            _subscribedToTheme = true;
        }
        // Theme colours are applied on the UI thread. This is skipped when no Application exists.
        Application.Current?.Dispatcher.Invoke(ApplyTheme);
    }

    /// <summary>
    /// Attach a fresh WpfPlot instance — used when navigating away from the
    /// Home tab and back, since the WpfPlot control is destroyed with the
    /// Page. Attach repaints with whatever data we already captured. The
    /// cross-thread WpfPlot reference check in RefreshPlot protects against
    /// partial states during navigation.
    /// </summary>
    public void Attach(ScottPlot.WPF.WpfPlot wpfPlot)
    {
        _wpfPlot = wpfPlot;
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ApplyTheme();
            RefreshPlot(force: true);
        });
    }

    private void OnThemeChanged()
    {
        ApplyTheme();
        RefreshPlot(force: true);
    }

    public void Detach()
    {
        // Once the reference is null, RefreshPlot returns at once. Refreshes already queued fail
        // the reference check and skip.
        _wpfPlot = null;
    }

    public void SetChannels(int ch1, int ch2)
    {
        _ch1Number = ch1;
        _ch2Number = ch2;
    }

    public void SetLabels(string ch1Label, string ch2Label)
    {
        lock (_dataLock)
        {
            _ch1Label = ch1Label;
            _ch2Label = ch2Label;
        }
    }

    public void SetVref(double vref)
    {
        _vref = vref;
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

    public void SetYAxisManual()
    {
        _yAxisMode = YAxisMode.Manual;
        // Don't refresh — Y limits are left to the manual controls.
    }

    // ── Lifecycle ──

    public void Start()
    {
        IsRunning = true;
        _firstSampleReceived = false;
        // The stopwatch restarts again on the first sample, so any delay between Start and that
        // sample is discarded.
        _stopwatch.Restart();
    }

    public void Stop()
    {
        IsRunning = false;
        CaptureEndTime = DateTime.Now;
        _stopwatch.Stop();
        // Samples whose render was skipped (hidden control or throttle) are drawn now.
        RefreshPlot(force: true);
    }

    public void Clear()
    {
        lock (_dataLock)
        {
            _ch1X.Clear(); _ch1Y.Clear();
            _ch2X.Clear(); _ch2Y.Clear();
            // Clearing also makes both traces visible again.
            _ch1Visible = true; _ch2Visible = true;
        }
        _firstSampleReceived = false;
        RefreshPlot(force: true);
    }

    public void SetTraceVisibility(int channelIndex, bool visible)
    {
        lock (_dataLock)
        {
            // Any index other than 1 targets channel 2.
            if (channelIndex == 1) _ch1Visible = visible;
            else _ch2Visible = visible;
        }
        RefreshPlot(force: true);
    }

    /// <summary>
    /// Bypass the throttle and repaint immediately. Useful when navigating
    /// back to Home — after Attach we may have a fresh WpfPlot that did not
    /// receive the live samples added while it was disconnected.
    /// </summary>
    public void ForceRefresh()
    {
        RefreshPlot(force: true);
    }

    // ── Add sample ──

    public void PushSample(double ch1Voltage, double? ch2Voltage)
    {
        // Samples arriving while stopped are dropped.
        if (!IsRunning) return;

        double x;
        if (!_firstSampleReceived)
        {
            // Anchor the first sample to t=0 and restart the stopwatch from
            // there so subsequent elapsed time matches sample[i].time exactly.
            // Otherwise pre-capture wall-clock time leaks into the X axis as
            // a fake offset.
            x = 0;
            _firstSampleReceived = true;
            // CaptureStartTime marks the first sample, not the call to Start. Tick labels and
            // export times are offsets from it.
            CaptureStartTime = DateTime.Now;
            _stopwatch.Restart();
        }
        else
        {
            x = ElapsedSeconds;
        }

        lock (_dataLock)
        {
            // X and Y are always appended together, so each pair of lists stays the same length.
            // Channel 2 can be shorter than channel 1.
            _ch1X.Add(x);
            _ch1Y.Add(ch1Voltage);
            if (ch2Voltage.HasValue)
            {
                _ch2X.Add(x);
                _ch2Y.Add(ch2Voltage.Value);
            }
        }

        RefreshPlot(force: false);
    }

    /// <summary>
    /// Get the latest value at or before a specific time (for replay).
    /// </summary>
    public List<(string label, string color, double? value)> GetValuesAtTime(double seconds)
    {
        lock (_dataLock)
        {
            var result = new List<(string, string, double?)>();

            if (_ch1Visible)
            {
                var name = string.IsNullOrEmpty(_ch1Label) ? $"A{_ch1Number}" : $"A{_ch1Number} — {_ch1Label}";
                var val = FindValueAtTime(_ch1X, _ch1Y, seconds);
                result.Add((name, Palette[0], val));
            }

            // Channel 2 is listed only when configured, already sampled and visible.
            if (_ch2Number >= 0 && _ch2X.Count > 0 && _ch2Visible)
            {
                var name = string.IsNullOrEmpty(_ch2Label) ? $"A{_ch2Number}" : $"A{_ch2Number} — {_ch2Label}";
                var val = FindValueAtTime(_ch2X, _ch2Y, seconds);
                result.Add((name, Palette[1], val));
            }

            return result;
        }
    }

    private static double? FindValueAtTime(List<double> xs, List<double> ys, double t)
    {
        // Linear search backwards — most queries land near the end
        for (int i = xs.Count - 1; i >= 0; i--)
        {
            // The 1e-9 tolerance lets a query at exactly a sample's stored time match it despite
            // floating-point rounding. An empty list or a time before the first sample yields
            // null.
            if (xs[i] <= t + 1e-9)
                return ys[i];
        }
        return null;
    }

    // ── CSV export ──

    public void ExportToCsv(string filePath, string boardLabel, string boardType, string comPort, string firmwareVersion, double vref, int ch1, int ch2, int freqHz, DateTime captureStart, DateTime captureEnd, char separator = ';')
    {
        double[] ch1XArr, ch1YArr, ch2XArr, ch2YArr;
        // The lists are copied under the lock and written to disk after it, so capture is not held
        // up by file I/O.
        lock (_dataLock)
        {
            ch1XArr = _ch1X.ToArray(); ch1YArr = _ch1Y.ToArray();
            ch2XArr = _ch2X.ToArray(); ch2YArr = _ch2Y.ToArray();
        }

        // append: false overwrites an existing file. Encoding.UTF8 makes StreamWriter emit a
        // byte-order mark.
        using var sw = new StreamWriter(filePath, append: false, encoding: Encoding.UTF8);

        // Duration comes from the caller's timestamps, not from the stopwatch.
        var captureSeconds = (captureEnd - captureStart).TotalSeconds;
        // Dual mode needs both a configured second channel and at least one captured channel 2
        // sample.
        bool isDual = ch2 >= 0 && ch2XArr.Length > 0;

        sw.WriteLine("# SolviLia DAQ Export");
        sw.WriteLine($"# Board: {boardLabel} ({boardType})");
        sw.WriteLine($"# COM Port: {comPort}");
        sw.WriteLine($"# Firmware: {firmwareVersion}");
        sw.WriteLine($"# VREF: {vref:F2}V");
        sw.WriteLine($"# Mode: {(isDual ? "dual" : "single")} channel");
        sw.WriteLine($"# Channel 1: A{ch1}");
        sw.WriteLine($"# Channel 2: {(ch2 >= 0 ? $"A{ch2}" : "None")}");
        sw.WriteLine($"# Frequency: {freqHz} Hz");
        sw.WriteLine($"# Capture Start: {captureStart:yyyy-MM-dd HH:mm:ss.fff}");
        sw.WriteLine($"# Capture End: {captureEnd:yyyy-MM-dd HH:mm:ss.fff}");
        sw.WriteLine($"# Duration: {captureSeconds:F3}s");
        sw.WriteLine($"# Total Samples: {ch1XArr.Length}");
        sw.WriteLine("#");

        if (isDual)
            sw.WriteLine($"Time{separator}A{ch1}{separator}A{ch2}");
        else
            sw.WriteLine($"Time{separator}A{ch1}");

        var sb = new StringBuilder();
        for (int i = 0; i < ch1XArr.Length; i++)
        {
            sb.Clear();
            // Uses this helper's own CaptureStartTime, set by the first sample, not the
            // captureStart parameter. Raw seconds are written only while no sample has ever
            // arrived.
            sb.Append(CaptureStartTime != DateTime.MinValue
                ? CaptureStartTime.AddSeconds(ch1XArr[i]).ToString("HH:mm:ss.fff")
                : ch1XArr[i].ToString("F6", CultureInfo.InvariantCulture));
            sb.Append(separator);
            // Invariant culture always writes '.' as the decimal mark, whatever the machine
            // locale.
            sb.Append(ch1YArr[i].ToString("F3", CultureInfo.InvariantCulture));

            // Channel 2 rows are matched by index, and the bound check keeps a shorter channel 2
            // list from indexing past its end.
            if (isDual && i < ch2XArr.Length)
            {
                sb.Append(separator);
                sb.Append(ch2YArr[i].ToString("F3", CultureInfo.InvariantCulture));
            }

            sw.WriteLine(sb.ToString());
        }
    }

    // ── PNG render (for PDF embedding) ──

    /// <summary>
    /// Render the plot's current state to a PNG byte array. Returns empty if
    /// no plot is attached or rendering fails.
    /// </summary>
    public byte[] RenderToBitmap(int width, int height)
    {
        var plot = _wpfPlot;
        if (plot == null) return Array.Empty<byte>();

        // ScottPlot can render to a PNG file via SavePng; we round-trip
        // through a temp file because that's the most stable API across
        // ScottPlot versions
        var tmp = Path.Combine(Path.GetTempPath(), $"solvilia_daq_{Guid.NewGuid():N}.png");
        // The GUID file name keeps concurrent renders from sharing a temp file.
        try
        {
            plot.Plot.SavePng(tmp, width, height);
            return File.ReadAllBytes(tmp);
        }
        catch
        {
            // Any rendering or read failure yields an empty array, so callers must handle zero
            // length.
            return Array.Empty<byte>();
        }
        finally
        {
            // Delete errors are swallowed so they cannot replace the returned bytes.
            try { File.Delete(tmp); } catch { }
        }
    }

    // ── Internals ──

    private static readonly string[] Palette = ["#4EC9B0", "#CE9178"];

    private void RefreshPlot(bool force = false)
    {
        var plot = _wpfPlot;
        if (plot == null) return;

        var now = DateTime.Now;
        // Forced refreshes bypass the 50 ms window. Unforced ones from PushSample repaint at most
        // about 20 times a second, whatever the sample rate.
        if (!force && (now - _lastRefresh).TotalMilliseconds < RefreshThrottleMs)
            return;
        // Updated on forced refreshes too, so a forced repaint also holds off the next unforced
        // one for 50 ms.
        _lastRefresh = now;

        // Snapshot data under lock; do the dispatcher work outside the lock so
        // the capture callback isn't blocked waiting on the UI thread.
        double[] ch1xs, ch1ys, ch2xs, ch2ys;
        int ch1Num, ch2Num;
        string ch1LabelLocal, ch2LabelLocal;
        bool ch1Vis, ch2Vis;

        lock (_dataLock)
        {
            ch1xs = _ch1X.ToArray();
            ch1ys = _ch1Y.ToArray();
            ch2xs = _ch2X.ToArray();
            ch2ys = _ch2Y.ToArray();
            ch1Num = _ch1Number;
            ch2Num = _ch2Number;
            ch1LabelLocal = _ch1Label;
            ch2LabelLocal = _ch2Label;
            ch1Vis = _ch1Visible;
            ch2Vis = _ch2Visible;
        }

        // Dispatcher.Invoke is synchronous, so the calling thread still waits for the repaint to
        // finish. Only the data lock is released before the wait.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Reference check — if the plot was DETACHED or replaced with a new
            // WpfPlot instance (e.g. navigation away/back) between the moment
            // the capture thread queued this dispatch and now, skip silently.
            if (!ReferenceEquals(_wpfPlot, plot)) return;

            // Skip rendering while the plot is hidden; mark
            // _needsRefreshOnVisible so a repaint can be forced when it comes
            // back into view.
            if (!force && !plot.IsVisible)
            {
                _needsRefreshOnVisible = true;
                return;
            }
            _needsRefreshOnVisible = false;

            var p = plot.Plot;
            // Every refresh rebuilds all series from the snapshot, so the theme must be reapplied
            // after Clear.
            p.Clear();
            ApplyTheme(plot);

            // Any channel 2 data with a configured channel counts as dual, even when that trace is
            // hidden.
            bool isDual = ch2Num >= 0 && ch2xs.Length >= 1;

            // Custom tick format: elapsed seconds → wall-clock HH:mm:ss using
            // the actual capture start time, so the X axis matches the time
            // the user sees on their watch / DMM.
            var captureStart = CaptureStartTime;
            var numericTickGen = new ScottPlot.TickGenerators.NumericAutomatic();
            // The formatter captures the start time as it was at this refresh.
            numericTickGen.LabelFormatter = elapsed =>
            {
                if (captureStart != DateTime.MinValue)
                    return captureStart.AddSeconds(elapsed).ToString("HH:mm:ss");
                return $"{elapsed:F1}s";
            };
            p.Axes.Bottom.TickGenerator = numericTickGen;

            // This early return is also what keeps ch1xs[^1] below from throwing on an empty
            // capture. Only labels are set, and the axis limits stay untouched.
            if (ch1xs.Length == 0)
            {
                p.Axes.Bottom.Label.Text = "Time";
                p.Axes.Bottom.Label.ForeColor = ScottPlot.Color.FromHex(ThemeService.Instance.PlotAxes);
                p.Axes.Left.Label.Text = "Voltage (V)";
                p.Axes.Left.Label.ForeColor = ScottPlot.Color.FromHex(ThemeService.Instance.PlotAxes);
                plot.Refresh();
                return;
            }

            var ch1Label = string.IsNullOrEmpty(ch1LabelLocal) ? $"A{ch1Num}" : $"A{ch1Num} — {ch1LabelLocal}";
            var ch2Label = string.IsNullOrEmpty(ch2LabelLocal) ? $"A{ch2Num}" : $"A{ch2Num} — {ch2LabelLocal}";

            // Add each visible series with its legend text; markers are only
            // drawn while the trace is short enough to stay readable.
            if (ch1Vis)
            {
                var s1 = p.Add.SignalXY(ch1xs, ch1ys);
                s1.Color = ScottPlot.Color.FromHex(Palette[0]);
                s1.LineWidth = 2;
                s1.LineStyle.AntiAlias = true;
                // Markers are drawn only up to 500 points. Beyond that they are switched off
                // entirely, with size 0.
                s1.MarkerShape = ch1xs.Length <= 500 ? MarkerShape.FilledCircle : MarkerShape.None;
                s1.MarkerSize = ch1xs.Length <= 500 ? 4 : 0;
                s1.LegendText = ch1Label;
            }
            if (isDual && ch2Vis)
            {
                var s2 = p.Add.SignalXY(ch2xs, ch2ys);
                s2.Color = ScottPlot.Color.FromHex(Palette[1]);
                s2.LineWidth = 2;
                s2.LineStyle.AntiAlias = true;
                s2.MarkerShape = ch2xs.Length <= 500 ? MarkerShape.FilledCircle : MarkerShape.None;
                s2.MarkerSize = ch2xs.Length <= 500 ? 4 : 0;
                s2.LegendText = ch2Label;
            }

            // Always show legend so user can identify series at any time
            try { p.ShowLegend(); } catch { }

            // Axis labels visible from the moment the plot appears
            p.Axes.Bottom.Label.Text = "Time";
            p.Axes.Bottom.Label.ForeColor = ScottPlot.Color.FromHex(ThemeService.Instance.PlotAxes);
            p.Axes.Left.Label.Text = "Voltage (V)";
            p.Axes.Left.Label.ForeColor = ScottPlot.Color.FromHex(ThemeService.Instance.PlotAxes);

            // Y-axis behavior depends on mode
            if (_yAxisMode == YAxisMode.FullScale)
            {
                // The 1 V margin on both sides keeps rail-level samples off the plot edge. With
                // VREF 5 the limits are -1..6.
                p.Axes.SetLimitsY(-1.0, _vref + 1.0);
            }
            else if (_yAxisMode == YAxisMode.Autoscale)
            {
                var allVals = new List<double>();
                if (ch1Vis) allVals.AddRange(ch1ys);
                if (isDual && ch2Vis) allVals.AddRange(ch2ys);

                if (allVals.Count > 0)
                {
                    var minV = allVals.Min();
                    var maxV = allVals.Max();
                    var range = maxV - minV;
                    // 10% padding, or 5% of VREF to avoid tiny range collapse
                    var pad = range > 0.001 ? range * 0.1 : 0.05 * _vref;
                    p.Axes.SetLimitsY(minV - pad, maxV + pad);
                }
                else
                {
                    // Reached when every trace is hidden. With VREF 5 the limits are -0.25..5.25.
                    p.Axes.SetLimitsY(-0.05 * _vref, _vref * 1.05);
                }
            }
            // Manual mode: don't touch Y

            // Always anchor X to start at the first sample (t=0) even while
            // the capture is running — keeps the timeline readable from the
            // first frame instead of jumping when the second sample lands.
            var xMax = ch1xs[^1];
            var xMin = ch1xs[0];
            // X limits come from channel 1 alone. Every sample lands in channel 1, so its span
            // covers channel 2 too. A single sample at t=0 gives -0.01..0.1.
            p.Axes.SetLimitsX(xMin - 0.01, xMax + 0.1);

            plot.Refresh();
        });
    }

    private void ApplyTheme()
    {
        ApplyTheme(_wpfPlot);
    }

    private static void ApplyTheme(ScottPlot.WPF.WpfPlot? wpfPlot)
    {
        if (wpfPlot == null) return;
        var theme = ThemeService.Instance;
        var plot = wpfPlot.Plot;
        plot.FigureBackground.Color = ScottPlot.Color.FromHex(theme.PlotBg);
        plot.DataBackground.Color = ScottPlot.Color.FromHex(theme.PlotBg);
        plot.Axes.Color(ScottPlot.Color.FromHex(theme.PlotAxes));
        plot.Grid.MajorLineColor = ScottPlot.Color.FromHex(theme.PlotGridMajor);
        plot.Grid.MinorLineColor = ScottPlot.Color.FromHex(theme.PlotGridMinor);
    }
}
