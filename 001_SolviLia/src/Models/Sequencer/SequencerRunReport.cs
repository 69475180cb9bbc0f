using System;
using System.Collections.Generic;

namespace SolviLia.Models.Sequencer
{
    /// <summary>
    /// Dati del report di un run del sequencer.
    /// </summary>
    public sealed class SequencerRunReport
    {
        /// <summary>Timestamp di inizio run.</summary>
        public DateTime StartedAt { get; init; }

        /// <summary>Durata totale del run.</summary>
        public TimeSpan Duration { get; init; }

        /// <summary>True se il run è arrivato alla fine.</summary>
        public bool Completed { get; init; }

        /// <summary>True se il run è stato fermato dall'utente.</summary>
        public bool Stopped { get; init; }

        /// <summary>True se tutte le check del run sono passate.</summary>
        public bool Passed { get; init; }

        /// <summary>Numero totale di check eseguite.</summary>
        public int Checks { get; init; }

        /// <summary>Numero di check fallite.</summary>
        public int Failed { get; init; }

        /// <summary>Numero di check passate.</summary>
        public int PassedCount => Math.Max(0, Checks - Failed);

        /// <summary>Nome del file di sessione, o <c>"session"</c> se il run è partito
        /// senza uno.</summary>
        public string SessionFileName { get; init; } = "session";

        /// <summary>Esito aggregato del run: <c>STOPPED</c> se il run è stato
        /// interrotto o non completato; altrimenti <c>PASS</c> o <c>FAIL</c>.</summary>
        public string Verdict
        {
            get
            {
                // Stopped or incomplete wins over Passed, so a halted run whose checks all passed
                // still reports STOPPED. Example: Completed true, Stopped false, Passed false
                // gives FAIL.
                if (Stopped || !Completed)
                    return "STOPPED";
                // The verdict reads only the flags, not Checks or Failed, so those counts never
                // change the returned string.
                return Passed ? "PASS" : "FAIL";
            }
        }

        /// <summary>Board coinvolte.</summary>
        public IReadOnlyList<ReportBoard> Boards { get; init; } = Array.Empty<ReportBoard>();

        /// <summary>Un record per step del run.</summary>
        public IReadOnlyList<ReportStepRow> Steps { get; init; } = Array.Empty<ReportStepRow>();

        /// <summary>Paragrafi di testo libero, nell'ordine di esecuzione.</summary>
        public IReadOnlyList<string> Narrative { get; init; } = Array.Empty<string>();

        /// <summary>Grafici DAQ del run, nell'ordine di esecuzione.</summary>
        public IReadOnlyList<ReportDaqGraph> DaqGraphs { get; init; } = Array.Empty<ReportDaqGraph>();
    }

    /// <summary>Una board coinvolta nel report.</summary>
    public sealed record ReportBoard(string Label, string BoardType, string Port, string Firmware);
}
