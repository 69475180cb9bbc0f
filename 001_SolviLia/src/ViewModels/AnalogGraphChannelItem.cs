using System.Windows;
using SolviLia.Models;
using ScottPlot;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.ViewModels
{
    /// <summary>
    /// An analog channel as shown in the graph channel selector — wraps a live
    /// model channel reference plus its per-view selection state.
    /// </summary>
    public partial class AnalogGraphChannelItem : ObservableObject
    {
        public AnalogChannelState Channel { get; }

        // Set once at construction. Selection changes notify the owning VM.
        private readonly AnalogViewModel _vm;

        [ObservableProperty] private bool _isSelected;

        /// <summary>
        /// Shows ChannelLabel alone when no custom label is set, otherwise "ChannelLabel —
        /// CustomLabel".
        /// </summary>
        public string DisplayLabel => string.IsNullOrEmpty(Channel.CustomLabel)
            ? Channel.ChannelLabel
            : $"{Channel.ChannelLabel} — {Channel.CustomLabel}";

        /// <summary>
        /// Whether the checkbox is interactive.
        /// </summary>
        [ObservableProperty] private bool _isSelectable = true;

        public AnalogGraphChannelItem(AnalogChannelState channel, AnalogViewModel vm, bool isSelected = false)
        {
            Channel = channel;
            _vm = vm;
            // Set on the field, not the property, so construction never calls OnIsSelectedChanged
            // or notifies the view model.
            _isSelected = isSelected;

            // Refresh DisplayLabel whenever the channel's custom label changes.
            channel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AnalogChannelState.CustomLabel))
                    OnPropertyChanged(nameof(DisplayLabel));
            };
        }

        partial void OnIsSelectedChanged(bool value)
        {
            // The view model is told first, before any trace visibility changes.
            _vm.OnChannelSelectionChanged();
            // Applies the trace visibility immediately only while the graph is not
            // running and already holds data.
            if (!_vm.IsGraphRunning && _vm.HasGraphData)
                _vm.SetGraphTraceVisibility(Channel.ChannelNumber, value);
        }
    }
}
