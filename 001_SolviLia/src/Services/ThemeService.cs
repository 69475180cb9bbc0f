/*
 * Switches the application between a light and a dark look: it swaps the merged theme resource
 * dictionary, overwrites a few brushes at application level, and then raises ThemeChanged. The
 * Plot properties return hex colours for whichever theme is current.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SolviLia.Services;

public class ThemeService
{
    public static ThemeService Instance { get; } = new();

    public string CurrentTheme { get; private set; } = "Dark";
    public bool IsDark => CurrentTheme == "Dark";

    public event Action? ThemeChanged;

    public void Apply(string theme)
    {
        // Any value other than exactly "Light", including "light", becomes "Dark".
        if (theme != "Light") theme = "Dark";
        CurrentTheme = theme;

        var merged = Application.Current.Resources.MergedDictionaries;
        // Both theme files contain "Theme.xaml", so this finds the previously applied theme and
        // removes it before the new one is added.
        var existing = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("Theme.xaml") == true);
        if (existing != null) merged.Remove(existing);

        var uri = theme == "Light" ? new Uri("Themes/LightTheme.xaml", UriKind.Relative) : new Uri("Themes/ModernTheme.xaml", UriKind.Relative);
        merged.Add(new ResourceDictionary { Source = uri });

        // Set overlay/mode brushes directly as app resources — no DynamicResource lookup needed
        bool isLight = theme == "Light";
        // These values are written into Application.Current.Resources, replacing any entry with
        // the same key. The eight-digit values include an alpha channel.
        SetAppBrush("AllInputActiveBgBrush",  isLight ? "#DCF0FA" : "#1A3A5C");
        SetAppBrush("AllOutputActiveBgBrush", isLight ? "#FAF0DC" : "#3A2A1A");
        SetAppBrush("OverlayBgBrush",         isLight ? "#CCE6E6ED" : "#CC1A1A2E");
        SetAppBrush("TealSubtleBgBrush",      isLight ? "#E0F5EE" : "#1F2D1F");
        SetAppBrush("WarnSubtleBgBrush",      isLight ? "#FFF8E0" : "#3A3A1A");
        SetAppBrush("WarnBorderBrush",        isLight ? "#C49500" : "#D4A017");

        // Raised only after all resources are set. The Plot properties follow IsDark, so listeners
        // should read them again on this event.
        ThemeChanged?.Invoke();
    }

    private static void SetAppBrush(string key, string hex)
        => Application.Current.Resources[key] = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(hex));

    public string PlotBg => IsDark ? "#1A1A2E" : "#E6E6ED";
    public string PlotAxes => IsDark ? "#9090B0" : "#505070";
    public string PlotGridMajor => IsDark ? "#2A2A4A" : "#D0D0E0";
    public string PlotGridMinor => IsDark ? "#1A1A2E" : "#E6E6ED";
    public string PlotBandEven => IsDark ? "#1A1A2E" : "#E6E6ED";
    public string PlotBandOdd => IsDark ? "#1F1F38" : "#DDDDE5";
    public string PlotDivider => IsDark ? "#3A3A5C" : "#C0C0D8";
}
