/*
 * Asks whether to save changes before going on. Save and Discard both close the dialog with true,
 * with Next then holding Save or Continue; if the dialog closes any other way, Next stays
 * Continue.
 */
using System.Windows;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for SaveDiscardChangesDialog.xaml
    /// </summary>
    public partial class SaveDiscardChangesDialog : Window
    {
        public NextAction Next = NextAction.Continue;

        public SaveDiscardChangesDialog()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Next = NextAction.Save;
            DialogResult = true;
        }

        private void Discard_Click(object sender, RoutedEventArgs e)
        {
            Next = NextAction.Continue;
            DialogResult = true;
        }

        public enum NextAction
        {
            Save,
            Continue,
        }
    }
}
