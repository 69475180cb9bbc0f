using System.Windows;
using System.Windows.Controls;
using SolviLia.ViewModels;

namespace SolviLia.Views;

public partial class DaqView : UserControl
{
    private DaqViewModel? _currentVm;

    public DaqView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Only one view model draws on GraphPlot at a time.
        if (e.OldValue is DaqViewModel oldVm)
            oldVm.GraphHelper.Detach();

        _currentVm = e.NewValue as DaqViewModel;
        if (_currentVm == null) return;

        // Initialize is the only call that subscribes the helper to theme changes.
        _currentVm.GraphHelper.Initialize(GraphPlot);
        _currentVm.GraphHelper.Attach(GraphPlot);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        GraphPlot.SizeChanged -= OnGraphPlotSizeChanged;
        GraphPlot.SizeChanged += OnGraphPlotSizeChanged;
        // The plot may have been attached before it had a size.
        _currentVm?.GraphHelper.ForceRefresh();
    }

    private void OnGraphPlotSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (e.PreviousSize.Width == 0 && e.NewSize.Width > 0)
            _currentVm?.GraphHelper.ForceRefresh();
    }
}
