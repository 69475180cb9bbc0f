/*
 * Renders a bound collection of I2C or SPI log entries into a RichTextBox, one colored paragraph
 * per entry, and keeps the box in step with it. Setting either attached property clears the
 * document, appends every existing entry, scrolls to the end and subscribes a handler. That
 * handler appends later additions and clears the box on Reset. The handler is kept in the box's
 * Tag so the next change of the property can unsubscribe it from the old collection. Colors come
 * from static brushes chosen by entry type.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SolviLia.ViewModels;

namespace SolviLia.Helpers;

/// <summary>
/// Attached property that syncs a RichTextBox with an ObservableCollection of log entries.
/// Uses a single Paragraph per entry (timestamp + prefix + space + data) instead of two lines.
/// </summary>
public static class RichTextLogBehavior
{
    /// <summary>
    /// Static brushes are shared by every box and every run. TimestampBrush and InfoBrush hold the
    /// same RGB values.
    /// </summary>
    private static readonly SolidColorBrush TimestampBrush = new(Color.FromRgb(0x90, 0x90, 0xB0));
    private static readonly SolidColorBrush TxBrush = new(Color.FromRgb(0x4E, 0xC9, 0xB0));
    private static readonly SolidColorBrush RxBrush = new(Color.FromRgb(0x56, 0x9C, 0xD6));
    private static readonly SolidColorBrush ErrBrush = new(Color.FromRgb(0xF4, 0x47, 0x47));

    private static readonly SolidColorBrush InfoBrush = new(Color.FromRgb(0x90, 0x90, 0xB0));

    /// <summary>
    /// Attaching this to anything other than a RichTextBox makes the change callback return without
    /// doing anything.
    /// </summary>
    public static readonly DependencyProperty LogSourceProperty =
        DependencyProperty.RegisterAttached(
            "LogSource",
            typeof(ObservableCollection<I2cDeviceLogEntry>),
            typeof(RichTextLogBehavior),
            new PropertyMetadata(null, OnLogSourceChanged));

    /// <summary>
    /// Any I2cLogType value other than Tx or Rx gets the error brush.
    /// </summary>
    private static SolidColorBrush DataBrush(I2cLogType t) => t switch
    {
        I2cLogType.Tx => TxBrush,
        I2cLogType.Rx => RxBrush,
        _ => ErrBrush,
    };

    /// <summary>
    /// Same mapping as DataBrush, plus Info. Any other SpiLogType value gets the error brush.
    /// </summary>
    private static SolidColorBrush SpiDataBrush(SpiLogType t) => t switch
    {
        SpiLogType.Tx => TxBrush,
        SpiLogType.Rx => RxBrush,
        SpiLogType.Info => InfoBrush,
        _ => ErrBrush,
    };

    public static ObservableCollection<I2cDeviceLogEntry>? GetLogSource(RichTextBox obj)
        => (ObservableCollection<I2cDeviceLogEntry>?)obj.GetValue(LogSourceProperty);

    public static void SetLogSource(RichTextBox obj, ObservableCollection<I2cDeviceLogEntry>? value)
        => obj.SetValue(LogSourceProperty, value);

    private static void OnLogSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextBox rtb) return;

        // Unsubscribe from old
        if (e.OldValue is ObservableCollection<I2cDeviceLogEntry> oldCol)
            oldCol.CollectionChanged -= GetStoredHandler(rtb);

        // The box is cleared whether or not a new collection follows, so setting the property to
        // null empties it.
        rtb.Document.Blocks.Clear();

        if (e.NewValue is ObservableCollection<I2cDeviceLogEntry> newCol)
        {
            // Populate existing entries
            foreach (var entry in newCol)
                AppendEntry(rtb, entry);
            // One scroll after the bulk load rather than one per entry.
            ScrollToEnd(rtb);

            // Subscribe to new
            NotifyCollectionChangedEventHandler handler = (_, ce) =>
            {
                // Only Add and Reset are handled. Remove, Replace and Move leave existing
                // paragraphs as they are, so the document mirrors the collection only while
                // entries are appended or cleared.
                if (ce.Action == NotifyCollectionChangedAction.Add && ce.NewItems != null)
                {
                    foreach (I2cDeviceLogEntry entry in ce.NewItems)
                        AppendEntry(rtb, entry);
                    ScrollToEnd(rtb);
                }
                else if (ce.Action == NotifyCollectionChangedAction.Reset)
                {
                    rtb.Document.Blocks.Clear();
                }
            };

            // Store handler ref for unsubscription
            rtb.Tag = handler;
            // The SPI property uses the same Tag slot, so a box keeps only the handler stored by
            // whichever property changed last. Anything else held in Tag is overwritten.
            newCol.CollectionChanged += handler;
        }
    }

    /// <summary>
    /// Returns null when Tag holds something else, and removing a null handler from an event does
    /// nothing.
    /// </summary>
    private static NotifyCollectionChangedEventHandler? GetStoredHandler(RichTextBox rtb)
        => rtb.Tag as NotifyCollectionChangedEventHandler;

    // ── SPI version ───────────────────────────────────────────────────────────

    public static readonly DependencyProperty SpiLogSourceProperty =
        DependencyProperty.RegisterAttached(
            "SpiLogSource",
            typeof(ObservableCollection<SpiDeviceLogEntry>),
            typeof(RichTextLogBehavior),
            new PropertyMetadata(null, OnSpiLogSourceChanged));

    public static ObservableCollection<SpiDeviceLogEntry>? GetSpiLogSource(RichTextBox obj)
        => (ObservableCollection<SpiDeviceLogEntry>?)obj.GetValue(SpiLogSourceProperty);

    public static void SetSpiLogSource(RichTextBox obj, ObservableCollection<SpiDeviceLogEntry>? value)
        => obj.SetValue(SpiLogSourceProperty, value);

    /// <summary>
    /// Mirrors OnLogSourceChanged for SPI entries, reading the stored handler from Tag inline
    /// instead of through GetStoredHandler.
    /// </summary>
    private static void OnSpiLogSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextBox rtb) return;

        if (e.OldValue is ObservableCollection<SpiDeviceLogEntry> oldCol)
            oldCol.CollectionChanged -= rtb.Tag as NotifyCollectionChangedEventHandler;

        rtb.Document.Blocks.Clear();

        if (e.NewValue is ObservableCollection<SpiDeviceLogEntry> newCol)
        {
            foreach (var entry in newCol)
                AppendSpiEntry(rtb, entry);
            ScrollToEnd(rtb);

            NotifyCollectionChangedEventHandler handler = (_, ce) =>
            {
                if (ce.Action == NotifyCollectionChangedAction.Add && ce.NewItems != null)
                {
                    foreach (SpiDeviceLogEntry entry in ce.NewItems)
                        AppendSpiEntry(rtb, entry);
                    ScrollToEnd(rtb);
                }
                else if (ce.Action == NotifyCollectionChangedAction.Reset)
                {
                    rtb.Document.Blocks.Clear();
                }
            };

            rtb.Tag = handler;
            newCol.CollectionChanged += handler;
        }
    }

    /// <summary>
    /// Builds one paragraph of five runs: timestamp, space, prefix, space, data. The prefix and
    /// data share the brush chosen for the entry type.
    /// </summary>
    private static void AppendSpiEntry(RichTextBox rtb, SpiDeviceLogEntry entry)
    {
        var dataBrush = SpiDataBrush(entry.Type);

        // Zero margin and padding with a fixed 16-unit line height replace the paragraph's default
        // spacing, so entries sit line under line.
        var para = new Paragraph
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            LineHeight = 16,
        };

        para.Inlines.Add(new Run(entry.Timestamp) { Foreground = TimestampBrush });
        para.Inlines.Add(new Run(" "));
        para.Inlines.Add(new Run(entry.Prefix) { Foreground = dataBrush });
        para.Inlines.Add(new Run(" "));
        para.Inlines.Add(new Run(entry.DataText) { Foreground = dataBrush });

        rtb.Document.Blocks.Add(para);
    }

    /// <summary>
    /// Same layout as AppendSpiEntry, with colors taken from DataBrush.
    /// </summary>
    private static void AppendEntry(RichTextBox rtb, I2cDeviceLogEntry entry)
    {
        var dataBrush = DataBrush(entry.Type);

        var para = new Paragraph
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            LineHeight = 16,
        };

        // Timestamp
        para.Inlines.Add(new Run(entry.Timestamp) { Foreground = TimestampBrush });
        para.Inlines.Add(new Run(" "));

        // Prefix + space + data on same line
        para.Inlines.Add(new Run(entry.Prefix) { Foreground = dataBrush });
        para.Inlines.Add(new Run(" "));
        para.Inlines.Add(new Run(entry.DataText) { Foreground = dataBrush });

        rtb.Document.Blocks.Add(para);
    }

    private static void ScrollToEnd(RichTextBox rtb)
    {
        // BeginInvoke queues the scroll on the box's dispatcher and returns at once, so the scroll
        // runs after the current append loop finishes.
        rtb.Dispatcher.BeginInvoke(() => rtb.ScrollToEnd());
    }
}
