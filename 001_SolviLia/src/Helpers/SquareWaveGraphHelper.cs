/*
 * Draws square-wave traces for a list of pin states on a ScottPlot WPF chart. Each pin gets its
 * own stacked row holding a rectangular wave, high for half of each period, and all rows share a
 * window of three periods of the lowest-frequency pin. The last list passed to Refresh is kept so
 * theme changes and Attach can redraw it; with no plot attached the list is only stored. Theme
 * colors come from ThemeService and are reapplied on every redraw, and RenderToBitmap exports the
 * current chart as PNG bytes.
 */
using System.IO;
using System.Windows;
using ScottPlot;
using ScottPlot.AxisPanels;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.Helpers;

/// <summary>
/// Builds and drives the Square Wave Generator simulation chart: one stacked
/// digital trace per enabled pin, all sharing a common 3-period time window
/// of the slowest enabled pin. Repaints on ThemeService.ThemeChanged.
/// </summary>
public class SquareWaveGraphHelper
{
    /// <summary>
    /// Trace colors cycle by row index, so the seventh pin (index 6) reuses the first entry.
    /// </summary>
    private static readonly string[] Palette = ["#4EC9B0", "#569CD6", "#CE9178", "#B5CEA8", "#C586C0", "#D4D4D4"];

    private ScottPlot.WPF.WpfPlot? _wpfPlot;
    private bool _subscribedToTheme;
    private IList<SquareWavePinState>? _lastPins;

    public void Initialize(ScottPlot.WPF.WpfPlot wpfPlot)
    {
        _wpfPlot = wpfPlot;

        // The flag stops repeated Initialize calls from adding the handler twice.
        if (!_subscribedToTheme)
        {
            _subscribedToTheme = true;
            ThemeService.Instance.ThemeChanged += OnThemeChanged;
        }

        // Invoke runs ApplyTheme synchronously on the UI thread. Nothing happens when there is no
        // Application.
        Application.Current?.Dispatcher.Invoke(ApplyTheme);
    }

