/*
 * Binds the square wave view model's graph helper to GraphPlot and keeps the graph row height in
 * step with IsGraphCollapsed. On each DataContext change the old view model is unsubscribed and
 * detached, then the new one is initialized, attached and subscribed; a context that is not a
 * SquareWaveViewModel leaves _currentVm null. A refresh is forced on load and again when the plot
 * first gets a nonzero width. The frequency box accepts only typed or pasted digits.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolviLia.ViewModels;

namespace SolviLia.Views;

public partial class SquareWaveView : UserControl
{
    /// <summary>
    /// Set only in OnDataContextChanged, so the other handlers always act on the view model that is
    /// currently hooked up.
    /// </summary>
    private SquareWaveViewModel? _currentVm;

    public SquareWaveView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is SquareWaveViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnVmPropertyChanged;
            oldVm.GraphHelper.Detach();
        }

        _currentVm = e.NewValue as SquareWaveViewModel;
        if (_currentVm == null) return;

        // Initialize is the only call that subscribes the helper to theme changes.
        _currentVm.GraphHelper.Initialize(GraphPlot);
        _currentVm.GraphHelper.Attach(GraphPlot);
        _currentVm.PropertyChanged += OnVmPropertyChanged;
        UpdateGraphRowHeight(_currentVm.IsGraphCollapsed);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SquareWaveViewModel.IsGraphCollapsed) && _currentVm != null)
            UpdateGraphRowHeight(_currentVm.IsGraphCollapsed);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Removing before adding keeps a single subscription if Loaded fires more than once.
        GraphPlot.SizeChanged -= OnGraphPlotSizeChanged;
        GraphPlot.SizeChanged += OnGraphPlotSizeChanged;
        _currentVm?.GraphHelper.ForceRefresh();

        if (_currentVm != null)
            UpdateGraphRowHeight(_currentVm.IsGraphCollapsed);
    }

    private void OnGraphPlotSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Only the change from zero width to a positive width triggers a refresh; ordinary resizes
        // do not.
        if (e.PreviousSize.Width == 0 && e.NewSize.Width > 0)
            _currentVm?.GraphHelper.ForceRefresh();
    }

    private void FreqNumeric_PreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        // Any input containing a non-digit is blocked; empty text passes because All is true for
        // an empty sequence.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void FreqNumeric_Pasting(object? sender, DataObjectPastingEventArgs e)
    {
        // Pastes that are not text are cancelled, and text is cancelled if any character is not a
        // digit.
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            string text = (string)e.DataObject.GetData(typeof(string));
            if (!text.All(char.IsDigit))
                e.CancelCommand();
        }
        else
        {
            e.CancelCommand();
        }
    }

    private void UpdateGraphRowHeight(bool collapsed) => GraphRows.Update(GraphSplitterRow, GraphRow, collapsed);
}
