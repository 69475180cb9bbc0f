/*
 * Code-behind for the main window. It mirrors MainViewModel.LogEntries into a rich text box as one
 * coloured paragraph per entry, and follows additions, front removals and resets. It also handles
 * theme toggling, the save-success toast, exit confirmation with an optional *RST to connected
 * boards, and menu commands that open dialogs, documentation or the website. Log wiring waits for
 * Loaded, because it needs the view model and the text box's inner ScrollViewer.
 */
#nullable disable
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using SolviLia.Helpers;
using SolviLia.ViewModels;
using SolviLia.Services;
using SolviLia.Views;
using LicenseService = SolviLia.Licensing.LicenseService;
using LicenseStatus  = SolviLia.Licensing.LicenseStatus;

namespace SolviLia;

/// <summary>
/// Main application window.
/// Hosts SCPI console, bottom toolbar, and menu bar.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Sets the icon and caption for the current theme once, then again on each ThemeChanged.
        UpdateThemeIcon();
        ThemeService.Instance.ThemeChanged += UpdateThemeIcon;
        // The title bar follows the theme once the window has a handle.
        SourceInitialized += (s, e) => WindowCaptionTheme.Apply(this, ThemeService.Instance.IsDark);

        // Deferred to Loaded because the DataContext is assigned and the RichTextBox template is
        // in the visual tree by then.
        Loaded += (s, e) =>
        {
            if (DataContext is not MainViewModel vm) return;

            _logScrollViewer = FindScrollViewer(LogRichBox);
            vm.BoardsPanel.SaveSucceeded += ShowSaveToast;

            // Entries logged before this point are replayed first, and the handler is attached
            // afterwards within the same UI-thread call, so no entry is missed or doubled.
            foreach (var entry in vm.LogEntries)
                AppendLogEntry(entry);

            if (vm.AutoScrollEnabled)
                LogRichBox.ScrollToEnd();

            // Only Add, Remove and Reset are mirrored, and a Remove always drops the first
            // paragraph, so the document stays in step only while entries are removed from the
            // front.
            vm.LogEntries.CollectionChanged += (s2, e2) =>
            {
                switch (e2.Action)
                {
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                        // Entries are cast to string, so LogEntries is expected to hold only
                        // strings.
                        if (e2.NewItems != null)
                            foreach (string entry in e2.NewItems)
                                AppendLogEntry(entry);
                        if (vm.AutoScrollEnabled)
                            LogRichBox.ScrollToEnd();
                        break;

                    case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                        var trimmedBlock = LogRichBox.Document.Blocks.FirstBlock;
                        if (trimmedBlock == null) break;

                        // When auto-scroll is off the user may have scrolled back, so the current
                        // position is preserved instead of jumping to the end.
                        if (!vm.AutoScrollEnabled && _logScrollViewer != null)
                        {
                            // Save offset — the ScrollViewer adjusts itself to the smaller document, so the offset is restored
                            var savedOffset = _logScrollViewer.VerticalOffset;
                            LogRichBox.Document.Blocks.Remove(trimmedBlock);
                            // Loaded priority runs the restore after layout has re-measured the
                            // shortened document.
                            Dispatcher.InvokeAsync(() =>
                                _logScrollViewer.ScrollToVerticalOffset(savedOffset),
                                System.Windows.Threading.DispatcherPriority.Loaded);
                        }
                        else
                        {
                            LogRichBox.Document.Blocks.Remove(trimmedBlock);
                            if (vm.AutoScrollEnabled)
                                LogRichBox.ScrollToEnd();
                        }
                        break;

                    case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                        LogRichBox.Document.Blocks.Clear();
                        break;
                }
            };


            // Runs inside Loaded, so the licensing dialog opens over a shown window that can own
            // it.
            if (ShowLicensingOnLoad)
                OpenLicensingWindow();
        };
    }

    /// <summary>Set to true by App.OnStartup when licensing window should auto-open on first show.</summary>
    public bool ShowLicensingOnLoad { get; set; }

    /// <summary>
    /// Kept as a field so a new save can stop the previous timer instead of stacking several fades.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _toastTimer;
    private ScrollViewer? _logScrollViewer;

    /// <summary>Fade in the save-success toast, hold 2 s, then fade out and collapse.</summary>
    public void ShowSaveToast()
    {
        SaveToast.Visibility = Visibility.Visible;
        SaveToast.Opacity    = 1.0;
        // Removing any running fade-out lets the local Opacity of 1.0 take effect; otherwise the
        // animated value would keep overriding it.
        SaveToast.BeginAnimation(UIElement.OpacityProperty, null);

        // Stopping the old timer prevents its Tick from fading out a toast that was just re-shown.
        _toastTimer?.Stop();
        _toastTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(300));
            // The toast collapses only after the 300 ms fade has finished.
            fadeOut.Completed += (_, _) => SaveToast.Visibility = Visibility.Collapsed;
            SaveToast.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        };
        _toastTimer.Start();
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer found, or null if
    /// there is none.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject? d)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
            if (child is ScrollViewer sv) return sv;
            var found = FindScrollViewer(child);
            if (found != null) return found;
        }
        return null;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        var connections = BoardManager.Instance.Connections;
        // With no connections the window closes without a prompt.
        if (connections.Count > 0)
        {
            var boardList = string.Join("\n", connections.Select(c => $"  • {c.DisplayName}"));
            var result = MessageBox.Show(
                $"The following boards are still connected:\n\n{boardList}\n\nPerform a clean reset (✱RST) before exiting?",
                "Exit — Boards Connected",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            // Cancel keeps the window open; No closes it without resetting any board.
            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            if (result == MessageBoxResult.Yes)
            {
                // Iterates a copy of the connections, and each send is wrapped so a failing board
                // neither stops the others nor blocks closing.
                foreach (var conn in connections.ToList())
                {
                    try { conn.Serial.SendCommand("*RST", 2000, true); }
                    catch { }
                }
            }
        }

        base.OnClosing(e);
    }

    // ── Theme toggle ────────────────────────────────────────────────────────

    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Any theme other than "Dark" switches to Dark.
        var next = ThemeService.Instance.CurrentTheme == "Dark" ? "Light" : "Dark";
        ThemeService.Instance.Apply(next);

        // Saved immediately so the chosen theme persists in the session.
        if (DataContext is MainViewModel viewModel)
            viewModel.BoardsPanel.SaveSessionNow();
    }

    private void UpdateThemeIcon()
    {
        // Invoke runs each update on the window's dispatcher thread, whichever thread raised
        // ThemeChanged.
        Dispatcher.Invoke(() =>
            ThemeIconText.Text = ThemeService.Instance.CurrentTheme == "Dark" ? "☀" : "☽");
        Dispatcher.Invoke(() =>
        {
            WindowCaptionTheme.Apply(this, ThemeService.Instance.IsDark);
            WindowCaptionTheme.ForceCaptionRepaint(this);
        });
    }

    // ── Menu handlers ───────────────────────────────────────────────────────

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Flashing_Click(object sender, RoutedEventArgs e)
    {
        // An expired trial shows the expiry dialog instead of the flashing window.
        if (LicenseService.Status == LicenseStatus.Expired)
        {
            TrialExpiredDialog.ShowIfExpired(this);
            return;
        }
        var window = new FlashingWindow(BoardDefinitionService.Instance) { Owner = this };
        window.ShowDialog();
    }

    private void Licensing_Click(object sender, RoutedEventArgs e)
    {
        OpenLicensingWindow();
    }

    private void OpenLicensingWindow()
    {
        var window = new LicensingWindow { Owner = this };
        // ShowDialog blocks until the dialog closes, so the refresh below reads the license state
        // after any activation.
        window.ShowDialog();
        // Refresh license state on main window after dialog closes
        if (DataContext is MainViewModel vm)
            vm.RefreshLicenseState();
    }

    private void CopyHardwareId_Click(object sender, RoutedEventArgs e)
    {
        // Blank IDs are skipped, so the clipboard is not overwritten with an empty value.
        if (DataContext is MainViewModel vm && !string.IsNullOrWhiteSpace(vm.HardwareIdDisplay))
            System.Windows.Clipboard.SetText(vm.HardwareIdDisplay);
    }

    private void BuyNow_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor.example") { UseShellExecute = true });
    }

    private void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        OpenLicensingWindow();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AboutDialog { Owner = this };
        dlg.ShowDialog();
    }

    private void Documentation_Click(object sender, RoutedEventArgs e)
    {
        var pdfPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documentation.pdf");
        // Looks for Documentation.pdf beside the executable and warns if it is absent.
        if (!System.IO.File.Exists(pdfPath))
        {
            MessageBox.Show("Documentation file not found.", "Documentation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true });
    }

    private void VisitWebsite_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor.example") { UseShellExecute = true });
    }

    // ── Log helpers ──────────────────────────────────────────────────────────

    private void AppendLogEntry(string entry)
    {
        // The first matching marker wins, in the order TX, RX, ERR, DAQ, and any other entry gets
        // the default colour. For example, App's "[ts] [ERR] ..." lines get the error colour
        // unless they also contain "] TX:".
        var color = entry.Contains("] TX:")   ? Color.FromRgb(0x4E, 0xC9, 0xB0) :
                    entry.Contains("] RX:")   ? Color.FromRgb(0x90, 0x90, 0xB0) :
                    entry.Contains("[ERR]")   ? Color.FromRgb(0xF4, 0x47, 0x47) :
                    entry.Contains("DAQ ←")   ? Color.FromRgb(0xCE, 0x91, 0x78) :
                                               Color.FromRgb(0xE8, 0xE8, 0xF0);

        var run = new System.Windows.Documents.Run(entry)
        {
            Foreground = new System.Windows.Media.SolidColorBrush(color)
        };

        // One paragraph per entry is what the Remove handler depends on when it drops the first
        // block.
        var paragraph = new System.Windows.Documents.Paragraph(run)
        {
            Margin = new System.Windows.Thickness(0)
        };

        LogRichBox.Document.Blocks.Add(paragraph);
    }
}
