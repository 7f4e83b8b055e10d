/*
 * Code-behind for a WPF page; the constructor only loads the page's XAML markup and adds no logic
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for WatchWindowPage.xaml
    /// </summary>
    public partial class WatchWindowPage : Page
    {
        public WatchWindowPage()
        {
            InitializeComponent();
        }
    }
}
