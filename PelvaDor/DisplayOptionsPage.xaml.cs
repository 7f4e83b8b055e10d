using System.Windows.Controls;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for DisplayOptionsPage.xaml
    /// </summary>
    public partial class DisplayOptionsPage : Page
    {
        public DisplayOptionsPage()
        {
            InitializeComponent();
        }
    }
}
