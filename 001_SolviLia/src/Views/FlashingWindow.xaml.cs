using System.Windows;
using System.Windows.Controls;
using SolviLia.Services;
using SolviLia.ViewModels;

namespace SolviLia.Views;

/// <summary>
/// Firmware flashing and recovery (Tools ▸ Flashing, or a board card's connect error).
/// </summary>
public partial class FlashingWindow : Window
{
    public FlashingWindow(BoardDefinitionService boardDefinitionService)
    {
        InitializeComponent();
        DataContext = new FlashingViewModel(boardDefinitionService);
    }

    // Keeps the newest avrdude line in view.
    private void LogBox_TextChanged(object sender, TextChangedEventArgs e) => LogBox.ScrollToEnd();
}
