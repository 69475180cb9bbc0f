using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolviLia.Models.Sequencer;

namespace SolviLia.Views.Sequencer;

/// <summary>
/// Modal editor for a <see cref="SequencerVariable"/> draft. It does NOT touch the collection: the caller
/// passes a throwaway draft (Add) or a clone of the target (Edit) and applies the result only on OK.
/// </summary>
public partial class VariableEditDialog : Window
{
    /// <summary>
    /// Accepts names like "_x1" or "Temp2" and rejects "2temp" or "a-b".
    /// </summary>
    private static readonly Regex IdentifierPattern = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>
    /// Matching ignores case, so "Value" or "TRUE" is rejected as well.
    /// </summary>
    private static readonly HashSet<string> ReservedNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "value", "step_number", "run_timestamp", "last_read_value", "true", "false",
    };

    private readonly Func<string, bool> _isNameTaken;
    private readonly HashSet<string> _extraReserved;

    public SequencerVariable Variable { get; }

    public IReadOnlyList<VariableType> VariableTypes { get; } = System.Enum.GetValues<VariableType>();

    /// <summary>Choices for the Bool initial value: a constrained Boolean, not guessed free text.</summary>
    public IReadOnlyList<string> BoolValueOptions { get; } = new[] { "True", "False" };

    /// <param name="working">Draft to edit (caller-owned; not added to the run state yet).</param>
    /// <param name="isNameTaken">Whether a name collides with another variable (excluding the edited one).</param>
    /// <param name="title">Window title (Add / Edit).</param>
    /// <param name="extraReserved">Additional names that may not be used for a variable, such as loop index names.</param>
    public VariableEditDialog(SequencerVariable working, Func<string, bool> isNameTaken, string title,
                              IEnumerable<string>? extraReserved = null)
    {
        InitializeComponent();
        Variable = working;
        _isNameTaken = isNameTaken;
        // Caller-supplied names are also matched ignoring case. A null list means no extra names.
        _extraReserved = new HashSet<string>(extraReserved ?? Enumerable.Empty<string>(),
                                             System.StringComparer.OrdinalIgnoreCase);
        Title = title;
        DataContext = this;
    }

    /// <summary>
    /// Pushes the focused text editor's value into its binding source, so validation never sees a stale
    /// value that has not been committed yet.
    /// </summary>
    private static void CommitFocusedEditor()
    {
        if (Keyboard.FocusedElement is TextBox editor)
        {
            // Only TwoWay (TextBox) bindings have a source to push — harmless no-op otherwise.
            editor.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }

    /// <summary>Commits the focused in-place editor the instant a lens toggle is pressed.</summary>
    private void LensToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => CommitFocusedEditor();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Pushes text still being typed into Variable before any check reads it.
        CommitFocusedEditor();

        // A null name counts as empty. The trimmed name is what every check below uses.
        string name = (Variable.Name ?? string.Empty).Trim();

        if (string.IsNullOrEmpty(name))
        {
            ShowError("Name is required.");
            return;
        }

        if (!IdentifierPattern.IsMatch(name))
        {
            ShowError("Name must be letters, digits and underscore, and cannot start with a digit.");
            return;
        }

        // Reserved names are checked before collisions, so a reserved name reports as reserved.
        if (ReservedNames.Contains(name) || _extraReserved.Contains(name))
        {
            ShowError($"'{name}' is a reserved name and cannot be used for a variable.");
            return;
        }

        if (_isNameTaken(name))
        {
            ShowError($"A variable named '{name}' already exists.");
            return;
        }

        // Validate the initial value against the chosen type.
        if (!SequencerVariable.IsValidInitial(Variable.InitialValue, Variable.Type))
        {
            ShowError("Initial value is not valid for the selected type.");
            return;
        }

        // The trimmed name is written back only after every check passes. On any failure the
        // dialog stays open and Name keeps its untrimmed text.
        Variable.Name = name;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowError(string message)
    {
        // Each failure replaces the previous message. Nothing here hides it again.
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
