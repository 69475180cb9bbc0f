using System;
using System.Collections.Generic;

namespace SolviLia.Models.Sequencer
{
    /// <summary>
    /// Cattura DAQ opzionale su uno step: campioni in volt per uno o due
    /// canali, con frequenza di campionamento e VREF usati.
    /// </summary>
    public sealed class DaqCapture
    {
        /// <summary>Volt CH1.</summary>
        public IReadOnlyList<double> Channel1 { get; }
        /// <summary>Volt CH2, null se la sessione campiona un solo canale.</summary>
        public IReadOnlyList<double> Channel2 { get; }
        public double SampleRateHz { get; }
        public double Vref { get; }

        /// <summary>Numero canale fisico.</summary>
        public int Channel1Number { get; }
        public int Channel2Number { get; }
        /// <summary>Label CH1/CH2; vuota se non fornita.</summary>
        public string Channel1Label { get; }
        public string Channel2Label { get; }

        public DaqCapture(IReadOnlyList<double> channel1,
                          IReadOnlyList<double> channel2,
                          double sampleRateHz,
                          int channel1Number, int channel2Number,
                          string channel1Label, string channel2Label,
                          double vref)
        {
            // A null channel 1 becomes an empty list, so readers never need a null check on it.
            // Channel 2 keeps null on purpose, because HasChannel2 uses null to mean a
            // single-channel capture.
            Channel1 = channel1 ?? Array.Empty<double>();
            Channel2 = channel2;
            SampleRateHz = sampleRateHz;
            Channel1Number = channel1Number;
            Channel2Number = channel2Number;
            // Labels are stored as empty strings, never null.
            Channel1Label = channel1Label ?? string.Empty;
            Channel2Label = channel2Label ?? string.Empty;
            Vref = vref;
        }

        /// <summary>
        /// An empty but non-null Channel2 still counts as present.
        /// </summary>
        public bool HasChannel2 => Channel2 != null;
    }
}
