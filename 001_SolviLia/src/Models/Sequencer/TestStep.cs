using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows;
using SolviLia.Helpers;

namespace SolviLia.Models.Sequencer;

/// <summary>
/// One step in the test plan. Action is fixed (picked from a typed palette);
/// the per-action settings live in a Params dictionary with named accessors,
/// so the UI can render a typed editor and a validator can check required
/// fields. Persists as JSON (Params round-trips as a dict).
/// </summary>
public partial class TestStep : ObservableObject
{
    /// <summary>Stable identity, serialized with the step.</summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

    [ObservableProperty] private StepType _action = StepType.None;
    /// <summary>
    /// NameDisplay falls back to Summary, so a name change must refresh it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameDisplay))] private string _name = string.Empty;
    [ObservableProperty] private bool _breakpoint;
    [ObservableProperty] private bool _enabled = true;

    /// <summary>Display number (1, 2, 3…); never serialized.</summary>
    [ObservableProperty] [property: JsonIgnore] private int _stepNumber;

    /// <summary>Nesting depth for loop bodies: 0 = top level, 1 = inside Loop, 2 = inside nested Loop. Never persisted.</summary>
    [ObservableProperty] [property: JsonIgnore] private int _indentLevel;

    /// <summary>Live result while running / after a run. Drives the row's result dot.</summary>
    [ObservableProperty] [property: JsonIgnore] private StepResult _result = StepResult.Idle;

    /// <summary>True for the step currently running. Never persisted.</summary>
    [ObservableProperty] [property: JsonIgnore] private bool _isExecuting;

    /// <summary>Per-step DAQ acquisition result; null when nothing was acquired. Drives the graph button.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanViewGraph))] [property: JsonIgnore]
    private DaqCapture? _daqCapture;

    /// <summary>Per-step acquisition-integrity warning, shown on the row.</summary>
    [ObservableProperty] [property: JsonIgnore] private bool _daqAnalyzeWarning;

    /// <summary>
    /// Board instance this step targets. Empty string = "any board"; non-empty = name of the specific board.
    /// IsBoardIndependent steps always force this back to "" so stale refs don't linger.
    /// </summary>
    [ObservableProperty] private string _boardLabel = string.Empty;

