using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.Models;

/// <summary>
/// Represents a single digital pin configuration.
/// </summary>
public partial class PinState : ObservableObject
{
    /// <summary>Physical Arduino pin number (0-13).</summary>
    public int PinNumber { get; }

    /// <summary>Display label (e.g., "D13").</summary>
    public string PinLabel => $"D{PinNumber}";

    /// <summary>True if the pin is board-reserved (RX/TX). Not editable.</summary>
    public bool IsReserved { get; }

    /// <summary>True if the pin supports hardware PWM.</summary>
    public bool IsPwm { get; }

    /// <summary>Whether the user has enabled this pin for monitoring.</summary>
    [ObservableProperty]
    private bool _isEnabled = true;

    /// <summary>True if the pin is currently visible in the panel (not filtered out).</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    /// <summary>Custom label for this pin (e.g., "Motor A", "Sensor").</summary>
    [ObservableProperty]
    private string _customLabel = "";

    /// <summary>True if another enabled pin shares the same label.</summary>
    [ObservableProperty]
    private bool _hasConflict;

    /// <summary>Conflict description (e.g., "Conflicts with D14: Label Name").</summary>
    [ObservableProperty]
    private string _conflictMessage = "";

    /// <summary>True if this pin is set as Output (D.OUT), false if Input (D.IN).</summary>
    [ObservableProperty]
    private bool _isOutput;

    /// <summary>Current logical value: false = LOW, true = HIGH.</summary>
    [ObservableProperty]
    private bool _value;

    /// <summary>True while waiting for a device response.</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Creates a new digital pin state.</summary>
    /// <param name="pinNumber">Physical pin number (0-13).</param>
    /// <param name="isReserved">True if the pin is reserved by the board.</param>
    /// <param name="isPwm">True if the pin supports hardware PWM.</param>
    public PinState(int pinNumber, bool isReserved = false, bool isPwm = false)
    {
        // PinNumber is fixed for the life of the object, so PinLabel never changes; pin 13 always
        // shows as "D13".
        PinNumber  = pinNumber;
        IsReserved = isReserved;
        IsPwm      = isPwm;
        // Writing the backing field directly skips OnIsEnabledChanged, so no change notifications
        // fire during construction. Reserved pins start disabled and all others start enabled.
        // IsActive also checks IsReserved, so a reserved pin stays inactive even if IsEnabled is
        // later set to true.
        _isEnabled = !isReserved;
    }

    /// <summary>True if the pin is enabled and not reserved — used as the IsChecked binding.</summary>
    public bool IsActive => IsEnabled && !IsReserved;

    /// <summary>Called when IsEnabled changes — also notifies IsActive.</summary>
    partial void OnIsEnabledChanged(bool value) => OnPropertyChanged(nameof(IsActive));

    /// <summary>Display text for the current direction: "IN" or "OUT".</summary>
    public string DirectionText => IsOutput ? "OUT" : "IN";

    /// <summary>Called when IsOutput changes — notifies DirectionText.</summary>
    partial void OnIsOutputChanged(bool value) => OnPropertyChanged(nameof(DirectionText));
}
