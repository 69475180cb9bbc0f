using System;
using System.Windows;
using SolviLia.ViewModels;

namespace SolviLia.Views;

/// <summary>
/// Board information: the pin page in WebView2, kept up to date by the BoardInfoViewModel.
/// </summary>
public partial class BoardInfoWindow : Window
{
    private readonly BoardInfoViewModel _vm;

    public BoardInfoWindow(BoardInfoViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Loaded += OnLoaded;
        // The view model stays subscribed to the pin claims, the card and the panels until Cleanup.
        Closed += (_, _) => _vm.Cleanup();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await _vm.InitializeAsync(WebView);
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"The board page could not be shown: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
