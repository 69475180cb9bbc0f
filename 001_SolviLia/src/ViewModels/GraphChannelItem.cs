/*
 * Exposes a pin as a selectable graph channel with a combined label and an IN/OUT tag, re-raising
 * change notifications when the pin's label or direction changes. Selection changes are reported
 * to the view model, and when the graph is stopped but holds data, they also show or hide that
 * pin's trace.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Models;

namespace SolviLia.ViewModels;

/// <summary>Wraps a PinState as a selectable graph channel item.</summary>
public partial class GraphChannelItem : ObservableObject
{
    private readonly DioViewModel _vm;

    [ObservableProperty] private bool _isSelected;

    public PinState Pin { get; }
    public string DisplayLabel
        => string.IsNullOrEmpty(Pin.CustomLabel)
            ? Pin.PinLabel
            : $"{Pin.PinLabel} — {Pin.CustomLabel}";
    public string DirectionTag => Pin.IsOutput ? "OUT" : "IN";
    public bool IsOutput      => Pin.IsOutput;

    [ObservableProperty] private bool _isSelectable = true;

    public GraphChannelItem(PinState pin, DioViewModel vm, bool isSelected = false)
    {
        Pin = pin; _vm = vm; _isSelected = isSelected;
        // The derived properties have no backing fields, so they only refresh when the pin's own
        // change events are re-raised under their names.
        pin.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PinState.CustomLabel))
                OnPropertyChanged(nameof(DisplayLabel));
            if (e.PropertyName == nameof(PinState.IsOutput))
            {
                OnPropertyChanged(nameof(DirectionTag));
                OnPropertyChanged(nameof(IsOutput));
            }
        };
    }

    /// <summary>
    /// The constructor assigns the field directly, so the initial selection does not reach this
    /// hook.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        _vm.OnChannelSelectionChanged();
        // Trace visibility is only toggled here while the graph is stopped and has data.
        if (!_vm.IsGraphRunning && _vm.HasGraphData)
            _vm.SetGraphTraceVisibility(Pin.PinNumber, value);
    }
}
