/*
 * Describes one step type as a selectable option with a display name and group; IsEnabled and
 * DisabledReason are toolkit-generated observable properties that raise change notifications when
 * set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolviLia.Models.Sequencer;

namespace SolviLia.ViewModels.Sequencer
{
    public partial class StepTypeOption : ObservableObject
    {
        public StepType Type { get; }
        public string DisplayName { get; }
        public string Group { get; }

        [ObservableProperty]
        private bool _isEnabled = true;

        [ObservableProperty]
        private string _disabledReason = string.Empty;

        public StepTypeOption(StepType type, string displayName, string group)
        {
            Type = type; DisplayName = displayName; Group = group;
        }
    }
}
