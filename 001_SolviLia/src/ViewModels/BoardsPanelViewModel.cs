/*
 * Keeps a list of up to three board cards in step with JSON panel config files and with a session
 * that saves itself. Adding or removing a card, or changing the active connection, schedules a
 * session save. That save is debounced by 500 ms and rebuilds the session from every card on the
 * UI dispatcher. The File menu commands either load a config into the cards, reusing cards by
 * position, or flush each connection's pending edits and then write the cards to a chosen path. A
 * shared connecting flag is recomputed from all cards, blocks adding a card, and is pushed back to
 * every card when it changes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels;

public partial class BoardsPanelViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSidebarVisible = true;

    /// <summary>
    /// Changing this disables adding cards and notifies every card through
    /// OnIsAnyConnectingChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddBoard))]
    private bool _isAnyConnecting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentConfigFileShort))]
    private string? _currentConfigFile;

    private readonly BoardManager _boardManager = BoardManager.Instance;

    public ObservableCollection<BoardCardViewModel> Boards { get; } = new();

    /// <summary>
    /// The cap of three matches AddBoard, ApplyPanelConfig and LoadSession, which all stop at three
    /// cards.
    /// </summary>
    public bool CanAddBoard => Boards.Count < 3 && !IsAnyConnecting;

    public string CurrentConfigFileShort =>
        _currentConfigFile != null ? ShortenPath(_currentConfigFile) : "No config loaded";

    public BoardsPanelViewModel()
    {
        // CanAddBoard depends on Boards.Count, which raises no property change of its own, so the
        // collection event re-raises it.
        Boards.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CanAddBoard));
        };

        // A different active connection changes what the session records, so it triggers a
        // debounced save.
        _boardManager.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BoardManager.ActiveConnection))
                ScheduleSaveSession();
        };

        // This runs after the handlers are attached, so the cards it adds already update
        // CanAddBoard.
        LoadSession();
    }

    public void OnBoardConnectingChanged()
    {
        // With no cards, or no card connecting, the flag becomes false.
        IsAnyConnecting = Boards.Any(b => b.IsConnecting);
    }

    partial void OnIsAnyConnectingChanged(bool value)
    {
        foreach (var b in Boards)
            b.OnParentLockChanged();
    }

    [RelayCommand]
    private void ToggleSidebar() => IsSidebarVisible = !IsSidebarVisible;

    [RelayCommand]
    private void AddBoard()
    {
        // With three cards every number from 1 to 3 is taken and First would throw, so this return
        // comes first.
        if (Boards.Count >= 3) return;
        // A new card takes the lowest 1-based number no remaining card holds.
        Boards.Add(new BoardCardViewModel(this,
            Enumerable.Range(1, 3).First(n => Boards.All(b => b.BoardIndex != n))));
        ScheduleSaveSession();
    }

    /// <summary>
    /// The work is synchronous and the returned task is already complete. Answering No leaves the
    /// card untouched.
    /// </summary>
    public Task RemoveBoardAsync(BoardCardViewModel card)
    {
        var label = card.DisplayLabel;
        var result = MessageBox.Show(
            card.IsConnected
                ? $"'{label}' is currently connected. Disconnect and remove?"
                : $"Remove '{label}' from the list?",
            "Remove Board",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return Task.CompletedTask;

        // The disconnect runs before Cleanup and removal, while the card still holds its
        // connection.
        if (card.IsConnected)
            card.DisconnectCommand.Execute(null);

        card.Cleanup();
        Boards.Remove(card);
        ScheduleSaveSession();
        return Task.CompletedTask;
    }

    // ----------------------------------------------------------------
    // Panel config — File menu commands
    // ----------------------------------------------------------------

    [RelayCommand]
    private void NewConfig()
    {
        var result = MessageBox.Show(
            "Create a new configuration?\n\nThis will disconnect all boards and clear the boards panel.",
            "New Configuration",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        foreach (var b in Boards.ToList())
        {
            if (b.IsConnected) b.DisconnectCommand.Execute(null);
            b.Cleanup();
        }
        // After clearing, one card numbered 1 is added so the panel is never empty. The cleared
        // path makes the next Save prompt for a location.
        Boards.Clear();
        Boards.Add(new BoardCardViewModel(this, 1));
        CurrentConfigFile = null;
        ScheduleSaveSession();
    }

    [RelayCommand]
    private void OpenConfig()
    {
        // The warning appears only when at least one connection exists.
        if (_boardManager.Connections.Count > 0)
        {
            var result = MessageBox.Show(
                "Loading a config file will disconnect all boards. Continue?",
                "Open Config", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
        }

        var dialog = new OpenFileDialog
        {
            Title  = "Open Panel Configuration",
            Filter = "JSON files (*.json)|*.json"
        };

        if (dialog.ShowDialog() != true) return;

        var config = ConfigService.LoadPanelConfig(dialog.FileName);
        // A null result counts as unreadable, and the current cards and path stay as they were.
        if (config == null)
        {
            MessageBox.Show("Failed to read the config file. Make sure it is a valid SolviLia JSON.",
                "Open Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        ApplyPanelConfig(config);
        // The path is set only after a successful apply, so a later Save overwrites this file.
        CurrentConfigFile = dialog.FileName;
    }

    [RelayCommand]
    private void SavePanelConfig()
    {
        // With no file yet, Save behaves as Save As.
        if (CurrentConfigFile == null)
        {
            SaveAsPanelConfig();
            return;
        }
        DoSavePanelConfig(CurrentConfigFile);
    }

    [RelayCommand]
    private void SaveAsPanelConfig()
    {
        var dialog = new SaveFileDialog
        {
            Title      = "Save Panel Configuration",
            Filter     = "JSON files (*.json)|*.json",
            FileName   = $"SolviLia_Config_{DateTime.Now:yyyy-MM-dd}.json"
        };

        if (dialog.ShowDialog() != true) return;

        // The path is recorded before writing, so it stays set even if the write throws.
        CurrentConfigFile = dialog.FileName;
        DoSavePanelConfig(dialog.FileName);
    }

    /// <summary>
    /// Raised only when flushing, building and writing the config all return without throwing.
    /// </summary>
    public event Action? SaveSucceeded;

    private void DoSavePanelConfig(string path)
    {
        try
        {
            // Force-flush all live VMs so the JSON reflects any pending debounced edits.
            FlushAllBoardVms();
            var config = BuildPanelConfig();
            ConfigService.SavePanelConfig(path, config);
            SaveSucceeded?.Invoke();
        }
        catch (System.Exception ex)
        {
            // The exception is shown to the user and not rethrown.
            MessageBox.Show($"Save failed: {ex.Message}",
                "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ApplyPanelConfig(AppConfig config)
    {
        // Disconnect all boards
        foreach (var b in Boards.ToList())
        {
            if (b.IsConnected) b.DisconnectCommand.Execute(null);
        }

        // Add/reuse cards for each board entry (max 3)
        var entryCount = Math.Min(config.Boards.Count, 3);
        // Cards are matched by position. With 2 cards and 3 entries, cards 0 and 1 take entries 0
        // and 1 and a card numbered 3 is added. With 3 cards and 1 entry, the last two cards are
        // removed. Entries after the third are ignored.
        for (int i = 0; i < entryCount; i++)
        {
            var cfg = config.Boards[i];
            if (i < Boards.Count)
            {
                // Reuse card, update context
                Boards[i].ApplyPanelConfig(cfg);
            }
            else
            {
                Boards.Add(new BoardCardViewModel(this, Boards.Count + 1, cfg));
            }
        }

        // Remove surplus cards
        while (Boards.Count > entryCount)
        {
            // The last card is cleaned up before it leaves the collection.
            Boards[^1].Cleanup();
            Boards.RemoveAt(Boards.Count - 1);
        }
    }

    /// <summary>
    /// Holds one ToConfig entry per card, in display order, plus the current theme.
    /// </summary>
    private AppConfig BuildPanelConfig() => new()
    {
        Theme  = ThemeService.Instance.CurrentTheme,
        Boards = Boards.Select(b => b.ToConfig()).ToList()
    };

    // ----------------------------------------------------------------
    // Session
    // ----------------------------------------------------------------

    public void SaveConfig() => ScheduleSaveSession();

    /// <summary>
    /// The token source of the pending session save. It is replaced on every schedule.
    /// </summary>
    private CancellationTokenSource? _saveCts;

    private void ScheduleSaveSession()
    {
        // Cancelling the previous token ends its delay as canceled, and NotOnCanceled then skips
        // that continuation. Calls at 0 ms and 300 ms therefore give one save at about 800 ms. The
        // IsCancellationRequested check also catches a cancel that lands between the delay
        // finishing and the continuation running.
        _saveCts?.Cancel();
        _saveCts?.Dispose();
        var cts = _saveCts = new CancellationTokenSource();
        _ = Task.Delay(500, cts.Token).ContinueWith(_ =>
        {
            if (!cts.IsCancellationRequested) SaveSessionNow();
        }, TaskContinuationOptions.NotOnCanceled);
    }

    public void SaveSessionNow()
    {
        // The continuation runs off the UI thread, so the cards are read through the dispatcher.
        // With no Application, nothing is saved.
        Application.Current?.Dispatcher.Invoke(() => ConfigService.SaveSession(BuildSessionConfig()));
    }

    private SessionConfig BuildSessionConfig() => new()
    {
        Theme  = ThemeService.Instance.CurrentTheme,
        Boards = Boards.Select(b => b.ToSessionEntry()).ToList()
    };

    private void FlushAllBoardVms()
    {
        // Each subsystem of every open connection is flushed, so pending debounced edits are in
        // place before BuildPanelConfig reads them.
        foreach (var conn in _boardManager.Connections)
        {
            conn.Dio.FlushToConnection();
            conn.Analog.FlushToConnection();
            conn.Pwm.FlushToConnection();
            conn.SquareWave.FlushToConnection();
            conn.Daq.FlushToConnection();
            conn.Spi.FlushToConnection();
        }
    }

    private void LoadSession()
    {
        // Only the first three session entries become cards, numbered 1, 2, 3 in order. Each card
        // carries only its label, port, board id and last-connected value.
        var session = ConfigService.LoadSession();
        foreach (var entry in session.Boards.Take(3))
        {
            // Build a minimal BoardConfig from SessionBoardEntry for the card
            var cfg = new BoardConfig
            {
                Label         = entry.Label,
                PortName      = entry.PortName,
                BoardId       = entry.BoardId,
                LastConnected = entry.LastConnected
            };
            Boards.Add(new BoardCardViewModel(this, Boards.Count + 1, cfg));
        }

        // This fallback also schedules a session save through AddBoard.
        if (Boards.Count == 0)
            AddBoard();
    }

    // ----------------------------------------------------------------
    // Helpers
    // ----------------------------------------------------------------

    private static string ShortenPath(string path, int maxLen = 55)
    {
        // With maxLen 55, each side keeps (55-3)/2 = 26 characters, so a 60-character path becomes
        // 26 + "..." + 26 = 55 characters.
        if (path.Length <= maxLen) return path;
        var head = path[..((maxLen - 3) / 2)];
        var tail = path[^((maxLen - 3) / 2)..];
        return $"{head}...{tail}";
    }
}
