namespace SolviLia.Models.Sequencer;

/// <summary>Where and in which formats a run report is written.</summary>
public sealed class ReportSettings
{
    /// <summary>"PDF", "CSV" or "Both".</summary>
    public string Formats { get; set; } = "Both";
    public string FilenameTemplate { get; set; } = "";
    public string OutputFolder { get; set; } = "";

    public bool WantsPdf => !Formats.Equals("CSV", StringComparison.OrdinalIgnoreCase);
    public bool WantsCsv => !Formats.Equals("PDF", StringComparison.OrdinalIgnoreCase);

    public ReportSettings Clone() => (ReportSettings)MemberwiseClone();
}
