/*
 * Holds a sequencer step's limit settings as observable properties for UI binding, with the mode
 * selecting which of the string-valued fields apply. Numeric bounds stay as text and are only
 * parsed, with the invariant culture, when the inverted-range flag is read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace SolviLia.Models.Sequencer;

/// <summary>None = no limit; Compare = operator, range, bool or string match; Formula = expression.</summary>
public enum LimitMode { None, Compare, Formula }

/// <summary>What a step publishes for its limit to judge.</summary>
public enum LimitOutputKind { None, Bool, Numeric, String }

public partial class StepLimit : ObservableObject
{
    [ObservableProperty] private LimitMode _mode;
    [ObservableProperty] private bool _boolExpected = true;
    [ObservableProperty] private string _operator = ">";
    [ObservableProperty] private string _value = "";
    [ObservableProperty] private bool _useRange;
    /// <summary>
    /// Both bounds notify IsRangeInverted, so the derived flag refreshes in the UI whenever either
    /// bound is edited.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsRangeInverted))]
    [ObservableProperty] private string _rangeMin = "";
    [NotifyPropertyChangedFor(nameof(IsRangeInverted))]
    [ObservableProperty] private string _rangeMax = "";
    /// <summary>
    /// Computed rather than stored, so it is kept out of JSON. It is true only when both bounds
    /// parse and min exceeds max: "5" and "2" give true, while "5" and "" give false.
    /// </summary>
    [JsonIgnore]
    public bool IsRangeInverted => double.TryParse(RangeMin, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var lo) &&
        double.TryParse(RangeMax, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var hi) && lo > hi;
    [ObservableProperty] private string _stringMatch = "Equals";
    [ObservableProperty] private string _stringText = "";
    [ObservableProperty] private string _formula = "";
}
