/*
 * Lets the user set or clear the admin password and passes the result to the running App through
 * SetAdminHash, returning whether the change was applied.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for PasswordUpdate.xaml
    /// </summary>
    public partial class PasswordUpdate : UserControl
    {
        public PasswordUpdate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Updates application-wide settings to accept the currently selected admin password.
        /// </summary>
        /// <param name="adminHash">The admin hash.</param>
        internal bool ValidatePassword(string adminHash)
        {
            // When the current application is not an App, nothing changes and false is returned.
            App app = Application.Current as App;
            if (app != null)
            {
                // Clearing takes priority over anything typed: a null hash is stored without
                // checking the password boxes.
                if (ClearPassword.IsChecked == true)
                {
                    app.SetAdminHash(null);
                    return true;
                }

                // Example: "abc" has length 3 and is rejected here before the match test. Any
                // error leaves the stored hash unchanged and returns false.
                if (NewPasswordBox.Password.Length < 4)
                {
                    ErrorText.Text  = "Password must be at least 4 characters";
                    ErrorText.Visibility = Visibility.Visible;
                }
                else if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
                {
                    ErrorText.Text = "Passwords do not match";
                    ErrorText.Visibility = Visibility.Visible;
                }
                else
                {
                    // Only the hash is passed on, never the plain text; the confirm box is used
                    // because it equals the new password at this point.
                    adminHash = PasswordHash.CreateHash(ConfirmPasswordBox.Password);
                    app.SetAdminHash(adminHash);

                    return true;
                }
            }

            return false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
