/*
 * Shows a recorded one- or two-channel voltage capture as a time-based chart and can export it as
 * a one-page PDF report. The constructor builds the legend and summary strings. Render then draws
 * each channel with sample indices turned into seconds, sets the X range to the capture length and
 * picks Y limits from the data. The scale buttons reset X to the stored _xMax and take Y limits
 * from the same capture. Export draws the chart as it currently stands to a PNG through a
 * temporary file and places it on an A4 landscape page.
 */
using System.IO;
using ScottPlot;
using Microsoft.Win32;
using QuestPDF.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SolviLia.Models.Sequencer;
using SolviLia.Services;
using WpfWindow = System.Windows.Window;
using WpfMessageBox = System.Windows.MessageBox;
using ScottPlotColor = ScottPlot.Color;

namespace SolviLia.Views.Sequencer
{
    /// <summary>
    /// Stand-alone window that draws a <see cref="DaqCapture"/> on a ScottPlot chart,
    /// one trace per channel (one or two), with autoscale, full-scale and PDF export.
    /// </summary>
    public partial class DaqCaptureGraphWindow : WpfWindow
    {
        /// <summary>
        /// Trace colours by channel: index 0 draws channel 1 and index 1 draws channel 2.
        /// </summary>
        private static readonly string[] Palette = { "#4EC9B0", "#CE9178" };

        private readonly DaqCapture _capture;
        private readonly string _stepName;
        private readonly string _paramsSummary;
        /// <summary>
        /// Right edge of the time axis in seconds. It stays 1.0 until Render computes it, and both
        /// scale buttons reuse it.
        /// </summary>
        private double _xMax = 1.0;

        public DaqCaptureGraphWindow(DaqCapture capture, string stepName)
        {
            InitializeComponent();
            _capture = capture;
            // A blank or whitespace step name falls back to a generic title, which also feeds the
            // PDF file name and heading.
            _stepName = string.IsNullOrWhiteSpace(stepName) ? "DAQ Capture" : stepName;

            string ch1Legend = LegendFor(capture.Channel1Number, capture.Channel1Label);
            string ch2Legend = LegendFor(capture.Channel2Number, capture.Channel2Label);
            // One-line description used in the PDF title. For example, channels 0 and 1 at 1000 Hz
            // with 500 samples give "A0,A1 @1000Hz, 500 samples". The sample count always comes
            // from channel 1.
            _paramsSummary =
                $"A{capture.Channel1Number}" + (capture.HasChannel2 ? $",A{capture.Channel2Number}" : "") +
                $" @{capture.SampleRateHz:0.#}Hz, {capture.Channel1.Count} samples";

            TitleText.Text = _stepName;
            SubtitleText.Text = ch1Legend +
                (capture.HasChannel2 ? " · " + ch2Legend : "") +
                $"  —  {capture.SampleRateHz:0.#} Hz  —  {capture.Channel1.Count} samples";

            // Render runs last because SetAutoscaleY reads _capture, which must already be
            // assigned.
            Render(capture, ch1Legend, ch2Legend);
        }

        /// <summary>Legend text for one channel: "A0 — Label" (or just "A0" when unlabelled).</summary>
        private static string LegendFor(int channel, string? label)
            => string.IsNullOrWhiteSpace(label) ? $"A{channel}" : $"A{channel} — {label}";

