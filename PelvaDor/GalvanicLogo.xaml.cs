/*
 * User control whose code only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelvaDor
{
    public partial class GalvanicLogo : UserControl
    {

        public GalvanicLogo()
        {
            InitializeComponent();
        }
    }
}
