/*
 * Lets one string argument be either a fixed literal picked from a dropdown or the name of a
 * sequencer variable of one type. The mode is not stored. RecomputeMode works it out from Value,
 * LiteralOptions and Variables whenever any of them, the filter type, or a watched variable's Name
 * or Type changes. The control subscribes to the variables collection and to each
 * SequencerVariable in it, recording them so DetachVariables can let them go. Loaded attaches
 * these subscriptions and Unloaded detaches them. The _syncing flag tells dropdown selections made
 * by code apart from those made by the user.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SolviLia.Models.Sequencer;

namespace SolviLia.Views.Sequencer
{
    /// <summary>
    /// Dual-mode editor for one argument that holds an enum literal OR a variable reference.
    /// Edits one <see cref="Value"/> string, mutually exclusive: either a literal picked from a
    /// dropdown, or a variable name from a list filtered by <see cref="VariableFilterType"/>.
    /// An empty <see cref="Value"/> means "not set" and falls back to literal mode so the plain
    /// selector stays usable.
    /// </summary>
    public partial class EnumVarInput : UserControl
    {
        /// <summary>
        /// Two-way by default, so edits reach the bound source without Mode=TwoWay in XAML.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(EnumVarInput),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, _) => ((EnumVarInput)d).OnValueChanged()));

        /// <summary>
        /// A new option list can move the current value between literal and variable mode, so the
        /// full value update runs.
        /// </summary>
        public static readonly DependencyProperty LiteralOptionsProperty =
            DependencyProperty.Register(nameof(LiteralOptions), typeof(IEnumerable), typeof(EnumVarInput),
                new PropertyMetadata(null, (d, _) => ((EnumVarInput)d).OnValueChanged()));

        /// <summary>
        /// Replacing the collection moves the subscriptions to the new one and rebuilds the name
        /// list.
        /// </summary>
        public static readonly DependencyProperty VariablesProperty =
            DependencyProperty.Register(nameof(Variables), typeof(IEnumerable), typeof(EnumVarInput),
                new PropertyMetadata(null, (d, _) => ((EnumVarInput)d).AttachVariables()));

        /// <summary>
        /// The filter type decides which names are offered in the list and which names count as
        /// known.
        /// </summary>
        public static readonly DependencyProperty VariableFilterTypeProperty =
            DependencyProperty.Register(nameof(VariableFilterType), typeof(VariableType), typeof(EnumVarInput),
                new PropertyMetadata(VariableType.Bool, (d, _) => { ((EnumVarInput)d).RebuildFiltered(); ((EnumVarInput)d).RecomputeMode(); }));

        /// <summary>
        /// Read-only to outside code; only RecomputeMode sets it, through the key.
        /// </summary>
        private static readonly DependencyPropertyKey IsVariableModeKey =
            DependencyProperty.RegisterReadOnly(nameof(IsVariableMode), typeof(bool), typeof(EnumVarInput),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsVariableModeProperty = IsVariableModeKey.DependencyProperty;

        private static readonly DependencyPropertyKey IsUnknownVariableKey =
            DependencyProperty.RegisterReadOnly(nameof(IsUnknownVariable), typeof(bool), typeof(EnumVarInput),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsUnknownVariableProperty = IsUnknownVariableKey.DependencyProperty;

        /// <summary>
        /// Set while code moves the dropdown selection, so LiteralCombo_SelectionChanged does not
        /// write it back into Value.
        /// </summary>
        private bool _syncing;

        public EnumVarInput()
        {
            InitializeComponent();
            // Property callbacks can run before the template parts exist, so everything is redone
            // once the control is loaded.
            Loaded += (_, _) =>
            {
                AttachVariables();
                RecomputeMode();
                SyncLiteralSelection();
            };
            // Unsubscribing on unload stops variables from holding on to this control through its
            // handlers.
            Unloaded += (_, _) => DetachVariables();
        }

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public IEnumerable? LiteralOptions
        {
            get => (IEnumerable?)GetValue(LiteralOptionsProperty);
            set => SetValue(LiteralOptionsProperty, value);
        }

        public IEnumerable? Variables
        {
            get => (IEnumerable?)GetValue(VariablesProperty);
            set => SetValue(VariablesProperty, value);
        }

        public VariableType VariableFilterType
        {
            get => (VariableType)GetValue(VariableFilterTypeProperty);
            set => SetValue(VariableFilterTypeProperty, value);
        }

        public bool IsVariableMode
        {
            get => (bool)GetValue(IsVariableModeProperty);
            private set => SetValue(IsVariableModeKey, value);
        }

        /// <summary>True when the value is a variable reference not defined with the filtered type.</summary>
        public bool IsUnknownVariable
        {
            get => (bool)GetValue(IsUnknownVariableProperty);
            private set => SetValue(IsUnknownVariableKey, value);
        }

        public ObservableCollection<string> FilteredVariableNames => _filteredNames;
        private readonly ObservableCollection<string> _filteredNames = new();

        private void OnValueChanged()
        {
            RecomputeMode();
            SyncLiteralSelection();
        }

        private void RecomputeMode()
        {
            // Anything non-empty that is not an exact literal counts as a variable name. With
            // options "Low" and "High", a value of "high" is in variable mode, because literals
            // compare with exact case.
            IsVariableMode = !string.IsNullOrEmpty(Value) && !LiteralOptionsContain(Value);
            IsUnknownVariable = IsVariableMode && !IsDefinedVariable(Value);
        }

        private bool IsDefinedVariable(string value)
        {
            if (Variables == null) return false;
            // Variable names match ignoring case ("flag1" finds "Flag1"), but only if the type
            // equals the filter type.
            foreach (var sv in Variables.OfType<SequencerVariable>())
                if (sv.Type == VariableFilterType && string.Equals(sv.Name, value, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private bool LiteralOptionsContain(string value)
        {
            if (LiteralOptions == null) return false;
            foreach (var o in LiteralOptions)
                if (string.Equals(o?.ToString(), value, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Mirrors the committed value into the dropdown while the source is literal. In variable
        /// mode no literal is selected, so a subsequent revert can still pick a different literal.
        /// </summary>
        private void SyncLiteralSelection()
        {
            // LiteralCombo is null until the template has loaded; the Loaded handler calls this
            // again.
            if (LiteralCombo == null) return;
            _syncing = true;
            try { LiteralCombo.SelectedItem = IsVariableMode ? null : Value; }
            finally { _syncing = false; }
        }

        private void LiteralCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing) return;
            // A null selection is ignored, so clearing the dropdown never clears Value.
            if (LiteralCombo.SelectedItem is string s) Value = s;
        }

        private void RevertToLiteral_Click(object sender, RoutedEventArgs e)
        {
            // Picks the first option's text. With no options Value becomes empty, which still
            // counts as literal mode.
            string? first = LiteralOptions?.Cast<object>().Select(o => o?.ToString()).FirstOrDefault();
            Value = first ?? string.Empty;
        }

        private void VarList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VarList.SelectedItem is string name)
            {
                Value = name;
                // Unchecking the toggle closes the picker once a name is chosen.
                PickButton.IsChecked = false;
                // Clearing the selection lets the same name be picked again. The SelectionChanged
                // this raises carries no string and does nothing.
                VarList.SelectedItem = null;
            }
        }

        private System.Collections.Specialized.INotifyCollectionChanged? _watchedCollection;
        // The variables this control has subscribed to, so a replaced or cleared collection can
        // still have its items let go.
        private readonly List<SequencerVariable> _watchedVariables = new();

        private void AttachVariables()
        {
            // Detaching first keeps repeated calls (property change, then Loaded) from subscribing
            // twice.
            DetachVariables();
            if (Variables is System.Collections.Specialized.INotifyCollectionChanged inc)
            {
                _watchedCollection = inc;
                inc.CollectionChanged += OnVarCollectionChanged;
            }
            if (Variables != null)
                foreach (var sv in Variables.OfType<SequencerVariable>())
                {
                    sv.PropertyChanged += OnVarPropertyChanged;
                    _watchedVariables.Add(sv);
                }
            RebuildFiltered();
        }

        private void DetachVariables()
        {
            if (_watchedCollection != null)
                _watchedCollection.CollectionChanged -= OnVarCollectionChanged;
            _watchedCollection = null;
            foreach (var sv in _watchedVariables)
                sv.PropertyChanged -= OnVarPropertyChanged;
            _watchedVariables.Clear();
        }

        private void OnVarCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Per-item subscriptions follow items as they are removed from or added to the
            // collection. A reset (Clear) carries no OldItems, so every subscription is redone
            // from the collection as it now stands.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset) AttachVariables();
            if (e.OldItems != null)
                foreach (var sv in e.OldItems.OfType<SequencerVariable>())
                {
                    sv.PropertyChanged -= OnVarPropertyChanged;
                    _watchedVariables.Remove(sv);
                }
            if (e.NewItems != null)
                foreach (var sv in e.NewItems.OfType<SequencerVariable>())
                {
                    sv.PropertyChanged += OnVarPropertyChanged;
                    _watchedVariables.Add(sv);
                }
            // Re-run after any change, because an added, removed or renamed variable can change
            // the list and whether Value is known.
            RebuildFiltered();
            RecomputeMode();
        }

        private void OnVarPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Name and Type affect filtering and whether a value counts as known; other
            // property changes are ignored.
            if (e.PropertyName is nameof(SequencerVariable.Name) or nameof(SequencerVariable.Type))
            {
                RebuildFiltered();
                RecomputeMode();
            }
        }

        private void RebuildFiltered()
        {
            _filteredNames.Clear();
            if (Variables == null) return;
            foreach (var sv in Variables.OfType<SequencerVariable>())
                if (!string.IsNullOrWhiteSpace(sv.Name) && sv.Type == VariableFilterType)
                    _filteredNames.Add(sv.Name);
        }
    }
}
