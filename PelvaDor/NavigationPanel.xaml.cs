/*
 * A row of navigation buttons that hands each click to a handler supplied through the ButtonClick
 * property, then keeps the radio selection in step with the answer. The handler signals acceptance
 * by setting e.Handled. When e.Handled stays false, the clicked radio button is unchecked and the
 * last accepted one is checked again, so the highlight stays on the last accepted choice. The
 * constructor exposes the named XAML buttons through dependency properties, so outside code can
 * compare a click's sender against them. currentSelection is the only private state, and it starts
 * at Home.
 */
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;

namespace PelvaDor
{
    /// <summary>
    /// A button panel intended for configuration pages.
    /// </summary>
    public partial class NavigationPanel : UserControl
    {
        public NavigationPanel()
        {
            // Must run first, because the named button fields are set only by InitializeComponent
            // and copying them earlier would store null.
            InitializeComponent();
            HomeButton = HomePage;
            DisplaySetupButton = DisplaySetup;
            IOConfigButton = IOConfig;
            OtherOptionsButton = OptionsSetup;
            CalibrationButton = Calibration;
            EngineeringButton = Engineering;
            ExitButton = Exit;
            // Home counts as selected at start, so a refused first click has a button to fall back
            // to.
            currentSelection = HomeButton;
        }
        public static readonly DependencyProperty PrivilegeLevelProperty =
               DependencyProperty.Register(
               "PrivilegeLevel",                   //Property name
               typeof(int),                        //Property type
               typeof(NavigationPanel),      //Property owner
               new UIPropertyMetadata(0));

        public int PrivilegeLevel
        {
            get { return (int)GetValue(PrivilegeLevelProperty); }
            set { SetValue(PrivilegeLevelProperty, value); }
        }

        /// <summary>
        /// Held as a dependency property so the host can assign the handler through XAML, and when
        /// it is null clicks change nothing here.
        /// </summary>
        public static readonly DependencyProperty ButtonClickProperty =
                       DependencyProperty.Register(
                       "ButtonClick",
                       typeof(RoutedEventHandler),
                       typeof(NavigationPanel),
                       new UIPropertyMetadata(null));

        public RoutedEventHandler ButtonClick
        {
            get { return (RoutedEventHandler)GetValue(ButtonClickProperty); }
            set { SetValue(ButtonClickProperty, value); }
        }

        /// <summary>
        /// Each button property defaults to null and is filled by the constructor; because it is
        /// settable, replacing it changes which control a host comparing senders will match.
        /// </summary>
        public static readonly DependencyProperty HomeButtonProperty =
                       DependencyProperty.Register(
                       "HomeButton",
                       typeof(RadRadioButton),
                       typeof(NavigationPanel),
                       new UIPropertyMetadata(null));

        public RadRadioButton HomeButton
        {
            get { return (RadRadioButton)GetValue(HomeButtonProperty); }
            set { SetValue(HomeButtonProperty, value); }
        }

        public static readonly DependencyProperty DisplaySetupButtonProperty =
                       DependencyProperty.Register(
                       "DisplaySetupButton",
                       typeof(RadRadioButton),
                       typeof(NavigationPanel),
                       new UIPropertyMetadata(null));

        public RadRadioButton DisplaySetupButton
        {
            get { return (RadRadioButton)GetValue(DisplaySetupButtonProperty); }
            set { SetValue(DisplaySetupButtonProperty, value); }
        }
        public static readonly DependencyProperty IOConfigButtonProperty =
                       DependencyProperty.Register(
                       "IOConfigButton",
                       typeof(RadRadioButton),
                       typeof(NavigationPanel),
                       new UIPropertyMetadata(null));

        public RadRadioButton IOConfigButton
        {
            get { return (RadRadioButton)GetValue(IOConfigButtonProperty); }
            set { SetValue(IOConfigButtonProperty, value); }
        }
        public static readonly DependencyProperty OtherOptionsButtonProperty =
                       DependencyProperty.Register(
                       "OtherOptionsButton",
                       typeof(RadRadioButton),
                       typeof(NavigationPanel),
                       new UIPropertyMetadata(null));

        public RadRadioButton OtherOptionsButton
        {
            get { return (RadRadioButton)GetValue(OtherOptionsButtonProperty); }
            set { SetValue(OtherOptionsButtonProperty, value); }
        }
        public static readonly DependencyProperty CalibrationButtonProperty =
                       DependencyProperty.Register(
                       "CalibrationButton",
                       typeof(RadRadioButton),
                       typeof(NavigationPanel),
                       new UIPropertyMetadata(null));

        public RadRadioButton CalibrationButton
        {
            get { return (RadRadioButton)GetValue(CalibrationButtonProperty); }
            set { SetValue(CalibrationButtonProperty, value); }
        }
        public static readonly DependencyProperty EngineeringButtonProperty =
                       DependencyProperty.Register(
                       "EngineeringButton",
                       typeof(RadRadioButton),
                       typeof(NavigationPanel),
                       new UIPropertyMetadata(null));

        public RadRadioButton EngineeringButton
        {
            get { return (RadRadioButton)GetValue(EngineeringButtonProperty); }
            set { SetValue(EngineeringButtonProperty, value); }
        }
        public static readonly DependencyProperty ExitButtonProperty =
                       DependencyProperty.Register(
                       "ExitButton",
                       typeof(RadButton),
                       typeof(NavigationPanel),
                       new UIPropertyMetadata(null));

        /// <summary>
        /// Typed RadButton rather than RadRadioButton, so Exit takes no part in the check and
        /// uncheck bookkeeping in Button_Click.
        /// </summary>
        public RadButton ExitButton
        {
            get { return (RadButton)GetValue(ExitButtonProperty); }
            set { SetValue(ExitButtonProperty, value); }
        }
        /// <summary>
        /// Last radio button whose click the handler accepted, used to restore the check mark after
        /// a refusal.
        /// </summary>
        private RadRadioButton currentSelection;

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Runs the supplied handler synchronously, so any prompt it shows has finished before
        /// e.Handled is read. Without a handler the click is ignored here: the radio button's own
        /// checking stands and currentSelection is left unchanged.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (ButtonClick != null)
            {
                // Null for a sender that is not a RadRadioButton, such as a plain RadButton, which
                // then changes nothing in either branch below.
                RadRadioButton sButton = sender as RadRadioButton;
                ButtonClick(sender, e);
              
                // Example: with Home selected, if the handler refuses a click on Calibration,
                // Calibration is unchecked and Home is checked again, so the visible choice
                // matches the page still shown.
                if (!e.Handled)
                {
                    if (sButton != null && currentSelection != null)
                    {
                        sButton.IsChecked = false;
                        currentSelection.IsChecked = true;
                    }
                }
                else
                {
                    // On acceptance, this radio button becomes the one to return to after a later
                    // refusal; an accepted Exit leaves the selection as it was.
                    if (sButton != null) currentSelection = sButton;
                }                
            }
        }
    }
}
