using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SolviLia.ViewModels;

namespace SolviLia.Views;

public partial class PwmView : UserControl
{
    private PwmViewModel? _currentVm;

    public PwmView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is PwmViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnVmPropertyChanged;
            // Only one view model draws on GraphPlot at a time.
            oldVm.GraphHelper.Detach();
        }

        _currentVm = e.NewValue as PwmViewModel;
        if (_currentVm == null) return;

        // Initialize is the only call that subscribes the helper to theme changes.
        _currentVm.GraphHelper.Initialize(GraphPlot);
        _currentVm.GraphHelper.Attach(GraphPlot);
        _currentVm.PropertyChanged += OnVmPropertyChanged;
        GraphRows.Update(GraphSplitterRow, GraphRow, _currentVm.IsGraphCollapsed);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PwmViewModel.IsGraphCollapsed) && _currentVm != null)
            GraphRows.Update(GraphSplitterRow, GraphRow, _currentVm.IsGraphCollapsed);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        GraphPlot.SizeChanged -= OnGraphPlotSizeChanged;
        GraphPlot.SizeChanged += OnGraphPlotSizeChanged;
        // The plot may have been attached before it had a size. PwmGraphHelper has no
        // ForceRefresh, so the view model redraws the preview from its pins.
        _currentVm?.RefreshGraph();

        if (_currentVm != null)
            GraphRows.Update(GraphSplitterRow, GraphRow, _currentVm.IsGraphCollapsed);
    }

    private void OnGraphPlotSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (e.PreviousSize.Width == 0 && e.NewSize.Width > 0)
            _currentVm?.RefreshGraph();
    }
}
