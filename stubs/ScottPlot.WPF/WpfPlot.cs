// Stands in for the WpfPlot control of the ScottPlot.WPF package, which the registry here does not
// serve: it renders its Plot with ScottPlot core to a PNG at the control's size and shows it as an
// image. No mouse pan or zoom.
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

public class WpfPlot : UserControl
{
    private readonly System.Windows.Controls.Image _image = new() { Stretch = Stretch.Fill };

    public ScottPlot.Plot Plot { get; } = new();

    public WpfPlot()
    {
        Content = _image;
        SizeChanged += (_, _) => Refresh();
    }

    /// <summary>
    /// Asks for no size of its own, as the real control does, so an Auto row holding it (a
    /// collapsed graph row) shrinks to nothing instead of to the last image's height.
    /// </summary>
    protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
    {
        base.MeasureOverride(constraint);
        return new System.Windows.Size(0, 0);
    }

    /// <summary>Redraws Plot at the control's current size.</summary>
    public void Refresh()
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width < 1 || height < 1) return;

        using var image = Plot.GetImage(width, height);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(image.GetImageBytes());
        bitmap.EndInit();
        bitmap.Freeze();
        _image.Source = bitmap;
    }
}
