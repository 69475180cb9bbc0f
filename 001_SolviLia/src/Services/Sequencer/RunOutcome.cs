using System;
using System.Collections.Generic;
using SolviLia.Models.Sequencer;

namespace SolviLia.Services.Sequencer;

/// <summary>
/// Sintesi di un'esecuzione del runner: durata, esito e righe di report,
/// tenute separate dalla GUI.
/// </summary>
public sealed class RunOutcome
{
    /// <summary>
    /// These three init-only flags are set independently; the class enforces no relation between
    /// them, so one cannot be inferred from another.
    /// </summary>
    public bool Completed { get; init; }
    public bool Stopped { get; init; }
    public bool Passed { get; init; }
    public int Contributing { get; init; }
    public int Failures { get; init; }
    /// <summary>
    /// The end instant is StartedAt plus Duration, so a 10:00:00 start with 90 seconds ends at
    /// 10:01:30.
    /// </summary>
    public TimeSpan Duration { get; init; }
    public DateTime StartedAt { get; init; }

    /// <summary>Riga di riepilogo dell'esecuzione.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Riga per ogni esecuzione di step, già pronta per il TXT.</summary>
    public IReadOnlyList<string> ReportLog { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Traccia dello svolgimento effettivo (un record per ogni step eseguito, in ordine).
    /// </summary>
    public IReadOnlyList<ExecutedStepRecord> Trace { get; init; } = Array.Empty<ExecutedStepRecord>();
}
