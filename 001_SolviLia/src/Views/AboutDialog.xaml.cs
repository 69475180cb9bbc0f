/*
 * Dialog that fills its text from the executing assembly's name, version, description and company
 * attributes, using fixed fallbacks. It also shows the current license status.
 */
using System.Reflection;
using System.Windows;

namespace SolviLia.Views;

/// <summary>
/// About dialog — shows application name, version, description, company, and license status.
/// </summary>
public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        PopulateFromAssembly();
        PopulateLicenseInfo();
    }

    private void PopulateFromAssembly()
    {
        var assembly = Assembly.GetExecutingAssembly();

        TbName.Text = assembly.GetName().Name ?? "SolviLia";

        var ver = assembly.GetName().Version;
        TbVersion.Text = ver != null ? $"v{ver.Major}.{ver.Minor}" : "v1.0";

        TbDescription.Text = assembly
            .GetCustomAttribute<AssemblyDescriptionAttribute>()
            ?.Description ?? "Test & measurement, simplified";

        var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        // Whitespace-only company values fall back as well.
        TbAuthors.Text = string.IsNullOrWhiteSpace(company) ? "SolviLia" : company;
    }

    private void PopulateLicenseInfo()
    {
        // Any status other than the three listed shows "Unknown".
        TbLicense.Text = Licensing.LicenseService.Status switch
        {
            Licensing.LicenseStatus.Licensed => "Full — Perpetual License",
            Licensing.LicenseStatus.Trial   => $"Trial Mode — {Licensing.LicenseService.DaysRemainingInTrial} days remaining",
            Licensing.LicenseStatus.Expired => "Trial Expired",
            _                               => "Unknown",
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
