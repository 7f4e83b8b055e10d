/*
 * Hosts the page frame and sends every navigation request from the navigation buttons through one
 * guard, TestAndNavigateTo. The Exit button and the window's Closing event use the same guard. The
 * guard blocks leaving when the current page fails validation. It lets the move through when the
 * VT700Configuration in DataContext is absent or not dirty, and otherwise asks the user to save or
 * discard first. A null target runs only the check, with no navigation, which is how exit and
 * closing reuse it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

using PelvaDor.Parameters;

namespace PelvaDor
{
    /// <summary>
    /// Main application window hosting the configuration pages
    /// and the navigation panel.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Registered as a dependency property so it can be set and bound from XAML; it starts at
        /// 0.
        /// </summary>
        public static readonly DependencyProperty ApplicationPrivilegeLevelProperty =
               DependencyProperty.Register(
               "ApplicationPrivilegeLevel",               //Property name
               typeof(int),                               //Property type
               typeof(MainWindow),                        //Property owner
               new UIPropertyMetadata(0));

        public int ApplicationPrivilegeLevel
        {
            get { return (int)GetValue(ApplicationPrivilegeLevelProperty); }
            set { SetValue(ApplicationPrivilegeLevelProperty, value); }
        }

        /// <summary>
        /// The values of ApplicationPrivilegeLevel above 0, the level everyone has.
        /// </summary>
        public static class UserAccountLevels
        {
            public const int Administrator = 1;
        }

        /// <summary>
        /// Initializes a new instance of the MainWindow class.
        /// </summary>
        public MainWindow()
        {
            // Required to initialize variables
            InitializeComponent();
            
        }

        /// <summary>
        /// Each navigation radio button maps to a relative page URI, and any unmatched radio button
        /// falls back to UnderConstructionPage.xaml. Setting e.Handled to the guard's result tells
        /// the sender whether the move was accepted. For Exit, the application shuts down only
        /// after the guard returns true, and a RadButton other than Exit is ignored.
        /// </summary>
        private void NavPanel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadButton)
            {
                RadButton b = sender as RadButton;
                if (b == NavButtons.Exit)
                {
                    e.Handled = TestAndNavigateTo(null);
                    if (e.Handled) Application.Current.Shutdown();
                }
            }
            else if (sender is RadRadioButton)
            {
                RadRadioButton b = sender as RadRadioButton;
                if (b == NavButtons.HomeButton) { e.Handled = TestAndNavigateTo("HomePage.xaml"); }
                else if (b == NavButtons.DisplaySetupButton) { e.Handled = TestAndNavigateTo("DisplayOptionsPage.xaml"); }
                else if (b == NavButtons.CalibrationButton) { e.Handled = TestAndNavigateTo("CalibrationPage.xaml"); }
                else if (b == NavButtons.IOConfigButton) { e.Handled = TestAndNavigateTo("IOConfigurationPage.xaml"); }
                else if (b == NavButtons.OtherOptionsButton) { e.Handled = TestAndNavigateTo("OptionsPage.xaml"); }
                else if (b == NavButtons.EngineeringButton) { e.Handled = TestAndNavigateTo("EngineeringPage.xaml"); }
                else { e.Handled = TestAndNavigateTo("UnderConstructionPage.xaml"); }                
            }
            
        }


        protected bool TestAndNavigateTo(string uri)
        {
            // Null when DataContext holds something else, and that case counts as nothing to save.
            VT700Configuration data = DataContext as VT700Configuration;

            // Checked before the dirty test, so an invalid entry blocks leaving even with no
            // unsaved changes.
            if (!Validator.IsValid(PageFrame)) return false;

            if (data == null || !data.IsDirty)
            {
                if (uri != null) PageFrame.Navigate(new Uri(uri, UriKind.Relative));
                return true;
            }

            SaveDiscardChangesDialog prompt = new SaveDiscardChangesDialog();
            prompt.Owner = this;
            bool? ok = prompt.ShowDialog();
            // A closed or cancelled dialog gives false or null, which keeps the user on the
            // current page.
            if (ok.HasValue && ok.Value)
            {
                if (prompt.Next == SaveDiscardChangesDialog.NextAction.Save)
                {
                    // Shows the wait cursor while the send runs on the UI thread.
                    System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
                    data.SendChangesToSlave(null);
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
                // A discard choice also reaches here and navigates without sending anything.
                if (uri != null) PageFrame.Navigate(new Uri(uri, UriKind.Relative));
                return true;
            }

            return false;
            
        }

        private void ThisMainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels the close when the user backs out of the save prompt or the page is invalid.
            e.Cancel = !TestAndNavigateTo(null);
        }
    }
}
