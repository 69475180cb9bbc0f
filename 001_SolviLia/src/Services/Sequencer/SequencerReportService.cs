/*
 * Turns a finished sequencer run into report files. `BuildReport` flattens a `RunOutcome` into a
 * `SequencerRunReport`, and that report is the only input to `WriteCsv` and `WritePdf`.
 * `ResolveFileName` fills a filename template through a regex and then strips invalid filename
 * characters. The PDF path renders each DAQ capture off-screen with ScottPlot, round-trips it
 * through a temporary PNG file and embeds the bytes. The only shared state is the compiled token
 * regex and the logo bytes, which are loaded lazily once and reused by every PDF write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SolviLia.Models.Sequencer;

namespace SolviLia.Services.Sequencer
{
    /// <summary>
    /// Builds sequencer run reports from a <see cref="SequencerRunReport"/>:
    /// a per-step CSV table and a self-contained PDF that replays the
    /// log narrative and embeds every DAQ capture.
    ///
    /// The CSV is semicolon-separated with a comment header and a UTF-8 BOM,
    /// so it opens straight in Excel.
    /// </summary>
    public static class SequencerReportService
    {
        /// <summary>
        /// Used both to join CSV fields and to decide whether a field must be quoted, so changing
        /// it keeps the quoting consistent.
        /// </summary>
        private const char Sep = ';';

        // Verdict / state colours.
        private const string GreenHex = "#1F9D57";
        private const string RedHex   = "#C0392B";
        private const string GrayHex  = "#8A8A8A";
        private const string InkHex   = "#1A1A2E";
        private const string TealHex  = "#2FA88F";

        /// <summary>Resolves a report filename template: {session}/{verdict}/{date}/{time}/{datetime},
        /// optionally as {name:format}. An empty result falls back to session_yyyy-MM-dd_HH-mm-ss_verdict.</summary>
        public static string ResolveFileName(string template, SequencerRunReport report)
            => Resolve(template, report.StartedAt, report.Verdict, report.SessionFileName);

        /// <summary>Resolves a filename template for the settings live preview (uses the current
        /// time and a sample verdict).</summary>
        public static string ResolveFileNamePreview(string template, string sessionName)
            => Resolve(template, DateTime.Now, "PASS", string.IsNullOrWhiteSpace(sessionName) ? "session" : sessionName);

        /// <summary>
        /// Group 1 is the token name, matched case-insensitively, and group 2 is an optional format
        /// after a colon that cannot contain '}'. Names outside the five listed never match and
        /// stay in the output literally.
        /// </summary>
        private static readonly Regex TokenRx = new Regex(
            @"\{(session|verdict|date|time|datetime)(?::([^}]*))?\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static string Resolve(string template, DateTime when, string verdict, string session)
        {
            // A blank session name becomes "session", both for the {session} token and for the
            // fallback name below.
            session = string.IsNullOrWhiteSpace(session) ? "session" : session;
            // A null template is treated as empty, which produces an empty name and so takes the
            // fallback branch.
            string name = TokenRx.Replace(template ?? string.Empty, m =>
            {
                // Lower-cased because the regex ignores case, so {DATE} and {date} reach the same
                // switch arm.
                string token = m.Groups[1].Value.ToLowerInvariant();
                // The format is null only when there is no colon; "{date:}" yields an empty,
                // non-null format that is passed through instead of being replaced by the token
                // default.
                string fmt = m.Groups[2].Success ? m.Groups[2].Value : null;
                // A bad/unsupported {:format} must not crash — fall back to the token's default.
                string D(string fallback) { try { return when.ToString(fmt ?? fallback, CultureInfo.InvariantCulture); } catch { return when.ToString(fallback, CultureInfo.InvariantCulture); } }
                return token switch
                {
                    "session"  => session,
                    "verdict"  => verdict,
                    "date"     => D("yyyy-MM-dd"),
                    "time"     => D("HH-mm-ss"),
                    "datetime" => D("yyyy-MM-dd_HH-mm-ss"),
                    _ => m.Value,
                };
            });
            // A whitespace-only result also falls back, e.g. session "run" and verdict "FAIL" give
            // "run_<yyyy-MM-dd>_<HH-mm-ss>_FAIL".
            if (string.IsNullOrWhiteSpace(name))
                name = $"{session}_{when:yyyy-MM-dd_HH-mm-ss}_{verdict}";
            // Sanitising runs over the whole name, including the session and verdict values, so a
            // separator character in the session name cannot introduce a directory. For example,
            // "{session}_{time:HH:mm}" at 14:05 becomes "run_14:05", then "run_14_05" wherever ':'
            // is an invalid filename character.
            return Sanitize(name);
        }

        /// <summary>
        /// Replaces every character the platform reports as invalid in a file name with '_'. The
        /// result has the same length as the input.
        /// </summary>
        private static string Sanitize(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }

        /// <summary>Builds the report of a run from its outcome: one row per traced step, the log
        /// lines flagged for the report, and the DAQ captures of the run's steps.</summary>
        public static SequencerRunReport BuildReport(RunOutcome outcome, string sessionName, IReadOnlyList<ReportBoard> boards) => new()
        {
            StartedAt = outcome.StartedAt,
            Duration = outcome.Duration,
            Completed = outcome.Completed,
            Stopped = outcome.Stopped,
            Passed = outcome.Passed,
            Checks = outcome.Contributing,
            Failed = outcome.Failures,
            SessionFileName = string.IsNullOrWhiteSpace(sessionName) ? "session" : sessionName,
            Boards = boards,
            Narrative = outcome.ReportLog,
            Steps = outcome.Trace.Select(t => new ReportStepRow(
                t.Number, t.Iteration, t.Step.NameDisplay, t.Step.BoardLabel, t.Step.ActionDisplay, t.Step.Summary,
                t.Step.LimitSummary,
                t.Status switch { StepResultStatus.Pass => "PASS", StepResultStatus.Fail => "FAIL", StepResultStatus.Skip => "SKIP", _ => "" },
                t.Measured, t.ElapsedMs, t.Timestamp)).ToList(),
            DaqGraphs = outcome.Trace.Select(t => t.Step).Distinct().Where(s => s.DaqCapture != null)
                .Select(s => new ReportDaqGraph(s.NameDisplay, s.DaqCapture!)).ToList(),
        };

        // ------------------------------ CSV ------------------------------

        /// <summary>Writes the report's step table as a semicolon-separated CSV file.</summary>
        public static void WriteCsv(SequencerRunReport report, string path)
        {
            // `false` overwrites an existing file, and `UTF8Encoding(true)` writes the BOM. The
            // `using` declaration disposes and flushes the writer when the method returns.
            using var sw = new StreamWriter(path, false, new UTF8Encoding(true)); // BOM for Excel
            // The metadata lines start with '#' and are written without going through
            // `QuoteCsvField`.
            sw.WriteLine("# SolviLia Sequencer Report");
            sw.WriteLine("# Session: " + report.SessionFileName);
            sw.WriteLine($"# Run: {report.StartedAt:yyyy-MM-dd HH:mm:ss}");
            // `Verdict` and `PassedCount` come from the report model; `Checks` and `Failed` were
            // copied from the run outcome in `BuildReport`.
            sw.WriteLine($"# Verdict: {report.Verdict}  ({report.PassedCount}/{report.Checks} checks passed, {report.Failed} failed)");
            // Invariant culture keeps '.' as the decimal point regardless of the machine locale,
            // e.g. 12.34 s is written as "12.3s".
            sw.WriteLine("# Duration: " + report.Duration.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture) + "s");
            sw.WriteLine("#");
            // Eleven header columns in the same order as the row array below; the two must change
            // together or values land under the wrong heading.
            sw.WriteLine(string.Join(Sep, new[]
            {
                "Step #", "Iteration", "Name", "Board", "Action", "Params", "Limit",
                "Result", "Measured", "Elapsed", "Timestamp"
            }.Select(QuoteCsvField)));
            foreach (var r in report.Steps)
            {
                // Elapsed is left blank when it is zero or negative, and "F0" rounds, e.g. 1234.6
                // gives "1235 ms". Timestamp is blank when it equals `default(DateTime)`.
                sw.WriteLine(string.Join(Sep, new[]
                {
                    r.Number, r.Iteration, r.Name, r.Board, r.Action, r.Params, r.Limit,
                    r.ResultState, r.Measured,
                    r.ElapsedMs > 0 ? r.ElapsedMs.ToString("F0", CultureInfo.InvariantCulture) + " ms" : "",
                    r.Timestamp != default ? r.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) : ""
                }.Select(QuoteCsvField)));
            }
        }

        /// <summary>
        /// Wraps a field in quotes and doubles any embedded quotes when it contains the separator,
        /// a quote, CR or LF. For example, a;"b" becomes "a;""b""". A null field becomes empty.
        /// </summary>
        private static string QuoteCsvField(string? field)
        {
            field ??= string.Empty;
            if (field.IndexOf(Sep) >= 0 || field.Contains('"') || field.Contains('\n') || field.Contains('\r'))
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            return field;
        }

        // ------------------------------ PDF ------------------------------

        /// <summary>One brand-logo bundle reused by every PDF write (cached resource stream).</summary>
        private static readonly Lazy<byte[]?> LogoBytes = new(() =>
        {
            // Any exception, such as a missing resource or no WPF application, yields null. `Lazy`
            // caches that null too, so the load is not retried and the footer uses the text
            // fallback.
            try
            {
                var info = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/Resources/solvilia-logo-horizontal-3x.png"));
                // A missing stream is treated like a failed load.
                if (info?.Stream == null) return null;
                using var stream = info.Stream;
                // Copying into a `MemoryStream` produces an independent byte array that outlives
                // the disposed resource stream.
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
            catch { return null; }
        });

        /// <summary>Writes the report as a self-contained PDF with the verdict, the step table
        /// (PASS/FAIL/SKIP with measured/limit), the log narrative and one graph
        /// per captured DAQ trace.</summary>
        public static void WritePdf(SequencerRunReport report, string path)
        {
            // Reading `Value` here triggers the one-time load before the layout is built.
            var logo = LogoBytes.Value;

            // `Document.Create` only describes the layout; `GeneratePdf(path)` at the end runs the
            // layout lambdas and writes the file.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.4f, Unit.Centimetre);
                    // Default style for all text on the page; table cells and captions below
                    // override the size.
                    page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9).FontColor(InkHex));

                    // Header and footer are repeated by QuestPDF on every page, so the board list
                    // appears on each page.
                    page.Header().Column(col =>
                    {
                        col.Item().Text("SolviLia — Sequencer Run Report").Bold().FontSize(15)
                            .FontColor(InkHex);
                        col.Item().PaddingTop(2).Text("Session: " + report.SessionFileName)
                            .FontColor(GrayHex);
                        col.Item().Text($"Run: {report.StartedAt:yyyy-MM-dd HH:mm:ss}")
                            .FontColor(GrayHex);
                        // List every connected board so a multi-board run is verifiable.
                        if (report.Boards.Count > 0)
                        {
                            // One line per board, in the order of the list passed to
                            // `BuildReport`.
                            foreach (var b in report.Boards)
                                col.Item().Text($"Board: {b.Label}  ·  {b.BoardType}  ·  {b.Port}  ·  FW {b.Firmware}")
                                    .FontColor(GrayHex);
                        }
                        else
                        {
                            col.Item().Text("Boards: none (board-independent run)").FontColor(GrayHex);
                        }
                        col.Item().PaddingTop(6).LineHorizontal(0.75f).LineColor(QuestPDF.Helpers.Colors.Grey.Lighten2);
                    });

                    page.Content().PaddingVertical(6).Column(col =>
                    {
                        // Any verdict other than "PASS" or "FAIL" is drawn in gray.
                        string verdictHex = report.Verdict == "PASS" ? GreenHex
                                          : report.Verdict == "FAIL" ? RedHex : GrayHex;

                        // Verdict banner.
                        col.Item().PaddingBottom(8).Background(QuestPDF.Helpers.Colors.Grey.Lighten4).Padding(10).Row(row =>
                        {
                            // The verdict text gets a fixed 150-point slot, and the counts fill
                            // the rest of the row aligned right.
                            row.ConstantItem(150).Text(report.Verdict).Bold().FontSize(30).FontColor(verdictHex);
                            row.RelativeItem().AlignRight().AlignMiddle().Text(t =>
                            {
                                t.Line($"{report.PassedCount} / {report.Checks} checks passed").FontSize(12).SemiBold();
                                t.Line($"{report.Failed} failed  ·  {report.Duration.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture)}s")
                                    .FontColor(GrayHex);
                            });
                        });

                        // Steps table.
                        col.Item().Text("Steps").FontSize(11).SemiBold();
                        // Seven columns only; Iteration, Board, Params and Timestamp appear in the
                        // CSV but not in the PDF table.
                        col.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(36);  // #
                                c.RelativeColumn(3);   // Name
                                c.RelativeColumn(2);   // Action
                                c.ConstantColumn(52);  // Result
                                c.RelativeColumn(2);   // Measured
                                c.RelativeColumn(2);   // Limit
                                c.ConstantColumn(52);  // Elapsed
                            });

                            // Cells fill the table row-major in column order, so the header calls
                            // must match the `ColumnsDefinition` count and order, or every
                            // following cell shifts.
                            static void Header(TableDescriptor table, string t) =>
                                table.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3).Padding(3)
                                     .Text(t).SemiBold().FontSize(8);
                            Header(table, "#"); Header(table, "Name"); Header(table, "Action");
                            Header(table, "Result"); Header(table, "Measured"); Header(table, "Limit"); Header(table, "Elapsed");

                            // Each row adds exactly seven cells, which keeps later rows aligned
                            // with the headers.
                            foreach (var r in report.Steps)
                            {
                                // An empty state, which `BuildReport` produces for statuses other
                                // than Pass, Fail and Skip, falls through to the ink colour.
                                string stateHex = r.ResultState == "PASS" ? GreenHex
                                                : r.ResultState == "FAIL" ? RedHex
                                                : r.ResultState == "SKIP" ? GrayHex : InkHex;
                                table.Cell().Padding(3).Text(r.Number).FontSize(8);
                                table.Cell().Padding(3).Text(r.Name).FontSize(8);
                                table.Cell().Padding(3).Text(r.Action).FontSize(8);
                                table.Cell().Padding(3).Text(r.ResultState).FontSize(8).SemiBold().FontColor(stateHex);
                                table.Cell().Padding(3).Text(r.Measured).FontSize(8);
                                // The "—" placeholder limit is shown blank here, while the CSV
                                // keeps it as written.
                                table.Cell().Padding(3).Text(r.Limit == "—" ? "" : r.Limit).FontSize(8);
                                // Same elapsed rule as the CSV: blank when not positive, otherwise
                                // rounded whole milliseconds.
                                table.Cell().Padding(3).Text(r.ElapsedMs > 0 ? r.ElapsedMs.ToString("F0", CultureInfo.InvariantCulture) + " ms" : "").FontSize(8);
                            }
                        });

                        // Log narrative, replayed in order.
                        if (report.Narrative.Count > 0)
                        {
                            col.Item().PaddingTop(12).Text("Log").FontSize(11).SemiBold();
                            col.Item().PaddingTop(2).Column(n =>
                            {
                                // Lines are printed as bullets in list order, with no filtering.
                                foreach (var line in report.Narrative)
                                    n.Item().Text("• " + line).FontSize(9);
                            });
                        }

                        // DAQ graphs.
                        if (report.DaqGraphs.Count > 0)
                        {
                            col.Item().PaddingTop(12).Text("DAQ Captures").FontSize(11).SemiBold();
                            foreach (var g in report.DaqGraphs)
                            {
                                // Rendered at 1400×460 pixels and then scaled to the page width by
                                // `FitWidth`, so these numbers set the sharpness and aspect ratio,
                                // not the printed size.
                                byte[] png = RenderDaqCapture(g.Capture, 1400, 460);
                                col.Item().PaddingTop(6).Text(g.StepName).FontSize(9).SemiBold().FontColor(TealHex);
                                // An empty array is what `RenderDaqCapture` returns on any
                                // failure, so the step caption stays and a placeholder replaces
                                // the graph.
                                if (png.Length > 0)
                                    col.Item().PaddingTop(2).Image(png).FitWidth();
                                else
                                    col.Item().Text("(graph unavailable)").FontSize(8).FontColor(GrayHex);
                            }
                        }
                    });

                    // Footer — logo left, centred page number, right-aligned timestamp.
                    page.Footer().PaddingTop(6).Column(f =>
                    {
                        f.Item().LineHorizontal(0.5f).LineColor(QuestPDF.Helpers.Colors.Grey.Lighten2);
                        f.Item().PaddingTop(4).Row(row =>
                        {
                            // The logo slot is a fixed 84 points wide, whether it holds the image
                            // or the fallback text.
                            if (logo != null && logo.Length > 0)
                                row.ConstantItem(84).AlignMiddle().Image(logo).FitWidth();
                            else
                                row.ConstantItem(84).AlignMiddle().Text("SolviLia").FontSize(8).FontColor(GrayHex);
                            // The relative item takes the space left between the two fixed items,
                            // which centres the page number between them.
                            row.RelativeItem(1).AlignMiddle().AlignCenter().Text(t =>
                            {
                                t.Span("Page ").FontSize(8).FontColor(GrayHex);
                                // Page number and total are placeholders that QuestPDF fills in
                                // per page during generation.
                                t.CurrentPageNumber().FontSize(8).FontColor(GrayHex);
                                t.Span(" / ").FontSize(8).FontColor(GrayHex);
                                t.TotalPages().FontSize(8).FontColor(GrayHex);
                            });
                            // Uses the time of writing the PDF, not the run start shown in the
                            // header.
                            row.ConstantItem(150).AlignMiddle().AlignRight().Text(
                                $"Generated {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8).FontColor(GrayHex);
                        });
                    });
                });
            }).GeneratePdf(path);
        }

        // ------------------------------ DAQ graph -------------------------

        // Channel trace colours.
        private static readonly string[] Palette = { "#2FA88F", "#CE7A55" };

        /// <summary>
        /// Draws the capture on an off-screen ScottPlot plot and returns the PNG bytes. Any
        /// exception anywhere returns an empty array instead of failing the whole PDF.
        /// </summary>
        private static byte[] RenderDaqCapture(DaqCapture cap, int width, int height)
        {
            try
            {
                var plot = new ScottPlot.Plot();
                plot.FigureBackground.Color = ScottPlot.Color.FromHex("#FFFFFF");
                plot.DataBackground.Color = ScottPlot.Color.FromHex("#FFFFFF");
                plot.Axes.Color(ScottPlot.Color.FromHex("#505070"));
                plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#E0E0EA");

                // A non-positive sample rate becomes 1 Hz, so time equals the sample index and the
                // divisions below cannot divide by zero.
                double rate = cap.SampleRateHz > 0 ? cap.SampleRateHz : 1.0;

                // Channel 1 is always passed in; `AddChannel` adds nothing when it has no samples.
                AddChannel(plot, cap.Channel1, rate, Palette[0], LegendFor(cap.Channel1Number, cap.Channel1Label));
                if (cap.HasChannel2)
                    AddChannel(plot, cap.Channel2, rate, Palette[1], LegendFor(cap.Channel2Number, cap.Channel2Label));

                plot.Axes.Bottom.Label.Text = "Time (s)";
                plot.Axes.Left.Label.Text = "Voltage (V)";
                // A failure to show the legend is ignored so that the graph still renders.
                try { plot.ShowLegend(); } catch { }

                // Fit X to the captured time span and Y to the data range plus a 10% margin.
                int n = cap.Channel1.Count;
                // The X range comes from the channel 1 sample count, e.g. 1000 samples at 500 Hz
                // give 0 to 1.998 s. Zero or one sample gives 0 to 1.
                plot.Axes.SetLimitsX(0, n > 1 ? (n - 1) / rate : 1.0);
                var allY = new List<double>(cap.Channel1);
                if (cap.HasChannel2) allY.AddRange(cap.Channel2);
                if (allY.Count > 0)
                {
                    // Example: data from 1.0 to 3.0 V gives a span of 2, a pad of 0.2 and limits
                    // 0.8 to 3.2. A flat 2.5 V trace has a span below 0.001, so it gets a fixed
                    // pad of 0.25 and limits 2.25 to 2.75.
                    double lo = allY.Min(), hi = allY.Max(), span = hi - lo;
                    double pad = span > 0.001 ? span * 0.1 : 0.25;
                    plot.Axes.SetLimitsY(lo - pad, hi + pad);
                }

                // A GUID in the name keeps concurrent renders from overwriting each other's
                // temporary files.
                string tmp = Path.Combine(Path.GetTempPath(), $"solvilia_rep_{Guid.NewGuid():N}.png");
                try
                {
                    plot.SavePng(tmp, width, height);
                    // The bytes are read back before the `finally` deletes the file.
                    return File.ReadAllBytes(tmp);
                }
                finally
                {
                    // Deletion is best-effort; a failure here is swallowed so it cannot discard
                    // the image already read.
                    try { File.Delete(tmp); } catch { }
                }
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>Adds one DAQ channel's trace to the off-screen report plot. Marker rendering
        /// switches off when the trace is large enough that per-point markers would dominate.</summary>
        private static void AddChannel(ScottPlot.Plot plot, IReadOnlyList<double> ys, double rate, string hex, string legend)
        {
            // An empty channel adds no series, so no legend entry is created for it.
            if (ys.Count == 0) return;
            var xa = new double[ys.Count];   // x = time (s) derived from the rate
            var ya = new double[ys.Count];
            for (int i = 0; i < ys.Count; i++)
            {
                ya[i] = ys[i];
                // Time is the sample index divided by the rate, e.g. at 1000 Hz sample 250 sits at
                // 0.25 s. Because the rate is positive, x rises strictly, as `SignalXY` expects.
                xa[i] = i / rate;
            }
            var sig = plot.Add.SignalXY(xa, ya);
            sig.Color = ScottPlot.Color.FromHex(hex);
            sig.LineWidth = 2;
            // Traces of up to 500 points get 4-pixel filled-circle markers; longer traces draw the
            // line only.
            sig.MarkerShape = ys.Count <= 500 ? ScottPlot.MarkerShape.FilledCircle : ScottPlot.MarkerShape.None;
            sig.MarkerSize = ys.Count <= 500 ? 4 : 0;
            sig.LegendText = legend;
        }

        /// <summary>
        /// Legend text, e.g. channel 1 labelled "Vbus" gives "A1 — Vbus", and a blank label gives
        /// "A1".
        /// </summary>
        private static string LegendFor(int channel, string? label)
            => string.IsNullOrWhiteSpace(label) ? $"A{channel}" : $"A{channel} — {label}";
    }
}
