/*
 * A WPF control for entering a sequencer parameter either as a literal or as the name of a
 * sequencer variable, with its validation state published through read-only dependency properties.
 * Changes to Value, ParameterType, MaxBytes, AsciiByteCount and the range bounds run the Recompute
 * family, which set IsOutOfRange, IsOverByteLimit with ByteCountDisplay, and IsUnknownVariable.
 * The Variables collection and each variable's Name and Type are watched, so FilteredVariableNames
 * keeps only the names whose type suits ParameterType. Loaded attaches those watchers and
 * configures LiteralBox, and Unloaded releases them. Picking from VarList or SuggestList writes
 * Value and closes the picker.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using SolviLia.Helpers;
using SolviLia.Models.Sequencer;
using SolviLia.ViewModels.Sequencer;

namespace SolviLia.Views.Sequencer;

/// <summary>
/// Selects how the literal is parsed, which input mode LiteralBox gets, which variable types are
/// offered and which checks apply.
/// </summary>
public enum SeqParamType { String, Int, Float, HexBytes }

public partial class VarLiteralInput : UserControl
{
    /// <summary>
    /// Binds two-way by default, and every change reruns the range, byte and unknown-variable
    /// checks.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(VarLiteralInput),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((VarLiteralInput)d).Recompute()));

    /// <summary>
    /// Replacing the collection moves all subscriptions to the new one through AttachVariables.
    /// </summary>
    public static readonly DependencyProperty VariablesProperty =
        DependencyProperty.Register(nameof(Variables), typeof(IEnumerable), typeof(VarLiteralInput),
            new PropertyMetadata(null, (d, _) => ((VarLiteralInput)d).AttachVariables()));

    /// <summary>
    /// Stored with no change callback, so setting it triggers no checks.
    /// </summary>
    public static readonly DependencyProperty SuggestionsProperty =
        DependencyProperty.Register(nameof(Suggestions), typeof(IEnumerable), typeof(VarLiteralInput), new PropertyMetadata(null));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(VarLiteralInput),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty MandatoryProperty =
        DependencyProperty.Register(nameof(Mandatory), typeof(bool), typeof(VarLiteralInput), new PropertyMetadata(false));

    /// <summary>
    /// A type change has to reconfigure the text box, refilter the variable names and redo every
    /// check.
    /// </summary>
    public static readonly DependencyProperty ParameterTypeProperty =
        DependencyProperty.Register(nameof(ParameterType), typeof(SeqParamType), typeof(VarLiteralInput),
            new PropertyMetadata(SeqParamType.String, OnParameterTypeChanged));

    /// <summary>
    /// Zero or less turns the byte counter off (see RecomputeBytes).
    /// </summary>
    public static readonly DependencyProperty MaxBytesProperty =
        DependencyProperty.Register(nameof(MaxBytes), typeof(int), typeof(VarLiteralInput),
            new PropertyMetadata(0, (d, _) => ((VarLiteralInput)d).Recompute()));

    /// <summary>
    /// Only reruns the byte count; it has an effect only when ParameterType is String.
    /// </summary>
    public static readonly DependencyProperty AsciiByteCountProperty =
        DependencyProperty.Register(nameof(AsciiByteCount), typeof(bool), typeof(VarLiteralInput),
            new PropertyMetadata(false, (d, _) => ((VarLiteralInput)d).RecomputeBytes()));

    /// <summary>
    /// The key stays private so only this control can set the flag, while the public property below
    /// lets XAML bind to it.
    /// </summary>
    private static readonly DependencyPropertyKey IsOverByteLimitKey =
        DependencyProperty.RegisterReadOnly(nameof(IsOverByteLimit), typeof(bool), typeof(VarLiteralInput), new PropertyMetadata(false));
    public static readonly DependencyProperty IsOverByteLimitProperty = IsOverByteLimitKey.DependencyProperty;

    private static readonly DependencyPropertyKey ByteCountDisplayKey =
        DependencyProperty.RegisterReadOnly(nameof(ByteCountDisplay), typeof(string), typeof(VarLiteralInput), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty ByteCountDisplayProperty = ByteCountDisplayKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsUnknownVariableKey =
        DependencyProperty.RegisterReadOnly(nameof(IsUnknownVariable), typeof(bool), typeof(VarLiteralInput), new PropertyMetadata(false));
    public static readonly DependencyProperty IsUnknownVariableProperty = IsUnknownVariableKey.DependencyProperty;

    /// <summary>
    /// Matches a letter or underscore followed by letters, digits or underscores: "count_1"
    /// matches, "1count" and "a b" do not.
    /// </summary>
    private static readonly Regex IdentifierRegex =
        new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>
    /// The observable collection currently subscribed to, kept so its handler can be removed later.
    /// </summary>
    private INotifyCollectionChanged? _watchedCollection;
    // The variables this control has subscribed to, so a replaced or cleared collection can still
    // have its items let go.
    private readonly List<SequencerVariable> _watchedVariables = new();

    /// <summary>
    /// Always the same collection instance; RebuildFiltered refills it in place, so existing
    /// bindings keep working.
    /// </summary>
    public ObservableCollection<string> FilteredVariableNames => _filteredNames;
    private readonly ObservableCollection<string> _filteredNames = new();
    /// <summary>
    /// NaN, the default, means no lower bound; MaxValue treats NaN the same way.
    /// </summary>
    public static readonly DependencyProperty MinValueProperty =
        DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(VarLiteralInput),
            new PropertyMetadata(double.NaN, (d, _) => ((VarLiteralInput)d).RecomputeRange()));

    public static readonly DependencyProperty MaxValueProperty =
        DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(VarLiteralInput),
            new PropertyMetadata(double.NaN, (d, _) => ((VarLiteralInput)d).RecomputeRange()));

    private static readonly DependencyPropertyKey IsOutOfRangeKey =
        DependencyProperty.RegisterReadOnly(nameof(IsOutOfRange), typeof(bool), typeof(VarLiteralInput), new PropertyMetadata(false));
    public static readonly DependencyProperty IsOutOfRangeProperty = IsOutOfRangeKey.DependencyProperty;
    /// <summary>
    /// -1 means unset; the hex range check runs only when both HexMin and HexMax are zero or more.
    /// </summary>
    public static readonly DependencyProperty HexMinProperty =
        DependencyProperty.Register(nameof(HexMin), typeof(int), typeof(VarLiteralInput),
            new PropertyMetadata(-1, (d, _) => ((VarLiteralInput)d).RecomputeRange()));

    public static readonly DependencyProperty HexMaxProperty =
        DependencyProperty.Register(nameof(HexMax), typeof(int), typeof(VarLiteralInput),
            new PropertyMetadata(-1, (d, _) => ((VarLiteralInput)d).RecomputeRange()));

    /// <summary>
    /// Fixed message text with no change callback; no check here reads it.
    /// </summary>
    public static readonly DependencyProperty OutOfRangeMessageProperty =
        DependencyProperty.Register(nameof(OutOfRangeMessage), typeof(string), typeof(VarLiteralInput),
            new PropertyMetadata("Value is out of range"));
    
    
    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IEnumerable Variables
    {
        get => (IEnumerable)GetValue(VariablesProperty);
        set => SetValue(VariablesProperty, value);
    }

    public IEnumerable Suggestions
    {
        get => (IEnumerable)GetValue(SuggestionsProperty);
        set => SetValue(SuggestionsProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public bool Mandatory
    {
        get => (bool)GetValue(MandatoryProperty);
        set => SetValue(MandatoryProperty, value);
    }

    public SeqParamType ParameterType
    {
        get => (SeqParamType)GetValue(ParameterTypeProperty);
        set => SetValue(ParameterTypeProperty, value);
    }

    /// <summary>
    /// ApplyInputBehavior runs first so the box's input mode matches the new type before the name
    /// filter and the checks run.
    /// </summary>
    private static void OnParameterTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var input = (VarLiteralInput)d;
        input.ApplyInputBehavior();
        input.RebuildFiltered();
        input.Recompute();
    }

    private void ApplyInputBehavior()
    {
        // Returns early while LiteralBox does not exist yet; the Loaded handler calls this method
        // again.
        if (LiteralBox is null) return;

        if (ParameterType == SeqParamType.HexBytes)
        {
            NumericInput.SetMode(LiteralBox, NumericInputMode.None);
            // IsPickedVariableName is passed as the skip-formatting test, so a variable name in
            // the box is not treated as hex.
            HexByteInput.SetSkipFormatting(LiteralBox, IsPickedVariableName);
            HexByteInput.SetIsEnabled(LiteralBox, true);
            NormalizeHexText();
        }
        else
        {
            // Leaving hex mode turns hex handling off and clears its skip test before setting the
            // numeric mode; for String, ValidationMode yields None.
            HexByteInput.SetIsEnabled(LiteralBox, false);
            HexByteInput.SetSkipFormatting(LiteralBox, null);
            NumericInput.SetMode(LiteralBox, ValidationMode());
        }
    }

    // Applies hex formatting and odd-byte padding to a literal already in the box
    // (e.g. a pasted script), unless it is a picked variable name.
    private void NormalizeHexText()
    {
        var current = LiteralBox.Text;
        if (string.IsNullOrEmpty(current) || IsPickedVariableName(current)) return;
        var normalized = HexByteInput.PadOddBytes(HexByteInput.FormatHex(current));
        // Assigns only when something changed, so unchanged text is not written back.
        if (normalized != current) LiteralBox.Text = normalized;
    }

    /// <summary>
    /// A case-insensitive match against any SequencerVariable name; blank text never matches, and
    /// items of other types are ignored.
    /// </summary>
    private bool IsPickedVariableName(string? text) =>
        !string.IsNullOrWhiteSpace(text)
        && Variables != null
        && Variables.OfType<SequencerVariable>().Any(v =>
            string.Equals(v.Name, text, StringComparison.OrdinalIgnoreCase));
    
    public int MaxBytes
    {
        get => (int)GetValue(MaxBytesProperty);
        set => SetValue(MaxBytesProperty, value);
    }

    public bool AsciiByteCount
    {
        get => (bool)GetValue(AsciiByteCountProperty);
        set => SetValue(AsciiByteCountProperty, value);
    }

    public bool IsOverByteLimit
    {
        get => (bool)GetValue(IsOverByteLimitProperty);
        private set => SetValue(IsOverByteLimitKey, value);
    }

    public string ByteCountDisplay
    {
        get => (string)GetValue(ByteCountDisplayProperty);
        private set => SetValue(ByteCountDisplayKey, value);
    }

    public bool IsUnknownVariable
    {
        get => (bool)GetValue(IsUnknownVariableProperty);
        private set => SetValue(IsUnknownVariableKey, value);
    }
    public double MinValue
    {
        get => (double)GetValue(MinValueProperty);
        set => SetValue(MinValueProperty, value);
    }

    public double MaxValue
    {
        get => (double)GetValue(MaxValueProperty);
        set => SetValue(MaxValueProperty, value);
    }

    public bool IsOutOfRange
    {
        get => (bool)GetValue(IsOutOfRangeProperty);
        private set => SetValue(IsOutOfRangeKey, value);
    }

    public int HexMin
    {
        get => (int)GetValue(HexMinProperty);
        set => SetValue(HexMinProperty, value);
    }
    public int HexMax
    {
        get => (int)GetValue(HexMaxProperty);
        set => SetValue(HexMaxProperty, value);
    }
    public string OutOfRangeMessage
    {
        get => (string)GetValue(OutOfRangeMessageProperty);
        set => SetValue(OutOfRangeMessageProperty, value);
    }
    public VarLiteralInput()
    {
        InitializeComponent();
        Loaded += (_, _) => { AttachVariables(); ApplyInputBehavior(); };
        Unloaded += (_, _) => DetachVariables();
    }

    /// <summary>Numeric input mode for the literal box, derived from ParameterType.</summary>
    private NumericInputMode ValidationMode() => ParameterType switch
    {
        SeqParamType.Int => NumericInputMode.Int,
        SeqParamType.Float => NumericInputMode.Float,
        SeqParamType.HexBytes => NumericInputMode.HexBytes,
        _ => NumericInputMode.None,
    };

    /// <summary>Which <see cref="VariableType"/>s are valid for this widget's ParameterType.</summary>
    private bool Accepts(VariableType t) => ParameterType switch
    {
        SeqParamType.Int => t == VariableType.Int,
        SeqParamType.Float => t == VariableType.Int || t == VariableType.Float,
        SeqParamType.HexBytes => t == VariableType.String, // raw-hex string variable
        _ => t == VariableType.String,
    };

    /// <summary>
    /// The three checks are independent, and each one sets its own flag.
    /// </summary>
    private void Recompute()
    {
        RecomputeRange();
        RecomputeBytes();
        RecomputeUnknownVariable();
    }

    private void RecomputeUnknownVariable()
    {
        var isUnknown = false;
        // All five conditions must hold. With Int, "speed" is flagged when no variable has that
        // name. With HexBytes, "ab" is a valid literal and is not flagged, but "abc" is. Values
        // starting with a digit, such as "42", fail the regex and are never flagged.
        if (ParameterType != SeqParamType.String
            && !string.IsNullOrWhiteSpace(Value)
            && IdentifierRegex.IsMatch(Value)
            && !IsValidLiteralForType()
            && !IsPickedVariable())
        {
            isUnknown = true;
        }
        IsUnknownVariable = isUnknown;
    }

    /// <summary>
    /// Decides whether Value parses as a literal of ParameterType. Int and Float parse with the
    /// invariant culture, and String accepts any text.
    /// </summary>
    private bool IsValidLiteralForType()
    {
        switch (ParameterType)
        {
            case SeqParamType.Int:
                return int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
            case SeqParamType.Float:
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            case SeqParamType.HexBytes:
                // Each space- or comma-separated token may carry a 0x prefix and must then have
                // one or two hex digits: "0x1F, a" is valid, "123" is not, and blank text is
                // invalid.
                var parts = Value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return false;
                foreach (var raw in parts)
                {
                    var t = raw.Trim();
                    if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
                    if (t.Length is < 1 or > 2 || !t.All(IsHex)) return false;
                }
                return true;
            default:
                return true; // any text is a valid String literal
        }
    }

    /// <summary>
    /// Literals only. The numeric bounds apply whenever either bound is set, whatever the
    /// ParameterType, and text that does not parse as a number is never flagged.
    /// </summary>
    private void RecomputeRange()
    {
        var isOutOfRange = false;

        // Only check literal values, not variable names
        if (!IsPickedVariable())
        {
            // Check numeric range
            if (!double.IsNaN(MinValue) || !double.IsNaN(MaxValue))
            {
                if (double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
                {
                    if (!double.IsNaN(MinValue) && num < MinValue)
                        isOutOfRange = true;
                    if (!double.IsNaN(MaxValue) && num > MaxValue)
                        isOutOfRange = true;
                }
            }

            // Check hex range
            if (ParameterType == SeqParamType.HexBytes && HexMin >= 0 && HexMax >= 0 && !string.IsNullOrWhiteSpace(Value))
            {
                // The hex bound accepts only a single byte, so "01 02" is out of range. With
                // HexMin 0 and HexMax 127, "0x80" parses to 128 and is flagged.
                if (TryParseSingleHexByte(Value, out var hexValue))
                {
                    if (hexValue < HexMin || hexValue > HexMax)
                        isOutOfRange = true;
                }
                else
                {
                    isOutOfRange = true;
                }
            }
        }

        IsOutOfRange = isOutOfRange;
    }

    private bool IsPickedVariable() => IsPickedVariableName(Value);

    /// <summary>
    /// Accepts an optional 0x prefix after trimming, then one or two hex digits: "0xA" gives 10 and
    /// "FF" gives 255, while "100" and "" are rejected and leave value at 0.
    /// </summary>
    private static bool TryParseSingleHexByte(string text, out int value)
    {
        value = 0;
        var t = text.Trim();
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
        if (t.Length is < 1 or > 2) return false;
        foreach (var c in t)
            if (!IsHex(c)) return false;
        value = Convert.ToInt32(t, 16);
        return true;
    }

    private void RecomputeBytes()
    {
        // With no limit, or with Value naming a variable, the counter is hidden and the limit flag
        // cleared.
        if (MaxBytes <= 0 || IsPickedVariable())
        {
            IsOverByteLimit = false;
            ByteCountDisplay = string.Empty;
            return;
        }

        // HexBytes counts byte tokens. String is counted only when AsciiByteCount is set, and
        // Latin-1 gives one byte per character. Any other case yields null and hides the counter.
        int? count = ParameterType switch
        {
            SeqParamType.HexBytes => CountHexBytes(Value),
            SeqParamType.String when AsciiByteCount
                => string.IsNullOrEmpty(Value) ? 0 : Encoding.Latin1.GetByteCount(Value),
            _ => null,
        };

        if (count is null)
        {
            IsOverByteLimit = false;
            ByteCountDisplay = string.Empty;
            return;
        }

        // With MaxBytes 4, "01 02 03 04 05" counts 5, shows "5 / 4" and sets the over-limit flag.
        IsOverByteLimit = count > MaxBytes;
        ByteCountDisplay = $"{count} / {MaxBytes}";
    }

    /// <summary>
    /// Counts only tokens with exactly two hex digits after an optional 0x, so "1 0x02 zz" counts
    /// 1.
    /// </summary>
    private static int CountHexBytes(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        return text
            .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Count(t =>
            {
                var x = t.Trim();
                if (x.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) x = x[2..];
                return x.Length == 2 && IsHex(x[0]) && IsHex(x[1]);
            });
    }

    private static bool IsHex(char c) =>
        c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');

    /// <summary>
    /// Subscribes (idempotently) to Variables and to each variable's name/type changes so
    /// FilteredVariableNames tracks the host sequence's current variable set live.
    /// </summary>
    private void AttachVariables()
    {
        // Detaching first keeps repeated calls from adding a second handler to the same collection
        // or variable.
        DetachVariables();
        if (Variables is INotifyCollectionChanged incc)
        {
            _watchedCollection = incc;
            incc.CollectionChanged += OnVarCollectionChanged;
        }
        // Items are watched even when the collection itself raises no change events.
        if (Variables != null)
            foreach (var v in Variables.OfType<SequencerVariable>())
            {
                v.PropertyChanged += OnVarPropertyChanged;
                _watchedVariables.Add(v);
            }
        // The variable set may have changed, so the offered names and the unknown-variable flag
        // are refreshed.
        RebuildFiltered();
        RecomputeUnknownVariable();
    }

    /// <summary>
    /// Removes every handler added by AttachVariables or OnVarCollectionChanged; a second call
    /// finds nothing left to remove.
    /// </summary>
    private void DetachVariables()
    {
        if (_watchedCollection != null)
            _watchedCollection.CollectionChanged -= OnVarCollectionChanged;
        _watchedCollection = null;
        foreach (var v in _watchedVariables)
            v.PropertyChanged -= OnVarPropertyChanged;
        _watchedVariables.Clear();
    }

    private void OnVarCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Re-wire per-item property watchers as the collection itself changes. A reset (Clear)
        // carries no OldItems, so every watcher is redone from the collection as it now stands.
        if (e.Action == NotifyCollectionChangedAction.Reset) AttachVariables();
        // After a reset, OldItems and NewItems are null, so these loops do nothing and
        // AttachVariables has already redone the watchers.
        if (e.OldItems != null)
            foreach (var v in e.OldItems.OfType<SequencerVariable>())
            {
                v.PropertyChanged -= OnVarPropertyChanged;
                // Removes one matching entry, in step with the one Add done when the item arrived.
                _watchedVariables.Remove(v);
            }
        if (e.NewItems != null)
            foreach (var v in e.NewItems.OfType<SequencerVariable>())
            {
                v.PropertyChanged += OnVarPropertyChanged;
                _watchedVariables.Add(v);
            }
        // Names and the unknown flag depend on the collection's contents, so both are refreshed
        // after any change.
        RebuildFiltered();
        RecomputeUnknownVariable();
    }

    private void OnVarPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a rename or a type change can alter the filtered list or whether Value names a
        // known variable.
        if (e.PropertyName is "Name" or "Type")
        {
            RebuildFiltered();
            RecomputeUnknownVariable();
        }
    }

    /// <summary>
    /// Refills the shared list in place, skips blank names and keeps duplicates. Only variables
    /// whose type passes Accepts are listed.
    /// </summary>
    private void RebuildFiltered()
    {
        _filteredNames.Clear();
        if (Variables is null) return;
        foreach (var v in Variables.OfType<SequencerVariable>())
            if (!string.IsNullOrWhiteSpace(v.Name) && Accepts(v.Type))
                _filteredNames.Add(v.Name);
    }

    private void VarList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (VarList.SelectedItem is string chosen)
        {
            // Setting Value runs the checks through its change callback; unchecking PickButton
            // closes the picker.
            Value = chosen;
            PickButton.IsChecked = false;
            // Clearing the selection lets the same name be picked again later. The
            // SelectionChanged this raises carries no string and is ignored.
            VarList.SelectedItem = null;
        }
    }

    private void SuggestList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SuggestList.SelectedItem is SeqSuggestion s)
        {
            // Writes the suggestion's own Value, then resets the picker and selection as the
            // variable list does.
            Value = s.Value;
            PickButton.IsChecked = false;
            SuggestList.SelectedItem = null;
        }
    }
}
