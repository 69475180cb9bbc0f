/*
 * Dialog shown when the license status is Expired, offering to close or to open LicensingWindow.
 * Once that window closes, the main window's view model is told to refresh its license state and
 * this dialog closes.
 */
using System.Windows;
using SolviLia.Licensing;
using SolviLia.ViewModels;

namespace SolviLia.Views;

public partial class TrialExpiredDialog : Window
{
    public TrialExpiredDialog()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LicensingWindow { Owner = this.Owner };
        dialog.ShowDialog();

        if (Application.Current?.MainWindow?.DataContext is MainViewModel vm)
            vm.RefreshLicenseState();

        Close();
    }

    public static void ShowIfExpired(Window? owner = null)
    {
        if (LicenseService.Status != LicenseStatus.Expired) return;
        // Uses the main window as owner when none is passed.
        owner ??= Application.Current?.MainWindow;
        new TrialExpiredDialog { Owner = owner }.ShowDialog();
    }
}
