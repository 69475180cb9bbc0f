using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.Models
{
    /// <summary>
    /// Stato reattivo di un singolo pin per il generatore
    /// di onda quadra. Ogni property con [ObservableProperty] genera
    /// automaticamente il PropertyChanged per il binding XAML.
    /// </summary>
    public partial class SquareWavePinState : ObservableObject
    {
        /// <summary>
        /// Numero del pin Arduino
        /// </summary>
        public int PinNumber { get; }

        /// <summary>
        /// Etichetta per UI (es. D5)
        /// </summary>
        public string PinLabel => $"D{PinNumber}";

        /// <summary>
        /// True se il pin è abilitato per generare onda quadra
        /// </summary>
        [ObservableProperty]
        private bool _isEnabled;

        /// <summary>
        /// True se stiamo inviando un comando per questo pin.
        /// Usato per disabilitare gli input durante l'operazione.
        /// </summary>
        [ObservableProperty]
        private bool _isBusy;

        /// <summary>
        /// True se l'onda quadra è in esecuzione su questo pin.
        /// </summary>
        [ObservableProperty]
        private bool _isRunning;

        /// <summary>
        /// PinNumber is fixed here and never changes, so PinLabel, which derives from it, needs no
        /// change notification.
        /// </summary>
        public SquareWavePinState(int pinNumber)
        {
            PinNumber = pinNumber;
        }

        /// <summary>
        /// Restituisce una stringa formattata della frequenza con unità di misura
        /// </summary>
        public string FrequencyDisplay
        {
            get
            {
                // Four significant digits above 1000 Hz, e.g. 999 gives "999 Hz", 1500 gives "1.5
                // kHz", 1234567 gives "1.235 MHz". The decimal separator follows the current
                // culture.
                if (FrequencyHz < 1000)
                    return $"{FrequencyHz} Hz";
                else if (FrequencyHz < 1000000)
                    return $"{FrequencyHz / 1000.0:G4} kHz";
                else
                    return $"{FrequencyHz / 1000000.0:G4} MHz";
            }
        }

        /// <summary>
        /// Messaggio di conflitto mostrato per il pin. Non persistito.
        /// </summary>
        [ObservableProperty]
        private string _conflictMessage = "";

        /// <summary>
        /// True se il pin è in conflitto con un altro pin. Non persistito.
        /// </summary>
        [ObservableProperty]
        private bool _hasConflict;

        /// <summary>
        /// Flag UI passivo (filtro "solo attivi") — true = visibile.
        /// </summary>
        [ObservableProperty]
        private bool _isVisible = true;

        /// <summary>
        /// Etichetta annotativa libera impostata dall'utente nel pannello
        /// Square Wave. Default vuoto.
        /// </summary>
        [ObservableProperty]
        private string _customLabel = "";

        /// <summary>
        /// Frequenza in Hz dell'onda quadra per questo pin
        /// </summary>
        [ObservableProperty]
        private int _frequencyHz = 1000;

        /// <summary>
        /// FrequencyDisplay is computed and has no field of its own, so the generated notification
        /// for FrequencyHz does not cover it. Without this call, bound frequency text would keep
        /// showing the old value.
        /// </summary>
        partial void OnFrequencyHzChanged(int value)
        {
            OnPropertyChanged(nameof(FrequencyDisplay));
        }
    }
}
