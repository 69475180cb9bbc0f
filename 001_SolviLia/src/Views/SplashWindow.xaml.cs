/*
 * Fills in the logo, version, tagline and url when the splash window is built, reading files
 * beside the executable and the assembly version, then fades the window out on request. Each
 * loader is independent, so a missing app.ico or splash.json leaves the XAML defaults in place.
 * FadeOutAndClose animates Opacity to zero over 300 ms and calls Close only when the animation
 * completes.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SolviLia.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        LoadLogo();
        LoadVersion();
        LoadSplashJson();
    }

    private void LoadLogo()
    {
        string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
        if (!File.Exists(icoPath))
            return;

        using var stream = File.OpenRead(icoPath);
        // OnLoad caches the pixels, so the frame stays usable after the stream is disposed at the
        // end of the method.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var largest = decoder.Frames[0];
        // An .ico can hold several frames; the widest is chosen.
        foreach (var frame in decoder.Frames)
        {
            if (frame.PixelWidth > largest.PixelWidth)
                largest = frame;
        }
        LogoImage.Source = largest;
    }

    private void LoadVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
            VersionText.Text = $"v{version.Major}.{version.Minor}";
    }

    private void LoadSplashJson()
    {
        string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "splash.json");
        if (!File.Exists(jsonPath))
            return;

        // Any read or parse error is swallowed, and fields already set stay set; a valid tagline
        // followed by a non-string url still shows the tagline.
        try
        {
            string jsonText = File.ReadAllText(jsonPath);
            using var doc = JsonDocument.Parse(jsonText);
            var root = doc.RootElement;

            if (root.TryGetProperty("tagline", out var tagline))
            {
                string? text = tagline.GetString();
                if (text != null)
                    ApplyTagline(text);
            }

            if (root.TryGetProperty("url", out var url))
            {
                string? urlValue = url.GetString();
                if (urlValue != null)
                    UrlText.Text = urlValue;
            }
        }
        catch
        {
        }
    }

    private void ApplyTagline(string text)
    {
        // Splits at the final space so the last word goes into its own TextBlock: "Measure every
        // signal" gives "Measure every" and "signal". With no space, or one only at index 0, the
        // whole text goes into the last block.
        int lastSpace = text.LastIndexOf(' ');
        if (lastSpace > 0)
        {
            TaglineLeading.Text = text[..lastSpace];
            TaglineLast.Text = text[(lastSpace + 1)..];
        }
        else
        {
            TaglineLeading.Text = "";
            TaglineLast.Text = text;
        }
    }

    public void FadeOutAndClose()
    {
        var fade = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(300));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }
}
