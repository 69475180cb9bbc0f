using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolviLia.Helpers
{
    /// <summary>
    /// Attached property that makes a TextBox accept only hex digits (0-9, A-F)
    /// and automatically inserts a space after every second hex character.
    /// Usage: helpers:HexByteInput.IsEnabled="True"
    /// </summary>
    public static class HexByteInput
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled", typeof(bool), typeof(HexByteInput),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(TextBox obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(TextBox obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        /// <summary>
        /// The property system calls this only when the value actually changes, so each handler is
        /// attached at most once per box and removed once when the property is set back to false.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox tb) return;

            if ((bool)e.NewValue)
            {
                tb.PreviewKeyDown   += OnPreviewKeyDown;
                tb.PreviewTextInput += OnPreviewTextInput;
                tb.TextChanged      += OnTextChanged;
                tb.LostFocus        += OnLostFocus;
                DataObject.AddPastingHandler(tb, OnPasting);
            }
            else
            {
                tb.PreviewKeyDown   -= OnPreviewKeyDown;
                tb.PreviewTextInput -= OnPreviewTextInput;
                tb.TextChanged      -= OnTextChanged;
                tb.LostFocus        -= OnLostFocus;
                DataObject.RemovePastingHandler(tb, OnPasting);
            }
        }

        // Pad any trailing single-char token to two chars (e.g. "3" → "03") on focus loss
        private static void OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text)) return;
            var padded = PadOddBytes(tb.Text);
            if (padded != tb.Text) tb.Text = padded;
        }

        // Space key inserts a space, pads the last token if incomplete, and moves to the next token
        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is always consumed, even on empty text, so a typed space never reaches the box
            // directly.
            if (e.Key != Key.Space || sender is not TextBox tb) return;
            e.Handled = true;

            string trimmed = tb.Text.TrimEnd();
            if (string.IsNullOrEmpty(trimmed)) return;

            string newText = PadOddBytes(trimmed) + " ";
            // The flag keeps OnTextChanged from running FormatHex on newText, which would drop the
            // trailing space added above.
            tb.SetValue(IsFormattingProperty, true);
            // The caret always moves to the end, wherever Space was pressed.
            try { tb.Text = newText; tb.CaretIndex = newText.Length; }
            finally { tb.SetValue(IsFormattingProperty, false); }
        }

        // Pad every token that has an odd char count to even (e.g. "FF 3 1" → "FF 03 01")
        internal static string PadOddBytes(string formatted)
        {
            var tokens = formatted.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // Only one-character tokens get a leading zero ("FF 3 1" → "FF 03 01"); longer tokens
            // pass through unchanged.
            return string.Join(" ", tokens.Select(t => t.Length == 1 ? "0" + t : t));
        }

        // Block non-hex keystrokes before they reach the text box
        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = !IsAllHex(e.Text);

        // Re-format after paste / IME composition (TextChanged handles both)
        private static readonly DependencyProperty IsFormattingProperty =
            DependencyProperty.RegisterAttached(
                "IsFormatting", typeof(bool), typeof(HexByteInput),
                new PropertyMetadata(false));

        private static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // Setting tb.Text below raises TextChanged again, so this flag stops the nested call
            // from reformatting a second time.
            if ((bool)tb.GetValue(IsFormattingProperty)) return;

            tb.SetValue(IsFormattingProperty, true);
            try
            {
                int    savedCaret = tb.CaretIndex;
                string raw        = tb.Text;
                string formatted  = FormatHex(raw);

                // Returning here still runs the finally block, so the flag is always cleared.
                if (formatted == raw) return;

                // The caret is tracked by hex digits rather than characters because inserted
                // spaces shift positions. For example, raw "ABC" with the caret at 3 gives
                // formatted "AB C" with the caret at 4.
                int hexBefore = CountHexChars(raw, savedCaret);
                tb.Text       = formatted;
                tb.CaretIndex = CaretAfterHexCount(formatted, hexBefore);
            }
            finally
            {
                tb.SetValue(IsFormattingProperty, false);
            }
        }

        // Intercept clipboard paste — strip non-hex, reformat
        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text)) return;

            // The pasted text goes in already grouped, and the TextChanged that follows regroups
            // the whole box.
            string raw       = e.DataObject.GetData(DataFormats.Text) as string ?? "";
            string formatted = FormatHex(raw);

            // Replace the clipboard entry and let WPF paste the clean text
            var clean = new DataObject();
            clean.SetData(DataFormats.Text, formatted);
            e.DataObject = clean;
            // Let the paste proceed — TextChanged will fire and re-format if needed
        }

        // ── helpers ──────────────────────────────────────────────────

        /// <summary>
        /// Strips non-hex chars, uppercases, and inserts a space after every 2 hex chars.
        /// Result: "AB CD EF"
        /// </summary>
        internal static string FormatHex(string input)
        {
            var hex = new StringBuilder(input.Length);
            foreach (char c in input)
                if (IsHexChar(c)) hex.Append(char.ToUpperInvariant(c));

            // Empty or all-non-hex input gives "" rather than a stray space.
            if (hex.Length == 0) return "";

            var result = new StringBuilder(hex.Length + hex.Length / 2);
            for (int i = 0; i < hex.Length; i++)
            {
                // A space goes before every even index except 0, so "ABCDE" becomes "AB CD E". The
                // capacity of 5 + 5/2 = 7 covers those spaces.
                if (i > 0 && i % 2 == 0) result.Append(' ');
                result.Append(hex[i]);
            }
            return result.ToString();
        }

        private static bool IsAllHex(string s)
        {
            foreach (char c in s) if (!IsHexChar(c)) return false;
            return true;
        }

        private static bool IsHexChar(char c)
            => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');

        private static int CountHexChars(string s, int upTo)
        {
            int count = 0;
            // Min keeps a caret index past the end of the text from overrunning it.
            for (int i = 0; i < System.Math.Min(upTo, s.Length); i++)
                if (IsHexChar(s[i])) count++;
            return count;
        }

        /// <summary>
        /// Returns the caret position in <paramref name="formatted"/> that is
        /// immediately after the <paramref name="target"/>-th hex character.
        /// </summary>
        private static int CaretAfterHexCount(string formatted, int target)
        {
            int seen = 0;
            for (int i = 0; i < formatted.Length; i++)
            {
                if (IsHexChar(formatted[i]))
                {
                    seen++;
                    if (seen == target) return i + 1;
                }
            }
            // If target is 0 or larger than the number of digits, the caret goes to the end.
            return formatted.Length;
        }
    }
}
