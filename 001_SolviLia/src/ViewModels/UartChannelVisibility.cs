/*
 * Exposes one UART channel's number and visibility for binding by passing IsVisible reads and
 * writes through to the wrapped channel, and re-raising the channel's IsVisible change
 * notifications as its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.ViewModels;

/// <summary>
/// Per-channel visibility wrapper.
/// Syncs IsVisible bidirectionally with the underlying UartChannelViewModel.
/// </summary>
public class UartChannelVisibility : ObservableObject
{
    private readonly UartChannelViewModel _channel;

    public int ChannelNumber => _channel.ChannelNumber;

    public bool IsVisible
    {
        get => _channel.IsVisible;
        // No notification is raised here; the change event arrives through the channel's
        // PropertyChanged handler set up in the constructor.
        set => _channel.IsVisible = value;
    }

    public UartChannelVisibility(UartChannelViewModel channel)
    {
        _channel = channel;
        channel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UartChannelViewModel.IsVisible))
                OnPropertyChanged(nameof(IsVisible));
        };
    }
}
