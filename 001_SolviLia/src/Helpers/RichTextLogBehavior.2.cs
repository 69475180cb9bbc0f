using SolviLia.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SolviLia.Helpers
{
    /// <summary>
    /// Attached property that appends I2cDeviceLogEntry items to a RichTextBox
    /// with per-entry color coding (timestamp gray, TX teal, RX blue, ERR red).
    /// Usage: helpers:RichTextLogBehavior.LogSource="{Binding MyLog}"
    /// </summary>
    public static class RichTextLogBehavior
    {
        public static readonly DependencyProperty LogSourceProperty =
            DependencyProperty.RegisterAttached(
                "LogSource",
                typeof(ObservableCollection<I2cDeviceLogEntry>),
                typeof(RichTextLogBehavior),
                new PropertyMetadata(null, OnLogSourceChanged));

        public static ObservableCollection<I2cDeviceLogEntry>? GetLogSource(RichTextBox obj)
            => (ObservableCollection<I2cDeviceLogEntry>?)obj.GetValue(LogSourceProperty);

        public static void SetLogSource(RichTextBox obj, ObservableCollection<I2cDeviceLogEntry>? value)
            => obj.SetValue(LogSourceProperty, value);

        // ---- colour brushes (fixed — independent of theme) ----

        private static readonly SolidColorBrush TimestampBrush =
            new SolidColorBrush(Color.FromRgb(0x90, 0x90, 0xB0));

        private static readonly SolidColorBrush TxBrush =
            new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0));

        private static readonly SolidColorBrush RxBrush =
            new SolidColorBrush(Color.FromRgb(0x56, 0x9C, 0xD6));

        private static readonly SolidColorBrush ErrBrush =
            new SolidColorBrush(Color.FromRgb(0xF4, 0x47, 0x47));

        private static readonly SolidColorBrush InfoBrush =
            new SolidColorBrush(Color.FromRgb(0x90, 0x90, 0xB0));

        /// <summary>
        /// Every type other than Tx and Rx is shown in the error colour.
        /// </summary>
        private static SolidColorBrush DataBrush(I2cLogType t) => t switch
        {
            I2cLogType.Tx  => TxBrush,
            I2cLogType.Rx  => RxBrush,
            _              => ErrBrush
        };

        /// <summary>
        /// Info entries share the grey used for timestamps.
        /// </summary>
        private static SolidColorBrush SpiDataBrush(SpiLogType t) => t switch
        {
            SpiLogType.Tx   => TxBrush,
            SpiLogType.Rx   => RxBrush,
            SpiLogType.Info => InfoBrush,
            _               => ErrBrush
        };

        // ---- public property ----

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

        // ---- change handler ----

        private static NotifyCollectionChangedEventHandler? MakeHandler(RichTextBox rtb)
            => rtb.Tag as NotifyCollectionChangedEventHandler;

        private static void OnLogSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RichTextBox rtb) return;

            // Detach from old collection
            if (e.OldValue is ObservableCollection<I2cDeviceLogEntry> old) old.CollectionChanged -= MakeHandler(rtb);

            // The log is cleared before the new value is checked, so setting the source to null
            // leaves the box empty.
            rtb.Document.Blocks.Clear();

            if (e.NewValue is not ObservableCollection<I2cDeviceLogEntry> col) return;

            // Existing entries are rendered before subscribing, so the box starts in sync with the
            // collection.
            foreach (var entry in col) AppendEntry(rtb, entry);
            ScrollToEnd(rtb);

            NotifyCollectionChangedEventHandler handler = (_, ce) =>
            {
                // Only Add and Reset update the view. Remove, Replace and Move leave the shown
                // text unchanged. ObservableCollection.Clear raises Reset.
                if (ce.Action == NotifyCollectionChangedAction.Add && ce.NewItems != null)
                {
                    // Each new item is cast, so an item of another type throws
                    // InvalidCastException.
                    foreach (I2cDeviceLogEntry entry in ce.NewItems) AppendEntry(rtb, entry);
                    ScrollToEnd(rtb);
                }
                else if (ce.Action == NotifyCollectionChangedAction.Reset)
                {
                    rtb.Document.Blocks.Clear();
                }
            };
            // The handler is stored before subscribing so that the next source change can unhook
            // exactly this delegate.
            rtb.Tag = handler;
            col.CollectionChanged += handler;
        }

        private static void OnSpiLogSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RichTextBox rtb) return;

            if (e.OldValue is ObservableCollection<SpiDeviceLogEntry> old)
                old.CollectionChanged -= rtb.Tag as NotifyCollectionChangedEventHandler;

            rtb.Document.Blocks.Clear();

            if (e.NewValue is not ObservableCollection<SpiDeviceLogEntry> col) return;

            foreach (var entry in col) AppendSpiEntry(rtb, entry);
            ScrollToEnd(rtb);

            NotifyCollectionChangedEventHandler handler = (_, ce) =>
            {
                if (ce.Action == NotifyCollectionChangedAction.Add && ce.NewItems != null)
                {
                    foreach (SpiDeviceLogEntry entry in ce.NewItems) AppendSpiEntry(rtb, entry);
                    ScrollToEnd(rtb);
                }
                else if (ce.Action == NotifyCollectionChangedAction.Reset)
                {
                    rtb.Document.Blocks.Clear();
                }
            };
            rtb.Tag = handler;
            col.CollectionChanged += handler;
        }

        private static void AppendSpiEntry(RichTextBox rtb, SpiDeviceLogEntry entry)
        {
            var b = SpiDataBrush(entry.Type);

            // Zero margin and padding with a fixed 16-unit line height keep each entry on one
            // compact line instead of using the default paragraph spacing.
            var para = new Paragraph
            {
                Margin     = new Thickness(0),
                Padding    = new Thickness(0),
                LineHeight = 16
            };

            para.Inlines.Add(new Run(entry.Timestamp) { Foreground = TimestampBrush });
            para.Inlines.Add(new Run(" "));
            para.Inlines.Add(new Run(entry.Prefix)   { Foreground = b });
            para.Inlines.Add(new Run(" "));
            para.Inlines.Add(new Run(entry.DataText) { Foreground = b });

            rtb.Document.Blocks.Add(para);
        }

        private static void AppendEntry(RichTextBox rtb, I2cDeviceLogEntry entry)
        {
            var dataBrush = DataBrush(entry.Type);

            var para = new Paragraph
            {
                Margin     = new Thickness(0),
                Padding    = new Thickness(0),
                LineHeight = 16
            };

            para.Inlines.Add(new Run(entry.Timestamp) { Foreground = TimestampBrush });
            para.Inlines.Add(new Run(" "));
            para.Inlines.Add(new Run(entry.Prefix)   { Foreground = dataBrush });
            para.Inlines.Add(new Run(" "));
            para.Inlines.Add(new Run(entry.DataText)  { Foreground = dataBrush });

            rtb.Document.Blocks.Add(para);
        }

        private static void ScrollToEnd(RichTextBox rtb)
        {
            // BeginInvoke defers the scroll until after the current work, so the newly added
            // paragraph is included when scrolling.
            rtb.Dispatcher.BeginInvoke(new Action(() => rtb.ScrollToEnd()));
        }
    }
}
