using System.ComponentModel;
using System.Windows;
using PelvaDor.Parameters;

namespace PelvaDor
{
    /// <summary>
    /// Runs a frequency sweep while shown, with the frequency and phase as the device reports
    /// them. It closes with true when the sweep finishes, and with false when the sweep cannot
    /// begin or is cancelled.
    /// </summary>
    public partial class FrequencySweepProgressDialog : Window
    {
        private readonly VT700Configuration.FrequencySweep sweep;

        public FrequencySweepProgressDialog(VT700Configuration.FrequencySweep sweep)
        {
            this.sweep = sweep;
            InitializeComponent();
            DataContext = sweep;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            sweep.PropertyChanged += Sweep_PropertyChanged;
            if (!sweep.BeginSweep(Dispatcher))
            {
                DialogResult = false;
            }
        }

        private void Sweep_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sweep stops by itself once the device reports the resonance.
            if (e.PropertyName == "IsOperationInProgress" && !sweep.IsOperationInProgress)
            {
                sweep.PropertyChanged -= Sweep_PropertyChanged;
                DialogResult = true;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // However the dialog closes, Cancel included, the sweep ends with it.
            sweep.PropertyChanged -= Sweep_PropertyChanged;
            sweep.EndSweep();
        }
    }
}
