using System.Windows;
using SolviLia.Licensing;

namespace SolviLia.Views;

/// <summary>
/// Shows the hardware ID and licence status and activates a key for this machine.
/// </summary>
public partial class LicensingWindow : Window
{
    public LicensingWindow()
    {
        InitializeComponent();
        HardwareIdBox.Text = LicenseService.HardwareId;
        StatusText.Text = LicenseService.Status == LicenseStatus.Trial
            ? $"{LicenseService.LicenseTypeDisplay} — {LicenseService.DaysRemainingInTrial} days left"
            : LicenseService.LicenseTypeDisplay;
    }

    private void CopyHardwareId_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(LicenseService.HardwareId))
            Clipboard.SetText(LicenseService.HardwareId);
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0)
        {
            MessageText.Text = "Enter the activation key you received.";
            return;
        }

        if (!LicenseService.ActivateLicense(key))
        {
            MessageText.Text = "This key is not valid for this machine.";
            return;
        }

        MessageBox.Show($"Licence activated: {LicenseService.LicenseTypeDisplay}.", "Licensing",
                        MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }
}
