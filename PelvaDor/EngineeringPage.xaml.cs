/*
 * Opens the engineering page with its main grid filtered to rows whose RegisterIndex value is at
 * least 400000. The operator and value are set while notifications on the grid's filter collection
 * and on that column's filter are suspended, and the filter takes effect as they resume.
 */
using System.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for EngineeringPage.xaml
    /// </summary>
    public partial class EngineeringPage : Page
    {
        public EngineeringPage()
        {
            InitializeComponent();
            MainGrid.FilterDescriptors.SuspendNotifications();
            IColumnFilterDescriptor filterDescRegisterIndex = MainGrid.Columns["RegisterIndex"].ColumnFilterDescriptor;
            filterDescRegisterIndex.SuspendNotifications();
            filterDescRegisterIndex.FieldFilter.Filter1.Operator = FilterOperator.IsGreaterThanOrEqualTo;
            filterDescRegisterIndex.FieldFilter.Filter1.Value = 400000;
            filterDescRegisterIndex.ResumeNotifications();
            MainGrid.FilterDescriptors.ResumeNotifications();
        }
    }
}
