using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.ViewModels;

public class DaqTimeoutPreset
{
    public string Label { get; }
    public int Seconds { get; }
    public DaqTimeoutPreset(string label, int seconds) { Label = label; Seconds = seconds; }
    /// <summary>
    /// Combo boxes show the label without needing a template.
    /// </summary>
    public override string ToString() => Label;
}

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

    /// <summary>
    /// This runs only when the setter changes the value. The field's initial true never triggers
    /// it.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        _vm.SetGraphTraceVisibility(ChannelIndex, value);
    }
}