    /// <summary>
    /// Per-step Alarm / Target block, serialized with the step. The setter guards null:
    /// a null value is replaced by a fresh default.
    /// </summary>
    private StepLimit _limit = new();
    public StepLimit Limit
    {
        get => _limit;
        set
        {
            // Reassigning the instance already held raises nothing and leaves the single
            // subscription as it is.
            if (ReferenceEquals(_limit, value)) return;
            // Unhook the outgoing limit so edits to it no longer raise events on this step, and it
            // stops holding a delegate to this step.
            if (_limit != null) _limit.PropertyChanged -= OnLimitChanged;
            // After any assignment Limit is non-null, so readers such as LimitSummary and Clone
            // can dereference it without checks.
            _limit = value ?? new();
            _limit.PropertyChanged += OnLimitChanged;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LimitSummary));
            OnPropertyChanged(nameof(HasLimit));
        }
    }
    public TestStep()
    {
        // The setter only hooks values assigned through it, so the field's initial instance has to
        // be hooked here. Without this, edits to a default limit would not refresh the LIMIT cell.
        _limit.PropertyChanged += OnLimitChanged;
    }
    // Forward the nested object's updates to outer subscribers as if they
    // were updates to TestStep.Limit.
    private void OnLimitChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The Limit reference itself is unchanged, but raising its name refreshes bindings on
        // nested paths such as Limit.Value.
        OnPropertyChanged(nameof(Limit));
        OnPropertyChanged(nameof(LimitSummary));
        OnPropertyChanged(nameof(HasLimit));
    }

    /// <summary>Params key constants, so the literal strings live in one place.</summary>
    private static class K
    {
        /// <summary>
        /// These strings are the keys written to the saved Params dictionary. Changing one stops
        /// existing plans from reading that value back.
        /// </summary>
        public const string Pin = "pin";
        public const string Value = "value";
        public const string Duty = "duty";
        public const string Duration = "duration";
        public const string SquareState = "squareState";
        public const string Frequency = "frequency";
        public const string Text = "text";
        public const string AnalogChannel = "analogChannel";
        public const string StoreIn = "storeIn";
        public const string CsPin = "csPin";
        public const string Bytes = "bytes";
        public const string StoreRxIn = "storeRxIn";
        public const string Address = "address";
        public const string Count = "count";
        public const string UartChannel = "uartChannel";
        public const string Message = "message";
        public const string IncludeInReport = "includeInReport";
        public const string LoopName = "loopName";
        public const string LoopMode = "loopMode";
        public const string LoopCount = "loopCount";
        public const string LoopCondition = "loopCondition";
        public const string DaqChannel1 = "daqChannel1";
        public const string DaqChannel2 = "daqChannel2";
        public const string DaqFrequency = "daqFrequency";
        public const string DaqDuration = "daqDuration";
        public const string DaqFunction = "daqFunction";
        public const string DaqChannel = "daqChannel";
        public const string Variable = "variable";
        public const string Expression = "expression";
        public const string AssertExpression = "assertExpression";
        public const string AssignValue = "assignValue";
        public const string BytesMode = "bytesMode";
    }

    /// <summary>
    /// Keyed by the K constants and read only through Get and SetParam. Several accessors share
    /// keys across actions, e.g. StoreIn for every read step.
    /// </summary>
    public Dictionary<string, string> Params { get; set; } = new();

    // Parameter accessors - use directly in view bindings (Path=Pin, etc.).
    // Setters raise PropertyChanged so summaries/colors refresh.

    [JsonIgnore] public string Pin { get => Get(K.Pin); set => SetParam(K.Pin, value); }
    /// <summary>SetDigital level. Defaults to HIGH.</summary>
    [JsonIgnore] public string DigitalValue { get => Get(K.Value, "HIGH"); set => SetParam(K.Value, value); }
    /// <summary>PWM duty cycle percent.</summary>
    [JsonIgnore] public string Duty { get => Get(K.Duty); set => SetParam(K.Duty, value); }
    /// <summary>
    /// Used by Wait, where the summary shows it in milliseconds.
    /// </summary>
    [JsonIgnore] public string Duration { get => Get(K.Duration); set => SetParam(K.Duration, value); }
    /// <summary>"Start" or "Stop" — drives the action semantics for the Square Wave step.</summary>
    [JsonIgnore] public string SquareState { get => Get(K.SquareState, "Start"); set => SetParam(K.SquareState, value); }
    /// <summary>Square wave frequency in Hz.</summary>
    [JsonIgnore] public string Frequency { get => Get(K.Frequency); set => SetParam(K.Frequency, value); }
    /// <summary>For Comment only. Free text shown in the grid.</summary>
    [JsonIgnore] public string Text { get => Get(K.Text); set => SetParam(K.Text, value); }
    /// <summary>
    /// Holds only the channel number. The summary prefixes "A", so "0" shows as "A0".
    /// </summary>
    [JsonIgnore] public string AnalogChannel { get => Get(K.AnalogChannel); set => SetParam(K.AnalogChannel, value); }
    [JsonIgnore] public string StoreIn { get => Get(K.StoreIn); set => SetParam(K.StoreIn, value); }
    [JsonIgnore] public string CsPin { get => Get(K.CsPin); set => SetParam(K.CsPin, value); }
    [JsonIgnore] public string Bytes { get => Get(K.Bytes); set => SetParam(K.Bytes, value); }
    /// <summary>
    /// How Bytes is interpreted: "HEX" (default, e.g. "FF 03 01") or "ASCII" (literal text, e.g. "HELLO").
    /// Switching the mode on a UartWrite step converts the current Bytes content to the new form
    /// (e.g. "48 45 4C" ↔ "HEL"); content that can't be decoded, or is a variable reference, is left untouched.
    /// </summary>
    [JsonIgnore] public string BytesMode
    {
        // Stored only once changed from the default. An absent key reads as "HEX".
        get => Get(K.BytesMode, "HEX");
        set => SetBytesMode(value);
    }

    /// <summary>
    /// Variable-reference detector injected by the view-model. Null means "not a reference".
    /// </summary>
    [JsonIgnore] public Func<string?, bool>? IsVariableReference { get; set; }

    private void SetBytesMode(string? newMode)
    {
        // Reads through Get, so a step with no stored mode counts as "HEX". The content must be
        // decoded with this old mode before the new one is written.
        var oldMode = BytesMode;
        if (oldMode == newMode) return;
        // Only convert the content on UartWrite, where Bytes is the user-typed payload.
        var oldBytes = Action == StepType.UartWrite ? Bytes : null;
        // Empty Bytes and variable references skip decoding, so only the mode changes. With no
        // detector injected, nothing is treated as a reference.
        byte[]? decoded = string.IsNullOrEmpty(oldBytes) || (IsVariableReference?.Invoke(oldBytes) ?? false)
            ? null
            : (oldMode == "ASCII" ? UartByteFormat.AsciiToBytes(oldBytes) : UartByteFormat.HexToBytes(oldBytes));

        // The mode is passed by name because CallerMemberName would otherwise report
        // "SetBytesMode", and bindings on BytesMode would never refresh.
        SetParam(K.BytesMode, newMode, nameof(BytesMode));

        // A null decode leaves Bytes as it was. Any new mode other than "HEX" is encoded as ASCII.
        if (decoded != null)
            Bytes = newMode == "HEX" ? UartByteFormat.BytesToHex(decoded) : UartByteFormat.BytesToAscii(decoded);
    }
    [JsonIgnore] public string StoreRxIn { get => Get(K.StoreRxIn); set => SetParam(K.StoreRxIn, value); }
    [JsonIgnore] public string Address { get => Get(K.Address); set => SetParam(K.Address, value); }
    [JsonIgnore] public string Count { get => Get(K.Count); set => SetParam(K.Count, value); }
    [JsonIgnore] public string UartChannel { get => Get(K.UartChannel); set => SetParam(K.UartChannel, value); }
    [JsonIgnore] public string Message { get => Get(K.Message); set => SetParam(K.Message, value); }
    /// <summary>
    /// Only the exact text "true" reads as true. Unchecking stores "false" rather than removing the
    /// key.
    /// </summary>
    [JsonIgnore] public bool IncludeInReport { get => Get(K.IncludeInReport) == "true"; set => SetParam(K.IncludeInReport, value ? "true" : "false"); }
    [JsonIgnore] public string LoopName { get => Get(K.LoopName); set => SetParam(K.LoopName, value); }
    /// <summary>"Fixed" (count mode) or "While" (condition mode).</summary>
    [JsonIgnore] public string LoopMode { get => Get(K.LoopMode, "Fixed"); set => SetParam(K.LoopMode, value); }
    /// <summary>
    /// Defaults to "1", so a new Fixed loop summarises as "loop × 1".
    /// </summary>
    [JsonIgnore] public string LoopCount { get => Get(K.LoopCount, "1"); set => SetParam(K.LoopCount, value); }
    [JsonIgnore] public string LoopCondition { get => Get(K.LoopCondition); set => SetParam(K.LoopCondition, value); }
    [JsonIgnore] public string DaqChannel1 { get => Get(K.DaqChannel1); set => SetParam(K.DaqChannel1, value); }
    [JsonIgnore] public string DaqChannel2 { get => Get(K.DaqChannel2, "None"); set => SetParam(K.DaqChannel2, value); }
    [JsonIgnore] public string DaqFrequency { get => Get(K.DaqFrequency); set => SetParam(K.DaqFrequency, value); }
    [JsonIgnore] public string DaqDuration { get => Get(K.DaqDuration); set => SetParam(K.DaqDuration, value); }
    // DaqAnalyze fields.
    [JsonIgnore] public string DaqFunction { get => Get(K.DaqFunction, "daq_mean"); set => SetParam(K.DaqFunction, value); }
    /// <summary>DaqAnalyze's channel param, defaulting to "1".</summary>
    [JsonIgnore] public string DaqChannel { get => Get(K.DaqChannel, "1"); set => SetParam(K.DaqChannel, value); }
    [JsonIgnore] public string Variable { get => Get(K.Variable); set => SetParam(K.Variable, value); }
    [JsonIgnore] public string Expression { get => Get(K.Expression); set => SetParam(K.Expression, value); }
    /// <summary>Check's expression to evaluate.</summary>
    [JsonIgnore] public string AssertExpression { get => Get(K.AssertExpression); set => SetParam(K.AssertExpression, value); }
    [JsonIgnore] public string AssignValue { get => Get(K.AssignValue); set => SetParam(K.AssignValue, value); }

    /// <summary>
    /// Rewrites every direct reference to a variable from <paramref name="oldName"/> to
    /// <paramref name="newName"/> across this step's parameters and its Limit fields.
    /// Case-insensitive match on the whole value; expressions that mention the old name are not updated.
    /// </summary>
    public void RenameDirectReference(string oldName, string newName)
    {
        void Sync(string? current, Action<string> set)
        {
            // Matches the whole value ignoring case, e.g. oldName "temp" also renames a field
            // holding "Temp". The setter runs only on a match, so unrelated fields raise nothing.
            if (string.Equals(current, oldName, System.StringComparison.OrdinalIgnoreCase)) set(newName);
        }
        Sync(StoreIn, v => StoreIn = v);
        Sync(StoreRxIn, v => StoreRxIn = v);
        Sync(Duration, v => Duration = v);
        Sync(Duty, v => Duty = v);
        Sync(Frequency, v => Frequency = v);
        Sync(Count, v => Count = v);
        Sync(LoopCount, v => LoopCount = v);
        Sync(DaqFrequency, v => DaqFrequency = v);
        Sync(DaqDuration, v => DaqDuration = v);
        Sync(Bytes, v => Bytes = v);
        // SetDigital's Value slot may point at a variable as well as HIGH/LOW.
        Sync(DigitalValue, v => DigitalValue = v);
        Sync(Address, v => Address = v);
        Sync(AssignValue, v => AssignValue = v);
        // The target of Assign / Math / String steps.
        Sync(Variable, v => Variable = v);
        // Limit fields are checked too, so a renamed variable used as a threshold or expected text
        // follows the rename.
        if (Limit != null)
        {
            Sync(Limit.Value, v => Limit.Value = v);
            Sync(Limit.RangeMin, v => Limit.RangeMin = v);
            Sync(Limit.RangeMax, v => Limit.RangeMax = v);
            Sync(Limit.StringText, v => Limit.StringText = v);
        }
    }

    /// <summary>Copy of the step with its own Params dictionary and its own copy of the Limit settings.</summary>
    public TestStep Clone() => new()
    {
        Params = new Dictionary<string, string>(Params),
        Name = Name,
        Action = Action,
        Enabled = Enabled,
        BoardLabel = BoardLabel,
        Limit = new()
        {
            Mode = Limit.Mode,
            BoolExpected = Limit.BoolExpected,
            UseRange = Limit.UseRange,
            Operator = Limit.Operator,
            Value = Limit.Value,
            RangeMin = Limit.RangeMin,
            RangeMax = Limit.RangeMax,
            StringMatch = Limit.StringMatch,
            StringText = Limit.StringText,
            Formula = Limit.Formula,
        },
    };

    /// <summary>
    /// A key holding an empty string reads as missing and yields the fallback. Example: LoopCount
    /// with "" stored returns "1".
    /// </summary>
    private string Get(string key, string fallback = "") =>
        Params.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : fallback;

    private void SetParam(string key, string? value, [CallerMemberName] string? prop = null)
    {
        // A missing key compares as null, so clearing an absent parameter raises nothing. Writing
        // a value equal to an accessor's fallback (e.g. "HIGH") stores it explicitly.
        if (System.Collections.Generic.CollectionExtensions.GetValueOrDefault(Params, key) == value) return;
        // Null or empty removes the key, so these setters never leave empty strings in Params and
        // the saved JSON keeps only parameters that were set.
        if (string.IsNullOrEmpty(value)) Params.Remove(key);
        else Params[key] = value;
        // The view binds straight to the Params accessors, so raise the
        // property itself and the computed columns.
        if (prop != null) OnPropertyChanged(prop);
        // Runs even when no property name is known, so the summary, name and missing-field columns
        // always follow any Params write.
        RaiseComputed();
    }

    /// <summary>
    /// Refresh every computed display column.
    /// </summary>
    public void RaiseComputed()
    {
        // Only columns computed from Params are raised here. Limit-derived columns are raised by
        // OnLimitChanged and OnActionChanged.
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(NameDisplay));
        OnPropertyChanged(nameof(HasMissingFields));
        OnPropertyChanged(nameof(MissingFieldsTooltip));
        OnPropertyChanged(nameof(IsDaqChannelClash));
    }

    /// <summary>True when a DAQ Acquire step has the same channel in both CH1 and CH2 slots. Both "None" and empty mean "not configured".</summary>
    [JsonIgnore]
    public bool IsDaqChannelClash =>
        Action == StepType.DaqAcquire
        && DaqChannel2 is not ("None" or "")
        && string.Equals(DaqChannel1, DaqChannel2, System.StringComparison.Ordinal)
        && !string.IsNullOrEmpty(DaqChannel1);

    /// <summary>Computed left margin for loop visuals: IndentLevel × 18 px.</summary>
    [JsonIgnore] public Thickness IndentMargin => new(IndentLevel * 18, 0, 0, 0);
    [JsonIgnore] public bool IsDaqAcquire => Action == StepType.DaqAcquire;
    /// <summary>True when there's a captured DaqCapture AND it's a DaqAcquire step.</summary>
    [JsonIgnore] public bool CanViewGraph => Action == StepType.DaqAcquire && DaqCapture != null;
    /// <summary>
    /// Any non-empty text counts as an error for HasValidationError.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasValidationError))] [property: JsonIgnore] private string _validationError = string.Empty;
    [JsonIgnore] public bool HasValidationError => !string.IsNullOrEmpty(ValidationError);

    /// <summary>What this step publishes for a Limit (Alarm/Target) to evaluate — decided by the action alone.</summary>
    [JsonIgnore]
    public LimitOutputKind OutputKind =>
        Action switch
        {
            StepType.ReadDigital => LimitOutputKind.Bool,
            StepType.ReadAnalog or StepType.DaqAnalyze or StepType.MathOperation => LimitOutputKind.Numeric,
            StepType.SendSpi or StepType.SpiSlaveRead or StepType.I2cRead or StepType.I2cSlaveRead or StepType.UartRead or StepType.StringOperation => LimitOutputKind.String,
            _ => LimitOutputKind.None,
        };

    /// <summary>
    /// Depends only on Action, so a limit is offered even while its Mode is None. LimitSummary
    /// handles that case separately.
    /// </summary>
    [JsonIgnore] public bool HasLimit => OutputKind != LimitOutputKind.None;
    [JsonIgnore] public bool IsBoolOutput => OutputKind == LimitOutputKind.Bool;
    [JsonIgnore] public bool IsNumericOutput => OutputKind == LimitOutputKind.Numeric;
    [JsonIgnore] public bool IsStringOutput => OutputKind == LimitOutputKind.String;

    /// <summary>Compact limit line for the LIMIT cell. Formula shows the expression verbatim; "—" when disabled or not applicable.</summary>
    [JsonIgnore]
    public string LimitSummary
    {
        get
        {
            // Numeric examples: a range with no minimum shows "?..3.3", and an operator limit
            // shows "value >= 2". String limits lowercase the match mode, e.g. contains "OK".
            if (!HasLimit || Limit.Mode == LimitMode.None) return "—";
            if (Limit.Mode == LimitMode.Formula)
                return string.IsNullOrWhiteSpace(Limit.Formula) ? "formula …" : Limit.Formula;
            return OutputKind switch
            {
                LimitOutputKind.Bool => "value == " + (Limit.BoolExpected ? "True" : "False"),
                LimitOutputKind.Numeric => Limit.UseRange
                    ? $"{Or(Limit.RangeMin, "?")}..{Or(Limit.RangeMax, "?")}"
                    : "value " + Limit.Operator + " " + Or(Limit.Value, "?"),
                LimitOutputKind.String => Limit.StringMatch.ToLowerInvariant() + " \"" + Limit.StringText + "\"",
                _ => "—",
            };
        }
    }

    // ---------- computed display ----------

    /// <summary>Left-most grid column: the typed name, falling back to the one-line summary when no name was typed.</summary>
    [JsonIgnore] public string NameDisplay => !string.IsNullOrWhiteSpace(Name) ? Name : Summary;

    /// <summary>
    /// Param fields that are blank for this step's Action. Drives the amber border + tooltip
    /// so the operator sees problems before running.
    /// </summary>
    public IReadOnlyList<string> GetMissingFields()
    {
        var missing = new List<string>();
        // Whitespace-only values count as missing here, although Get returns them as set.
        void Req(string label, string? value) { if (string.IsNullOrWhiteSpace(value)) missing.Add(label); }
        switch (Action)
        {
            // Action types with no case here, such as LoopEnd and Comment, never report missing
            // fields.
            case StepType.None: missing.Add("Action"); break;
            case StepType.Wait:
                Req("Duration", Duration);
                break;
            case StepType.SetDigital:
                Req("Pin", Pin);
                break;
            case StepType.ReadDigital:
                Req("Pin", Pin);
                break;
            case StepType.ReadAnalog:
                Req("Channel", AnalogChannel);
                break;
            case StepType.SetPwm:
                Req("Pin", Pin);
                Req("Duty", Duty);
                break;
            case StepType.SquareWave:
                Req("Pin", Pin);
                // SquareState defaults to "Start", so Frequency is required unless Stop is chosen
                // explicitly.
                if (SquareState != "Stop") Req("Frequency", Frequency);
                break;
            case StepType.SendSpi:
                Req("CS Pin", CsPin);
                Req("Bytes", Bytes);
                break;
            case StepType.I2cWrite:
                Req("Address", Address);
                Req("Bytes", Bytes);
                break;
            case StepType.I2cRead:
                Req("Address", Address);
                Req("Count", Count);
                break;
            case StepType.I2cLoadTx:
                Req("Bytes", Bytes);
                break;
            case StepType.UartWrite:
                Req("Channel", UartChannel);
                Req("Bytes", Bytes);
                break;
            case StepType.UartRead:
                Req("Channel", UartChannel);
                break;
            case StepType.UartClearBuffer:
                Req("Channel", UartChannel);
                break;
            case StepType.DaqAcquire:
                Req("Channel 1", DaqChannel1);
                Req("Frequency", DaqFrequency);
                Req("Duration", DaqDuration);
                break;
            case StepType.LoopStart:
                // LoopMode defaults to "Fixed" and LoopCount to "1", so a fixed loop with no count
                // stored is never flagged.
                if (LoopMode == "While") Req("Condition", LoopCondition); else Req("Count", LoopCount);
                break;
            case StepType.Check: Req("Expression", AssertExpression); break;
            case StepType.Log: Req("Message", Message); break;
            case StepType.OperatorPrompt: Req("Message", Message); break;
            case StepType.Assign: Req("Variable", Variable); Req("Value", AssignValue); break;
            case StepType.MathOperation: Req("Variable", Variable); Req("Expression", Expression); break;
            case StepType.StringOperation: Req("Variable", Variable); Req("Expression", Expression); break;
        }
        return missing;
    }

    /// <summary>
    /// Rebuilds the full list on every read. RaiseComputed notifies this together with the tooltip
    /// so both stay in step.
    /// </summary>
    [JsonIgnore] public bool HasMissingFields => GetMissingFields().Count > 0;

    /// <summary>Tooltip text listing which fields are still missing.</summary>
    [JsonIgnore]
    public string MissingFieldsTooltip
    {
        get
        {
            var missing = GetMissingFields();
            return missing.Count == 0 ? string.Empty : "Missing: " + string.Join(", ", missing);
        }
    }

    /// <summary>Short type name shown in the ACTION column.</summary>
    [JsonIgnore]
    public string ActionDisplay => Action switch
    {
        StepType.None => "",
        StepType.Wait => "Wait",
        StepType.SetDigital => "Set — Digital",
        StepType.ReadDigital => "Read — Digital",
        StepType.ReadAnalog => "Read — Analog",
        StepType.SetPwm => "Set — PWM",
        StepType.SquareWave => "Set — Square Wave",
        StepType.SendSpi => "SPI Send",
        StepType.SpiSlaveRead => "SPI Slave Read",
        StepType.SpiClearBuffer => "SPI Clear",
        StepType.I2cWrite => "I2C Write",
        StepType.I2cRead => "I2C Read",
        StepType.I2cSlaveRead => "I2C Slave Read",
        StepType.I2cLoadTx => "I2C Load TX",
        StepType.I2cClearBuffer => "I2C Clear",
        StepType.UartWrite => "UART Write",
        StepType.UartRead => "UART Read",
        StepType.UartClearBuffer => "UART Clear",
        StepType.DaqAcquire => "DAQ Acquire",
        StepType.DaqAnalyze => "DAQ Analyze",
        StepType.LoopStart => "Loop Start",
        StepType.LoopEnd => "Loop End",
        StepType.Check => "Check",
        StepType.Log => "Log",
        StepType.Comment => "Comment",
        StepType.OperatorPrompt => "Operator Prompt",
        StepType.Assign => "Assign",
        StepType.MathOperation => "Math Operation",
        StepType.StringOperation => "String Operation",
        _ => Action.ToString()
    };

    /// <summary>True for step types that don't run on any board.</summary>
    [JsonIgnore]
    public bool IsBoardIndependent => Action switch
    {
        StepType.None or StepType.Wait or StepType.DaqAnalyze
            or StepType.Log or StepType.Comment
            or StepType.LoopStart or StepType.LoopEnd
            or StepType.Check or StepType.OperatorPrompt
            or StepType.Assign or StepType.MathOperation
               or StepType.StringOperation => true,
        _ => false,
    };

    /// <summary>Refreshes everything derived from Action; board-independent steps drop their board label.</summary>
    partial void OnActionChanged(StepType value)
    {
        // Every property derived from Action must be raised here. A new Action-based property left
        // off this list would show stale values in the grid after the action changes.
        OnPropertyChanged(nameof(ActionDisplay));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(NameDisplay));
        OnPropertyChanged(nameof(IsBoardIndependent));
        OnPropertyChanged(nameof(HasMissingFields));
        OnPropertyChanged(nameof(MissingFieldsTooltip));
        OnPropertyChanged(nameof(OutputKind));
        OnPropertyChanged(nameof(HasLimit));
        OnPropertyChanged(nameof(LimitSummary));
        OnPropertyChanged(nameof(IsBoolOutput));
        OnPropertyChanged(nameof(IsNumericOutput));
        OnPropertyChanged(nameof(IsStringOutput));
        OnPropertyChanged(nameof(IsDaqChannelClash));
        OnPropertyChanged(nameof(IsDaqAcquire));
        OnPropertyChanged(nameof(CanViewGraph));
        // Runs after the notifications and only on an action change. Switching back to a board
        // action leaves the label empty rather than restoring it.
        if (IsBoardIndependent && !string.IsNullOrEmpty(BoardLabel)) BoardLabel = string.Empty;
    }

    /// <summary>Refreshes IndentMargin.</summary>
    partial void OnIndentLevelChanged(int value)
    {
        // Example: level 2 gives a 36 px left margin.
        OnPropertyChanged(nameof(IndentMargin));
    }

    /// <summary>
    /// One-line summary of the step and its parameters, shown in the PARAMETERS column.
    /// </summary>
    [JsonIgnore]
    public string Summary => Action switch
    {
        StepType.None => "",
        StepType.Wait => "wait " + Or(Duration, "?") + " ms",
        StepType.SetDigital => PinName(Pin) + " = " + DigitalValue,
        StepType.ReadDigital => PinName(Pin) + " → " + Or(StoreIn, "value"),
        StepType.ReadAnalog => "A" + Or(AnalogChannel, "?") + " → " + Or(StoreIn, "voltage"),
        StepType.SetPwm => PinName(Pin) + " = " + Or(Duty, "?") + "%",
        StepType.SquareWave => SquareState == "Stop"
            ? "SQW " + PinName(Pin) + " stop"
            : $"SQW {PinName(Pin)} @ {Or(Frequency, "?")} Hz",
        StepType.SendSpi => "SPI CS" + Or(CsPin, "?") + ": " + Or(Bytes, "—"),
        StepType.SpiSlaveRead => "SPI slave → " + Or(StoreIn, "value"),
        StepType.SpiClearBuffer => "SPI clear",
        StepType.I2cWrite => "I2C 0x" + Or(Address, "?") + ": " + Or(Bytes, "—"),
        StepType.I2cRead => $"I2C 0x{Or(Address, "?")} × {Or(Count, "?")} → {Or(StoreIn, "value")}",
        StepType.I2cSlaveRead => "I2C slave → " + Or(StoreIn, "value"),
        StepType.I2cLoadTx => "I2C loadTX " + Or(Bytes, "—"),
        StepType.I2cClearBuffer => "I2C clear",
        StepType.UartWrite => "UART" + Or(UartChannel, "?") + ": " + Or(Bytes, "—"),
        StepType.UartRead => "UART" + Or(UartChannel, "?") + " → " + Or(StoreIn, "value"),
        StepType.UartClearBuffer => "UART" + Or(UartChannel, "?") + " clear",
        StepType.DaqAcquire => "DAQ A" + Or(DaqChannel1, "?")
            + (DaqChannel2 is "None" or "" ? "" : ",A" + DaqChannel2)
            + $" @{Or(DaqFrequency, "?")}Hz {Or(DaqDuration, "?")}s",
        StepType.DaqAnalyze => DaqFunction + "(" + DaqChannel + ") → " + Or(StoreIn, "value"),
        StepType.LoopStart => LoopMode == "While"
            ? Or(LoopName, "loop") + ": while " + Or(LoopCondition, "…")
            : Or(LoopName, "loop") + " × " + Or(LoopCount, "1"),
        StepType.LoopEnd => "end loop",
        StepType.Check => Or(AssertExpression, "check …"),
        StepType.Log => "log: " + Or(Message, "…"),
        StepType.Comment => "// " + Or(Text, "comment"),
        StepType.OperatorPrompt => "PROMPT: " + Or(Message, "…"),
        StepType.Assign => Or(Variable, "var") + " := " + Or(AssignValue, "…"),
        StepType.MathOperation => Or(Variable, "var") + " = " + Or(Expression, "…"),
        StepType.StringOperation => Or(Variable, "var") + " = " + Or(Expression, "…"),
        _ => ActionDisplay,
    };

    /// <summary>
    /// Treats whitespace as blank, unlike Get. Example: Or("  ", "?") gives "?".
    /// </summary>
    private static string Or(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
    /// <summary>
    /// Example: "13" gives "D13", and blank gives "D?".
    /// </summary>
    private static string PinName(string? pin) => string.IsNullOrWhiteSpace(pin) ? "D?" : "D" + pin;
}
