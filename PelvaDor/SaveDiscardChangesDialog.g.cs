namespace PelvaDor {
    public class SaveDiscardChangesDialog : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        private bool _contentLoaded;
        public SaveDiscardChangesDialog.NextAction Next = SaveDiscardChangesDialog.NextAction.Continue;
        public SaveDiscardChangesDialog() {
            InitializeComponent();
        }
        private void Save_Click(object sender, System.Windows.RoutedEventArgs e) {
            Next = SaveDiscardChangesDialog.NextAction.Save;
            DialogResult = new System.Nullable<bool>(true);
        }
        private void Discard_Click(object sender, System.Windows.RoutedEventArgs e) {
            Next = SaveDiscardChangesDialog.NextAction.Continue;
            DialogResult = new System.Nullable<bool>(true);
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PelvaDor;component/savediscardchangesdialog.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 6 "..\..\SaveDiscardChangesDialog.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Save_Click);
            
            #line default
            #line hidden
            return;
            case 2:
            
            #line 12 "..\..\SaveDiscardChangesDialog.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Discard_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
        
        public enum NextAction {
            
            Save,
            
            Continue,
        }
    }
}
