/*
 * Checks a message text containing {name} placeholders against the names of the bound sequence
 * variables, and exposes the outcome through three read-only properties. Recompute does all the
 * checking by calling the static MessagePlaceholders helpers. It reruns when Value changes, on
 * load, when the variable collection changes and when a variable's Name changes. Brace balance and
 * unknown names are judged independently, so both flags can be set at once. Subscriptions to the
 * collection and its items are recorded in fields and dropped on unload or when Variables is
 * replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using SolviLia.Models.Sequencer;

namespace SolviLia.Views.Sequencer
{
    /// <summary>
    /// A message text box supporting {variable} placeholders; flags unbalanced braces
    /// and placeholder names that are not known variables.
    /// </summary>
    public partial class MessageTemplateInput : UserControl
    {
        /// <summary>
        /// Two-way by default; every change, including one pushed from the bound source, reruns
        /// Recompute.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(MessageTemplateInput),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, _) => ((MessageTemplateInput)d).Recompute()));

        /// <summary>
        /// Recompute does not read Mandatory, so an empty message is not flagged by the code here.
        /// </summary>
        public static readonly DependencyProperty MandatoryProperty =
            DependencyProperty.Register(nameof(Mandatory), typeof(bool), typeof(MessageTemplateInput), new PropertyMetadata(false));

        /// <summary>
        /// The sequence's variables; their names are the known placeholder names.
        /// </summary>
        public static readonly DependencyProperty VariablesProperty =
            DependencyProperty.Register(nameof(Variables), typeof(IEnumerable), typeof(MessageTemplateInput),
                new PropertyMetadata(null, (d, _) => ((MessageTemplateInput)d).AttachVariables()));

        /// <summary>
        /// Kept so DetachVariables can unsubscribe from the collection actually attached, since the
        /// Variables callback fires after the new value is already in place.
        /// </summary>
        private INotifyCollectionChanged? _watchedCollection;
        // The variables this control has subscribed to, so a replaced or cleared collection can
        // still have its items let go.
        private readonly List<SequencerVariable> _watchedVariables = new();

        /// <summary>
        /// Read-only results: only Recompute writes these keys through the private setters, while
        /// bindings read the public properties.
        /// </summary>
        private static readonly DependencyPropertyKey HasUnbalancedBracesKey =
            DependencyProperty.RegisterReadOnly(nameof(HasUnbalancedBraces), typeof(bool), typeof(MessageTemplateInput), new PropertyMetadata(false));
        public static readonly DependencyProperty HasUnbalancedBracesProperty = HasUnbalancedBracesKey.DependencyProperty;

        private static readonly DependencyPropertyKey HasUnknownReferencesKey =
            DependencyProperty.RegisterReadOnly(nameof(HasUnknownReferences), typeof(bool), typeof(MessageTemplateInput), new PropertyMetadata(false));
        public static readonly DependencyProperty HasUnknownReferencesProperty = HasUnknownReferencesKey.DependencyProperty;

        private static readonly DependencyPropertyKey UnknownReferencesTextKey =
            DependencyProperty.RegisterReadOnly(nameof(UnknownReferencesText), typeof(string), typeof(MessageTemplateInput), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty UnknownReferencesTextProperty = UnknownReferencesTextKey.DependencyProperty;

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public bool Mandatory
        {
            get => (bool)GetValue(MandatoryProperty);
            set => SetValue(MandatoryProperty, value);
        }

        public IEnumerable? Variables
        {
            get => (IEnumerable?)GetValue(VariablesProperty);
            set => SetValue(VariablesProperty, value);
        }

        public bool HasUnbalancedBraces
        {
            get => (bool)GetValue(HasUnbalancedBracesProperty);
            private set => SetValue(HasUnbalancedBracesKey, value);
        }

        public bool HasUnknownReferences
        {
            get => (bool)GetValue(HasUnknownReferencesProperty);
            private set => SetValue(HasUnknownReferencesKey, value);
        }

        public string UnknownReferencesText
        {
            get => (string)GetValue(UnknownReferencesTextProperty);
            private set => SetValue(UnknownReferencesTextKey, value);
        }

        public MessageTemplateInput()
        {
            InitializeComponent();

            // Loaded resubscribes because Unloaded releases every subscription, so a reloaded
            // control watches the current variables again.
            Loaded += (_, _) => { AttachVariables(); Recompute(); };
            Unloaded += (_, _) => DetachVariables();
        }

        private void HelpClose_Click(object sender, RoutedEventArgs e)
            => HelpButton.IsChecked = false;

        /// <summary>
        /// Flags unbalanced braces and {names} that are neither built-in, a loop index
        /// nor a sequence variable.
        /// </summary>
        private void Recompute()
        {
            // A null or empty Value yields false here and an empty list below, so both flags
            // clear.
            HasUnbalancedBraces = MessagePlaceholders.HasUnbalancedBraces(Value);

            // Known names are case-insensitive, so {voltage} matches a variable named Voltage;
            // non-SequencerVariable items and blank names are left out.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Variables != null)
                foreach (SequencerVariable v in Variables.OfType<SequencerVariable>())
                    if (!string.IsNullOrWhiteSpace(v.Name))
                        known.Add(v.Name);

            var unknown = MessagePlaceholders.UnknownReferences(Value, known);
            HasUnknownReferences = unknown.Count > 0;
            // Example: unknown 'temp' and 'Gain' give 'Unknown variables: temp, Gain'; the text is
            // empty whenever the flag is false.
            UnknownReferencesText = unknown.Count == 0 ? string.Empty
                : "Unknown variable" + (unknown.Count > 1 ? "s" : "") + ": " + string.Join(", ", unknown);
        }

        private void AttachVariables()
        {
            // Old subscriptions are cleared first, so repeated calls do not stack handlers.
            DetachVariables();

            if (Variables is INotifyCollectionChanged ncc)
            {
                _watchedCollection = ncc;
                ncc.CollectionChanged += OnVarCollectionChanged;
            }
            // Items are subscribed one by one because a rename raises PropertyChanged on the item,
            // not CollectionChanged on the list.
            if (Variables != null)
                foreach (SequencerVariable v in Variables.OfType<SequencerVariable>())
                {
                    v.PropertyChanged += OnVarPropertyChanged;
                    _watchedVariables.Add(v);
                }

            Recompute();
        }

        private void DetachVariables()
        {
            // Uses the recorded collection and items rather than Variables, which may already hold
            // a different collection.
            if (_watchedCollection != null)
                _watchedCollection.CollectionChanged -= OnVarCollectionChanged;
            _watchedCollection = null;

            foreach (SequencerVariable v in _watchedVariables)
                v.PropertyChanged -= OnVarPropertyChanged;
            _watchedVariables.Clear();
        }

        // Recompute when variables are added/removed.
        private void OnVarCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A reset (Clear) carries no OldItems, so every subscription is redone from the
            // collection as it now stands.
            if (e.Action == NotifyCollectionChangedAction.Reset) AttachVariables();
            // On Reset both lists are null, so these blocks are skipped after the full reattach.
            // On Replace or Move the old items are unsubscribed before the new ones are added,
            // leaving a moved item subscribed once.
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
            Recompute();
        }

        // Only a rename changes which {name}s are known.
        private void OnVarPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SequencerVariable.Name))
                Recompute();
        }
    }

    internal static class MessagePlaceholders
    {
        /// <summary>
        /// Matches a brace pair with no brace inside and captures its content: in 'a {x} {{y}}' it
        /// finds '{x}' and the inner '{y}'.
        /// </summary>
        private static readonly Regex Placeholder = new(@"\{([^{}]*)\}", RegexOptions.Compiled);
        /// <summary>
        /// The whole token must be one identifier, with a letter or underscore first and then
        /// letters, digits or underscores; '1x' and 'a+b' fail.
        /// </summary>
        private static readonly Regex Identifier = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

        // Names resolved without a saved variable.
        private static readonly HashSet<string> Builtins = new(StringComparer.OrdinalIgnoreCase)
        {
            "step_number", "run_timestamp", "last_read_value"
        };

        // Braces left over outside matched {placeholder} pairs are unbalanced.
        public static bool HasUnbalancedBraces(string? message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            // Example: 'Hi {name}}' becomes 'Hi }' once '{name}' is removed, so it is unbalanced,
            // while 'Value {a} ok' leaves no brace. Replace makes one pass, so '{{x}}' leaves '{}'
            // and counts as unbalanced.
            string stripped = Placeholder.Replace(message, string.Empty);
            return stripped.Contains('{') || stripped.Contains('}');
        }

        /// <summary>
        /// Identifier references inside well-formed {placeholders} that aren't a built-in,
        /// a loop index, or in <paramref name="knownNames"/>.
        /// </summary>
        public static IReadOnlyList<string> UnknownReferences(string? message, ISet<string> knownNames)
        {
            var found = new List<string>();
            // Null or empty input returns the empty list rather than null.
            if (string.IsNullOrEmpty(message)) return found;

            // Deduplicates case-insensitively while keeping first-seen order and spelling: '{Foo}
            // and {foo}' reports only 'Foo'.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Placeholder.Matches(message))
            {
                // Whitespace inside the braces is ignored, so '{ temp }' is checked as 'temp'.
                string token = m.Groups[1].Value.Trim();
                if (token.Length == 0 || !Identifier.IsMatch(token)) continue;       // expression / not a name
                // Built-ins are accepted even when no variable has that name.
                if (Builtins.Contains(token)) continue;
                if (token.EndsWith("_index", StringComparison.OrdinalIgnoreCase)) continue;  // loop index
                if (knownNames.Contains(token)) continue;
                // Only names that pass every filter reach here; seen.Add returns false for a
                // repeat, so each name is listed once.
                if (seen.Add(token)) found.Add(token);
            }
            return found;
        }
    }
}
