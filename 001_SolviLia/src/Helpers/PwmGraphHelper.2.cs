using SolviLia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ScottPlot.WPF;
using SolviLia.Models;

namespace SolviLia.Helpers
{
    /// <summary>
    /// Holds a reference to the WpfPlot control.
    /// The reference can survive tab switches via Attach/Detach.
    /// Refresh() is a no-op if the control is not yet attached.
    /// </summary>
    public class PwmGraphHelper
    {
        private WpfPlot?                   _wpfPlot;
        private IList<PwmPinState>?        _lastPins;
        /// <summary>
        /// This flag stops repeated Initialize calls from subscribing twice. Detach does not
        /// unsubscribe, but with no plot attached the handler's calls return early.
        /// </summary>
        private bool                       _subscribedToTheme;

        /// <summary>First-time initialization.</summary>
        public void Initialize(WpfPlot wpfPlot)
        {
            _wpfPlot = wpfPlot;
            if (!_subscribedToTheme)
            {
                ThemeService.Instance.ThemeChanged += OnThemeChanged;
                _subscribedToTheme = true;
            }
            Application.Current?.Dispatcher.Invoke(ApplyTheme);
        }

        /// <summary>Re-attach on Loaded when returning to the tab.</summary>
        public void Attach(WpfPlot wpfPlot)
        {
            _wpfPlot = wpfPlot;
            Application.Current?.Dispatcher.Invoke(() =>
            {
                ApplyTheme();
                if (_lastPins != null)
                    Refresh(_lastPins);
            });
        }

