using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolviLia.ViewModels;

namespace SolviLia.Views;

public partial class I2cView : UserControl
{
    private Point _dragStart;
    private double _dragStartWidth;
    private bool _isDragging;

    public I2cView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Moves the log subscription to the new view model so a replaced one no longer triggers
    /// scrolling.
    /// </summary>
    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is I2cViewModel oldVm)
            oldVm.TransactionLog.CollectionChanged -= OnLogChanged;

        if (e.NewValue is I2cViewModel newVm)
            newVm.TransactionLog.CollectionChanged += OnLogChanged;
    }

    private void OnLogChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
            Dispatcher.BeginInvoke(new Action(() => LogTextBox.ScrollToEnd()));
    }

    private void CardDragHandle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement handle) return;
        _dragStart = e.GetPosition(this);
        // 320 is the starting width when no I2cViewModel is attached.
        _dragStartWidth = (DataContext as I2cViewModel)?.CardWidth ?? 320;
        _isDragging = true;
        handle.CaptureMouse();
        e.Handled = true;
    }

    private void CardDragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        if (DataContext is not I2cViewModel vm) return;
        double delta = e.GetPosition(this).X - _dragStart.X;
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
