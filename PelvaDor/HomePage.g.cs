namespace PelvaDor {
    public class HomePage : System.Windows.Controls.Page, System.Windows.Markup.IComponentConnector {
        internal PelvaDor.HomePage HomePageInstance;
        internal Telerik.Windows.Controls.RadButton ConnectButton;
        internal Telerik.Windows.Controls.RadButton PasswordButton;
        internal Telerik.Windows.Controls.RadButton SecurityButton;
        private bool _contentLoaded;
        public static readonly System.Windows.DependencyProperty AppVersionProperty;
        
        public System.Version AppVersion {
            get {
                return ((System.Version)(this.GetValue(PelvaDor.HomePage.AppVersionProperty)));
            }
            set {
                this.SetValue(PelvaDor.HomePage.AppVersionProperty, value);
            }
        }
        public HomePage() {
            this.InitializeComponent();
        }
        private void PasswordButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            App currApp = System.Windows.Application.Current as App;
            MainWindow MainWin = System.Windows.Application.Current.MainWindow as MainWindow;
            if (currApp != null && currApp.GetAdminHash() == null)
            {
                ChangePasswordButton_Click(sender, e);
                if (currApp.GetAdminHash() != null) MainWin.ApplicationPrivilegeLevel = PelvaDor.MainWindow.UserAccountLevels.Administrator;
                return;
            }

            if (MainWin != null)
            {
                PasswordValidateDialog PassDialog = new PasswordValidateDialog(((App)System.Windows.Application.Current).GetAdminHash());
                PassDialog.Owner = MainWin;
                bool? res = PassDialog.ShowDialog();
                if (res != null && res.Value) MainWin.ApplicationPrivilegeLevel = PassDialog.AccountLevel;
            }
        }
        private void ChangePasswordButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            MainWindow mainWin = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWin != null)
            {
                PasswordUpdateDialog UpdateDialog = new PasswordUpdateDialog();
                UpdateDialog.Owner = mainWin;
                UpdateDialog.ShowDialog();
            }
        }
        private void ConnectButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            PelvaDor.Parameters.VT700Configuration defaultConfig = this.TryFindResource("PelvaDor") as PelvaDor.Parameters.VT700Configuration;
            if (defaultConfig != null)
            {
                SolroVik.ModbusConnection modbusConn = defaultConfig.Connection;
                if (modbusConn != null)
                {
                    if (!modbusConn.IsOpen)
                    {
                        ChooseSerialPortDialog dialog = new ChooseSerialPortDialog();
                        dialog.DataContext = modbusConn;
                        dialog.Owner = System.Windows.Application.Current.MainWindow;
                        bool? res = dialog.ShowDialog();
                        if (res != null && res.Value)
                        {
                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                            if (defaultConfig.IsConfigurationBlank)
                            {
                                defaultConfig.SendDefaultsToSlave(null);
                            }
                            else
                            {
                                defaultConfig.LoadDataFromSlave((msg, currentIdx, maxIdx, ex) =>
                                {
                                    if (ex != null)
                                        System.Windows.MessageBox.Show(ex.Message, "Error reading Modbus register:");
                                });
                            }
                            System.Windows.Input.Mouse.OverrideCursor = null;
                        }
                    }
                    else
                    {
                        modbusConn.Close();
                    }
                }
            }
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PelvaDor;component/homepage.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.HomePageInstance = ((PelvaDor.HomePage)(target));
            return;
            case 2:
            this.ConnectButton = ((Telerik.Windows.Controls.RadButton)(target));
            
            #line 15 "..\..\..\HomePage.xaml"
            this.ConnectButton.Click += new System.Windows.RoutedEventHandler(this.ConnectButton_Click);
            
            #line default
            #line hidden
            return;
            case 3:
            this.PasswordButton = ((Telerik.Windows.Controls.RadButton)(target));
            
            #line 16 "..\..\..\HomePage.xaml"
            this.PasswordButton.Click += new System.Windows.RoutedEventHandler(this.PasswordButton_Click);
            
            #line default
            #line hidden
            return;
            case 4:
            this.SecurityButton = ((Telerik.Windows.Controls.RadButton)(target));
            
            #line 17 "..\..\..\HomePage.xaml"
            this.SecurityButton.Click += new System.Windows.RoutedEventHandler(this.ChangePasswordButton_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
        static HomePage() {
            PelvaDor.HomePage.AppVersionProperty = System.Windows.DependencyProperty.Register("AppVersion", typeof(System.Version), typeof(PelvaDor.HomePage), new System.Windows.UIPropertyMetadata(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));
        }
    }
}
