using System.Windows.Controls;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for UnderConstructionPage.xaml
    /// </summary>
    public partial class UnderConstructionPage : Page
    {
        public UnderConstructionPage()
        {
            InitializeComponent();
        }
    }
}