    private void OnThemeChanged()
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ApplyTheme();
            if (_lastPins != null)
                Refresh(_lastPins);
            else
                _wpfPlot?.Refresh();
        });
    }

    /// <summary>Attach or switch to a different WpfPlot instance.</summary>
    public void Attach(ScottPlot.WPF.WpfPlot wpfPlot)
    {
        _wpfPlot = wpfPlot;
        // Unlike Initialize, this does not subscribe to ThemeChanged. It only restyles the new
        // plot and redraws the stored pins.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ApplyTheme();
            if (_lastPins != null) Refresh(_lastPins);
        });
    }

    public void Detach()
    {
        // The stored pins survive, so a later Attach redraws them.
        _wpfPlot = null;
    }

    public void ForceRefresh()
    {
        _wpfPlot?.Refresh();
    }

    public void Refresh(IList<SquareWavePinState> enabledPins)
    {
        // The list is stored before the null check, so pins passed while detached are drawn on the
        // next Attach or theme change.
        _lastPins = enabledPins;
        if (_wpfPlot == null) return;

        ScottPlot.Plot plot = _wpfPlot.Plot;
        // Clear removes every plottable from the previous call, so each Refresh rebuilds the chart
        // from scratch.
        plot.Clear();
        ApplyTheme();

        if (enabledPins.Count == 0)
        {
            plot.Axes.Bottom.Label.Text = "Time (ms)";
            plot.Axes.Bottom.Label.ForeColor = ScottPlot.Color.FromHex(ThemeService.Instance.PlotAxes);
            _wpfPlot.Refresh();
            return;
        }

        // Auto-scale: last 3 periods of the slowest (longest-period) enabled pin.
        double slowestFreqHz = enabledPins.Min(p => Math.Max(p.FrequencyHz, 1));
        double windowMs      = 3.0 * (1000.0 / slowestFreqHz);

        // Y-axis: 1 row per pin, stacked from the bottom (pin 0 at bottom row 0).
        for (int i = 0; i < enabledPins.Count; i++)
        {
            SquareWavePinState p = enabledPins[i];
            // Pin i runs between 2i (low) and 2i+1 (high), which leaves a one-unit gap between
            // rows.
            double lowY   = i * 2.0;
            double highY  = i * 2.0 + 1.0;
            string color  = Palette[i % Palette.Length];

            double freqHz      = Math.Max(p.FrequencyHz, 1);
            double periodMs    = 1000.0 / freqHz;
            double halfPeriod  = periodMs * 0.5;

            var xs = new List<double>();
            var ys = new List<double>();

            double t = 0;
            // Each pass adds a rising edge at t and a falling edge half a period later, both
            // clipped to the window. For 250 Hz in a 300 ms window the period is 4 ms and there
            // are 75 passes; the first emits (0,low), (0,high), (2,high), (2,low), (4,low). The
            // 1e-9 slack keeps rounding in the repeated additions from starting an extra cycle at
            // the window end.
            while (t < windowMs - 1e-9)
            {
                double edgeHigh = t;
                double edgeLow  = Math.Min(t + halfPeriod, windowMs);
                double edgeNext = Math.Min(t + periodMs, windowMs);

                xs.Add(edgeHigh); ys.Add(lowY);
                xs.Add(edgeHigh); ys.Add(highY);
                xs.Add(edgeLow);  ys.Add(highY);
                xs.Add(edgeLow);  ys.Add(lowY);

                // The point at the window end is skipped here and added once after the loop.
                if (edgeNext < windowMs - 1e-9)
                {
                    xs.Add(edgeNext);
                    ys.Add(lowY);
                }

                t += periodMs;
            }

            xs.Add(windowMs);
            ys.Add(lowY);

            string legend = !string.IsNullOrEmpty(p.CustomLabel)
                ? $"{p.PinLabel} — {p.CustomLabel} ({p.FrequencyDisplay})"
                : $"{p.PinLabel} ({p.FrequencyDisplay})";

            Scatter s = plot.Add.Scatter(xs.ToArray(), ys.ToArray());
            s.ConnectStyle = ConnectStyle.Straight;
            s.Color        = Color.FromHex(color);
            s.LineWidth    = 2;
            s.MarkerSize   = 0;
            s.LegendText   = legend;

            if (i > 0)
            {
                // The divider sits between row i-1's high level (2i-1) and row i's low level (2i),
                // for example at 1.75 when i = 1.
                var divider = plot.Add.HorizontalLine(i * 2.0 - 0.25);
                divider.Color     = Color.FromHex(ThemeService.Instance.PlotDivider);
                divider.LineWidth = 1;
            }
        }

        var ticks = new NumericManual();
        for (int i = 0; i < enabledPins.Count; i++)
        {
            string label = string.IsNullOrEmpty(enabledPins[i].CustomLabel)
                ? enabledPins[i].PinLabel
                : $"{enabledPins[i].PinLabel}\n{enabledPins[i].CustomLabel}";
            // Each label is placed at its row's midpoint, 2i+0.5, level with the middle of its
            // trace.
            ticks.AddMajor(i * 2.0 + 0.5, label);
        }
        plot.Axes.Left.TickGenerator = ticks;
        plot.Axes.Left.Label.Text    = "";

        plot.Axes.Bottom.Label.Text       = "Time (ms)";
        plot.Axes.Bottom.Label.ForeColor  = Color.FromHex(ThemeService.Instance.PlotAxes);

        // Adds 2 % padding on each side, so a 300 ms window shows -6 to 306 ms. Y runs from -0.5
        // to 2n-0.5, for example to 3.5 with two pins.
        plot.Axes.SetLimitsX(-0.02 * windowMs, windowMs + 0.02 * windowMs);
        plot.Axes.SetLimitsY(-0.5, enabledPins.Count * 2.0 - 0.5);

        // Any exception from the legend is swallowed, so the chart still refreshes.
        try
        {
            plot.ShowLegend();
        }
        catch
        {
        }

        _wpfPlot.Refresh();
    }

    /// <summary>Renders the current chart to PNG bytes (used for screenshot saves).</summary>
    public byte[] RenderToBitmap(int width, int height)
    {
        // Returns an empty array when detached, or when saving, reading or deleting the temporary
        // file throws.
        if (_wpfPlot == null) return [];
        try
        {
            string tempPath = Path.Combine(Path.GetTempPath(), $"sqwave_{Guid.NewGuid():N}.png");
            _wpfPlot.Plot.SavePng(tempPath, width, height);
            byte[] bytes = File.ReadAllBytes(tempPath);
            File.Delete(tempPath);
            return bytes;
        }
        catch
        {
            return [];
        }
    }

    private void ApplyTheme()
    {
        // Does nothing while detached. The figure and data areas both use the theme's plot
        // background.
        if (_wpfPlot == null) return;
        var ts = ThemeService.Instance;
        ScottPlot.Plot plot = _wpfPlot.Plot;

        plot.FigureBackground.Color  = Color.FromHex(ts.PlotBg);
        plot.DataBackground.Color    = Color.FromHex(ts.PlotBg);
        plot.Axes.Color(Color.FromHex(ts.PlotAxes));
        plot.Grid.MajorLineColor     = Color.FromHex(ts.PlotGridMajor);
        plot.Grid.MinorLineColor     = Color.FromHex(ts.PlotGridMinor);
    }
}
