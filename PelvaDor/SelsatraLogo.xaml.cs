using System.Windows;
using System.Windows.Controls;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for SelsatraLogo.xaml
    /// </summary>
    public partial class SelsatraLogo : UserControl
    {
        /// <summary>
        /// Loads the XAML markup, which holds only an empty grid.
        /// </summary>
        public SelsatraLogo()
        {
            InitializeComponent();
        }
    }
}
