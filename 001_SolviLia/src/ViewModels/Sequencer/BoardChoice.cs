/*
 * Selectable board entry whose DisplayLabel appends a not-connected suffix while IsMissing is
 * true; the toolkit-generated properties raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolviLia.ViewModels.Sequencer
{
    public partial class BoardChoice : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayLabel))]
        private bool _isMissing;

        public string Label { get; }

            [ObservableProperty]
            private bool _isSupported = true;

            [ObservableProperty]
            private string _disabledReason = string.Empty;

        public string DisplayLabel => IsMissing ? Label + "  (not connected)" : Label;

        public BoardChoice(string label, bool isMissing)
        {
            Label = label;
            // Writes the backing field directly, skipping the generated setter, so construction
            // raises no change notifications.
            _isMissing = isMissing;
        }
    }
}
