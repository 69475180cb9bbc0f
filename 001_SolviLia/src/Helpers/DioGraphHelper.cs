using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using ScottPlot;
using ScottPlot.TickGenerators;
using ScottPlot.WPF;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.Helpers
{
    /// <summary>
    /// Helper class per DIO Graph.
    /// Mostra trace step (0/1) per i pin digitali selezionati in overlay.
    /// </summary>
    public class DioGraphHelper
    {
        private WpfPlot? _wpfPlot;
        private readonly Stopwatch _stopwatch = new();
        private DateTime _lastRefresh = DateTime.MinValue;
        private const int RefreshThrottleMs = 50;
        /// <summary>
        /// Reset by Start() and Clear(), so the next PushAutoReadData sample gets t = 0, restarts
        /// the stopwatch and sets CaptureStartTime again.
        /// </summary>
        private bool _firstSampleReceived;
        /// <summary>Captured when the first sample arrives after Start() — the wall-clock start of the capture.</summary>
        public DateTime CaptureStartTime { get; private set; }
        /// <summary>Captured when Stop() is called — the wall-clock moment the dump ended.</summary>
        public DateTime CaptureEndTime { get; private set; }
        
        // Multi-trace: uno per ogni pin selezionato (max 6)
        private readonly List<ChannelInfo> _channels = new();
        
        // Buffer scorrevole
        private int _bufferSize = 50_000;

        // Thread safety
        private readonly object _dataLock = new();
        
        // NOTE: Il plot viene refreshato SOLO quando il grafico è visibile.
        private bool _needsRefreshOnVisible;
        
        // Stato
        public bool IsRunning { get; private set; }
        public double ElapsedSeconds => _stopwatch.Elapsed.TotalSeconds;
        public bool HasData { get { lock (_dataLock) { return _channels.Any(c => c.X.Count > 0); } } }

        /// <summary>Numero massimo di punti tra tutti i canali (per il contatore dati).</summary>
        public int TotalPoints { get { lock (_dataLock) { return _channels.Count > 0 ? _channels.Max(c => c.X.Count) : 0; } } }

        // Colori distinti per ogni pin channel, scelti per restare leggibili
        // su qualsiasi sfondo del tema.
        private static readonly string[] Palette =
        {
            "#4EC9B0",  // teal
            "#569CD6",  // blue
            "#CE9178",  // orange
            "#B5CEA8",  // green
            "#C586C0",  // purple
            "#D4D4D4",  // light gray
        };

        // Ogni pin = una lane con altezza fissa. Le lane non si sovrappongono:
        // la trace del pin k occupa [2k, 2k + LaneHeight], e il gap fino a 2(k+1)
        // separa visivamente la lane successiva.
        private const double LaneHeight = 1.0;   // altezza di una lane (0→1 dello stato)
        /// <summary>
        /// Example: the trace in lane 2 sits at Low = 4 and High = 5, and lane 3 starts at 6.
        /// </summary>
        private const double LaneGap = 1.0;      // gap fisso tra le lane
        private const double LaneStep = LaneHeight + LaneGap;  // passo totale = 2

        private bool _subscribedToTheme;

        /// <summary>
        /// Inizializza il grafico con un riferimento al WpfPlot.
        /// </summary>
        public void Initialize(WpfPlot wpfPlot)
        {
            _wpfPlot = wpfPlot;
            // Initialize may run more than once. The flag keeps ThemeChanged from getting a second
            // handler, which would redraw twice per theme change.
            if (!_subscribedToTheme)
            {
                ThemeService.Instance.ThemeChanged += OnThemeChanged;
                _subscribedToTheme = true;
            }
            // Apply theme on attach so tabs that came out of collapsed/hidden state
            // (width=0) get correctly themed before the first AutoScale-triggered
            // paint.
            System.Windows.Application.Current?.Dispatcher.Invoke(ApplyTheme);
        }

        /// <summary>
        /// Attaches this helper to a different WpfPlot control (e.g. from a detached window).
        /// Applies the current theme and forces an immediate refresh so the plot paints
        /// correctly even if the control has zero size at the time of attachment.
        /// </summary>
        public void Attach(WpfPlot wpfPlot)
        {
            _wpfPlot = wpfPlot;
            // Runs synchronously on the UI thread. force skips the visibility check, so a control
            // of zero size still gets drawn.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                ApplyTheme();
                // Attach does not subscribe to ThemeChanged. Only Initialize does.
                RefreshPlot(force: true);
            });
        }

        private void OnThemeChanged()
        {
            ApplyTheme();
            // Band and divider colours are read during the rebuild, so a forced redraw is needed
            // and not just ApplyTheme.
            RefreshPlot(force: true);
        }

        public void Detach()
        {
            _wpfPlot = null;
        }

        /// <summary>
        /// Imposta i pin da monitorare. I pin vengono impilati in overlay.
        /// </summary>
        public void SetChannels(IList<int> pinNumbers, IList<PinState> allPins)
        {
            lock (_dataLock)
            {
                _channels.Clear();
                // Only the first six pins are kept, one per Palette colour. The list position
                // becomes CaptureIndex, which fixes the colour. Existing samples are discarded.
                var count = Math.Min(pinNumbers.Count, 6);
                for (int i = 0; i < count; i++)
                {
                    int pin = pinNumbers[i];
                    var pinState = allPins.FirstOrDefault(p => p.PinNumber == pin);
                    // ExportToCsv splits on " — " to build its column header. Example: "D3 — Pump"
                    // becomes "D3 (Pump)", and a pin with no custom label stays "D3".
                    string label = string.IsNullOrEmpty(pinState?.CustomLabel)
                        ? $"D{pin}"
                        : $"D{pin} — {pinState.CustomLabel}";
                    _channels.Add(new ChannelInfo(pin, label, i));
                }
            }
            // Refresh the plot now that channels are defined, so it does not stay
            // empty until the next refresh is triggered.
            RefreshPlot(force: true);
        }

        public void SetBufferSize(int size)
        {
            // Values below 10 are raised to 10. Longer buffers are trimmed only when their channel
            // receives its next sample.
            _bufferSize = Math.Max(10, size);
        }

        public void Start()
        {
            IsRunning = true;
            // Note: CaptureStartTime is set when the first sample arrives in PushAutoReadData
            // to reflect the actual start of data collection, not the button-press moment.
            _firstSampleReceived = false;
            // Samples already buffered are kept. The first PushAutoReadData call restarts the
            // clock again.
            _stopwatch.Restart();
        }

        public void Stop()
        {
            IsRunning = false;
            // Stopping the stopwatch freezes ElapsedSeconds until the next Start().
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
                    ch.RawValues.Clear();
                    // The channel list is kept. Only samples are dropped, and hidden traces become
                    // visible again.
                    ch.IsVisible = true;
                }
            }
            _firstSampleReceived = false;
            RefreshPlot(force: true);
        }

        /// <summary>
        /// Toggle visibility for a single pin trace.
        /// </summary>
        public void SetTraceVisibility(int pinNumber, bool visible)
        {
            lock (_dataLock)
            {
                var ch = _channels.FirstOrDefault(c => c.PinNumber == pinNumber);
                if (ch != null)
                    ch.IsVisible = visible;
            }
            RefreshPlot(force: true);
        }

        /// <summary>
        /// Force a complete plot refresh (used when switching tabs).
        /// </summary>
        public void ForceRefresh()
        {
            RefreshPlot(force: true);
        }
        
        /// <summary>
        /// Push dei valori raw letti per i pin; il plot viene ridisegnato solo quando il grafico è visibile.
        /// </summary>
        public void PushAutoReadData(Dictionary<int, bool> pinValues)
        {
            // Samples arriving while stopped are discarded.
            if (!IsRunning) return;
            
            // All channels in one push get the same t, so the CSV export merges them into one row.
            double t;
            if (!_firstSampleReceived)
            {
                // First sample seen: this moment IS the true start of capture.
                t = 0;
                _firstSampleReceived = true;
                CaptureStartTime = DateTime.Now;
                _stopwatch.Restart();
            }
            else
            {
                t = ElapsedSeconds;
            }
            
            lock (_dataLock)
            {
                foreach (var ch in _channels)
                {
                    // A pin missing from the dictionary gets no sample this round, so channels can
                    // differ in length and timing.
                    if (pinValues.TryGetValue(ch.PinNumber, out bool val))
                    {
                        ch.X.Add(t);
                        ch.RawValues.Add(val);
                        TrimBuffer(ch);
                    }
                }
            }

            RefreshPlot();
        }

        /// <summary>
        /// Push a single pin change.
        /// </summary>
        public void PushSinglePinChange(int pinNumber, bool value)
        {
            if (!IsRunning) return;
            // This path does not mark a first sample, so t counts from the last stopwatch restart.
            double t = ElapsedSeconds;
            
            lock (_dataLock)
            {
                var ch = _channels.FirstOrDefault(c => c.PinNumber == pinNumber);
                // Pins that were not selected are dropped.
                if (ch == null) return;
                
                ch.X.Add(t);
                ch.RawValues.Add(value);
                TrimBuffer(ch);
            }
            
            RefreshPlot();
        }
        
        /// <summary>
        /// Exports captured DIO graph data to a CSV file with metadata header.
        /// </summary>
        public void ExportToCsv(string filePath,
            string boardLabel, string boardType, string comPort, string firmwareVersion,
            DateTime captureStart, DateTime captureEnd, int autoReadIntervalMs,
            char separator = ';')
        {
            // Snapshot all channels
            (int pin, string label, double[] times, bool[] values)[] snapshots;
            // Copied under the lock so file I/O does not block pushes.
            lock (_dataLock)
            {
                snapshots = _channels.Select(ch =>
                    (ch.PinNumber, ch.Label, ch.X.ToArray(), ch.RawValues.ToArray())).ToArray();
            }
            
            // Encoding.UTF8 makes StreamWriter write a byte-order mark, and the file is
            // overwritten.
            using var w = new StreamWriter(filePath, false, Encoding.UTF8);
            
            // Duration comes from the passed times, but row timestamps are based on
            // CaptureStartTime.
            var duration = (captureEnd - captureStart).TotalSeconds;
            
            // ── Metadata header ──
            string intervalStr = autoReadIntervalMs >= 1000
                ? $"{autoReadIntervalMs / 1000}s"
                : $"{autoReadIntervalMs}ms";
            
            w.WriteLine($"# SolviLia DIO Graph Export");
            w.WriteLine($"# Board: {boardLabel} ({boardType})");
            w.WriteLine($"# COM Port: {comPort}");
            w.WriteLine($"# Firmware: {firmwareVersion}");
            w.WriteLine($"# Capture Start: {captureStart:yyyy-MM-dd HH:mm:ss.fff}");
            w.WriteLine($"# Capture End: {captureEnd:yyyy-MM-dd HH:mm:ss.fff}");
            w.WriteLine($"# Duration: {duration:F1}s");
            w.WriteLine($"# Sample Interval: {intervalStr}");
            w.WriteLine($"# Channels: {snapshots.Length}");
            int totalSamples = snapshots.Length > 0 ? snapshots.Max(c => c.times.Length) : 0;
            w.WriteLine($"# Total Samples: {totalSamples}");
            w.WriteLine("#");
            
            // ── CSV header ──
            var headers = snapshots.Select(c =>
            {
                return c.label.Contains(" — ")
                    ? c.label.Split(" — ", 2)[0] + " (" + c.label.Split(" — ", 2)[1] + ")"
                    : c.label.Split(" — ", 2)[0];
            });
            w.WriteLine($"Time{separator}{string.Join(separator.ToString(), headers)}");
            
            // ── Data rows — one per distinct sample time across all channels ──
            var allTimes = snapshots.SelectMany(c => c.times).Distinct().OrderBy(t => t).ToList();
            
            // Per-channel time and value arrays, used to find the latest value at or before each time
            var channelTimes = snapshots.Select(c => c.times).ToArray();
            var channelValues = snapshots.Select(c => c.values).ToArray();
            
            // For each pin, track last known value
            var lastValue = new bool[snapshots.Length];
            var hasValue = new bool[snapshots.Length];
            
            // Pre-build StringBuilder for row format
            var row = new StringBuilder();
            
            foreach (var t in allTimes)
            {
                row.Clear();
                
                // Emit the wall-clock timestamp at the start of capture plus the elapsed
                // offset of this row, so each row shows real HH:mm:ss.fff. `t` here is the
                // elapsed-seconds value (not a timestamp), so it is added to CaptureStartTime.
                row.Append(CaptureStartTime != default
                    ? CaptureStartTime.AddSeconds(t).ToString("HH:mm:ss.fff")
                    : t.ToString("F3"));
                
                for (int i = 0; i < snapshots.Length; i++)
                {
                    // Find latest value for this channel at or before time t
                    var channelVals = channelValues[i];
                    var channelTms = channelTimes[i];
                    
                    // Scans from the newest sample backwards. The 1e-6 s tolerance covers rounding
                    // in t.
                    for (int j = channelTms.Length - 1; j >= 0; j--)
                    {
                        if (channelTms[j] <= t + 1e-6)
                        {
                            lastValue[i] = channelVals[j];
                            hasValue[i] = true;
                            break;
                        }
                    }
                    
                    row.Append(separator);
                    // The cell stays empty until the channel has a sample at or before t.
                    row.Append(hasValue[i] ? (lastValue[i] ? "1" : "0") : "");
                }
                
                w.WriteLine(row.ToString());
            }
        }

        /// <summary>
        /// Returns the last known value of each visible DIO trace at (or just before)
        /// the given time. Used by the vertical-line tooltip.
        /// </summary>
        public List<(int pin, string label, string color, bool? value)> GetValuesAtTime(double seconds)
        {
            lock (_dataLock)
            {
                var list = new List<(int pin, string label, string color, bool? value)>();
                foreach (var ch in _channels.Where(c => c.IsVisible))
                {
                    string color = Palette[ch.CaptureIndex % Palette.Length];
                    bool? val = null;
                    // The value stays null when the trace has no sample at or before the given
                    // time.
                    for (int i = ch.X.Count - 1; i >= 0; i--)
                    {
                        if (ch.X[i] <= seconds + 1e-9)
                        { val = ch.RawValues[i]; break; }
                    }
                    list.Add((ch.PinNumber, ch.Label, color, val));
                }
                return list;
            }
        }

        public byte[] RenderToBitmap(int width, int height)
        {
            if (_wpfPlot == null)
                return Array.Empty<byte>();
            // A unique name keeps parallel renders from sharing one file.
            var tmp = Path.Combine(Path.GetTempPath(), $"solvilia_{Guid.NewGuid():N}.png");
            try
            {
                _wpfPlot.Plot.SavePng(tmp, width, height);
                return File.ReadAllBytes(tmp);
            }
            catch { return Array.Empty<byte>(); }
            finally { try { File.Delete(tmp); } catch { } }
        }
        // ══════════════════════════════════════════════════════════════════
        // INTERNAL
        // ══════════════════════════════════════════════════════════════════
        
        private void TrimBuffer(ChannelInfo ch)
        {
            // Drops the oldest samples from both lists together so X and RawValues stay the same
            // length.
            while (ch.X.Count > _bufferSize)
            {
                ch.X.RemoveAt(0);
                ch.RawValues.RemoveAt(0);
            }
        }

        /// <summary>
        /// Channel info for one DIO pin trace.
        /// </summary>
        private sealed class ChannelInfo
        {
            public ChannelInfo(int pinNumber, string label, int captureIndex)
            {
                PinNumber = pinNumber;
                Label = label;
                CaptureIndex = captureIndex;
                IsVisible = true;
                X = new List<double>();
                RawValues = new List<bool>();
            }

            public int PinNumber { get; }
            public string Label { get; set; }
            public int CaptureIndex { get; }
            public bool IsVisible { get; set; }
            /// <summary>
            /// X holds elapsed seconds and runs parallel to RawValues, index for index.
            /// </summary>
            public List<double> X { get; }
            public List<bool> RawValues { get; }
        }

        /// <summary>
        /// Rebuilds the whole plot from copies of the channel lists. Non-forced calls within
        /// RefreshThrottleMs of the last one are dropped; the data stays buffered and appears on
        /// the next refresh that gets through.
        /// </summary>
        private void RefreshPlot(bool force = false)
        {
            if (_wpfPlot == null) return;
            var now = DateTime.Now;
            if (!force && (now - _lastRefresh).TotalMilliseconds < RefreshThrottleMs)
                return;
            _lastRefresh = now;

            (int CaptureIndex, string Label, double[] Times, bool[] Raw, bool IsVisible)[] snapshots;
            // Arrays are copied under the lock so the UI thread can draw without holding _dataLock
            // while pushes keep arriving.
            lock (_dataLock)
            {
                snapshots = _channels.Select(ch => 
                    (ch.CaptureIndex, ch.Label, ch.X.ToArray(), ch.RawValues.ToArray(), ch.IsVisible)
                ).ToArray();
            }
                
            // Invoke is synchronous, so a pushing thread waits here until the redraw has finished.
            // When there is no Application, nothing is drawn.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // A Detach that ran after the check above leaves nothing to draw on.
                if (_wpfPlot == null) return;
                // Non-forced refreshes skip hidden controls. force bypasses this, so Attach and
                // tab switches paint even a control that is not visible yet.
                if (!force && !_wpfPlot.IsVisible)
                {
                    _needsRefreshOnVisible = true;
                    return;
                }
                _needsRefreshOnVisible = false;

                var plot = _wpfPlot.Plot;
                // Clear also resets styling, so the theme is reapplied before the elements are
                // added back.
                plot.Clear();
                ApplyTheme();

                // Lanes are packed by position among the visible traces, not by CaptureIndex.
                // Hiding a trace moves the ones above it down a lane, but each trace keeps its
                // palette colour.
                var visible = snapshots.Where(s => s.IsVisible).ToArray();
                int n = visible.Length;

                if (n == 0)
                {
                    _wpfPlot.Refresh();
                    return;
                }

                double xMin = double.MaxValue, xMax = double.MinValue;

                // ── Alternating horizontal bands ──
                // Band k covers the whole lane step [k*LaneStep, (k+1)*LaneStep),
                // regardless of how many pins are visible.
                var theme = ThemeService.Instance;
                for (int i = 0; i < n; i++)
                {
                    // Bands alternate by visible lane index.
                    string bandColor = (i % 2 == 0) ? theme.PlotBandEven : theme.PlotBandOdd;
                    var baseHeight = i * LaneStep;
                    try
                    {
                        plot.Add.VerticalSpan(baseHeight, baseHeight + LaneStep)
                            .FillColor = Color.FromHex(bandColor);
                    }
                    catch { }
                }

                // ── Separator lines between lanes (visual boundary, no light-gray tick) ──
                for (int i = 1; i < n; i++)
                {
                    try
                    {
                        var sep = plot.Add.HorizontalLine(i * LaneStep, width: 2.0f);
                        sep.Color = Color.FromHex(theme.PlotDivider);
                        sep.LineStyle.Width = 1f;
                    }
                    catch { }
                }

                // ── Left axis: manual tick generator with only the Low/High levels of each lane ──
                var yGen = new ScottPlot.TickGenerators.NumericManual();
                for (int i = 0; i < n; i++)
                {
                    var (captureIndex, label, times, raw, _) = visible[i];
                    var color = Palette[captureIndex % Palette.Length];

                    double baseHeight = i * LaneStep;

                    // NumericManual.AddMajor(pos, "High") forces the tick to show as text
                    // "High" at that height, giving each lane its own Low/High scale.
                    yGen.AddMajor(baseHeight,        "Low");
                    yGen.AddMajor(baseHeight + LaneHeight, "High");

                    if (times.Length > 0)
                    {
                        // Step-like trace inside the band.
                        var yData = new double[raw.Length];
                        for (int j = 0; j < raw.Length; j++)
                            yData[j] = (raw[j] ? LaneHeight : 0.0) + baseHeight;

                        var scatter = plot.Add.Scatter(times, yData);
                        scatter.ConnectStyle = ConnectStyle.StepHorizontal;
                        scatter.Color = Color.FromHex(color);
                        scatter.LineWidth = 2f;
                        scatter.MarkerSize = 4f;
                        
                        if (times.Length > 0)
                        {
                            xMin = Math.Min(xMin, times[0]);
                            xMax = Math.Max(xMax, times[times.Length - 1]);
                        }
                        
                        // Trace label at the start of the lane, in the trace colour.
                        try
                        {
                            // The label sits mid-lane at the first sample time.
                            var text = plot.Add.Text(label, times[0], baseHeight + 0.5);
                            text.LabelFontColor = Color.FromHex(color);
                            text.LabelFontSize = 10f;
                            text.LabelAlignment = Alignment.MiddleLeft;
                        }
                        catch { }
                    }
                }

                plot.Axes.Left.TickGenerator = yGen;
                
                // X axis: timestamp assoluto (inizio capture + secondi)
                var captureStart = CaptureStartTime;
                var xGen = new ScottPlot.TickGenerators.NumericAutomatic();
                // Captures CaptureStartTime as it is when the plot is rebuilt. Example: start
                // 10:00:00 and tick 75 give "10:01:15". Before the first sample the tick shows
                // elapsed seconds, e.g. "75.0s".
                xGen.LabelFormatter = (double elapsed) =>
                {
                    if (captureStart != default)
                        return captureStart.AddSeconds(elapsed).ToString("HH:mm:ss");
                    else
                        return $"{elapsed:F1}s";
                };
                plot.Axes.Bottom.TickGenerator = xGen;
                plot.Axes.Bottom.Label.Text = "Time";
                plot.Axes.Bottom.Label.ForeColor = Color.FromHex(ThemeService.Instance.PlotAxes);

                // Fit Y limits to the visible lanes, with a small breathing room
                // below the first and above the last lane.
                plot.Axes.SetLimitsY(-0.3, (n - 1) * LaneStep + LaneHeight + 0.3);
                // Stays at MaxValue only when no visible trace has samples, and then the X limits
                // are left alone.
                if (xMin != double.MaxValue)
                    plot.Axes.SetLimitsX(xMin - 0.05, xMax + 0.5);

                _wpfPlot.Refresh();
            });
        }

        /// <summary>Reapplies the active-theme's plot colours (background, axes, grid) to the live plot.</summary>
        private void ApplyTheme()
        {
            if (_wpfPlot == null) return;
            var t = ThemeService.Instance;
            var plot = _wpfPlot.Plot;
            plot.FigureBackground.Color = Color.FromHex(t.PlotBg);
            plot.DataBackground.Color = Color.FromHex(t.PlotBg);
            plot.Axes.Color(Color.FromHex(t.PlotAxes));
            plot.Grid.MajorLineColor = Color.FromHex(t.PlotGridMajor);
            plot.Grid.MinorLineColor = Color.FromHex(t.PlotGridMinor);
        }
    }
}
