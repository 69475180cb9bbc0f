namespace SolviLia.Models.Sequencer;

/// <summary>One executed row of the execution report. Pure data, without UI.</summary>
/// <param name="Number">Step number.</param>
/// <param name="Iteration">Iteration number; <c>-</c> if the step is global.</param>
/// <param name="Name">Display name of the step.</param>
/// <param name="Board">Target board.</param>
/// <param name="Action">Type + direction of the action.</param>
/// <param name="Params">Aggregated parameters.</param>
/// <param name="Limit">Precomputed limit label; <c>-</c> if the step has no limit.</param>
/// <param name="ResultState">Final state of the step.</param>
/// <param name="Measured">Observed value.</param>
/// <param name="ElapsedMs">Elapsed time in ms.</param>
/// <param name="Timestamp">Instant of step completion.</param>
public sealed record ReportStepRow(
    string Number,
    string Iteration,
    string Name,
    string Board,
    string Action,
    string Params,
    string Limit,
    string ResultState,
    string Measured,
    double ElapsedMs,
    DateTime Timestamp);

/// <summary>DAQ graph to be inserted in the report.</summary>
/// <param name="StepName">Display name of the step.</param>
/// <param name="Capture">Captured data.</param>
public sealed record ReportDaqGraph(string StepName, DaqCapture Capture);