        private void Render(DaqCapture capture, string ch1Legend, string ch2Legend)
        {
            var plot = Plot.Plot;
            // Clearing first keeps the plot holding only this capture's traces.
            plot.Clear();

            var theme = ThemeService.Instance;
            plot.FigureBackground.Color = ScottPlotColor.FromHex(theme.PlotBg);
            plot.DataBackground.Color = ScottPlotColor.FromHex(theme.PlotBg);
            plot.Axes.Color(ScottPlotColor.FromHex(theme.PlotAxes));
            plot.Grid.MajorLineColor = ScottPlotColor.FromHex(theme.PlotGridMajor);
            plot.Grid.MinorLineColor = ScottPlotColor.FromHex(theme.PlotGridMinor);

            // A zero or negative rate falls back to 1.0 to avoid dividing by zero. The X axis then
            // counts samples, although it is still labelled in seconds.
            double rate = capture.SampleRateHz > 0 ? capture.SampleRateHz : 1.0;

            AddChannel(plot, capture.Channel1, rate, Palette[0], ch1Legend);
            if (capture.HasChannel2)
                AddChannel(plot, capture.Channel2, rate, Palette[1], ch2Legend);

            plot.Axes.Bottom.Label.Text = "Time (s)";
            plot.Axes.Bottom.Label.ForeColor = ScottPlotColor.FromHex(theme.PlotAxes);
            plot.Axes.Left.Label.Text = "Voltage (V)";
            plot.Axes.Left.Label.ForeColor = ScottPlotColor.FromHex(theme.PlotAxes);

            try { plot.ShowLegend(); } catch { /* empty plot — no legend */ }

            int n = capture.Channel1.Count;
            // The last sample sits at (n−1)/rate, so 1000 samples at 100 Hz end at 9.99 s. With
            // zero or one sample the range is 0 to 1, which keeps the axis span above zero.
            _xMax = n > 1 ? (n - 1) / rate : 1.0;
            plot.Axes.SetLimitsX(0, _xMax);
            SetAutoscaleY();

            Plot.Refresh();
        }

        private static void AddChannel(ScottPlot.Plot plot, IReadOnlyList<double> ys,
                                       double sampleRateHz, string colorHex, string legend)
        {
            // An empty channel adds no trace, so it also gets no legend entry.
            if (ys.Count == 0) return;
            var xs = new double[ys.Count];
            var vals = new double[ys.Count];
            for (int i = 0; i < ys.Count; i++)
            {
                vals[i] = ys[i];
                // Time of sample i. At 250 Hz, sample 10 falls at 0.04 s.
                xs[i] = i / sampleRateHz;
            }
            var sig = plot.Add.SignalXY(xs, vals);
            sig.Color = ScottPlotColor.FromHex(colorHex);
            sig.LineWidth = 2;
            sig.LineStyle.AntiAlias = true;
            // Markers appear only for captures of 500 samples or fewer. Short captures show each
            // sample as a dot, while dense ones stay a plain line.
            sig.MarkerShape = ys.Count <= 500 ? MarkerShape.FilledCircle : MarkerShape.None;
            sig.MarkerSize = ys.Count <= 500 ? 4 : 0;
            sig.LegendText = legend;
        }

        private void SetAutoscaleY()
        {
            // The limits cover both channels together, so neither trace is clipped.
            var all = new List<double>(_capture.Channel1);
            if (_capture.HasChannel2) all.AddRange(_capture.Channel2);
            if (all.Count > 0)
            {
                double min = all.Min();
                double max = all.Max();
                double range = max - min;
                // Normally 10% padding on each side: min 0.5 and max 2.5 give a range of 2, a pad
                // of 0.2 and limits 0.3 to 2.7. A nearly flat trace (range of 1 mV or less) would
                // give an almost zero span, so 5% of Vref is used instead, e.g. ±0.165 V for a 3.3
                // V reference.
                double pad = range > 0.001 ? range * 0.1 : 0.05 * _capture.Vref;
                Plot.Plot.Axes.SetLimitsY(min - pad, max + pad);
            }
            else
            {
                // With no samples at all, the view shows 0 to Vref with a 5% margin on each side.
                Plot.Plot.Axes.SetLimitsY(-0.05 * _capture.Vref, _capture.Vref * 1.05);
            }
        }

        /// <summary>
        /// Fixed view with a 1 V margin around 0..Vref, whatever the data.
        /// </summary>
        private void SetFullScaleY() => Plot.Plot.Axes.SetLimitsY(-1, _capture.Vref + 1);

