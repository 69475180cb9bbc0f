/*
 * Limits a TextBox to integer, decimal or hex-with-comma input by checking what the text would
 * become before each edit lands. Setting the Mode attached property wires three handlers (typed
 * text, the Space key, and paste) or removes them when Mode returns to None. Each handler builds
 * the prospective text with Prospective and cancels the edit when it fails the mode's regex, so
 * the box never holds a rejected string.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolviLia.Helpers;

public enum NumericInputMode { None, Int, Float, HexBytes }

/// <summary>
/// Attached behaviour restricting a TextBox to numeric-only input: rejects non-matching
/// keystrokes at PreviewTextInput, rejects a paste whose whole prospective content (selection
/// replaced with the pasted text) doesn't match, and never auto-formats or pads so a
/// half-typed value isn't destroyed.
/// </summary>
public static class NumericInput
{
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.RegisterAttached(
            "Mode",
            typeof(NumericInputMode),
            typeof(NumericInput),
            new PropertyMetadata(NumericInputMode.None, OnModeChanged));

    public static NumericInputMode GetMode(TextBox obj) => (NumericInputMode)obj.GetValue(ModeProperty);

    public static void SetMode(TextBox obj, NumericInputMode value) => obj.SetValue(ModeProperty, value);

    /// <summary>
    /// Both patterns accept empty text, a lone "-" and (for floats) "." or "-.", so partial entries
    /// typed one character at a time pass.
    /// </summary>
    private static readonly Regex IntPattern = new(@"^-?\d*$", RegexOptions.Compiled);
    private static readonly Regex FloatPattern = new(@"^-?\d*\.?\d*$", RegexOptions.Compiled);

    // Hex digits and commas only.
    private static readonly Regex HexPattern = new(@"^[0-9A-Fa-f,]*$", RegexOptions.Compiled);

    private static void OnModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb) return;

        // Detaching first means a switch between two non-None modes leaves exactly one
        // subscription of each handler.
        tb.PreviewTextInput -= OnPreviewTextInput;
        tb.PreviewKeyDown -= OnPreviewKeyDown;
        DataObject.RemovePastingHandler(tb, OnPasting);

        if ((NumericInputMode)e.NewValue != NumericInputMode.None)
        {
            tb.PreviewTextInput += OnPreviewTextInput;
            tb.PreviewKeyDown += OnPreviewKeyDown;
            DataObject.AddPastingHandler(tb, OnPasting);
        }
    }

    private static Regex? PatternFor(TextBox tb) => GetMode(tb) switch
    {
        NumericInputMode.Int => IntPattern,
        NumericInputMode.Float => FloatPattern,
        NumericInputMode.HexBytes => HexPattern,
        _ => null
    };

    private static void OnPreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (PatternFor(tb) is not Regex pattern) return;

        e.Handled = !pattern.IsMatch(Prospective(tb, e.Text));
    }

    /// <summary>
    /// Space raises no PreviewTextInput, so it is tested here the same way.
    /// </summary>
    private static void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // None of the three patterns allows a space, so while any mode is set Space is always
        // rejected.
        if (e.Key != Key.Space || sender is not TextBox tb) return;
        if (PatternFor(tb) is not Regex pattern) return;
        e.Handled = !pattern.IsMatch(Prospective(tb, " "));
    }

    private static void OnPasting(object? sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (PatternFor(tb) is not Regex pattern) return;

        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            // Paste without a text format, such as an image, is cancelled outright instead of
            // being let through.
            e.CancelCommand();
            return;
        }

        var pasted = e.DataObject.GetData(DataFormats.Text) as string ?? "";
        if (!pattern.IsMatch(Prospective(tb, pasted)))
            e.CancelCommand();
    }

    private static string Prospective(TextBox tb, string insert)
    {
        var current = tb.Text;
        // A selection is replaced at SelectionStart; otherwise the text is inserted at the caret.
        // Example: "12" with the caret at 1 and "-" typed gives "1-2", which IntPattern rejects.
        int start = tb.SelectionLength > 0 ? tb.SelectionStart : tb.CaretIndex;
        int len = tb.SelectionLength;
        // Clamping keeps Remove and Insert within the current text's bounds.
        start = Math.Clamp(start, 0, current.Length);
        len = Math.Clamp(len, 0, current.Length - start);
        return current.Remove(start, len).Insert(start, insert);
    }
}
