using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolviLia.Licensing;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels
{
    /// <summary>
    /// Item for the analog graph channel selector.
    /// Wraps an AnalogChannelState with an IsSelected property.
    /// </summary>
    public partial class AnalogGraphChannelItem : ObservableObject
    {
        private readonly AnalogViewModel _vm;

        public AnalogChannelState Channel { get; }
        public string DisplayLabel =>
            !string.IsNullOrEmpty(Channel.CustomLabel)
                ? $"{Channel.ChannelLabel} — {Channel.CustomLabel}"
                : Channel.ChannelLabel;

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private bool _isSelectable = true;

        public AnalogGraphChannelItem(AnalogChannelState channel, AnalogViewModel vm, bool isSelected = false)
        {
            Channel = channel;
            _vm = vm;
            // Sets the backing field so construction does not raise OnIsSelectedChanged or call
            // into the view model.
            _isSelected = isSelected;
            // Refresh display label when the channel's custom label changes
            channel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AnalogChannelState.CustomLabel))
                    OnPropertyChanged(nameof(DisplayLabel));
            };
        }

        partial void OnIsSelectedChanged(bool value)
        {
            // The view model is told of every selection change. Trace visibility is set directly
            // only when the graph is stopped and already has data.
            _vm.OnChannelSelectionChanged();
            if (!_vm.IsGraphRunning && _vm.HasGraphData)
                _vm.SetGraphTraceVisibility(Channel.ChannelNumber, value);
        }
    }
}
