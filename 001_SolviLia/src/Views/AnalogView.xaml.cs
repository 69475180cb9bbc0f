using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SolviLia.ViewModels;

namespace SolviLia.Views;

public partial class AnalogView : UserControl
{
    private AnalogViewModel? _currentVm;

    public AnalogView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is AnalogViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnVmPropertyChanged;
            // Only one view model draws on GraphPlot at a time.
            oldVm.GraphHelper.Detach();
        }

        _currentVm = e.NewValue as AnalogViewModel;
        if (_currentVm == null) return;

        // Initialize is the only call that subscribes the helper to theme changes.
        _currentVm.GraphHelper.Initialize(GraphPlot);
        _currentVm.GraphHelper.Attach(GraphPlot);
        _currentVm.PropertyChanged += OnVmPropertyChanged;
        GraphRows.Update(GraphSplitterRow, GraphRow, _currentVm.IsGraphCollapsed);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AnalogViewModel.IsGraphCollapsed) && _currentVm != null)
            GraphRows.Update(GraphSplitterRow, GraphRow, _currentVm.IsGraphCollapsed);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        GraphPlot.SizeChanged -= OnGraphPlotSizeChanged;
        GraphPlot.SizeChanged += OnGraphPlotSizeChanged;
        // The plot may have been attached before it had a size.
        _currentVm?.GraphHelper.ForceRefresh();

        if (_currentVm != null)
            GraphRows.Update(GraphSplitterRow, GraphRow, _currentVm.IsGraphCollapsed);
    }

    private void OnGraphPlotSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (e.PreviousSize.Width == 0 && e.NewSize.Width > 0)
            _currentVm?.GraphHelper.ForceRefresh();
    }
}
