namespace PelvaDor {
    public class EngineeringPage : System.Windows.Controls.Page, System.Windows.Markup.IComponentConnector {
        internal PelvaDor.EngineeringPage EngineeringPageInstance;
        internal Telerik.Windows.Controls.RadGridView MainGrid;
        private bool _contentLoaded;
        public EngineeringPage() {
            this.InitializeComponent();
            MainGrid.FilterDescriptors.SuspendNotifications();
            Telerik.Windows.Controls.GridView.IColumnFilterDescriptor filterDescRegisterIndex = MainGrid.Columns["RegisterIndex"].ColumnFilterDescriptor;
            filterDescRegisterIndex.SuspendNotifications();
            filterDescRegisterIndex.FieldFilter.Filter1.Operator = Telerik.Windows.Data.FilterOperator.IsGreaterThanOrEqualTo;
            filterDescRegisterIndex.FieldFilter.Filter1.Value = 400000;
            filterDescRegisterIndex.ResumeNotifications();
            MainGrid.FilterDescriptors.ResumeNotifications();
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PelvaDor;component/engineeringpage.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.EngineeringPageInstance = ((PelvaDor.EngineeringPage)(target));
            return;
            case 2:
            this.MainGrid = ((Telerik.Windows.Controls.RadGridView)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
