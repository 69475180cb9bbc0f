using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.Models;

public partial class SquareWavePinState : ObservableObject
{
    public int PinNumber { get; }
    public string PinLabel => $"D{PinNumber}";
    /// <summary>
    /// G4 keeps four significant digits: 1500 shows as 1.5 kHz, 2345678 as 2.346 MHz.
    /// </summary>
    public string FrequencyDisplay => FrequencyHz >= 1_000_000 ? $"{FrequencyHz / 1_000_000.0:G4} MHz" : FrequencyHz >= 1_000 ? $"{FrequencyHz / 1_000.0:G4} kHz" : $"{FrequencyHz} Hz";

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _hasConflict;

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private string _conflictMessage = "";

    [ObservableProperty]
    private string _customLabel = "";

    [ObservableProperty]
    private int _frequencyHz = 1000;

    /// <summary>
    /// FrequencyDisplay is computed, so bindings refresh only when this raises its change.
    /// </summary>
    partial void OnFrequencyHzChanged(int value) => OnPropertyChanged(nameof(FrequencyDisplay));

    public SquareWavePinState(int pinNumber) => PinNumber = pinNumber;
}
