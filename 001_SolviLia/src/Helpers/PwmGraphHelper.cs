using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;
using ScottPlot.WPF;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.Helpers
{
    public class PwmGraphHelper
    {
        // A small palette so each pin lane gets a distinct hue.
        private static readonly string[] Palette = new[]
        {
            "#4EC9B0", "#569CD6", "#CE9178", "#B5CEA8", "#C586C0", "#D4D4D4"
        };

        private WpfPlot? _wpfPlot;
        private IList<PwmPinState>? _lastPins;
        /// <summary>
        /// Subscribes once however often Initialize runs. After Detach, theme changes still run but
        /// draw nothing until the next Attach.
        /// </summary>
        private bool _subscribedToTheme;

        public void Initialize(WpfPlot wpfPlot)
        {
            _wpfPlot = wpfPlot;
            if (!_subscribedToTheme)
            {
                ThemeService.Instance.ThemeChanged += OnThemeChanged;
                _subscribedToTheme = true;
            }
            // Invoke runs synchronously on the UI thread. With no Application, the theme is not
            // applied here.
            System.Windows.Application.Current?.Dispatcher.Invoke(ApplyTheme);
        }

        // Rebinds to a plot control and repaints it from the cached data.
        public void Attach(WpfPlot wpfPlot)
        {
            _wpfPlot = wpfPlot;
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                ApplyTheme();
                if (_lastPins != null) Refresh(_lastPins);
            });
        }

        private void OnThemeChanged()
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                ApplyTheme();
                // Repaint the lines/legend so they pick up the new colors too.
                if (_lastPins != null) Refresh(_lastPins);
                else _wpfPlot?.Refresh();
            });
        }

        public void Detach()
        {
            _wpfPlot = null;
        }

        /// <summary>
        /// Redraws the pulse-train preview. Each selected pin gets its own horizontal lane of
        /// square-wave pulses whose high-time matches its duty cycle at its own period, over a
        /// common window of two periods of the slowest pin.
        /// </summary>
        public void Refresh(IList<PwmPinState> enabledPins)
        {
            // Cached before the null check so that pins passed while detached are drawn on the
            // next Attach or theme change.
            _lastPins = enabledPins;
            if (_wpfPlot == null) return;

            var plot = _wpfPlot.Plot;
            // Clear removes earlier lanes and separators, and the theme is reapplied to the
            // cleared plot.
            plot.Clear();
            ApplyTheme();

            if (enabledPins.Count == 0)
            {
                plot.Axes.Bottom.Label.Text = "Time (ms)";
                plot.Axes.Bottom.Label.ForeColor = Color.FromHex(ThemeService.Instance.PlotAxes);
                _wpfPlot.Refresh();
                return;
            }

            const int pulsesPerLane = 2;
            // One common period for all lanes — the slowest pin sets the horizontal scale
            // (faster pins just fit more cycles inside the same window).
            double minFreq = enabledPins.Min(p => p.FrequencyHz);
            // Pins at 50 Hz and 200 Hz give a 20 ms period and a 40 ms window, in which the 200 Hz
            // lane shows 8 cycles.
            double totalPeriodMs = pulsesPerLane * (1000.0 / minFreq);

            // Lane n runs from 2n (low) to 2n+1 (high), leaving a gap of 1 between lanes.
            const double lanePitch = 2.0;

            for (int lane = 0; lane < enabledPins.Count; lane++)
            {
                var pin = enabledPins[lane];
                double low = lane * lanePitch;
                double high = lane * lanePitch + 1.0;
                var colorHex = Palette[lane % Palette.Length];

                double periodMs = 1000.0 / pin.FrequencyHz;
                // At 1 kHz and 25% duty, periodMs is 1 and highMs is 0.25.
                double highMs = periodMs * pin.DutyCycle / 100.0;

                var xs = new List<double>();
                var ys = new List<double>();

                // 0% and 100% are drawn as flat lines with no edges.
                if (pin.DutyCycle == 0)
                {
                    xs.AddRange(new[] { 0, totalPeriodMs });
                    ys.AddRange(new[] { low, low });
                }
                else if (pin.DutyCycle == 100)
                {
                    // Solid high across the whole window (shown on the top half of the lane).
                    xs.AddRange(new[] { 0, totalPeriodMs });
                    ys.AddRange(new[] { high, high });
                }
                else
                {
                    double t = 0;
                    // The tolerance stops rounding drift in t from starting a zero-width cycle at
                    // the end of the window.
                    while (t < totalPeriodMs - 1e-9)
                    {
                        double start = t;
                        double hiEnd = Math.Min(t + highMs, totalPeriodMs);
                        double cycleEnd = Math.Min(t + periodMs, totalPeriodMs);

                        // start(low) -> up -> hiEnd(high) -> down -> cycleEnd(low)
                        xs.Add(start); ys.Add(low);
                        xs.Add(start); ys.Add(high);
                        xs.Add(hiEnd); ys.Add(high);
                        xs.Add(hiEnd); ys.Add(low);
                        // A point at the window's end is left to the final hold below, avoiding a
                        // duplicate.
                        if (cycleEnd < totalPeriodMs - 1e-9)
                        {
                            xs.Add(cycleEnd); ys.Add(low);
                        }
                        t += periodMs;
                    }
                    // Hold low through the end of the window.
                    xs.Add(totalPeriodMs);
                    ys.Add(low);
                }

                var labelText = string.IsNullOrEmpty(pin.CustomLabel) ? pin.PinLabel : $"{pin.PinLabel} — {pin.CustomLabel}";
                var scatter = plot.Add.Scatter(xs.ToArray(), ys.ToArray());
                scatter.ConnectStyle = ConnectStyle.Straight;
                scatter.Color = Color.FromHex(colorHex);
                scatter.LineWidth = 2;
                scatter.MarkerSize = 0;
                scatter.LegendText = labelText;

                if (lane > 0)
                {
                    // Faint separator between lanes, just below this lane's baseline.
                    double sepY = lane * lanePitch - 0.25;
                    var sep = plot.Add.HorizontalLine(sepY);
                    sep.Color = Color.FromHex(ThemeService.Instance.PlotGridMajor);
                    sep.LineWidth = 1;
                }
            }

            // Name each lane on the left axis at the middle of its pulse band.
            var ticks = new NumericManual();
            for (int lane = 0; lane < enabledPins.Count; lane++)
            {
                var labelText = string.IsNullOrEmpty(enabledPins[lane].CustomLabel)
                    ? enabledPins[lane].PinLabel
                    : $"{enabledPins[lane].PinLabel}\n{enabledPins[lane].CustomLabel}";
                // Ticks sit at low + 0.5, the middle of each lane. Here the label breaks onto a
                // new line, unlike the legend's dash.
                ticks.AddMajor(lane * lanePitch + 0.5, labelText);
            }
            plot.Axes.Left.TickGenerator = ticks;
            plot.Axes.Left.Label.Text = "";

            plot.Axes.Bottom.Label.Text = "Time (ms)";
            plot.Axes.Bottom.Label.ForeColor = Color.FromHex(ThemeService.Instance.PlotAxes);

            plot.Axes.SetLimitsX(-0.05, totalPeriodMs + 0.1);
            // Three lanes give -0.5 to 5.5, leaving half a unit below the first low and above the
            // last high at 5.
            plot.Axes.SetLimitsY(-0.5, enabledPins.Count * lanePitch - 0.5);

            // Any error from ShowLegend is swallowed so that the plot still refreshes.
            try { plot.ShowLegend(); } catch { }
            _wpfPlot.Refresh();
        }

        private void ApplyTheme()
        {
            if (_wpfPlot == null) return;
            var theme = ThemeService.Instance;
            var plot = _wpfPlot.Plot;
            plot.FigureBackground.Color = Color.FromHex(theme.PlotBg);
            plot.DataBackground.Color = Color.FromHex(theme.PlotBg);
            plot.Axes.Color(Color.FromHex(theme.PlotAxes));
            plot.Grid.MajorLineColor = Color.FromHex(theme.PlotGridMajor);
            plot.Grid.MinorLineColor = Color.FromHex(theme.PlotGridMinor);
        }
    }
}
