using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.Models;

/// <summary>
/// Observable state for a single PWM-capable pin.
/// </summary>
public partial class PwmPinState : ObservableObject
{
    /// <summary>Physical Arduino pin number.</summary>
    public int PinNumber { get; }

    /// <summary>Display label (e.g., "D9").</summary>
    public string PinLabel => $"D{PinNumber}";

    /// <summary>Pre-calculated frequency in Hz for this pin.</summary>
    public double FrequencyHz { get; }

    /// <summary>Frequency as display string (e.g., "976 Hz").</summary>
    public string FrequencyDisplay { get; }

    /// <summary>True if the pin is active for PWM output.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    private bool _isEnabled;

    /// <summary>True if IsEnabled is true (convenience for ToggleSwitch binding).</summary>
    public bool IsActive => IsEnabled;

    /// <summary>True while waiting for set acknowledgement from device.</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Current duty cycle as a percentage (0–100).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DutyCycleText))]
    private int _dutyCycle;

    /// <summary>Display text for duty cycle (e.g., "42%").</summary>
    public string DutyCycleText => $"{DutyCycle}%";

    /// <summary>True if the pin's timer is currently running.</summary>
    [ObservableProperty]
    private bool _isRunning;

    /// <summary>True if the pin is currently visible in the panel (not filtered out).</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    /// <summary>True if another enabled pin shares the same label.</summary>
    [ObservableProperty]
    private bool _hasConflict;

    /// <summary>Conflict description (e.g., "Conflicts with D9: Label Name").</summary>
    [ObservableProperty]
    private string _conflictMessage = "";

    /// <summary>Custom label for this pin (e.g., "Motor A", "LED Strip").</summary>
    [ObservableProperty]
    private string _customLabel = "";

    /// <summary>Creates a new PWM pin state.</summary>
    /// <param name="pinNumber">Physical pin number.</param>
    /// <param name="frequencyHz">Fixed frequency for this pin (pre-calculated).</param>
    public PwmPinState(int pinNumber, double frequencyHz)
    {
        // Only the pin number and frequency are set here. The pin starts disabled, not running,
        // with a 0% duty cycle and no label.
        PinNumber = pinNumber;
        FrequencyHz = frequencyHz;
        // Formatted once, because FrequencyHz has no setter. F0 rounds to whole hertz, so 490.2
        // shows as "490 Hz" and 976.5625 shows as "977 Hz".
        FrequencyDisplay = $"{frequencyHz:F0} Hz";
    }
}
