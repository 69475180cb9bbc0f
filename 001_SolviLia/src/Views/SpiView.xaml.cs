/*
 * Keeps the transaction log text box scrolled to its newest entry and lets the user drag a handle
 * to resize the card. The log subscription follows DataContext changes, moving from the old view
 * model's TransactionLog to the new one. A drag captures the mouse on the handle so move events
 * keep arriving, and the width is computed from the drag's start point rather than by adding up
 * small steps.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolviLia.ViewModels;

namespace SolviLia.Views;

public partial class SpiView : UserControl
{
    private Point _dragStart;
    private double _dragStartWidth;
    private bool _isDragging;

    public SpiView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is SpiViewModel oldVm)
            oldVm.TransactionLog.CollectionChanged -= OnLogChanged;

        if (e.NewValue is SpiViewModel newVm)
            newVm.TransactionLog.CollectionChanged += OnLogChanged;
    }

    private void OnLogChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // ScrollToEnd is queued with BeginInvoke rather than called inline, so it runs after the
        // current change notification has finished.
        if (e.Action == NotifyCollectionChangedAction.Add)
            Dispatcher.BeginInvoke(new Action(() => LogTextBox.ScrollToEnd()));
    }

    private void CardDragHandle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement handle) return;
        _dragStart = e.GetPosition(this);
        // 320 is the starting width used when no SpiViewModel is set.
        _dragStartWidth = (DataContext as SpiViewModel)?.CardWidth ?? 320;
        _isDragging = true;
        handle.CaptureMouse();
        e.Handled = true;
    }

    private void CardDragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        if (DataContext is not SpiViewModel vm) return;
        double delta = e.GetPosition(this).X - _dragStart.X;
        // The new width is the start width plus the total horizontal travel, with 260 as the
        // minimum; starting at 320 and dragging 100 left gives max(260, 220) = 260.
        vm.CardWidth = Math.Max(260, _dragStartWidth + delta);
    }

    private void CardDragHandle_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging) return;
        _isDragging = false;
        (sender as FrameworkElement)?.ReleaseMouseCapture();
        e.Handled = true;
    }
}
