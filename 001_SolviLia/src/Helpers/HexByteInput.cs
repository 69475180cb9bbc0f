using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolviLia.Helpers;

/// <summary>
/// Attached behaviour for space-separated hex byte inputs. Set HexByteInput.IsEnabled="True"
/// on any TextBox to get a variable byte length field: typed hex is grouped into pairs while
/// typing, without padding. A single-nibble byte is padded with a leading zero only on Space
/// or LostFocus.
/// </summary>
public static class HexByteInput
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(HexByteInput),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(TextBox obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(TextBox obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Optional per-TextBox predicate; when it returns true the text is not reformatted while
    /// typing and not padded on Space/LostFocus.
    /// </summary>
    public static readonly DependencyProperty SkipFormattingProperty =
        DependencyProperty.RegisterAttached("SkipFormatting", typeof(Func<string, bool>), typeof(HexByteInput),
            new PropertyMetadata(null));

    public static Func<string, bool>? GetSkipFormatting(TextBox obj) =>
        (Func<string, bool>?)obj.GetValue(SkipFormattingProperty);

    public static void SetSkipFormatting(TextBox obj, Func<string, bool>? value) =>
        obj.SetValue(SkipFormattingProperty, value);

    /// <summary>
    /// Set around this behaviour's own Text writes so that OnTextChanged skips them instead of
    /// reformatting its own output.
    /// </summary>
    private static readonly DependencyProperty IsFormattingProperty =
        DependencyProperty.RegisterAttached("IsFormatting", typeof(bool), typeof(HexByteInput),
            new PropertyMetadata(false));

    private static bool ShouldSkip(TextBox tb)
    {
        // Hidden boxes are left alone.
        if (!tb.IsVisible) return true;
        var pred = GetSkipFormatting(tb);
        return pred != null && pred(tb.Text ?? string.Empty);
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb) return;

        // The callback runs only when the value actually changes, so handlers are added once each
        // time it switches to true.
        if ((bool)e.NewValue)
        {
            tb.PreviewKeyDown += OnPreviewKeyDown;
            tb.PreviewTextInput += OnPreviewTextInput;
            tb.TextChanged += OnTextChanged;
            tb.LostFocus += OnLostFocus;
            DataObject.AddPastingHandler(tb, OnPasting);
        }
        else
        {
            tb.PreviewKeyDown -= OnPreviewKeyDown;
            tb.PreviewTextInput -= OnPreviewTextInput;
            tb.TextChanged -= OnTextChanged;
            tb.LostFocus -= OnLostFocus;
            DataObject.RemovePastingHandler(tb, OnPasting);
        }
    }

    private static void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (string.IsNullOrWhiteSpace(tb.Text)) return;
        if (ShouldSkip(tb)) return;
        // Pad once on commit, in place.
        var padded = PadOddBytes(tb.Text);
        if (padded != tb.Text) tb.Text = padded;
    }

    private static void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || sender is not TextBox tb) return;
        if (ShouldSkip(tb)) return;

        // Space never reaches the box as a typed character. The separator is appended below
        // instead, and on an empty box Space does nothing.
        e.Handled = true;
        // Trimming first stops repeated Space from stacking separators: "AB " plus Space stays "AB
        // ".
        var formatted = tb.Text.TrimEnd();
        if (string.IsNullOrEmpty(formatted)) return;

        // Padded only on an explicit Space — the implicit formatter (TextChanged) doesn't pad.
        var withSpace = PadOddBytes(formatted) + " ";
        // Without the flag, OnTextChanged would run FormatHex and drop the trailing space just
        // added.
        tb.SetValue(IsFormattingProperty, true);
        try
        {
            tb.Text = withSpace;
            tb.CaretIndex = withSpace.Length;
        }
        finally
        {
            tb.SetValue(IsFormattingProperty, false);
        }
    }

    /// <summary>
    /// Pads any single-char byte (space-separated hex token) with a leading zero ("F" → "0F").
    /// Applied only on Space and LostFocus — never by the TextChanged formatter — so
    /// deleting a nibble doesn't snap back to a full byte.
    /// </summary>
    internal static string PadOddBytes(string formatted)
    {
        // Empty entries are dropped, so runs of spaces collapse: "A  BC F" becomes "0A BC 0F".
        var tokens = formatted.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", tokens.Select(t => t.Length == 1 ? "0" + t : t));
    }

    private static void OnPreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        // Only hex characters get through; TextChanged formats whatever's in the box after
        // the edit.
        e.Handled = !IsAllHex(e.Text);
    }

    private static void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if ((bool)tb.GetValue(IsFormattingProperty)) return;
        if (ShouldSkip(tb)) return;

        tb.SetValue(IsFormattingProperty, true);
        try
        {
            var caretIndex = tb.CaretIndex;
            var raw = tb.Text;
            var formatted = FormatHex(raw);
            // The early return still passes through finally, which clears the flag.
            if (formatted == raw) return;

            // Formatting adds or removes spaces, so the caret is carried over by hex digit count.
            // "ABC|D" has 3 digits before the caret, so it lands after "AB C" in "AB CD", at index
            // 4.
            var hexBefore = CountHexChars(raw, caretIndex);
            tb.Text = formatted;
            tb.CaretIndex = CaretAfterHexCount(formatted, hexBefore);
        }
        finally
        {
            tb.SetValue(IsFormattingProperty, false);
        }
    }

    /// <summary>
    /// PreviewTextInput does not see pastes, so pasted text is filtered and grouped here. The rest
    /// of the box is regrouped afterwards by OnTextChanged.
    /// </summary>
    private static void OnPasting(object? sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text)) return;
        var pasted = e.DataObject.GetData(DataFormats.Text) as string ?? "";
        var formatted = FormatHex(pasted);
        var newObj = new DataObject();
        newObj.SetData(DataFormats.Text, formatted);
        e.DataObject = newObj;
    }

    /// <summary>
    /// Keeps only hex digits, upper-cased, and groups them in pairs from the left without padding:
    /// "a1:b" gives "A1 B". Input with no hex digits gives "".
    /// </summary>
    internal static string FormatHex(string input)
    {
        var raw = new System.Text.StringBuilder(input.Length);
        foreach (var c in input)
            if (IsHexChar(c)) raw.Append(char.ToUpperInvariant(c));
        if (raw.Length == 0) return "";

        var sb = new System.Text.StringBuilder(raw.Length + raw.Length / 2);
        for (int i = 0; i < raw.Length; i++)
        {
            if (i > 0 && i % 2 == 0) sb.Append(' ');
            sb.Append(raw[i]);
        }
        return sb.ToString();
    }

    private static bool IsAllHex(string s) => s.All(IsHexChar);
    private static bool IsHexChar(char c) => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');

    private static int CountHexChars(string s, int upTo)
    {
        int n = 0;
        for (int i = 0; i < Math.Min(upTo, s.Length); i++)
            if (IsHexChar(s[i])) n++;
        return n;
    }

    /// <summary>
    /// Returns the index just after the target-th hex digit, the start for a target of zero, or
    /// the end of the text when it has fewer digits.
    /// </summary>
    private static int CaretAfterHexCount(string formatted, int target)
    {
        if (target == 0) return 0;
        int count = 0;
        for (int i = 0; i < formatted.Length; i++)
        {
            if (!IsHexChar(formatted[i])) continue;
            count++;
            if (count == target) return i + 1;
        }
        return formatted.Length;
    }
}
