/*
 * Handles the home page's buttons for administrator sign-in, password change and device
 * connection, and offers the version of the assembly holding this page for binding. The dialogs it
 * opens are modal and owned by the main window, and sign-in through the password dialog or
 * connecting goes ahead only when its dialog returns true. The connect button opens the
 * configuration's Modbus connection and then sends defaults or loads the device's registers, or
 * closes the connection when it is already open.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvaDor.Parameters;
using SolroVik;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for HomePage.xaml
    /// </summary>
    public partial class HomePage : Page
    {
        /// <summary>
        /// The default is read once, from the assembly holding this page, so every HomePage shows
        /// that version unless AppVersion is set.
        /// </summary>
        public static readonly DependencyProperty AppVersionProperty =
            DependencyProperty.Register("AppVersion", typeof(Version), typeof(HomePage), new UIPropertyMetadata(Assembly.GetExecutingAssembly().GetName().Version));

        public Version AppVersion
        {
            get { return (Version)GetValue(AppVersionProperty); }
            set { SetValue(AppVersionProperty, value); }
        }

        public HomePage()
        {
            InitializeComponent();
        }

        private void PasswordButton_Click(object sender, RoutedEventArgs e)
        {
            App currApp = Application.Current as App;
            MainWindow MainWin = Application.Current.MainWindow as MainWindow;
            // With no password stored, the click asks for a new one instead; the user becomes
            // administrator only if a hash exists once that dialog closes, so cancelling leaves
            // the level as it was.
            if (currApp != null && currApp.GetAdminHash() == null)
            {
                ChangePasswordButton_Click(sender, e);
                if (currApp.GetAdminHash() != null) MainWin.ApplicationPrivilegeLevel = MainWindow.UserAccountLevels.Administrator;
                return;
            }

            if (MainWin != null)
            {
                PasswordValidateDialog PassDialog = new PasswordValidateDialog(((App)Application.Current).GetAdminHash());
                PassDialog.Owner = MainWin;
                bool? res = PassDialog.ShowDialog();
                // Only a true result applies the dialog's AccountLevel; false or null keeps the
                // current privilege level.
                if (res != null && res.Value) MainWin.ApplicationPrivilegeLevel = PassDialog.AccountLevel;
            }
        }

        private void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWin = Application.Current.MainWindow as MainWindow;
            if (mainWin != null)
            {
                PasswordUpdateDialog UpdateDialog = new PasswordUpdateDialog();
                UpdateDialog.Owner = mainWin;
                UpdateDialog.ShowDialog();
            }
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The configuration is the resource keyed PelvaDor, found from this page up to the
            // application's resources; without it, or without its connection, the click does
            // nothing.
            VT700Configuration defaultConfig = this.TryFindResource("PelvaDor") as VT700Configuration;
            if (defaultConfig != null)
            {
                ModbusConnection modbusConn = defaultConfig.Connection;
                if (modbusConn != null)
                {
                    if (!modbusConn.IsOpen)
                    {
                        ChooseSerialPortDialog dialog = new ChooseSerialPortDialog();
                        dialog.DataContext = modbusConn;
                        dialog.Owner = Application.Current.MainWindow;
                        bool? res = dialog.ShowDialog();
                        if (res != null && res.Value)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                            // A blank configuration has its defaults written to the device;
                            // otherwise the device's registers are read into it, and each
                            // exception the callback receives is shown in a message box.
                            if (defaultConfig.IsConfigurationBlank)
                            {
                                defaultConfig.SendDefaultsToSlave(null);
                            }
                            else
                            {
                                defaultConfig.LoadDataFromSlave((msg, currentIdx, maxIdx, ex) =>
                                {
                                    if (ex != null)
                                        MessageBox.Show(ex.Message, "Error reading Modbus register:");
                                });
                            }
                            Mouse.OverrideCursor = null;
                        }
                    }
                    else
                    {
                        modbusConn.Close();
                    }
                }
            }
        }
    }
}