        private void OnThemeChanged()
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                ApplyTheme();
                if (_lastPins != null) Refresh(_lastPins);
                else _wpfPlot?.Refresh();
            });
        }

        /// <summary>Detach on Unloaded to avoid accessing a destroyed control.</summary>
        public void Detach() => _wpfPlot = null;

        private static readonly string[] Palette = new[]
        {
            "#4EC9B0","#569CD6","#CE9178","#B5CEA8","#C586C0","#D4D4D4"
        };

        public void Refresh(System.Collections.Generic.IList<PwmPinState> enabledPins)
        {
            // The pins are stored before the null check so that Attach or a theme change can
            // redraw the latest data once a plot is attached.
            _lastPins = enabledPins;
            if (_wpfPlot == null) return;

            var plot = _wpfPlot.Plot;
            plot.Clear();
            ApplyTheme();

            if (enabledPins.Count == 0)
            {
                plot.Axes.Bottom.Label.Text = "Time (ms)";
                plot.Axes.Bottom.Label.ForeColor = ScottPlot.Color.FromHex(ThemeService.Instance.PlotAxes);
                _wpfPlot.Refresh();
                return;
            }

            double slowestFreq = enabledPins.Min(p => p.FrequencyHz);
            // The window spans two periods of the slowest pin. For example, a slowest pin of 50 Hz
            // gives 20 ms, so the window is 40 ms.
            double periodMs    = 2.0 * (1000.0 / slowestFreq);

            for (int i = 0; i < enabledPins.Count; i++)
            {
                var  pin      = enabledPins[i];
                // Pin i occupies lane y 2i (low) to 2i+1 (high), which leaves a one-unit gap
                // between lanes.
                double yHigh  = i * 2.0 + 1.0;
                double yLow   = i * 2.0;
                // Colours repeat after six pins.
                string color  = Palette[i % Palette.Length];

                double pinPeriodMs = 1000.0 / pin.FrequencyHz;
                // For example, 1 kHz at 25 % gives a 1 ms period with 0.25 ms on.
                double onMs        = pinPeriodMs * pin.DutyCycle / 100.0;

                var xList = new System.Collections.Generic.List<double>();
                var yList = new System.Collections.Generic.List<double>();

                // Exactly 0 and 100 are drawn as flat lines. Any other duty, even 99.9, goes
                // through the pulse loop.
                if (pin.DutyCycle == 0)
                {
                    xList.AddRange(new[] { 0.0, periodMs });
                    yList.AddRange(new[] { yLow, yLow });
                }
                else if (pin.DutyCycle == 100)
                {
                    xList.AddRange(new[] { 0.0, periodMs });
                    yList.AddRange(new[] { yHigh, yHigh });
                }
                else
                {
                    double t = 0;
                    // The 1e-9 tolerance stops accumulated rounding from adding a near-zero-width
                    // extra cycle at the window edge.
                    while (t < periodMs - 1e-9)
                    {
                        double start = t;
                        // Min clips the last pulse at the window edge.
                        double end   = Math.Min(t + onMs,       periodMs);
                        double next  = Math.Min(t + pinPeriodMs, periodMs);

                        // Paired points at the same x draw the vertical edges under straight
                        // connection.
                        xList.Add(start); yList.Add(yLow);   // step up
                        xList.Add(start); yList.Add(yHigh);
                        xList.Add(end);   yList.Add(yHigh);  // high segment
                        xList.Add(end);   yList.Add(yLow);   // step down

                        if (next < periodMs - 1e-9) { xList.Add(next); yList.Add(yLow); }
                        t += pinPeriodMs;
                    }
                    xList.Add(periodMs); yList.Add(yLow);
                }

                string label = string.IsNullOrEmpty(pin.CustomLabel)
                    ? pin.PinLabel
                    : $"{pin.PinLabel} — {pin.CustomLabel}";

                var sig = plot.Add.Scatter(xList.ToArray(), yList.ToArray());
                sig.ConnectStyle = ScottPlot.ConnectStyle.Straight;
                sig.Color        = ScottPlot.Color.FromHex(color);
                sig.LineWidth    = 2f;
                sig.MarkerSize   = 0f;
                sig.LegendText   = label;

                if (i > 0)
                {
                    // The separator sits between the top of lane i-1 (2i-1) and the bottom of lane
                    // i (2i). For i = 1 it is at 1.75.
                    double gridY  = i * 2.0 - 0.25;
                    var    hLine  = plot.Add.HorizontalLine(gridY);
                    hLine.Color     = ScottPlot.Color.FromHex(ThemeService.Instance.PlotGridMajor);
                    hLine.LineWidth = 1f;
                }
            }

            var gen = new ScottPlot.TickGenerators.NumericManual();
            for (int i = 0; i < enabledPins.Count; i++)
            {
                string tickLabel = string.IsNullOrEmpty(enabledPins[i].CustomLabel)
                    ? enabledPins[i].PinLabel
                    : $"{enabledPins[i].PinLabel}\n{enabledPins[i].CustomLabel}";
                // Ticks label the middle of each lane.
                gen.AddMajor(i * 2.0 + 0.5, tickLabel);
            }
            plot.Axes.Left.TickGenerator = gen;
            plot.Axes.Left.Label.Text    = "";

            plot.Axes.Bottom.Label.Text = "Time (ms)";
            plot.Axes.Bottom.Label.ForeColor = ScottPlot.Color.FromHex(ThemeService.Instance.PlotAxes);
            plot.Axes.SetLimitsX(-0.05, periodMs + 0.1);
            // For three pins the range is -0.5 to 5.5, a half-unit margin around the lanes, which
            // span 0 to 5.
            plot.Axes.SetLimitsY(-0.5, enabledPins.Count * 2.0 - 0.5);

            try { plot.ShowLegend(); } catch { }

            _wpfPlot.Refresh();
        }

        private void ApplyTheme()
        {
            if (_wpfPlot == null) return;
            var t    = ThemeService.Instance;
            var plot = _wpfPlot.Plot;
            plot.FigureBackground.Color = ScottPlot.Color.FromHex(t.PlotBg);
            plot.DataBackground.Color   = ScottPlot.Color.FromHex(t.PlotBg);
            plot.Axes.Color(ScottPlot.Color.FromHex(t.PlotAxes));
            plot.Grid.MajorLineColor    = ScottPlot.Color.FromHex(t.PlotGridMajor);
            plot.Grid.MinorLineColor    = ScottPlot.Color.FromHex(t.PlotGridMinor);
        }
    }
}
