/*
 * Keeps an editable expression string checked against the names of the bound sequence variables,
 * and offers a searchable function list whose picks are spliced into the text at the caret.
 * Validation reruns when Value changes, on load, and when the variable collection or a variable's
 * Name or Type changes. It reports only the first failing check, through the read-only IsInvalid
 * and ErrorText properties. The control subscribes to the collection and to each item.
 * DetachVariables undoes all of those subscriptions on unload or when Variables is replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using SolviLia.Models.Sequencer;
using SolviLia.Services.Sequencer;
using System.Windows;
using System.Windows.Controls;

namespace SolviLia.Views.Sequencer
{
    /// <summary>
    /// A validated expression editor: a text box with a function-reference popup that
    /// inserts the chosen function at the caret. The validator flags single '=',
    /// syntax errors, chained comparisons and unknown identifiers.
    /// </summary>
    public partial class ExpressionInput : UserControl
    {
        /// <summary>
        /// One service instance is shared by every ExpressionInput; only the syntax check goes
        /// through it, and the other checks are static calls.
        /// </summary>
        private static readonly SequencerExpressionService Svc = new();

        /// <summary>
        /// Two-way by default so an editor binding writes typed text back to the source; every
        /// change, including one pushed from the source, reruns Validate.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(ExpressionInput),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, _) => ((ExpressionInput)d).Validate()));

        /// <summary>
        /// Replacing the collection resubscribes through AttachVariables. The callback runs after
        /// the new value is stored, so the old subscriptions are tracked in fields rather than read
        /// back from Variables.
        /// </summary>
        public static readonly DependencyProperty VariablesProperty =
            DependencyProperty.Register(nameof(Variables), typeof(IEnumerable), typeof(ExpressionInput),
                new PropertyMetadata(null, (d, _) => ((ExpressionInput)d).AttachVariables()));

        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(ExpressionInput), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty MandatoryProperty =
            DependencyProperty.Register(nameof(Mandatory), typeof(bool), typeof(ExpressionInput), new PropertyMetadata(false));

        /// <summary>
        /// Read-only to outside code: only Validate writes it, through the private key, while
        /// bindings can still read IsInvalidProperty.
        /// </summary>
        private static readonly DependencyPropertyKey IsInvalidKey =
            DependencyProperty.RegisterReadOnly(nameof(IsInvalid), typeof(bool), typeof(ExpressionInput), new PropertyMetadata(false));
        public static readonly DependencyProperty IsInvalidProperty = IsInvalidKey.DependencyProperty;

        private static readonly DependencyPropertyKey ErrorTextKey =
            DependencyProperty.RegisterReadOnly(nameof(ErrorText), typeof(string), typeof(ExpressionInput), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty ErrorTextProperty = ErrorTextKey.DependencyProperty;

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public IEnumerable? Variables
        {
            get => (IEnumerable?)GetValue(VariablesProperty);
            set => SetValue(VariablesProperty, value);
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

        public bool IsInvalid
        {
            get => (bool)GetValue(IsInvalidProperty);
            private set => SetValue(IsInvalidKey, value);
        }

        public string ErrorText
        {
            get => (string)GetValue(ErrorTextProperty);
            private set => SetValue(ErrorTextKey, value);
        }

        // ── Function reference ──

        public ObservableCollection<object> FxItems { get; } = new();

        /// <summary>
        /// Held so DetachVariables can unsubscribe from the collection that was attached even after
        /// Variables already points at a new one.
        /// </summary>
        private INotifyCollectionChanged? _watchedCollection;
        // The variables this control has subscribed to, so a replaced or cleared collection can
        // still have its items let go.
        private readonly List<SequencerVariable> _watchedVariables = new();

        public ExpressionInput()
        {
            InitializeComponent();
            // Fills the function list with every group before anything is typed into the search
            // box.
            RebuildFxItems(string.Empty);
            // Loaded resubscribes and revalidates because Unloaded drops every subscription, so a
            // control that is unloaded and loaded again watches the current variables.
            Loaded += (_, _) => { AttachVariables(); Validate(); };
            Unloaded += (_, _) => DetachVariables();
        }

        // ────────────────────────────────────────────────────────────────────
        //   VALIDATION
        // ────────────────────────────────────────────────────────────────────

        private void Validate()
        {
            string src = Value;
            // Blank or whitespace-only text is not flagged here, whatever Mandatory says, and any
            // earlier error is cleared.
            if (string.IsNullOrWhiteSpace(src))
            {
                IsInvalid = false;
                ErrorText = string.Empty;
                return;
            }

            string? error;
            bool invalid = false;

            // Checks run in a fixed order and stop at the first failure, so input containing a
            // lone '=' gets this hint rather than whatever the syntax check would report.
            if (SequencerExpressionService.HasSingleEquals(src))
            {
                error = "Use == to compare. In Math/String/Assign, the result is stored in the selected variable.";
                invalid = true;
            }
            else if (!Svc.TryValidateSyntax(src, out error))
            {
                // The message for this case comes from the service's out parameter.
                invalid = true;
            }
            else if (SequencerExpressionService.HasChainedComparison(src))
            {
                error = "Chained comparisons are not supported. Write: value >= 3.00 AND value <= 3.60";
                invalid = true;
            }
            else
            {
                // Reference checking runs only once the text has passed the single-equals, syntax
                // and chained-comparison checks.
                var known = BuildKnownNames();
                // Loop indexes are not sequence variables.
                var unknown = SequencerExpressionService.UnknownReferences(src, known)
                    .Where(u => !u.EndsWith("_index", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Example: unknown names a and b give 'Unknown variables: a, b'; a single name
                // drops the plural s.
                if (unknown.Count > 0)
                {
                    error = "Unknown variable" + (unknown.Count > 1 ? "s" : "") + ": " + string.Join(", ", unknown);
                    invalid = true;
                }
            }

            // Each branch that sets invalid also assigns error, which the null-forgiving operator
            // relies on; a valid result clears ErrorText.
            IsInvalid = invalid;
            ErrorText = invalid ? error! : string.Empty;
        }

        private HashSet<string> BuildKnownNames()
        {
            // Case-insensitive, so 'Voltage' and 'voltage' count as one name; items that are not
            // SequencerVariable and blank names are skipped, and null Variables yields an empty
            // set.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Variables != null)
                foreach (SequencerVariable v in Variables.OfType<SequencerVariable>())
                    if (!string.IsNullOrWhiteSpace(v.Name))
                        names.Add(v.Name);
            return names;
        }

        // ────────────────────────────────────────────────────────────────────
        //   FUNCTION REFERENCE
        // ────────────────────────────────────────────────────────────────────

        private void FxSearch_TextChanged(object sender, TextChangedEventArgs e)
            => RebuildFxItems(FxSearch.Text);

        /// <summary>
        /// Rebuilds a flat list in which each group with at least one match contributes an
        /// FxGroupHeader followed by its matching functions; a group with no match adds nothing.
        /// The trimmed filter is matched case-insensitively against name or description, so '  max
        /// ' filters on 'max' and an empty filter keeps everything.
        /// </summary>
        private void RebuildFxItems(string filter)
        {
            FxItems.Clear();
            filter = (filter ?? string.Empty).Trim();

            foreach (var group in SequencerFunctions.Groups)
            {
                var match = group.Functions
                    .Where(f => filter.Length == 0
                                || f.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                || f.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (match.Count == 0) continue;

                FxItems.Add(new FxGroupHeader(group.Category));
                foreach (var f in match) FxItems.Add(f);
            }
        }

        private void FxFunc_Click(object sender, RoutedEventArgs e)
        {
            // Only a clicked element whose DataContext is a SeqFunctionInfo inserts text; anything
            // else is ignored.
            if (sender is FrameworkElement fe && fe.DataContext is SeqFunctionInfo f)
            {
                InsertAtCaret(f.Insert);
                FxButton.IsChecked = false;
                // Clearing the search raises TextChanged, which rebuilds the full list for the
                // next time the popup opens.
                FxSearch.Text = string.Empty;
            }
        }

        private void InsertAtCaret(string text)
        {
            string v = Value ?? string.Empty;
            // Clamped into 0..length so Insert cannot throw; for example, a caret of 9 against a
            // 4-character value inserts at 4.
            int caret = Math.Clamp(Editor.CaretIndex, 0, v.Length);
            // Assigning Value reruns validation through the property callback.
            Value = v.Insert(caret, text);
            Editor.Focus();
            // Example: inserting 'max(' into 'x + ' at caret 4 gives 'x + max(' and leaves the
            // caret at 8, just after the inserted text.
            Editor.CaretIndex = caret + text.Length;
        }

        private void FxClose_Click(object sender, RoutedEventArgs e) => FxButton.IsChecked = false;

        // ────────────────────────────────────────────────────────────────────
        //   VARIABLE WATCHING
        // ────────────────────────────────────────────────────────────────────

        private void AttachVariables()
        {
            // Earlier subscriptions are dropped first, so repeated calls do not stack handlers on
            // the same collection or variables.
            DetachVariables();
            if (Variables is INotifyCollectionChanged ncc)
            {
                _watchedCollection = ncc;
                ncc.CollectionChanged += OnVarCollectionChanged;
            }
            // Each variable is watched on its own because renaming one does not raise
            // CollectionChanged on the list.
            if (Variables != null)
                foreach (SequencerVariable v in Variables.OfType<SequencerVariable>())
                {
                    v.PropertyChanged += OnVarPropertyChanged;
                    _watchedVariables.Add(v);
                }
            Validate();
        }

        private void DetachVariables()
        {
            // Unsubscribes from exactly what was recorded, not from the current Variables, then
            // empties the record.
            if (_watchedCollection != null) _watchedCollection.CollectionChanged -= OnVarCollectionChanged;
            _watchedCollection = null;
            foreach (SequencerVariable v in _watchedVariables)
                v.PropertyChanged -= OnVarPropertyChanged;
            _watchedVariables.Clear();
        }

        private void OnVarCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A reset (Clear) carries no OldItems, so every subscription is redone from the
            // collection as it now stands.
            if (e.Action == NotifyCollectionChangedAction.Reset) AttachVariables();
            // On Reset both item lists are null, so after AttachVariables these blocks are skipped
            // and only the final Validate runs. On Replace or Move both lists are filled, and
            // removing before adding leaves a moved item subscribed once.
            if (e.OldItems != null)
                foreach (SequencerVariable v in e.OldItems.OfType<SequencerVariable>())
                {
                    v.PropertyChanged -= OnVarPropertyChanged;
                    _watchedVariables.Remove(v);
                }
            if (e.NewItems != null)
                foreach (SequencerVariable v in e.NewItems.OfType<SequencerVariable>())
                {
                    v.PropertyChanged += OnVarPropertyChanged;
                    _watchedVariables.Add(v);
                }
            Validate();
        }

        private void OnVarPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SequencerVariable.Name) || e.PropertyName == nameof(SequencerVariable.Type))
                Validate();
        }
    }
}
