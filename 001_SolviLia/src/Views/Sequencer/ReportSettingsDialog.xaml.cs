/*
 * Edits a working copy of report settings in a modal window. The constructor clones the given
 * settings into Working, binds the window to itself and checks the format radio button that
 * matches Formats. Format and template changes update Working and rebuild a preview of the output
 * file names, using the service's name resolution plus one extension per wanted format. Token menu
 * items insert text into the template box at the caret. Apply and Cancel only set DialogResult.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SolviLia.Models.Sequencer;
using SolviLia.Services.Sequencer;

namespace SolviLia.Views.Sequencer;

public partial class ReportSettingsDialog : Window
{
    private readonly string _sessionName;

    public ReportSettings Working { get; }

    public ReportSettingsDialog(ReportSettings current, string sessionName)
    {
        InitializeComponent();
        _sessionName = sessionName;
        Working = current.Clone();
        DataContext = this;

        FmtPdf.IsChecked = Working.Formats.Equals("PDF", System.StringComparison.OrdinalIgnoreCase);
        FmtCsv.IsChecked = Working.Formats.Equals("CSV", System.StringComparison.OrdinalIgnoreCase);
        // Both is checked whenever Formats is neither PDF nor CSV, so an unrecognised value also
        // shows as Both.
        FmtBoth.IsChecked = !FmtPdf.IsChecked == true && !FmtCsv.IsChecked == true;
        UpdatePreview();
    }

    private void Format_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent runs, before Working is assigned.
        if (Working == null) return;
        Working.Formats = FmtPdf.IsChecked == true ? "PDF"
                         : FmtCsv.IsChecked == true ? "CSV"
                         : "Both";
        UpdatePreview();
    }

    private void Template_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // PreviewText can still be null during InitializeComponent.
        if (PreviewText == null || Working == null) return;
        var baseName = SequencerReportService.ResolveFileNamePreview(Working.FilenameTemplate, _sessionName);
        var exts = new List<string>();
        if (Working.WantsPdf) exts.Add(".pdf");
        if (Working.WantsCsv) exts.Add(".csv");
        // With base name Run1 and both formats wanted, this shows "Run1.pdf      Run1.csv"; with
        // neither wanted, the preview is empty.
        PreviewText.Text = string.Join("      ", exts.Select(x => baseName + x));
    }

    // ---------- Events ----------

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose the report output folder" };
        // The dialog starts in the current folder only if that folder still exists.
        if (!string.IsNullOrWhiteSpace(Working.OutputFolder) && Directory.Exists(Working.OutputFolder))
            dlg.InitialDirectory = Working.OutputFolder;
        if (dlg.ShowDialog(this) == true)
            FolderBox.Text = dlg.FolderName;
    }

    private void InsertToken_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.ContextMenu != null)
        {
            // Opening the menu by hand lets a left click show it, anchored below the button.
            b.ContextMenu.PlacementTarget = b;
            b.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            b.ContextMenu.IsOpen = true;
        }
    }

    private void Token_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string token && !string.IsNullOrEmpty(token))
            InsertAtCaret(token);
    }

    private void InsertAtCaret(string token)
    {
        var text = TemplateBox.Text ?? string.Empty;
        // The clamp keeps Insert inside the text if CaretIndex is beyond its end.
        int caret = System.Math.Clamp(TemplateBox.CaretIndex, 0, text.Length);
        TemplateBox.Text = text.Insert(caret, token);
        // The caret moves past the inserted token, so inserting a 5-character token at caret 3
        // leaves it at 8.
        TemplateBox.CaretIndex = caret + token.Length;
        TemplateBox.Focus();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
