using System.Windows;
using System.Windows.Controls;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for CredentialsForm.xaml
    /// </summary>
    public partial class CredentialsForm : UserControl
    {
        public CredentialsForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the account level that the typed password opens: Administrator when it matches
        /// the admin hash, otherwise 0 with the error shown.
        /// </summary>
        /// <param name="adminHash">The admin hash, null when no password is set.</param>
        internal int ValidatePassword(string adminHash)
        {
            if (adminHash != null && PasswordHash.ValidatePassword(PasswordBox.Password, adminHash))
            {
                ErrorText.Visibility = Visibility.Collapsed;
                return MainWindow.UserAccountLevels.Administrator;
            }

            ErrorText.Text = "Incorrect password";
            ErrorText.Visibility = Visibility.Visible;
            return 0;
        }
    }
}
