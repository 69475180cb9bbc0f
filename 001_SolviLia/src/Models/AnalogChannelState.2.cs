using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Helpers;

namespace SolviLia.Models;

public partial class AnalogChannelState : ObservableObject
{
    /// <summary>
    /// Holds one analog input's reading, label and formula state; Voltage and ConvertedValue start
    /// as NaN, meaning no value yet.
    /// </summary>
    public AnalogChannelState(int channelNumber)
    {
        ChannelNumber = channelNumber;
    }

    public int ChannelNumber { get; }
    /// <summary>
    /// Display label built from the number, e.g. channel 3 gives "A3".
    /// </summary>
    public string ChannelLabel => $"A{ChannelNumber}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    [NotifyPropertyChangedFor(nameof(IsFormulaPreviewVisible))]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasConflict;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConvertedValueText))]
    [NotifyPropertyChangedFor(nameof(IsFormulaPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(FormulaPreviewText))]
    private bool _isFormulaEnabled;

    public bool IsActive => IsEnabled;

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VoltageText))]
    [NotifyPropertyChangedFor(nameof(FormulaPreviewText))]
    private double _voltage = double.NaN;

    [ObservableProperty]
    private string _customLabel = "";

    [ObservableProperty]
    private string _conflictMessage = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFormulaInvalidAndNonEmpty))]
    [NotifyPropertyChangedFor(nameof(ConvertedValueText))]
    private string _formulaExpression = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConvertedValueText))]
    [NotifyPropertyChangedFor(nameof(FormulaPreviewText))]
    private string _formulaUnit = "";

    /// <summary>
    /// The computed text and visibility properties read this flag, so each is notified when the
    /// validation result changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConvertedValueText))]
    [NotifyPropertyChangedFor(nameof(IsFormulaInvalidAndNonEmpty))]
    [NotifyPropertyChangedFor(nameof(IsFormulaPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(FormulaPreviewText))]
    private bool _isFormulaValid;

    [ObservableProperty]
    private string _formulaError = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConvertedValueText))]
    [NotifyPropertyChangedFor(nameof(FormulaPreviewText))]
    private double _convertedValue = double.NaN;

    /// <summary>Voltage formatted to 3 decimals.</summary>
    public string VoltageText => !double.IsNaN(Voltage) ? $"{Voltage:F3} V" : "— V";

    /// <summary>True when a formula has been typed but it does not parse.</summary>
    public bool IsFormulaInvalidAndNonEmpty =>
        !IsFormulaValid && !string.IsNullOrEmpty(FormulaExpression);

    /// <summary>Converted value formatted (or a placeholder when the formula is off / empty / invalid).</summary>
    public string ConvertedValueText => !IsFormulaEnabled ? ""
        : string.IsNullOrEmpty(FormulaExpression) ? ""
        : !IsFormulaValid ? "— (formula error)"
        : !double.IsNaN(ConvertedValue) ? $"{ConvertedValue:F3} {FormulaUnit}" : "— " + FormulaUnit;

    /// <summary>True when the formula is enabled and valid and the channel is enabled.</summary>
    public bool IsFormulaPreviewVisible =>
        IsFormulaEnabled && IsFormulaValid && IsEnabled;

    /// <summary>Preview line: "2.100 V  →  15.000 mmHg".</summary>
    public string FormulaPreviewText =>
        IsFormulaEnabled && IsFormulaValid && !double.IsNaN(Voltage)
            ? $"{Voltage:F3} V  →  {ConvertedValueText}"
            : "";

    /// <summary>
    /// Validates FormulaExpression and updates IsFormulaValid, FormulaError, and ConvertedValue.
    /// Is called automatically when FormulaExpression changes.
    /// </summary>
    public void ValidateFormula()
    {
        // Empty text counts as invalid but sets no error, so IsFormulaInvalidAndNonEmpty stays
        // false and no error is shown.
        if (string.IsNullOrEmpty(FormulaExpression))
        {
            IsFormulaValid = false;
            FormulaError = "";
            ConvertedValue = double.NaN;
            return;
        }

        var (isValid, error) = FormulaEvaluator.Validate(FormulaExpression);
        IsFormulaValid = isValid;
        FormulaError = error;

        // A valid formula with no reading yet leaves ConvertedValue unchanged; a failed evaluation
        // becomes NaN.
        if (isValid && !double.IsNaN(Voltage))
            ConvertedValue = TryEvaluateFormula(Voltage) ?? double.NaN;
        else if (!isValid)
            ConvertedValue = double.NaN;
    }

    /// <summary>
    /// Attempts to evaluate the expression for a given voltage.
    /// Returns null if the evaluation fails.
    /// </summary>
    public double? TryEvaluateFormula(double voltage) =>
        FormulaEvaluator.Evaluate(FormulaExpression, voltage);

    /// <summary>
    /// With the formula disabled, ConvertedValue is left alone here; disabling it already reset the
    /// value to NaN.
    /// </summary>
    partial void OnVoltageChanged(double value)
    {
        if (IsFormulaEnabled && IsFormulaValid && !double.IsNaN(value))
            ConvertedValue = TryEvaluateFormula(value) ?? double.NaN;
        else if (IsFormulaEnabled)
            ConvertedValue = double.NaN;
    }

    partial void OnIsFormulaEnabledChanged(bool value)
    {
        // Enabling computes a value from the current reading right away, so the preview does not
        // wait for the next reading.
        if (value && IsFormulaValid && !double.IsNaN(Voltage))
            ConvertedValue = TryEvaluateFormula(Voltage) ?? double.NaN;
        else if (!value)
            ConvertedValue = double.NaN;
    }

    /// <summary>
    /// Every edit revalidates, so IsFormulaValid follows the text as it is typed.
    /// </summary>
    partial void OnFormulaExpressionChanged(string value)
    {
        ValidateFormula();
    }
}
