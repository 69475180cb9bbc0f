/*
 * Modal confirmation for a reset; each button sets Confirmed and DialogResult to the same value,
 * and setting DialogResult closes a window opened with ShowDialog.
 */
using System.Windows;

namespace SolviLia.Views;

public partial class ResetConfirmationDialog : Window
{
    public bool Confirmed { get; private set; }

    public ResetConfirmationDialog()
    {
        InitializeComponent();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        DialogResult = true;
    }
}
