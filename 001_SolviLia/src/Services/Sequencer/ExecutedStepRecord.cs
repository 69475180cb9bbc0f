using System;
using SolviLia.Models.Sequencer;

namespace SolviLia.Services.Sequencer;

/// <summary>
/// Traccia di un'esecuzione di step: per ogni riga dello svolgimento, il
/// riferimento allo step, il numero, l'iterazione, l'esito, la misura, il tempo
/// impiegato e l'istante di esecuzione.
/// </summary>
public sealed record ExecutedStepRecord(
    TestStep Step,
    string Number,
    string Iteration,
    StepResultStatus Status,
    string Measured,
    double ElapsedMs,
    DateTime Timestamp);
