using System.Windows;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for PasswordUpdateDialog.xaml
    /// </summary>
    public partial class PasswordUpdateDialog : Window
    {
        public PasswordUpdateDialog()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // A refused entry keeps the dialog open with the reason shown; Cancel closes it with
            // false.
            if (PasswordForm.ValidatePassword(null))
            {
                DialogResult = true;
            }
        }
    }
}
