/*
 * Records the observable outcome of one step run: status, measured value, elapsed time and
 * timestamp. Two read-only strings format these for display and are re-notified whenever their
 * source fields change.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.Models.Sequencer;

public enum StepResultStatus { None, Pass, Fail, Skip }

public partial class StepResult : ObservableObject
{
    /// <summary>
    /// A fresh not-yet-run result on every read: the engine updates a step's result in place.
    /// </summary>
    public static StepResult Idle => new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Display))]
    private StepResultStatus _status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Display))]
    private string _measuredValue = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ElapsedText))]
    private double _elapsedMs;

    [ObservableProperty]
    private DateTime _timestamp;

    /// <summary>
    /// A zero or negative time gives empty text. Under 1000 the value shows as whole milliseconds,
    /// so 250.4 gives "250 ms"; otherwise it shows seconds to one decimal, so 1530 gives "1.5 s".
    /// </summary>
    public string ElapsedText => ElapsedMs > 0
        ? (ElapsedMs < 1000
            ? ElapsedMs.ToString("F0", CultureInfo.InvariantCulture) + " ms"
            : (ElapsedMs / 1000.0).ToString("F1", CultureInfo.InvariantCulture) + " s")
        : string.Empty;

    /// <summary>
    /// A set status takes priority; only with status None does the measured value show, or a dash
    /// if that value is empty.
    /// </summary>
    public string Display => Status switch
    {
        StepResultStatus.Pass => "PASS ✓",
        StepResultStatus.Fail => "FAIL ✗",
        StepResultStatus.Skip => "SKIP",
        _ => string.IsNullOrEmpty(MeasuredValue) ? "—" : MeasuredValue
    };
}
