/*
 * Keeps the UART panel's view in step with its view model. It tracks each channel in the view
 * model's Channels collection, and when a channel's TxInputMode changes it refreshes that
 * channel's TX input box. Handlers registered on the whole control scroll the TX and RX log boxes
 * to the end when their text changes, and send Up/Down in a TX input box to the channel's history.
 * Three mouse handlers share the drag fields to resize cards by horizontal mouse movement.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SolviLia.Models;
using SolviLia.ViewModels;

namespace SolviLia.Views
{
    public partial class UartView : UserControl
    {
        /// <summary>
        /// View model the handlers are attached to. It is kept so they can be detached again when
        /// the DataContext changes.
        /// </summary>
        private UartViewModel? _vm;
        /// <summary>
        /// Mouse position in this control's coordinates when the drag began. MouseMove measures its
        /// offset from this point.
        /// </summary>
        private Point _dragStart;
        private double _dragStartWidth;
        private bool _isDragging;

        public UartView()
        {
            InitializeComponent();
            // Registered on the control, so TextChanged bubbling up from any TextBox inside it
            // reaches one handler.
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnLogTextChanged));
            // The preview event reaches this control before the focused TextBox, so Up/Down can be
            // taken before the box acts on them.
            AddHandler(PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown));
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the previous view model so its channels no longer call into this view.
            if (_vm != null)
            {
                _vm.Channels.CollectionChanged -= OnChannelsCollectionChanged;
                foreach (var ch in _vm.Channels)
                    ch.PropertyChanged -= OnChannelPropertyChanged;
            }

            _vm = e.NewValue as UartViewModel;

            if (_vm != null)
            {
                _vm.Channels.CollectionChanged += OnChannelsCollectionChanged;
                foreach (var ch in _vm.Channels)
                    ch.PropertyChanged += OnChannelPropertyChanged;
            }
        }

        /// <summary>
        /// Adds or removes the per-channel subscription as channels are added to or removed from
        /// the collection.
        /// </summary>
        private void OnChannelsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (UartChannelViewModel ch in e.OldItems)
                    ch.PropertyChanged -= OnChannelPropertyChanged;
            if (e.NewItems != null)
                foreach (UartChannelViewModel ch in e.NewItems)
                    ch.PropertyChanged += OnChannelPropertyChanged;
        }

        /// <summary>
        /// Refreshes the TX input text binding when the channel's input mode changes.
        /// </summary>
        private void OnChannelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(UartChannelViewModel.TxInputMode))
                return;

            if (sender is not UartChannelViewModel channel)
                return;

            // Queued on the dispatcher rather than run inline, so the search and refresh happen
            // after this notification returns.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var tb in FindVisualChildren<TextBox>(this))
                {
                    // A TX input box is identified by its Tag and by having this channel as its
                    // DataContext.
                    if (tb.Tag is string tag && tag == "TxInput" && ReferenceEquals(tb.DataContext, channel))
                    {
                        // Makes the box read the current bound value again.
                        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        break;
                    }
                }
            }));
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily, yielding each match before its
        /// descendants. The parent itself is never yielded.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    yield return match;
                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        private static void OnLogTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only boxes tagged as TX or RX logs scroll, so other text boxes keep their scroll
            // position.
            if (e.Source is TextBox tb && tb.Tag is string tag && (tag == "TxLog" || tag == "RxLog"))
                tb.ScrollToEnd();
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // TX input uses up/down for history navigation.
            // Only intercept when focus is on the TX input box (Tag == "TxInput").
            if (e.Key != Key.Up && e.Key != Key.Down)
                return;

            var tb = e.OriginalSource as TextBox;
            if (tb?.Tag is not string tag || tag != "TxInput")
                return;

            // DataContext is the UartChannelViewModel
            if (tb.DataContext is not UartChannelViewModel channel)
                return;

            if (e.Key == Key.Up)
                channel.NavigateHistoryUp();
            else
                channel.NavigateHistoryDown();

            // Marks the key as consumed, so the TextBox does not also move the caret.
            e.Handled = true;
        }

        // ── Card resize ──────────────────────────────────────────────────────

        private void CardDragHandle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            _dragStart = e.GetPosition(this);
            // Falls back to 560 when there is no view model.
            _dragStartWidth = _vm?.CardWidth ?? 560;
            _isDragging = true;
            // Capturing the mouse keeps MouseMove and MouseUp coming to the handle even when the
            // pointer leaves it.
            fe.CaptureMouse();
            e.Handled = true;
        }

        private void CardDragHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || _vm == null) return;
            var pos = e.GetPosition(this);
            double delta = pos.X - _dragStart.X;
            // Width follows the horizontal offset with a floor of 400. For example, a start width
            // of 560 dragged 200 left gives 360, which is raised to 400.
            _vm.CardWidth = Math.Max(400, _dragStartWidth + delta);
        }

        private void CardDragHandle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            // Ends the drag, so later MouseMove events no longer change the width.
            _isDragging = false;
            (sender as FrameworkElement)?.ReleaseMouseCapture();
            e.Handled = true;
        }
    }
}
