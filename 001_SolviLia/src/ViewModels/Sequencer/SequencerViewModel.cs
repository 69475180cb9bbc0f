/*
 * Holds the sequencer editor state (steps, variables, board choices, run and report settings) and
 * runs plans through a SequencerEngine on a worker thread. Engine events arrive off the UI thread
 * and go through Ui before they touch bound properties. Every change to the step list renumbers
 * the steps and recomputes loop indentation. Board choices are recomputed from the boards panel,
 * from the overview's row changes and from the labels that steps use. Before each run, the steps,
 * the variables, the stop flag and a label-to-connection resolver are captured on the UI thread.
 * The engine's outcome then becomes a report that SaveReport writes as PDF, CSV or both.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SolviLia.Models;
using SolviLia.Models.Sequencer;
using SolviLia.Services;
using SolviLia.Services.Sequencer;
using SolviLia.Views.Sequencer;

namespace SolviLia.ViewModels.Sequencer;

/// <summary>
/// An immutable name, type text and description for one builtin variable.
/// </summary>
public sealed class BuiltinVarInfo
{
    public string Name        { get; }
    public string TypeDisplay { get; }
    public string Description { get; }
    public BuiltinVarInfo(string name, string typeDisplay, string description)
        { Name = name; TypeDisplay = typeDisplay; Description = description; }
}

/// <summary>
/// An immutable value and display pair.
/// </summary>
public sealed class SeqSuggestion
{
    public string Value   { get; }
    public string Display { get; }
    public SeqSuggestion(string value, string display) { Value = value; Display = display; }
}

/// <summary>
/// An immutable value and display pair, with the same shape as SeqSuggestion.
/// </summary>
public sealed class SeqChoice
{
    public string Value   { get; }
    public string Display { get; }
    public SeqChoice(string value, string display) { Value = value; Display = display; }
}

public partial class SeqPinChoice : ObservableObject
{
    /// <summary>
    /// Value is fixed at construction; the display, selectability, reason and detail can change and
    /// notify the view.
    /// </summary>
    public string Value { get; }
    [ObservableProperty] private string _display;
    [ObservableProperty] private bool   _isSelectable;
    [ObservableProperty] private string _disabledReason;
    [ObservableProperty] private string _detail;

    /// <summary>
    /// The constructor writes the backing fields directly, so no change notifications fire during
    /// construction.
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

/// <summary>
/// The Sequencer workspace: the plan being edited (steps and variables), its file, the run through
/// <see cref="SequencerEngine"/> and the run report.
/// </summary>
public partial class SequencerViewModel : ObservableObject
{
    private readonly BoardsPanelViewModel _boardsPanel;
    private readonly SequencerEngine _engine;
    /// <summary>
    /// Non-null only while a full run or a single-step run is in progress; Stop cancels it, and the
    /// run's finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The view's multi-selection, copied by SetSelectedSteps. RemoveSteps prefers it over
    /// SelectedStep.
    /// </summary>
    private IReadOnlyList<TestStep> _selectedSteps = Array.Empty<TestStep>();
    /// <summary>
    /// Not edited here: ImportPlan sets these and ExportPlan writes them back, so a load-then-save
    /// keeps them. For a plan never loaded, _created is the time this view model was built.
    /// </summary>
    private string _description = string.Empty;
    private DateTime _created = DateTime.Now;

    public ObservableCollection<TestStep> Steps { get; } = new();
    public ObservableCollection<SequencerVariable> Variables { get; } = new();
    public ObservableCollection<BoardChoice> BoardChoices { get; } = new();
    public BoardOverviewViewModel BoardOverview { get; }

    /// <summary>Action picker items: a header per group followed by its actions.</summary>
    public IReadOnlyList<object> ActionOptions { get; }
    /// <summary>
    /// Every LimitMode value, in enum order, for a picker.
    /// </summary>
    public IReadOnlyList<LimitMode> LimitModes { get; } = Enum.GetValues<LimitMode>();

    [ObservableProperty] private TestStep? _selectedStep;
    [ObservableProperty] private SequencerVariable? _selectedVariable;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private bool _stopOnFirstFailure;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private string _runConsole = string.Empty;
    /// <summary>
    /// Null while the plan has never been saved or opened; SavePlan then goes through Save As.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PlanName))] private string? _currentFile;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SaveReportCommand))] private SequencerRunReport? _lastReport;
    [ObservableProperty] private ReportSettings _reportSettings = new();

    /// <summary>
    /// Layout sizes for the console panel and the step grid columns.
    /// </summary>
    [ObservableProperty] private double _runConsoleHeight = 140;
    [ObservableProperty] private double _colNameWidth = 180;
    [ObservableProperty] private double _colBoardWidth = 90;
    [ObservableProperty] private double _colActionWidth = 130;
    [ObservableProperty] private double _colResultWidth = 80;

    /// <summary>The plan file's name without extension; the report's session name.</summary>
    public string PlanName => CurrentFile is null ? "session" : Path.GetFileNameWithoutExtension(CurrentFile);

    /// <summary>Loop index builtins of the plan, which no variable may be named.</summary>
    public IEnumerable<string> ReservedLoopIndexNames => Steps
        .Where(s => s.Action == StepType.LoopStart && !string.IsNullOrWhiteSpace(s.LoopName))
        .Select(s => s.LoopName + "_index");

    /// <summary>
    /// The engine and its VariableStore both receive Ui, so any call they make back to the UI
    /// thread waits until it is done.
    /// </summary>
    public SequencerViewModel(BoardsPanelViewModel boardsPanel)
    {
        _boardsPanel = boardsPanel;
        _engine = new SequencerEngine(new SequencerExpressionService(), new VariableStore(Ui), Ui);
        // Every engine event is wrapped in Ui because the engine raises them on the run thread.
        _engine.ConsoleLine += line => Ui(() => AppendConsole(line));
        _engine.LogLine += line => Ui(() => AppendConsole("Log: " + line));
        _engine.StatusProgress += text => Ui(() => StatusText = text);
        _engine.CurrentStepChanged += n => Ui(() => StatusText = $"Running step {n}");
        _engine.RunStateChanged += state => Ui(() => IsPaused = state == SequencerRunState.Paused);

        // Group order and member order here set the order of the action picker.
        var groups = new (string Name, StepType[] Types)[]
        {
            ("Digital / Analog", [StepType.SetDigital, StepType.ReadDigital, StepType.ReadAnalog, StepType.SetPwm, StepType.SquareWave]),
            ("SPI", [StepType.SendSpi, StepType.SpiSlaveRead, StepType.SpiClearBuffer]),
            ("I2C", [StepType.I2cWrite, StepType.I2cRead, StepType.I2cSlaveRead, StepType.I2cLoadTx, StepType.I2cClearBuffer]),
            ("UART", [StepType.UartWrite, StepType.UartRead, StepType.UartClearBuffer]),
            ("DAQ", [StepType.DaqAcquire, StepType.DaqAnalyze]),
            ("Logic", [StepType.Assign, StepType.MathOperation, StepType.StringOperation, StepType.Check]),
            ("Flow", [StepType.Wait, StepType.LoopStart, StepType.LoopEnd, StepType.Log, StepType.Comment, StepType.OperatorPrompt]),
        };
        var options = new List<object>();
        foreach (var (name, types) in groups)
        {
            options.Add(new StepTypeHeader(name));
            // The display text comes from a throwaway TestStep's ActionDisplay, so the picker
            // shows the same text as a step with that action.
            options.AddRange(types.Select(t => new StepTypeOption(t, new TestStep { Action = t }.ActionDisplay, name)));
        }
        ActionOptions = options;

        // Attached before any step exists, so every step added later gets its handlers and is
        // renumbered.
        Steps.CollectionChanged += OnStepsChanged;
        BoardOverview = new BoardOverviewViewModel(boardsPanel);
        // The overview rebuilds its rows whenever a card's label or connection changes.
        BoardOverview.Boards.CollectionChanged += (_, _) => RefreshBoardChoices();
        RefreshBoardChoices();
    }

    /// <summary>Runs on the UI thread, waiting for it when called from the run thread.</summary>
    private static void Ui(Action action)
    {
        // Invoke is synchronous, so the run thread waits for each console line or status update;
        // lines therefore appear in the order the engine produced them. With no Application, the
        // action runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    /// <summary>
    /// Each line ends with a newline, so the next line starts on its own row.
    /// </summary>
    private void AppendConsole(string line) => RunConsole += line + Environment.NewLine;

    /// <summary>
    /// Brings the overview and the board choices up to date when the workspace is shown.
    /// </summary>
    public void OnActivated()
    {
        BoardOverview.Refresh();
        RefreshBoardChoices();
    }

    /// <summary>
    /// The selection is copied, so later changes to the view's selection object do not reach
    /// _selectedSteps.
    /// </summary>
    public void SetSelectedSteps(IEnumerable<TestStep> steps)
    {
        _selectedSteps = steps.ToList();
        SelectedCount = _selectedSteps.Count;
    }

    // ---------- steps ----------

    private void OnStepsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // New steps get a variable-name test that reads Variables at call time and compares names
        // case-insensitively, so variables added later are recognised.
        if (e.OldItems != null)
            foreach (TestStep s in e.OldItems) s.PropertyChanged -= OnStepPropertyChanged;
        if (e.NewItems != null)
            foreach (TestStep s in e.NewItems)
            {
                s.PropertyChanged += OnStepPropertyChanged;
                s.IsVariableReference = name => Variables.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        // Runs after every add, remove, move or clear.
        Renumber();
    }

    private void OnStepPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the action affects numbering and indentation, because only LoopStart and LoopEnd
        // move the depth.
        if (e.PropertyName == nameof(TestStep.Action)) Renumber();
    }

    /// <summary>Keeps StepNumber and the loop-body IndentLevel in step with the list.</summary>
    private void Renumber()
    {
        // A LoopEnd dedents before taking its level, so it lines up with its LoopStart; a
        // LoopStart indents after, so its body sits one level deeper. For [LoopStart, Wait,
        // LoopEnd, Log], the levels are 0, 1, 0, 0 and the numbers are 1 to 4. A LoopEnd with no
        // open loop stays at 0.
        var depth = 0;
        for (var i = 0; i < Steps.Count; i++)
        {
            var s = Steps[i];
            if (s.Action == StepType.LoopEnd && depth > 0) depth--;
            s.StepNumber = i + 1;
            s.IndentLevel = depth;
            if (s.Action == StepType.LoopStart) depth++;
        }
    }

    [RelayCommand]
    private void AddStep()
    {
        var step = new TestStep();
        // Inserts after the selected step, or appends when nothing is selected; the new step then
        // becomes the selection.
        var at = SelectedStep is null ? Steps.Count : Steps.IndexOf(SelectedStep) + 1;
        Steps.Insert(at, step);
        SelectedStep = step;
    }

    [RelayCommand]
    private void RemoveSteps()
    {
        // The multi-selection wins; otherwise the single selected step is removed; otherwise
        // nothing is. The loop walks a copy, so removals cannot disturb the list being iterated.
        IReadOnlyList<TestStep> doomed = _selectedSteps.Count > 0 ? _selectedSteps : SelectedStep is null ? [] : [SelectedStep];
        foreach (var s in doomed.ToList()) Steps.Remove(s);
        SelectedStep = null;
    }

    [RelayCommand]
    private void MoveStepUp() => MoveSelected(-1);

    [RelayCommand]
    private void MoveStepDown() => MoveSelected(1);

    private void MoveSelected(int delta)
    {
        // With no selection, or when the target is past either end, nothing moves.
        if (SelectedStep is null) return;
        var step = SelectedStep;
        var from = Steps.IndexOf(step);
        var to = from + delta;
        if (to < 0 || to >= Steps.Count) return;
        Steps.Move(from, to);
        // The moved step is selected again after the move.
        SelectedStep = step;
    }

    /// <summary>
    /// One choice per board card plus "" (the active board). Labels that steps use but no card has
    /// stay listed as missing, and the list is updated in place, so a bound selection never loses
    /// its item.
    /// </summary>
    private void RefreshBoardChoices()
    {
        // The empty label comes first and means the active board. A card without a connection is
        // listed but marked missing. For example, a connected card "Main", an unconnected card
        // "Aux" and a step that uses "Spare" give "", Main, Aux (missing) and Spare (missing).
        var wanted = new List<(string Label, bool Missing)> { ("", false) };
        foreach (var card in _boardsPanel.Boards)
            wanted.Add((card.DisplayLabel, card.Connection == null));
        // Step labels are matched to card labels case-insensitively; a label with no match is kept
        // and marked missing.
        foreach (var label in Steps.Select(s => s.BoardLabel).Distinct())
            if (!wanted.Any(w => string.Equals(w.Label, label, StringComparison.OrdinalIgnoreCase)))
                wanted.Add((label, true));

        // Stale choices are removed with an exact comparison. Surviving entries are then updated
        // in place rather than replaced, so a bound selection keeps its object.
        foreach (var stale in BoardChoices.Where(c => !wanted.Any(w => w.Label == c.Label)).ToList())
            BoardChoices.Remove(stale);
        foreach (var (label, missing) in wanted)
        {
            var choice = BoardChoices.FirstOrDefault(c => c.Label == label);
            if (choice == null) BoardChoices.Add(new BoardChoice(label, missing));
            else choice.IsMissing = missing;
        }
    }

    /// <summary>
    /// Changing the selection refreshes the list, so a label typed into the previously selected
    /// step shows up as a choice.
    /// </summary>
    partial void OnSelectedStepChanged(TestStep? value) => RefreshBoardChoices();

    // ---------- variables ----------

    public SequencerVariable NewVariableTemplate()
    {
        // Picks the lowest "varN" whose name is not taken, ignoring case. With var1 and VAR2
        // present, the result is var3. The variable is not added until CommitNewVariable.
        var n = 1;
        while (IsVariableNameTaken("var" + n, null)) n++;
        return new SequencerVariable("var" + n, VariableType.Int, SequencerVariable.DefaultInitial(VariableType.Int));
    }

    public void CommitNewVariable(SequencerVariable variable)
    {
        Variables.Add(variable);
        SelectedVariable = variable;
    }

    /// <summary>
    /// Copies name, type, initial value and view mode into a new, separate variable.
    /// </summary>
    public static SequencerVariable CloneVariable(SequencerVariable source)
        => new(source.Name, source.Type, source.InitialValue) { ViewMode = source.ViewMode };

    /// <summary>Copies the dialog's result into the variable; a rename follows into the steps that name it.</summary>
    public void ApplyVariableEdit(SequencerVariable target, SequencerVariable working)
    {
        // The names are compared ordinally, so a case-only rename still rewrites references in the
        // steps.
        if (!string.Equals(target.Name, working.Name, StringComparison.Ordinal))
            foreach (var s in Steps) s.RenameDirectReference(target.Name, working.Name);
        target.Name = working.Name;
        // Type first: a type change resets the initial value to the new type's default.
        target.Type = working.Type;
        // Because the type is set first, the initial value assigned here is the one that stays.
        target.InitialValue = working.InitialValue;
        target.ViewMode = working.ViewMode;
    }

    /// <summary>
    /// exclude lets a variable being edited keep its own name without counting as a clash.
    /// </summary>
    public bool IsVariableNameTaken(string name, SequencerVariable? exclude)
        => Variables.Any(v => v != exclude && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

    [RelayCommand]
    private void RemoveVariable()
    {
        // Only the variable is removed; steps that name it are not changed here.
        if (SelectedVariable != null) Variables.Remove(SelectedVariable);
    }

    // ---------- plan file ----------

    public TestPlan ExportPlan() => new()
    {
        Description = _description,
        Created = _created,
        Variables = Variables.ToList(),
        Steps = Steps.ToList(),
        StopOnFirstFailure = StopOnFirstFailure,
    };

    public void ImportPlan(TestPlan plan)
    {
        // Selection is cleared first so it cannot point at a step that is about to be removed.
        // Steps and variables are added one by one so the collection handlers attach and renumber
        // each step.
        SelectedStep = null;
        Steps.Clear();
        Variables.Clear();
        foreach (var v in plan.Variables) Variables.Add(v);
        foreach (var s in plan.Steps) Steps.Add(s);
        StopOnFirstFailure = plan.StopOnFirstFailure;
        _description = plan.Description;
        _created = plan.Created;
        // The old report and console belong to the previous plan.
        LastReport = null;
        RunConsole = string.Empty;
        RefreshBoardChoices();
    }

    [RelayCommand]
    private void NewPlan()
    {
        // An empty TestPlan resets steps, variables and settings through the same path that Open
        // uses.
        SequencerPlanService.Apply(this, new TestPlan());
        CurrentFile = null;
        StatusText = "New plan";
    }

    [RelayCommand]
    private void OpenPlan()
    {
        var dialog = new OpenFileDialog { Title = "Open Test Plan", Filter = "Test plans (*.json)|*.json|All files (*.*)|*.*" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // If loading or applying throws, the error is shown and CurrentFile and StatusText
            // keep their previous values.
            SequencerPlanService.Apply(this, SequencerPlanService.Load(dialog.FileName));
            CurrentFile = dialog.FileName;
            StatusText = "Opened " + Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Open failed: {ex.Message}", "Open Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void SavePlan()
    {
        // A plan that has never had a file goes through Save As instead.
        if (CurrentFile == null) SavePlanAs();
        else WritePlan(CurrentFile);
    }

    [RelayCommand]
    private void SavePlanAs()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save Test Plan",
            Filter = "Test plans (*.json)|*.json",
            FileName = CurrentFile != null ? Path.GetFileName(CurrentFile) : "TestPlan.json",
        };
        if (dialog.ShowDialog() != true) return;
        // CurrentFile is set before the write, so it points at the chosen path even if the write
        // fails.
        CurrentFile = dialog.FileName;
        WritePlan(dialog.FileName);
    }

    private void WritePlan(string path)
    {
        try
        {
            // A write error is shown in a message box; the status text then still shows its
            // previous message.
            SequencerPlanService.Save(SequencerPlanService.Capture(this), path);
            StatusText = "Saved " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Save failed: {ex.Message}", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------- run ----------

    /// <summary>
    /// Label → connection, taken on the UI thread before the run: a step's label names a board
    /// card, an empty label means the active board.
    /// </summary>
    private Func<string, BoardConnection?> BoardResolver()
    {
        // Only connected cards are included, keyed by DisplayLabel ignoring case; when labels
        // collide, the first card wins. The active connection is read now, so switching the active
        // board during a run does not change where empty-label steps go. An unknown label resolves
        // to null.
        var byLabel = _boardsPanel.Boards.Where(c => c.Connection != null)
            .GroupBy(c => c.DisplayLabel, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Connection, StringComparer.OrdinalIgnoreCase);
        var active = BoardManager.Instance.ActiveConnection;
        return label => string.IsNullOrEmpty(label) ? active : byLabel.GetValueOrDefault(label);
    }

    /// <summary>The operator prompt step: OK passes, Fail fails. Called on the run thread.</summary>
    private static bool PromptOperator(string message)
    {
        // The blocking Ui call keeps the run thread waiting until the dialog closes; any result
        // except OK counts as a fail.
        var ok = false;
        Ui(() => ok = new OperatorPromptDialog(message) { Owner = Application.Current?.MainWindow }.ShowDialog() == true);
        return ok;
    }

    /// <summary>
    /// The report's board list is taken from the overview rows, so it lists only cards that have a
    /// connection.
    /// </summary>
    private IReadOnlyList<ReportBoard> ConnectedBoards()
        => BoardOverview.Boards.Select(b => new ReportBoard(b.Label, b.BoardType, b.Port, b.Firmware)).ToList();

    [RelayCommand]
    private async Task RunAsync()
    {
        // A plan that cannot run only reports why in the status bar; nothing is cleared in that
        // case.
        if (IsRunning) return;
        var steps = Steps.ToList();
        var blocked = SequencerEngine.FindUnrunnable(steps);
        if (blocked != null)
        {
            StatusText = blocked;
            return;
        }
        // Old results and DAQ captures are cleared up front, so the grid shows only this run's
        // outcome.
        foreach (var s in steps)
        {
            s.Result = new StepResult();
            s.DaqCapture = null;
        }
        RunConsole = string.Empty;
        LastReport = null;
        BoardOverview.Refresh();
        var resolve = BoardResolver();
        // The variables and the stop flag are captured here, so edits made during the run do not
        // affect it.
        var variables = Variables.ToList();
        var stopOnFailure = StopOnFirstFailure;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        IsRunning = true;
        try
        {
            // The engine runs on the thread pool; the await resumes on the UI thread, so the
            // report and the status update happen there.
            var outcome = await Task.Run(() => _engine.RunAsync(steps, variables, stopOnFailure, resolve, PromptOperator, ct));
            LastReport = SequencerReportService.BuildReport(outcome, PlanName, ConnectedBoards());
            StatusText = outcome.Summary;
            AppendConsole($"{LastReport.Verdict}: {outcome.Summary} ({outcome.Duration.TotalSeconds:F1} s)");
        }
        finally
        {
            // The flags and the token source are cleared however the run ends, so Run and
            // RunSelectedStep can start again.
            IsRunning = false;
            IsPaused = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>F10: one step while paused; when idle, starts a run paused before step 1.</summary>
    [RelayCommand]
    private void Step()
    {
        // While a run is in progress, this asks the engine for one more step. When idle, it arms
        // stepping and starts a full run.
        if (IsRunning)
        {
            _engine.RequestStep();
            return;
        }
        // Armed only when the run will start, or a refused plan would leave the next Run paused.
        if (SequencerEngine.FindUnrunnable(Steps.ToList()) == null) _engine.BeginStepping();
        RunCommand.Execute(null);
    }

    /// <summary>F5: continue to the next breakpoint while paused; when idle, starts a run.</summary>
    [RelayCommand]
    private void Continue()
    {
        // While running, the engine continues to the next breakpoint. When idle, this starts a
        // full run.
        if (IsRunning) _engine.RequestContinue();
        else RunCommand.Execute(null);
    }

    [RelayCommand]
    private void Stop() => _cts?.Cancel();

    [RelayCommand]
    private async Task RunSelectedStepAsync()
    {
        // Other steps' results, the console and the last report are left as they are; only the
        // selected step's result is written.
        if (IsRunning || SelectedStep is null) return;
        var step = SelectedStep;
        var resolve = BoardResolver();
        var variables = Variables.ToList();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        IsRunning = true;
        try
        {
            await Task.Run(() => _engine.RunSingleStepAsync(step, variables, resolve, PromptOperator, ct));
            // Reports the step's own result after it ran.
            StatusText = $"Step {step.StepNumber}: {step.Result.Display}";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Stopped";
        }
        finally
        {
            IsRunning = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    // ---------- report ----------

    [RelayCommand]
    private void EditReportSettings()
    {
        // The settings are replaced with the dialog's working copy only when the dialog is
        // accepted.
        var dialog = new ReportSettingsDialog(ReportSettings, PlanName) { Owner = Application.Current?.MainWindow };
        if (dialog.ShowDialog() == true) ReportSettings = dialog.Working;
    }

    /// <summary>
    /// Save Report stays disabled until a run has produced a report; the LastReport attribute
    /// re-checks this whenever the report changes.
    /// </summary>
    private bool CanSaveReport() => LastReport != null;

    /// <summary>Writes the last run's report as the report settings say (format, folder, file name).</summary>
    [RelayCommand(CanExecute = nameof(CanSaveReport))]
    private void SaveReport()
    {
        if (LastReport == null) return;
        // An empty output folder falls back to the user's Documents folder; the folder is created
        // if needed.
        var folder = string.IsNullOrWhiteSpace(ReportSettings.OutputFolder)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : ReportSettings.OutputFolder;
        try
        {
            Directory.CreateDirectory(folder);
            // The template gives one base name without an extension, so the PDF and the CSV share
            // it and differ only in extension.
            var basePath = Path.Combine(folder, SequencerReportService.ResolveFileName(ReportSettings.FilenameTemplate, LastReport));
            var written = new List<string>();
            if (ReportSettings.WantsPdf) { SequencerReportService.WritePdf(LastReport, basePath + ".pdf"); written.Add(basePath + ".pdf"); }
            if (ReportSettings.WantsCsv) { SequencerReportService.WriteCsv(LastReport, basePath + ".csv"); written.Add(basePath + ".csv"); }
            // With neither format selected, nothing is written and the status lists no files.
            StatusText = "Report saved: " + string.Join(", ", written);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Report failed: {ex.Message}", "Report Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
