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

    /// <summary>Redraws Plot at the control's current size.</summary>
    public void Refresh()
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width < 1 || height < 1) return;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(Plot.GetImage(width, height).GetImageBytes());
        bitmap.EndInit();
        bitmap.Freeze();
        _image.Source = bitmap;
    }
}
