namespace SolviLia.ViewModels;

/// <summary>Auto-read interval option with its display label.</summary>
public class AutoReadInterval
{
    public string Label        { get; }
    public int    Milliseconds { get; }
    public AutoReadInterval(string label, int ms) { Label = label; Milliseconds = ms; }
    /// <summary>
    /// Returning Label lets lists and combo boxes without an item template show the option's
    /// display text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>CSV separator option with its config key.</summary>
public class CsvSeparatorOption
{
    public string Label     { get; }
    public char   Separator { get; }
    public string ConfigKey { get; }
    public CsvSeparatorOption(string label, char separator, string configKey)
    { Label = label; Separator = separator; ConfigKey = configKey; }
    public override string ToString() => Label;
}
