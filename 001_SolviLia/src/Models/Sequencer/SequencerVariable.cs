using System.Globalization;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Helpers;
namespace SolviLia.Models.Sequencer;
/// <summary>Type System Variable.</summary>
public enum VariableType { Bool, Int, Float, String }
/// <summary>Variable of the system, reusable across iterations (unlike the local ones).</summary>
public partial class SequencerVariable : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private VariableType _type = VariableType.Int;

    /// <summary>Initial value in canonical INVARIANT format ('.' decimal point). For string it's the raw text.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InitialValueDisplay))]
    private string _initialValue = string.Empty;

    /// <summary>Visualization mode of the string variable (ASCII | HEX). Does not change the stored state, only the row display.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InitialValueDisplay), nameof(CurrentValueDisplay))]
    private string _viewMode = "ASCII";
    /// <summary>Current value at runtime (not serialized).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentValueDisplay))]
    [property: JsonIgnore]
    private string _currentValue = string.Empty;

    /// <summary>Live value shown in the rows. '—' when there is no current value.</summary>
    [JsonIgnore]
    public string CurrentValueDisplay => !string.IsNullOrEmpty(CurrentValue) ? ApplyViewMode(CurrentValue) : "—";

    /// <summary>Initial value shown in the rows.</summary>
    [JsonIgnore]
    public string InitialValueDisplay => ApplyViewMode(InitialValue);

    /// <summary>Displays the raw variable payload as ASCII or HEX according to its ViewMode.</summary>
    string ApplyViewMode(string text)
        => ViewMode == "HEX" ? UartByteFormat.BytesToHex(UartByteFormat.AsciiToBytes(text)) : text;

    /// <summary>Parameterless constructor required for serialization.</summary>
    public SequencerVariable()
    {
    }

    /// <summary>Create a variable with name, type and initial value.</summary>
    /// <param name="name">Identifier name.</param>
    /// <param name="type">Variable type (Bool, Int, Float or String).</param>
    /// <param name="initialValue">Initial value in canonical INVARIANT format.</param>
    public SequencerVariable(string name, VariableType type, string initialValue)
    {
        // Assigns backing fields directly, so no change notifications fire and OnTypeChanged never
        // validates or resets this initial value.
        _name = name;
        _type = type;
        _initialValue = initialValue;
    }

    /// <summary>Check if the string can be interpreted as a valid value for the given type  - decimal/float with invariant point.</summary>
    public static bool IsValidInitial(string? s, VariableType t)
    {
        switch (t)
        {
            case VariableType.Bool:
                // Exact, case-sensitive match, so "true" or " True" is rejected.
                return s == "True" || s == "False";

            case VariableType.Int:
                // Out-of-range text such as "2147483648" fails; surrounding whitespace and a sign
                // are accepted, thousands separators are not. Null returns false.
                return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);

            case VariableType.Float:
                // Exponents like "1e3" are accepted.
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

            // Null also returns true here.
            default: // String accepts everything
                return true;
        }
    }

    /// <summary>Default value for each type.</summary>
    public static string DefaultInitial(VariableType t) => t switch
    {
        VariableType.Bool => "False",
        VariableType.Int => "0",
        VariableType.Float => "0",
        _ => ""
    };

    /// <summary>
    /// Starts as Int to match the default of _type; it is only meaningful between OnTypeChanging
    /// and OnTypeChanged.
    /// </summary>
    VariableType _previousType = VariableType.Int;

    /// <summary>
    /// Runs before the backing field is written, so Type still holds the old type here.
    /// </summary>
    partial void OnTypeChanging(VariableType value)
    {
        // Save the previous type for comparison in OnTypeChanged
        _previousType = Type;
    }

    /// <summary>
    /// Examples: Int "42" to Float is kept, Float "3.5" to Int resets to "0", and Bool "False" to
    /// String becomes "" because it matched the old default.
    /// </summary>
    partial void OnTypeChanged(VariableType value)
    {
        // If the value was the previous type's default or is not valid for the new type, use the new type's default
        if (InitialValue == DefaultInitial(_previousType) || !IsValidInitial(InitialValue, value))
            InitialValue = DefaultInitial(value);

        // In non-string types the ViewMode has no meaning: we keep it in ASCII to avoid confusion
        if (value != VariableType.String)
            ViewMode = "ASCII";
    }
}
