namespace SolviLia.ViewModels;

public class DaqTimeoutPreset
{
    public string Label { get; }
    public int Seconds { get; }
    public DaqTimeoutPreset(string label, int seconds) { Label = label; Seconds = seconds; }
    /// <summary>
    /// Combo boxes show the label without needing a template.
    /// </summary>
    public override string ToString() => Label;
}
