using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.ViewModels.Sequencer;

/// <summary>
/// Immutable name/type/description triple; set only by the constructor.
/// </summary>
public sealed class BuiltinVarInfo
{
    public string Name        { get; }
    public string TypeDisplay { get; }
    public string Description { get; }
    public BuiltinVarInfo(string name, string typeDisplay, string description)
        { Name = name; TypeDisplay = typeDisplay; Description = description; }
}

public sealed class SeqSuggestion
{
    public string Value   { get; }
    public string Display { get; }
    public SeqSuggestion(string value, string display) { Value = value; Display = display; }
}

public sealed class SeqChoice
{
    public string Value   { get; }
    public string Display { get; }
    public SeqChoice(string value, string display) { Value = value; Display = display; }
}

public partial class SeqPinChoice : ObservableObject
{
    /// <summary>
    /// Value is fixed. Display, selectability, reason and detail raise change notifications, so the
    /// UI updates without replacing the choice.
    /// </summary>
    public string Value { get; }
    [ObservableProperty] private string _display;
    [ObservableProperty] private bool   _isSelectable;
    [ObservableProperty] private string _disabledReason;
    [ObservableProperty] private string _detail;

    /// <summary>
    /// Defaults to selectable, with an empty reason and detail.
    /// </summary>
    public SeqPinChoice(string value, string display,
                        bool isSelectable = true, string disabledReason = "", string detail = "")
    {
        Value          = value;
        _display       = display;
        _isSelectable  = isSelectable;
        _disabledReason = disabledReason;
        _detail        = detail;
    }
}
