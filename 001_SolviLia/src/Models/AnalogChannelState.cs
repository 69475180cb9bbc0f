using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.Models
{
    public partial class AnalogChannelState(int channelNumber) : ObservableObject
    {
        public int ChannelNumber { get; } = channelNumber;
        public string ChannelLabel => $"A{ChannelNumber}";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActive)), NotifyPropertyChangedFor(nameof(IsFormulaPreviewVisible))] private bool _isEnabled;
        public bool IsActive => IsEnabled; // alias used by many XAML bindings — value tracks IsEnabled automatically
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _isVisible = true;
        /// <summary>
        /// NaN means no reading yet; the text properties show a dash for it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(VoltageText)), NotifyPropertyChangedFor(nameof(FormulaPreviewText))] private double _voltage = double.NaN;
        public string VoltageText => double.IsNaN(Voltage) ? "— V" : $"{Voltage:F3} V";
        [ObservableProperty] private string _customLabel = "";
        [ObservableProperty] private bool _hasConflict;
        [ObservableProperty] private string _conflictMessage = "";

        // --- Formula evaluation (display-only) — per-channel, independent of every other channel.
        // See SolviLia/Helpers/FormulaEvaluator.cs for the formula grammar.
        //
        // Voltage, IsFormulaEnabled and FormulaExpression each recompute ConvertedValue explicitly in
        // their On<...>Changed handlers below; ConvertedValueText depends on several properties, so
        // each of them notifies it directly.
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ConvertedValueText)), NotifyPropertyChangedFor(nameof(IsFormulaPreviewVisible)), NotifyPropertyChangedFor(nameof(FormulaPreviewText))]
        private bool _isFormulaEnabled;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ConvertedValueText)), NotifyPropertyChangedFor(nameof(IsFormulaInvalidAndNonEmpty)), NotifyPropertyChangedFor(nameof(IsFormulaPreviewVisible)), NotifyPropertyChangedFor(nameof(FormulaPreviewText))]
        private bool _isFormulaValid;

        /// <summary>
        /// An empty expression is also invalid, but it should not be flagged as an error in the UI.
        /// </summary>
        public bool IsFormulaInvalidAndNonEmpty => !IsFormulaValid && !string.IsNullOrEmpty(FormulaExpression);

        // The formula's natural-units result ("50.000 bar"). Empty when the formula is disabled or
        // blank, "— (formula error)" when invalid, and "— <unit>" while no value has been computed yet.
        public string ConvertedValueText
        {
            get
            {
                if (!IsFormulaEnabled) return "";
                if (string.IsNullOrEmpty(FormulaExpression)) return "";
                if (!IsFormulaValid) return "— (formula error)";
                // NaN here covers both "not computed yet" and an evaluation that returned null.
                return double.IsNaN(ConvertedValue) ? $"— {FormulaUnit}" : $"{ConvertedValue:F3} {FormulaUnit}";
            }
        }

        // The small per-channel preview row: visible only when this channel has a *valid* formula
        // enabled AND the channel is Enabled.
        public bool IsFormulaPreviewVisible => IsFormulaEnabled && IsFormulaValid && IsEnabled;

        // Voltage-first layout ("3.245 V  →  30.000 bar"): keeps the raw voltage and the converted
        // value visible side by side on the small tile. Empty string if voltage is still NaN.
        public string FormulaPreviewText => (IsFormulaEnabled && IsFormulaValid && !double.IsNaN(Voltage)) ? $"{Voltage:F3} V  →  {ConvertedValueText}" : "";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFormulaInvalidAndNonEmpty)), NotifyPropertyChangedFor(nameof(ConvertedValueText))]
        private string _formulaExpression = "";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ConvertedValueText)), NotifyPropertyChangedFor(nameof(FormulaPreviewText))]
        private string _formulaUnit = "";

        [ObservableProperty] private string _formulaError = "";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ConvertedValueText)), NotifyPropertyChangedFor(nameof(FormulaPreviewText))]
        private double _convertedValue = double.NaN;

        // Changing the formula re-validates it and recomputes the converted value.
        partial void OnFormulaExpressionChanged(string value) => ValidateFormula();

        partial void OnVoltageChanged(double value)
        {
            // A null result from the evaluator is stored as NaN.
            if (IsFormulaEnabled && IsFormulaValid && !double.IsNaN(value))
                ConvertedValue = TryEvaluateFormula(value) ?? double.NaN;
            else if (IsFormulaEnabled) ConvertedValue = double.NaN; // not left stale
        }

        partial void OnIsFormulaEnabledChanged(bool value)
        {
            // Re-enabling recomputes from the current voltage; disabling clears the result.
            if (value && IsFormulaValid && !double.IsNaN(Voltage)) ConvertedValue = TryEvaluateFormula(Voltage) ?? double.NaN;
            else if (!value) ConvertedValue = double.NaN;
        }

        public void ValidateFormula()
        {
            // An empty formula is invalid with no error text, so nothing is flagged while the
            // field is blank.
            if (string.IsNullOrEmpty(FormulaExpression)) { IsFormulaValid = false; FormulaError = ""; ConvertedValue = double.NaN; return; }
            var (ok, error) = Helpers.FormulaEvaluator.Validate(FormulaExpression);
            IsFormulaValid = ok;
            FormulaError = error;
            // The result is recomputed even while the formula is disabled, so it is ready when the
            // formula is enabled.
            if (ok && !double.IsNaN(Voltage))
                ConvertedValue = TryEvaluateFormula(Voltage) ?? double.NaN;
            else if (!ok)
                ConvertedValue = double.NaN;
        }

        // Evaluates the formula with the given voltage.
        public double? TryEvaluateFormula(double voltage) =>
            Helpers.FormulaEvaluator.Evaluate(FormulaExpression, voltage);
    }
}
