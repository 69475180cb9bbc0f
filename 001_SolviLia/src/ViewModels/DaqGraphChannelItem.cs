/*
 * One entry in the DAQ graph's channel selector; changing IsSelected passes its trace index (1 or
 * 2, as DaqViewModel builds them) and the new visibility to the owning DaqViewModel.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.ViewModels;

public partial class DaqGraphChannelItem : ObservableObject
{
    private readonly DaqViewModel _vm;

    public int    ChannelIndex  { get; }
    public string DisplayLabel  { get; }

    [ObservableProperty]
    private bool _isSelected = true;

    public DaqGraphChannelItem(int channelIndex, string displayLabel, DaqViewModel vm)
    {
        ChannelIndex  = channelIndex;
        DisplayLabel  = displayLabel;
        _vm           = vm;
    }

    partial void OnIsSelectedChanged(bool value)
    {
        _vm.SetGraphTraceVisibility(ChannelIndex, value);
    }
}