        private void Autoscale_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // X is reset as well, so the button restores the full time span after any pan or zoom.
            Plot.Plot.Axes.SetLimitsX(0, _xMax);
            SetAutoscaleY();
            Plot.Refresh();
        }

        private void FullScale_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Plot.Plot.Axes.SetLimitsX(0, _xMax);
            SetFullScaleY();
            Plot.Refresh();
        }

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

        // ------------------------------------------------------------------ export

        private void ExportPdf_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "Export DAQ Capture as PDF",
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                DefaultExt = ".pdf",
                FileName = $"DAQ_{Sanitize(_stepName)}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
            };
            // Cancelling the dialog ends the export without writing anything.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The image is a fixed 1600×600 pixels whatever the window size. An empty array
                // means rendering failed.
                var imageBytes = RenderToBitmap(1600, 600);
                if (imageBytes.Length == 0)
                {
                    WpfMessageBox.Show("Could not render the graph image.", "Export PDF",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                string title = $"{_stepName} — {_paramsSummary}";
                int n = _capture.Channel1.Count;
                // The raw rate is used here, so a non-positive rate reports 0 s rather than
                // applying the 1.0 fallback used on screen.
                double durationSec = _capture.SampleRateHz > 0 ? (n - 1) / _capture.SampleRateHz : 0;
                string ch1Legend = LegendFor(_capture.Channel1Number, _capture.Channel1Label);
                string ch2Legend = _capture.HasChannel2
                    ? LegendFor(_capture.Channel2Number, _capture.Channel2Label)
                    : "None";

                // The document is built and written to the chosen path in one call. Any exception,
                // from building or writing, ends up in the warning box below.
                QuestPDF.Fluent.Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4.Landscape());
                        page.Margin(1.5f, Unit.Centimetre);
                        page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));
                        page.Content().Column(col =>
                        {
                            col.Item().Text("SolviLia — Sequencer DAQ Capture").FontSize(16).Bold();
                            col.Item().PaddingTop(4).Text(title).FontSize(12).Bold();
                            // Invariant culture keeps a dot as the decimal separator in every
                            // locale, and F2 gives two decimals.
                            col.Item().PaddingTop(4).Text($"VREF: {_capture.Vref.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} V");
                            col.Item().Text($"Mode: {(_capture.HasChannel2 ? "dual" : "single")} channel | Channel 1: {ch1Legend}" +
                                (_capture.HasChannel2 ? $" | Channel 2: {ch2Legend}" : ""));
                            col.Item().Text($"Sample rate: {_capture.SampleRateHz:0.#} Hz");
                            col.Item().Text($"Duration: {durationSec.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} s — Total Samples: {n}");
                            // FitArea scales the image into the remaining page space.
                            col.Item().PaddingTop(8).Image(imageBytes).FitArea();
                            col.Item().PaddingTop(6).Text($"Generated by SolviLia — {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
                                .FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                        });
                    });
                }).GeneratePdf(dlg.FileName);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show($"PDF export failed: {ex.Message}", "Export PDF",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>Renders the current plot to a PNG byte array at the given pixel dimensions.</summary>
        private byte[] RenderToBitmap(int width, int height)
        {
            // A GUID in the name keeps separate exports from overwriting each other's temporary
            // file.
            string tmp = Path.Combine(Path.GetTempPath(), $"solvilia_seqdaq_{Guid.NewGuid():N}.png");
            try
            {
                Plot.Plot.SavePng(tmp, width, height);
                return File.ReadAllBytes(tmp);
            }
            catch
            {
                // Any failure is reported as an empty array, which ExportPdf_Click checks before
                // building the document.
                return Array.Empty<byte>();
            }
            finally
            {
                // A failed delete is ignored so it cannot replace the bytes already read or the
                // empty result.
                try { File.Delete(tmp); } catch { }
            }
        }

        private static string Sanitize(string s)
        {
            // Each invalid file-name character and then each space becomes an underscore, so "Pump
            // A/B test" becomes "Pump_A_B_test".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }
    }
}
