using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolviLia.ViewModels.Sequencer;
using SolviLia.Models.Sequencer;

namespace SolviLia.Views.Sequencer;

/// <summary>
/// Code-behind for the Sequencer workspace. The logic lives in <see cref="SequencerViewModel"/>; this file
/// only forwards dialog/selection events that WPF cannot route through bindings.
/// </summary>
public partial class SequencerView : UserControl
{
    public SequencerView()
    {
        InitializeComponent();

        // Let the view model refresh itself every time the control becomes visible.
        IsVisibleChanged += (_, e) =>
        {
            // Refreshes only when the control becomes visible, not when it is hidden.
            if (e.NewValue is true
                && DataContext is SequencerViewModel vm)
            {
                vm.OnActivated();
            }
        };
    }

    /// <summary>
    /// Commits the focused in-place text editor the instant a lens toggle is pressed, so the two-way
    /// binding sees the value before the click moves focus away.
    /// </summary>
    private void LensToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox editor)
        {
            // Only TwoWay (TextBox) bindings have a source to push — harmless no-op otherwise.
            editor.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }

    /// <summary>
    /// Keeps a multi-step selection in the view model so the inspector can show the bulk panel and the
    /// Edit menu can target several steps. A single selection falls through to the normal
    /// SelectedItem-driven inspector.
    /// </summary>
    private void StepsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is SequencerViewModel vm)
            vm.SetSelectedSteps(StepsList.SelectedItems.Cast<TestStep>());
    }

    /// <summary>
    /// Clears the sequence selection (and with it the inspected step) when the sequence pane is clicked
    /// on empty canvas. Item and scrollbar clicks are left alone: the first re-selects, the second is a
    /// scroll gesture.
    /// </summary>
    private void StepsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not SequencerViewModel vm)
            return;

        // Empty canvas means the click is inside neither a ListBoxItem nor a ScrollBar.
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is null
            && FindAncestor<System.Windows.Controls.Primitives.ScrollBar>(e.OriginalSource as DependencyObject) is null)
        {
            StepsList.UnselectAll();
            // SelectedStep is cleared explicitly in addition to the list's own selection.
            vm.SelectedStep = null;
        }
    }

    /// <summary>
    /// Right-click on an item that is not already selected selects it alone, so the context menu always
    /// matches the visible highlight. Right-clicking a selected item keeps the whole selection, which is
    /// the multi-selection case.
    /// </summary>
    private void StepsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        // A click outside any item leaves item null, so the selection is untouched.
        if (item?.DataContext is TestStep step && !StepsList.SelectedItems.Contains(step))
        {
            // Clearing first makes the clicked step the only selected one.
            StepsList.SelectedItems.Clear();
            item.IsSelected = true;
        }
    }

    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T match)
                return match;
            // Visual parents are used for Visual and Visual3D. The logical parent covers
            // non-visual sources such as text elements, and also covers visuals whose visual
            // parent is null.
            d = ((d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : null)
                ?? System.Windows.LogicalTreeHelper.GetParent(d);
        }
        // Null when no ancestor of type T exists, including when d starts as null.
        return null;
    }

    private void ActionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not SequencerViewModel vm)
            return;

        // Headers are not selectable choices: snap back to the step's current action.
        if (ActionCombo.SelectedItem is StepTypeHeader)
            ActionCombo.SelectedValue = vm.SelectedStep?.Action;
    }

    /// <summary>"View graph" on a recorded sample block: open the captured trace in a graph window.</summary>
    private void ViewGraph_Click(object sender, RoutedEventArgs e)
    {
        // Nothing opens unless the sender's DataContext is a TestStep with a DaqCapture.
        if (sender is not FrameworkElement fe || fe.DataContext is not TestStep step || step.DaqCapture == null)
            return;

        // Shown modelessly. The Owner keeps it above the main window and closes it with that
        // window.
        var window = new DaqCaptureGraphWindow(step.DaqCapture, step.NameDisplay)
        {
            Owner = Window.GetWindow(this)
        };
        window.Show();
    }

    private void LimitHelpClose_Click(object sender, RoutedEventArgs e)
    {
        LimitHelpButton.IsChecked = false;
    }

    /// <summary>Keeps the run console pinned to its newest line whenever text is added.</summary>
    private void RunConsole_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Scrolls on every text change, so the newest line stays in view even if the user scrolled
        // up.
        RunConsoleBox.ScrollToEnd();
    }

    /// <summary>Grows or shrinks the run console by dragging its top grip; the log itself stays read-only.</summary>
    private void RunConsole_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (DataContext is SequencerViewModel vm)
        {
            // Upward drag (negative delta) makes the console taller.
            vm.RunConsoleHeight = System.Math.Max(60, vm.RunConsoleHeight - e.VerticalChange);
        }
    }

    /// <summary>Drags a grip between the Name/Board/Action/Result columns of the high-level table.</summary>
    private void ColResizer_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (DataContext is not SequencerViewModel vm
            || sender is not FrameworkElement fe)
        {
            return;
        }

        double dh = e.HorizontalChange;
        // Each column has its own minimum width. A Tag other than these four is ignored. For
        // example, Result 50 dragged by -10 gives 44, not 40.
        switch (fe.Tag as string)
        {
            case "Name":
                vm.ColNameWidth = System.Math.Max(60, vm.ColNameWidth + dh);
                break;
            case "Board":
                vm.ColBoardWidth = System.Math.Max(50, vm.ColBoardWidth + dh);
                break;
            case "Action":
                vm.ColActionWidth = System.Math.Max(60, vm.ColActionWidth + dh);
                break;
            case "Result":
                vm.ColResultWidth = System.Math.Max(44, vm.ColResultWidth + dh);
                break;
        }
    }

    /// <summary>Opens the add-variable dialog; the variable is only committed on OK.</summary>
    private void AddVariable_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SequencerViewModel vm)
            return;

        // If the dialog is cancelled, the draft is dropped and the collection never sees it.
        var draft = vm.NewVariableTemplate(); // not added yet
        if (ShowVariableDialog(draft, vm, exclude: null, title: "Add Variable"))
            vm.CommitNewVariable(draft);
    }

    /// <summary>Pencil button on a variable row: edit that row's variable.</summary>
    private void EditVariable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SequencerVariable target })
            EditVariable(target);
    }

    /// <summary>Double-clicking a variable row is the same as the pencil button.</summary>
    private void VariablesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // SelectedVariable may be null, and EditVariable then returns without opening a dialog.
        if (DataContext is SequencerViewModel vm)
            EditVariable(vm.SelectedVariable);
    }

    private void EditVariable(SequencerVariable? target)
    {
        if (target == null || DataContext is not SequencerViewModel vm)
            return;

        // The dialog edits a clone, so Cancel leaves target unchanged. ApplyVariableEdit runs only
        // on OK.
        var working = SequencerViewModel.CloneVariable(target);
        if (ShowVariableDialog(working, vm, exclude: target, title: "Edit Variable"))
            vm.ApplyVariableEdit(target, working);
    }

    private bool ShowVariableDialog(SequencerVariable working, SequencerViewModel vm,
                                    SequencerVariable? exclude, string title)
    {
        // Passing the edited variable as exclude keeps its own name from counting as taken. Add
        // passes null.
        var dialog = new VariableEditDialog(working, name => vm.IsVariableNameTaken(name, exclude), title,
                                            vm.ReservedLoopIndexNames)
        {
            Owner = Window.GetWindow(this),
        };
        // ShowDialog returns bool?, so both false and null count as not confirmed.
        return dialog.ShowDialog() == true;
    }
}

/// <summary>
/// Picks the container style for the Action dropdown: the header style for group captions, the option
/// style for everything else.
/// </summary>
public sealed class StepPickerContainerStyleSelector : StyleSelector
{
    public Style? HeaderStyle { get; set; }
    public Style? OptionStyle { get; set; }

    /// <summary>
    /// Group captions get HeaderStyle and all other items get OptionStyle. Either style may be
    /// null.
    /// </summary>
    public override Style? SelectStyle(object item, DependencyObject container)
        => item is StepTypeHeader ? HeaderStyle : OptionStyle;
}
