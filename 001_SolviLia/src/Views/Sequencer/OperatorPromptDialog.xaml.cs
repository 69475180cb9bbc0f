using System.Windows;

namespace SolviLia.Views.Sequencer
{
    /// <summary>
    /// Runtime operator prompt: a message with OK / Fail buttons; the choice is the dialog result.
    /// </summary>
    public partial class OperatorPromptDialog : Window
    {
        public OperatorPromptDialog(string message)
        {
            InitializeComponent();
            // A blank message shows a fixed text instead of an empty dialog.
            MessageText.Text = string.IsNullOrWhiteSpace(message) ? "(no message)" : message;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog; true means pass.
            DialogResult = true;
        }

        private void Fail_Click(object sender, RoutedEventArgs e)
        {
            // False marks the step failed.
            DialogResult = false;
        }
    }
}
